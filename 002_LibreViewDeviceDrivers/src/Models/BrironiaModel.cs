/*
 * Holds one meter's data as a nested object tree (device identity in the header, a list of blood
 * glucose entries, and settings holding the unit of measure) and turns it into JSON with
 * Newtonsoft. Every nested object and the entry list are created along with the parent, so callers
 * can fill fields without null checks.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace LibreViewDeviceDrivers.Models {
    class BrironiaModel {
        public Header header = new Header();
        public MeasurementLog measurementLog = new MeasurementLog();
        public DeviceSettings deviceSettings = new DeviceSettings();
        /// <summary>
        /// Serializes the public fields under their own names, so renaming a field renames its JSON
        /// key; entries are written in list order, unsorted and unchecked.
        /// </summary>
        public string ConvertToJson() {
            return JsonConvert.SerializeObject(this);
        }

        public class MeasurementLog {
            public List<BloodGlucoseEntry> bloodGlucoseEntries = new List<BloodGlucoseEntry>();
        }
        public class BloodGlucoseEntry {
            public int recordNumber;
            public string timeStamp;
            public int valueInMgPerDl;
        }
        public class Header {
            public Device device = new Device();
        }
        public class Device {
            public string modelName;
            public string reportSoftware;
            public string uniqueIdentifier;
        }
        public class DeviceSettings {
            public FactoryConfig factoryConfig = new FactoryConfig();
        }
        public class FactoryConfig {
            public string UOM;
        }
    }
}
