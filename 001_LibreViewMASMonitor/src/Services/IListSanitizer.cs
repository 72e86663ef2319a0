/*
 * Contract for reducing a list to the items it permits.
 */
using System.Collections.Generic;

namespace LibreViewMASMonitor.Services
{
    public interface IListSanitizer<T>
    {
        List<T> SanitizeList(List<T> list);
    }
}
