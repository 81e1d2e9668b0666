// Stand-in for the platform's PDH wrapper (Torritix.TechHub.Common.Utilities): Windows
// performance counters are not on Linux, so the three memory counters are read from /proc.
using System.Diagnostics;

namespace Torritix.TechHub.Common.Utilities
{
    public interface IPdhQuery
    {
        /// <summary>
        /// Adds a counter to the query; throws for a counter it does not have.
        /// </summary>
        IPdhCounter CreateCounter(string objectName, string counterName, string instanceName);

        /// <summary>
        /// Takes a sample of every counter of the query.
        /// </summary>
        void CollectData();
    }

    public interface IPdhCounter
    {
        /// <summary>
        /// An instantaneous counter's value in the latest sample, or a rate counter's change
        /// per second between the last two; throws while there are fewer samples than that.
        /// </summary>
        T ReadValue<T>();
    }

    public class PdhQuery : IPdhQuery
    {
        // Each counter: the /proc fields whose sum is its raw value, the unit of those fields
        // in bytes or events, and whether it is a rate.
        private static readonly Dictionary<string, (string[] Fields, ulong Unit, bool IsRate)> Counters = new()
        {
            [@"\Memory\Available Bytes"] = (new[] { "MemAvailable" }, 1024, false),
            [@"\Memory\Pages/sec"] = (new[] { "pswpin", "pswpout" }, 1, true),
            [@"\Memory\Page Faults/sec"] = (new[] { "pgfault" }, 1, true),
        };

        private readonly List<PdhCounter> _counters = new();

        public static IPdhQuery OpenQuery(string? dataSource, IntPtr userData) => new PdhQuery();

        public IPdhCounter CreateCounter(string objectName, string counterName, string instanceName)
        {
            var path = $@"\{objectName}\{counterName}";
            if (instanceName != "" || !Counters.TryGetValue(path, out var counter))
            {
                throw new InvalidOperationException($"no counter {path} for instance '{instanceName}'");
            }

            _counters.Add(new PdhCounter(counter.Fields, counter.Unit, counter.IsRate));
            return _counters[^1];
        }

        public void CollectData()
        {
            // Lines such as "MemAvailable:  123 kB" in meminfo and "pgfault 123" in vmstat.
            var fields = File.ReadLines("/proc/meminfo").Concat(File.ReadLines("/proc/vmstat"))
                .Select(line => line.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries))
                .ToDictionary(parts => parts[0], parts => ulong.Parse(parts[1]));
            var time = Stopwatch.GetTimestamp();
            foreach (var counter in _counters)
            {
                counter.Add(fields, time);
            }
        }

        private class PdhCounter(string[] fields, ulong unit, bool isRate) : IPdhCounter
        {
            private (ulong Raw, long Time)? _previous, _latest;

            public void Add(Dictionary<string, ulong> values, long time)
            {
                _previous = _latest;
                _latest = (fields.Aggregate(0UL, (sum, field) => sum + values[field]) * unit, time);
            }

            public T ReadValue<T>()
            {
                var latest = _latest ?? throw new InvalidOperationException("no sample collected yet");
                if (!isRate)
                {
                    return (T)Convert.ChangeType(latest.Raw, typeof(T));
                }

                var previous = _previous ?? throw new InvalidOperationException("a rate needs two samples");
                var seconds = Stopwatch.GetElapsedTime(previous.Time, latest.Time).TotalSeconds;
                return (T)Convert.ChangeType((latest.Raw - previous.Raw) / seconds, typeof(T));
            }
        }
    }
}
