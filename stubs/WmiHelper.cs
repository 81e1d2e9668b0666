// Stand-in for the platform's WMI helper (Torritix.Client.Framework.Common), over the
// System.Management stand-in of this folder.
using System.Management;

namespace Torritix.Client.Framework.Common
{
    public class WmiHelper : IDisposable
    {
        /// <summary>
        /// Runs SELECT * FROM <paramref name="className"/> in <paramref name="scope"/>.
        /// </summary>
        public WmiHelper(string scope, string className)
        {
            try
            {
                Collection = new ManagementObjectSearcher(scope, $"SELECT * FROM {className}").Get();
            }
            catch (Exception)
            {
                Collection = null;
            }
        }

        /// <summary>
        /// The instances, or null when the query failed.
        /// </summary>
        public IEnumerable<ManagementObject>? Collection { get; }

        // The stand-in searcher holds no connection to release.
        public void Dispose() { }
    }
}
