/*
 * Reads the softwareConfiguration section from the application configuration and returns its
 * service or process entries as new lists.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace LibreViewDeviceDrivers.Configuration.CytebexSoftwareConfiguration
{
    internal class CytebexSoftwareFactory
    {
        public static List<CytebexSoftwareModel> GetCytebexServices()
        {
            var softwareSection =
                ConfigurationManager.GetSection("softwareConfiguration") as CytebexSoftwareConfigurationModel;

            // Returns null, not an empty list, when the section is absent or is not a
            // CytebexSoftwareConfigurationModel, so callers must check for null.
            return softwareSection?.ServiceCollection.Cast<CytebexSoftwareModel>().ToList();
        }
        public static List<CytebexSoftwareModel> GetCytebexProcesses()
        {
            var softwareSection =
                ConfigurationManager.GetSection("softwareConfiguration") as CytebexSoftwareConfigurationModel;

            return softwareSection?.ProcessCollection.Cast<CytebexSoftwareModel>().ToList();
        }
    }
}
