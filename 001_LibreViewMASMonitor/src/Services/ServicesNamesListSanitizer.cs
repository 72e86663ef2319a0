/*
 * Returns a new list holding only requested names equal to a service allow-list value, so "Neo MAS
 * Service" is kept and "adcmald" dropped.
 */
using System.Collections.Generic;
using System.Linq;

using LibreViewMASMonitor.Models;

namespace LibreViewMASMonitor.Services
{
    public class ServicesNamesListSanitizer : IListSanitizer<string>
    {
        public List<string> SanitizeList(List<string> servicesNamesList) =>
            servicesNamesList.Where(serviceName => CytebexSoftwareModel.ServicesInclusionNames.Values.Contains(serviceName)).ToList();
    }
}
