namespace LibreViewDeviceDrivers.Configuration.DriverConfiguration
{
    using System.Configuration;

    internal class DriverModel : ConfigurationElement
    {
        /// <summary>
        /// The key that driver groups list, for example "RocheAviva".
        /// </summary>
        [ConfigurationProperty("deviceKey", IsKey = true, IsRequired = true)]
        public string DeviceKey
        {
            get { return (string)this["deviceKey"]; }
            set { this["deviceKey"] = value; }
        }

        /// <summary>
        /// Namespace and class name together give the driver type in this assembly.
        /// </summary>
        [ConfigurationProperty("namespace", IsKey = false, IsRequired = true)]
        public string Namespace
        {
            get { return (string)this["namespace"]; }
            set { this["namespace"] = value; }
        }

        [ConfigurationProperty("className", IsKey = false, IsRequired = true)]
        public string ClassName
        {
            get { return (string)this["className"]; }
            set { this["className"] = value; }
        }
    }
}
