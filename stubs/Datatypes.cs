// Stand-in for the platform's data types package (Torritix.TechHub.Datatypes): only the
// members that the plug-in sets.
namespace Torritix.TechHub.Datatypes
{
    public class MemoryStaticInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<string> Capability { get; } = new();
        public ulong TotalCapacityInBytes { get; set; }
        public ulong MaxSupportedMemoryInKilobytes { get; set; }
    }

    public class MemoryDynamicInfo
    {
        public ulong? AvailableMemoryInBytes { get; set; }
        public ulong? FreeMemoryInKiloBytes { get; set; }
        public ulong? OBSOLETEAvailableMemoryInBytes { get; set; }
        public float? PagesPerSecond { get; set; }
        public float? PageFaultsPerSecond { get; set; }
    }
}
