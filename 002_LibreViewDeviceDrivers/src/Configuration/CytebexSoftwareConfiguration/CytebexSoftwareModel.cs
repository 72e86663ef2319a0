/*
 * Describes one software entry in a service or process list: a required name that keys it, a
 * required friendly name, and two optional text settings.
 */
using System.Configuration;

namespace LibreViewDeviceDrivers.Configuration.CytebexSoftwareConfiguration
{   
    public class CytebexSoftwareModel : ConfigurationElement
    {
        /// <summary>
        /// Omitting name or friendlyName makes loading the section fail with a configuration error.
        /// </summary>
        [ConfigurationProperty("name", IsKey = true, IsRequired = true)]
        public string Name 
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }
        [ConfigurationProperty("friendlyName", IsKey = false, IsRequired = true)]
        public string FriendlyName
        {
            get { return (string)this["friendlyName"]; }
            set { this["friendlyName"] = value; }
        }

        /// <summary>
        /// Optional, like devices, and returned as a plain string with no parsing here.
        /// </summary>
        [ConfigurationProperty("mutexControl", IsKey = false, IsRequired = false)]
        public string MutexControl
        {
            get { return (string)this["mutexControl"]; }
            set { this["mutexControl"] = value; }
        }
        [ConfigurationProperty("devices", IsKey = false, IsRequired = false)]
        public string Devices
        {
            get { return (string)this["devices"]; }
            set { this["devices"] = value; }
        }
    }
}
