/*
 * One group entry. DriverFactory matches deviceKey against a numeric device type, and driverKeys
 * is a comma-separated list of driver device keys.
 */
namespace LibreViewDeviceDrivers.Configuration.DriverConfiguration
{
    using System.Configuration;

    internal class DriverGroupModel : ConfigurationElement
    {
        [ConfigurationProperty("deviceKey", IsKey = true, IsRequired = true)]
        public string DeviceKey
        {
            get { return (string)this["deviceKey"]; }
            set { this["deviceKey"] = value; }
        }

        [ConfigurationProperty("driverKeys", IsKey = false, IsRequired = true)]
        public string DriverKeys
        {
            get { return (string)this["driverKeys"]; }
            set { this["driverKeys"] = value; }
        }
    }
}
