/*
 * Maps a configuration section onto two collections, one of drivers and one of driver groups,
 * which DriverFactory loads under the name driverConfiguration. A group lists several driver keys
 * under one device key.
 */
namespace LibreViewDeviceDrivers.Configuration.DriverConfiguration
{
    using System.Configuration;

    internal class DriverConfigurationModel : ConfigurationSection
    {
        [ConfigurationProperty("driverCollection", IsDefaultCollection = true)]
        public DriverCollectionModel DriverCollection
        {
            get { return (DriverCollectionModel)this["driverCollection"]; }
            set { this["driverCollection"] = value; }
        }

        [ConfigurationProperty("driverGroupCollection", IsDefaultCollection = true)]
        public DriverGroupCollectionModel DriverGroupCollection
        {
            get { return (DriverGroupCollectionModel)this["driverGroupCollection"]; }
            set { this["driverGroupCollection"] = value; }
        }
    }
}
