using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace LibreViewDeviceDrivers.Configuration.CytebexSoftwareConfiguration
{
    internal class CytebexSoftwareFactory
    {
        /// <summary>
        /// Returns null, not an empty list, when the softwareConfiguration section is absent or is
        /// of another type.
        /// </summary>
        public static List<CytebexSoftwareModel> GetCytebexServices()
        {
            var devicesSection =
                ConfigurationManager.GetSection("softwareConfiguration") as CytebexSoftwareConfigurationModel;

            return devicesSection?.ServiceCollection.Cast<CytebexSoftwareModel>().ToList();
        }
        /// <summary>
        /// Reads the same section as the services lookup; null means no section, an empty list
        /// means no processes listed.
        /// </summary>
        public static List<CytebexSoftwareModel> GetCytebexProcesses()
        {
            var devicesSection =
                ConfigurationManager.GetSection("softwareConfiguration") as CytebexSoftwareConfigurationModel;

            return devicesSection?.ProcessCollection.Cast<CytebexSoftwareModel>().ToList();
        }
    }
}
