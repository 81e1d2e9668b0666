/*
 * Pairs static memory information with the UTC time it was collected.
 */
using Torritix.TechHub.Datatypes;

namespace Torritix.TechHub.Plugins
{
    public class MemoryStaticInfoEx
    {
        public DateTimeOffset CollectionTime { get; set; }
        public MemoryStaticInfo Info { get; set; }
    }
}
