/*
 * Reads live memory counters through a PDH query. Init opens the query once, creates three
 * counters (available bytes, pages per second and page faults per second) and takes a first
 * sample. GetMemoryDynamicInfo depends on that setup: it refreshes the query, reads each counter
 * into a MemoryDynamicInfo and returns it with the UTC time. A counter that cannot be created is
 * logged and left null, and only a missing query makes either method throw. When any counter is
 * missing, Init reads the WMI formatted memory class and logs its values for diagnosis.
 */
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Exceptions;
using IDtpLog = Torritix.TechHub.Sdk.Common.Utilities.Logging.IDtpLog;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;

namespace Torritix.TechHub.Plugins
{
    internal class MemoryDynamicInfoRetriever : IMemoryDynamicInfoRetriever
    {
        /// <summary>
        /// Initializes a new instance of <see cref="MemoryDynamicInfoRetriever"/> class.
        /// </summary>
        /// <param name="log">Log instance. </param>
        public MemoryDynamicInfoRetriever(IDtpLog log)
        {
            _log = log;
        }

        /// <inheritdoc/>
        public void Init()
        {
            // Runs one setup step and logs a failure under the given message instead of throwing,
            // so a failing counter does not stop the others from being created.
            void SafeInvoke(Action action, string err)
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception ex)
                {
                    _log.Error(ex, err);
                }
            }
            SafeInvoke(() =>
            {
                // The ??= keeps an existing query when Init runs again; if OpenQuery throws, the
                // field stays null and the check below aborts Init.
                _pdhQuery ??= PdhQuery.OpenQuery(null, IntPtr.Zero);
            }, 
                "failed to create the query for PDH counters");

            // Without a query no counter can be created or sampled, so this is the one setup
            // failure that stops Init.
            if (_pdhQuery == null)
            {
                throw new DtpException($"cannot initialize PDH performance counters for reading {nameof(MemoryDynamicInfo)}");
            }

            SafeInvoke(() =>
            {
                // If creation fails this field stays null, and GetMemoryDynamicInfo then skips the
                // read through the ?. operator.
                _counterAvailableBytes = _pdhQuery.CreateCounter("Memory", "Available Bytes", "");
            },
                "failed to create performance counter for 'Available Bytes'");

            SafeInvoke(() =>
            {
                _counterPagesPerSec = _pdhQuery.CreateCounter("Memory", "Pages/sec", "");
            },
                "failed to create performance counter for 'Pages/sec'");

            SafeInvoke(() =>
            {
                _counterFaultsPerSec = _pdhQuery.CreateCounter("Memory", "Page Faults/sec", "");
            },
                "failed to create performance counter for 'Page Faults/sec'");

            SafeInvoke(() =>
            {
                // PDH rate counters such as Pages/sec are computed from two samples, so this first
                // sample lets the first later read produce a rate.
                _pdhQuery.CollectData();
            }, 
                "failed to collect the first samples for PDH performance counters");

            // The WMI values are only written to the debug log; the counter fields stay null.
            if (_counterAvailableBytes == null || _counterPagesPerSec == null || _counterFaultsPerSec == null)
            {
                try
                {
                    using var helper = new WmiHelper(@"ROOT\CIMV2", "Win32_PerfFormattedData_PerfOS_Memory");
                    // Only the first instance is used; a null or empty collection reaches the
                    // throw below, which the catch turns into a logged error.
                    var instance = helper.Collection?.OfType<System.Management.ManagementObject>().FirstOrDefault();
                    if (instance == null)
                    {
                        throw new Exception("got zero object from Win32_OperatingSystem");
                    }

                    _log.Debug("Win32_PerfFormattedData_PerfOS_Memory: AvailableBytes: " + instance.GetValueOrDefault("AvailableBytes", 0uL).ToString());
                    _log.Debug("Win32_PerfFormattedData_PerfOS_Memory: PagesPerSecond: " + instance.GetValueOrDefault("PagesPersec", 0uL).ToString());
                    _log.Debug("Win32_PerfFormattedData_PerfOS_Memory: PageFaultsPerSecond: " + instance.GetValueOrDefault("PageFaultsPersec", 0uL).ToString());
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "failed to query Win32_PerfFormattedData_PerfOS_Memory from WMI");
                }
            }
        }

        /// <inheritdoc/>
        public (MemoryDynamicInfo Info, DateTimeOffset CollectionTime) GetMemoryDynamicInfo()
        {
            // Init must have opened the query first; otherwise this throws instead of returning
            // empty data.
            if (_pdhQuery == null)
            {
                throw new DtpException("cannot read MemoryDynamicInfo from PDH performance counters");
            }

            // One refresh updates all three counters, so the reads below come from the same
            // sample.
            _pdhQuery.CollectData();

            var msg = new MemoryDynamicInfo();

            // A failed read is logged by message only, and that property keeps its initial value
            // while the other reads still run.
            void SafeInvoke(Action action)
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception ex)
                {
                    _log.Error(ex.Message);
                }
            }

            SafeInvoke(() =>
            {
                msg.AvailableMemoryInBytes = _counterAvailableBytes?.ReadValue<ulong>();
            });

            SafeInvoke(() =>
            {
                msg.PagesPerSecond = _counterPagesPerSec?.ReadValue<float>();
            });

            SafeInvoke(() =>
            {
                msg.PageFaultsPerSecond = _counterFaultsPerSec?.ReadValue<float>();
            });

            // Integer division drops the remainder, for example 8,589,934,593 bytes gives
            // 8,388,608 KB; a null byte count stays null.
            msg.FreeMemoryInKiloBytes = msg.AvailableMemoryInBytes / 1024;
            // The same byte count is also copied into the obsolete property.
            msg.OBSOLETEAvailableMemoryInBytes = msg.AvailableMemoryInBytes;

            // The timestamp is taken after the reads, in UTC.
            return (msg, DateTimeOffset.UtcNow);
        }


    
        /// <summary>
        /// An instance of <see cref="IDtpLog"/>.
        /// </summary>
        private readonly IDtpLog _log;

        /// <summary>
        /// A PDH counter object for memory available bytes.
        /// </summary>
        private IPdhCounter _counterAvailableBytes;

        /// <summary>
        /// PDH counter object for memory pages per second.
        /// </summary>
        private IPdhCounter _counterPagesPerSec;

        /// <summary>
        /// PDH counter object for memory page faults per second.
        /// </summary>
        private IPdhCounter _counterFaultsPerSec;

        /// <summary>
        /// PDH query object used to update counter values.
        /// </summary>
        private IPdhQuery _pdhQuery;
    }

    public interface IMemoryDynamicInfoRetriever
    {
        /// <summary>
        /// Must run before GetMemoryDynamicInfo, which throws if no query was opened.
        /// </summary>
        void Init();

        (MemoryDynamicInfo Info, DateTimeOffset CollectionTime) GetMemoryDynamicInfo();
    }
}
