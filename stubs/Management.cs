// Stand-in for WMI's System.Management, which throws on Linux: it answers SELECT * FROM a
// class from a JSON repository, the file named by the environment variable WMI_REPOSITORY,
// e.g. {"Win32_PhysicalMemory": [{"Capacity": 8589934592}]}.
using System.Text.Json;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string _className;

        /// <summary>
        /// The scope is not read: the repository holds one namespace.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            _className = queryString.Split(' ', StringSplitOptions.RemoveEmptyEntries).Last();
        }

        /// <summary>
        /// The class's instances; none where the repository lacks the class. Throws when the
        /// repository file cannot be read.
        /// </summary>
        public List<ManagementObject> Get()
        {
            using var repository = JsonDocument.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("WMI_REPOSITORY") ?? ""));
            return repository.RootElement.TryGetProperty(_className, out var instances)
                ? instances.EnumerateArray().Select(i => new ManagementObject(i.Clone())).ToList()
                : new List<ManagementObject>();
        }
    }

    public class ManagementObject
    {
        private readonly JsonElement _properties;

        internal ManagementObject(JsonElement properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// The property's value, a number as long, ulong or double, or null where the instance
        /// lacks it.
        /// </summary>
        public object? this[string propertyName] =>
            !_properties.TryGetProperty(propertyName, out var value) ? null : value.ValueKind switch
            {
                JsonValueKind.Number => value.TryGetInt64(out var l) ? l : value.TryGetUInt64(out var u) ? (object)u : value.GetDouble(),
                JsonValueKind.String => value.GetString(),
                JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
                _ => null,
            };
    }
}
