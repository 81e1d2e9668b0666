/*
 * Collects static memory data from WMI. GetMemoryStaticInfo builds a MemoryStaticInfoEx stamped
 * with the current UTC time and fills in a fixed name, description and capability. It then adds up
 * the capacity of every Win32_PhysicalMemory module and reads MaxCapacity from the first
 * Win32_PhysicalMemoryArray. Both private helpers throw NotSupportedException when WMI returns no
 * data. GetMemoryStaticInfo catches any exception, logs it and returns null, so callers get either
 * a filled record or null.
 */
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Datatypes;
using IDtpLog = Torritix.TechHub.Sdk.Common.Utilities.Logging.IDtpLog;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;


namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// A class to retrieve Static Memory Information; implements <see cref="IMemoryStaticInfoRetriever"/>.
    /// </summary>
    public class MemoryStaticInfoRetriever : IMemoryStaticInfoRetriever
    {
        /// <summary>
        /// Create an instance of <see cref="MemoryStaticInfoRetriever"/>.
        /// </summary>
        /// <param name="log">An instance of <see cref="IDtpLog"/>.</param>
        public MemoryStaticInfoRetriever(IDtpLog log)
        {
            _log = log;
        }
        /// <summary>
        /// Reads only the first memory array instance; a missing MaxCapacity property gives 0
        /// through the default argument.
        /// </summary>
        private ulong GetMaxSupportedMemory()
        {
            using (var helper = new WmiHelper(@"ROOT\CIMV2", "Win32_PhysicalMemoryArray")) //Win32_PhysicalMemoryArray -> MaxCapacity
            {
                var instance = helper.Collection?.OfType<System.Management.ManagementObject>().FirstOrDefault();
                if (instance == null)
                {
                    _log.Error("Failure during the collection of Memory information.").Debug("Unknown error during WMI query");
                    throw new NotSupportedException("Unknown error during WMI query");
                }

                return instance.GetValueOrDefault<ulong>("MaxCapacity", 0);
            }
        }

        private ulong GetTotalMemoryCapacityInBytes()
        {
            ulong totalCapacityInBytes = 0;
            using (var helper = new WmiHelper(@"ROOT\CIMV2", "Win32_PhysicalMemory")) //Win32_PhysicalMemory
            {
                var instances = helper.Collection;
                // Only a null collection throws; an empty collection skips the loop and returns 0.
                if (instances == null)
                {
                    _log.Error("Failure during the collection of Memory information.").Debug("Unknown error during WMI query");
                    throw new NotSupportedException("Unknown error during WMI query");
                }

                foreach (System.Management.ManagementObject module in instances)
                {
                    // Sums all modules, for example two 8 GiB modules give 17,179,869,184 bytes; a
                    // module without Capacity adds 0.
                    totalCapacityInBytes += module.GetValueOrDefault<ulong>("Capacity", 0);
                }
            }
            return totalCapacityInBytes;
        }

        /// <inheritdoc/>
        public MemoryStaticInfoEx? GetMemoryStaticInfo()
        {
            try
            {
                // The collection time is stamped before the WMI queries run, so it marks the start
                // of the collection.
                MemoryStaticInfoEx wrapper = new MemoryStaticInfoEx { CollectionTime = DateTimeOffset.UtcNow };
                wrapper.Info = new MemoryStaticInfo()
                {
                    Name = "System Memory",
                    Description = "Memory"
                };
                wrapper.Info.Capability.Add("Memory");
                wrapper.Info.TotalCapacityInBytes = GetTotalMemoryCapacityInBytes();
                // The MaxCapacity value is stored as read, with no unit conversion.
                wrapper.Info.MaxSupportedMemoryInKilobytes = GetMaxSupportedMemory();
                return wrapper;
            }
            catch (Exception ex)
            {
                // A short error message and the exception detail at debug level are logged, and
                // execution falls through to return null.
                _log.Error("Failure during the collection of Memory information.").Debug(ex, "GetMemoryStaticInfo");
            }
            return null;
        }

        private readonly IDtpLog _log;
    }

    /// <summary>
    /// Interface for Memory Static Info Retriever.
    /// </summary>
    public interface IMemoryStaticInfoRetriever
    {
        /// <summary>
        /// Fetch static memory information from the system.
        /// </summary>
        /// <returns>
        /// An instance of <see cref="MemoryStaticInfoEx"/>. Return <see langword="null"/> if retrieval failed.
        /// </returns>
        MemoryStaticInfoEx? GetMemoryStaticInfo();
    }
}
