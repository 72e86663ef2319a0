// Stand-in for WMI's device list (System.Management, Win32_PnPEntity), which Mono does not implement.
// It lists the devices in the file that the environment variable LDD_DEVICE_LIST names, one a line:
//     DeviceID|Name|Description
// Blank lines and lines starting with '#' are skipped. With no file named, no device is connected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            var collection = new ManagementObjectCollection();
            string file = Environment.GetEnvironmentVariable("LDD_DEVICE_LIST");
            if (string.IsNullOrEmpty(file))
                return collection;

            foreach (string line in File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                string[] fields = line.Split('|');
                collection.Add(new ManagementBaseObject(new List<PropertyData>
                {
                    new PropertyData("DeviceID", fields[0]),
                    new PropertyData("Name", fields.Length > 1 ? fields[1] : null),
                    new PropertyData("Description", fields.Length > 2 ? fields[2] : null)
                }));
            }

            return collection;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementBaseObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        public ManagementBaseObject(List<PropertyData> properties)
        {
            Properties = properties;
        }

        public List<PropertyData> Properties { get; }

        public object GetPropertyValue(string propertyName) =>
            Properties.First(p => p.Name == propertyName).Value;

        public override string ToString() => (string)GetPropertyValue("DeviceID");
    }

    public class PropertyData
    {
        public PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }
}
