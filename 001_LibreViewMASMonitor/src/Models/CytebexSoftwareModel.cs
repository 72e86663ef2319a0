/*
 * Holds two fixed allow-lists, one of process names and one of service names, that the list
 * sanitizers filter requested names against. The sanitizers match only against dictionary values
 * and never look at the keys. Matching therefore needs the exact value text, because LINQ Contains
 * uses the default string equality, which is case-sensitive.
 */
using System.Collections.Generic;

namespace LibreViewMASMonitor.Models
{
    public class CytebexSoftwareModel
    {
        public string Name { get; set; }
        public string FriendlyName { get; set; }

        /// <summary>
        /// Keys are executable file names with the .exe suffix, and values are the same names
        /// without it, so a requested process name must lack the suffix: "adcmal" passes and
        /// "adcmal.exe" is dropped.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ProcessesInclusionNames =
            new Dictionary<string, string>
            {
                {
                    "adcalneo.exe",
                    "adcalneo"
                },
                {
                    "adclaunchd.exe",
                    "adclaunchd"
                },
                {
                    "adcmal.exe",
                    "adcmal"
                },
                {
                    "adcmald.exe",
                    "adcmald"
                },
                {
                    "bgtrayapp.exe",
                    "bgtrayapp"
                },
                {
                    "FreeStyle Auto-Assist.exe",
                    "FreeStyle Auto-Assist"
                },
                {
                    "FreeStyle Auto-Assist Neo.exe",
                    "FreeStyle Auto-Assist Neo"
                },
                {
                    "FreeStyle Libre.exe",
                    "FreeStyle Libre"
                },
                {
                    "FreeStyle Libre Pro.exe",
                    "FreeStyle Libre Pro"
                },
                {
                    "MAS.FreeStyleLibre.exe",
                    "MAS.FreeStyleLibre"
                },
                {
                    "MAS.FreeStyleLibrePro.exe",
                    "MAS.FreeStyleLibrePro"
                },
                {
                    "MASLaunchClient.FreeStyleLibre.exe",
                    "MASLaunchClient.FreeStyleLibre"
                },
                {
                    "MASLaunchClient.FreeStyleLibrePro.exe",
                    "MASLaunchClient.FreeStyleLibrePro"
                }
            };

        /// <summary>
        /// Keys here do not always equal their values: "adcmald" maps to "Meter Abstraction
        /// Server", and since only values are checked, a request for "adcmald" itself is filtered
        /// out.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> ServicesInclusionNames =
            new Dictionary<string, string>
            {
                {
                    "adcmald",
                    "Meter Abstraction Server"
                },
                {
                    "Neo MAS Service",
                    "Neo MAS Service"
                },
                {
                    "FreeStyleLibre MAS Server",
                    "FreeStyleLibre MAS Server"
                },
                {
                    "FreeStyleLibrePro MAS Server",
                    "FreeStyleLibrePro MAS Server"
                }
            };
    }
}
