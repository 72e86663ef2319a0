/*
 * Returns a new list holding only requested names that exactly equal a process allow-list value,
 * keeping their order and any duplicates.
 */
using System.Collections.Generic;
using System.Linq;

using LibreViewMASMonitor.Models;

namespace LibreViewMASMonitor.Services
{
    public class ProcessesNamesListSanitizer : IListSanitizer<string>
    {
        public List<string> SanitizeList(List<string> processesNameslist) =>
            processesNameslist
                .Where(pn => CytebexSoftwareModel.ProcessesInclusionNames.Values.Contains(pn)).ToList();
    }
}
