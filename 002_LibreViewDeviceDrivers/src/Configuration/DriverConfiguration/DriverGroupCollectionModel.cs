/*
 * Holds the group elements of the driverConfiguration section, keyed by each element's DeviceKey
 * and created as DriverGroupModel instances.
 */
namespace LibreViewDeviceDrivers.Configuration.DriverConfiguration
{
    using System;
    using System.Configuration;

    [ConfigurationCollection(typeof(DriverGroupModel), CollectionType = ConfigurationElementCollectionType.AddRemoveClearMapAlternate)]
    internal class DriverGroupCollectionModel : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new DriverGroupModel();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // An element that is not a DriverGroupModel, or that has no deviceKey, throws
            // InvalidOperationException instead of getting a null key.
            string key = (element as DriverGroupModel)?.DeviceKey;
            if (key == null)
                throw new InvalidOperationException();
            return key;
        }
    }
}
