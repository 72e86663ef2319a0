namespace LibreViewDeviceDrivers.Configuration.DriverConfiguration
{
    using System;
    using System.Configuration;

    [ConfigurationCollection(typeof(DriverModel), CollectionType = ConfigurationElementCollectionType.AddRemoveClearMapAlternate)]
    internal class DriverCollectionModel : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new DriverModel();
        }

        /// <summary>
        /// Drivers are keyed by device key; a missing key is an error rather than an unkeyed entry.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            string key = (element as DriverModel)?.DeviceKey;
            if (key == null)
                throw new InvalidOperationException();
            return key;
        }
    }
}
