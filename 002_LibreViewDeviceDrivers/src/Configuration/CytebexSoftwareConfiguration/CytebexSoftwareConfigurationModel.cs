/*
 * Maps the section that CytebexSoftwareFactory reads: an optional name plus two lists of software
 * entries, services and processes, each built by CytebexSoftwareCollectionModel.
 */
using System.Configuration;

namespace LibreViewDeviceDrivers.Configuration.CytebexSoftwareConfiguration
{
    internal class CytebexSoftwareConfigurationModel:ConfigurationSection
    {
        [ConfigurationProperty("name")]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        [ConfigurationProperty("serviceCollection", IsDefaultCollection = true)]
        public CytebexSoftwareCollectionModel ServiceCollection
        {
            get { return (CytebexSoftwareCollectionModel)this["serviceCollection"]; }
            set { this["serviceCollection"] = value; }
        }

        /// <summary>
        /// Uses the same collection type as serviceCollection, so process entries carry the same
        /// attributes as service entries.
        /// </summary>
        [ConfigurationProperty("processCollection", IsDefaultCollection = true)]
        public CytebexSoftwareCollectionModel ProcessCollection
        {
            get { return (CytebexSoftwareCollectionModel)this["processCollection"]; }
            set { this["processCollection"] = value; }
        }
    }
}
