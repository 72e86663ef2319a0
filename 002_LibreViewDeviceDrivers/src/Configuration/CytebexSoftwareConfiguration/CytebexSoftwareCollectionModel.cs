/*
 * Builds each configured software entry as a CytebexSoftwareModel and keys it in the collection by
 * its name.
 */
using System.Configuration;

namespace LibreViewDeviceDrivers.Configuration.CytebexSoftwareConfiguration
{
    [ConfigurationCollection(typeof(CytebexSoftwareModel),
            CollectionType = ConfigurationElementCollectionType.AddRemoveClearMapAlternate)]
    internal class CytebexSoftwareCollectionModel : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new CytebexSoftwareModel();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            var key = (element as CytebexSoftwareModel)?.Name;

            // Reached when the element is not a CytebexSoftwareModel or has no name, so the
            // collection cannot key it and loading stops.
            if (key == null)
            {
                throw new System.InvalidOperationException();
            }

            return key;
        }
    }
}
