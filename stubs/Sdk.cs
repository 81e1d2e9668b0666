// Stand-in for the platform's SDK: its log, its exception and its WMI extension, with only the
// members that the plug-in calls, and a log for the host's side that writes to standard error.
using System.Management;

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Error(string message);
        IDtpLog Error(Exception exception, string message);
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception exception, string message);
    }

    /// <summary>
    /// Writes one line per entry, its level and message, to standard error.
    /// </summary>
    public class ConsoleLog : IDtpLog
    {
        public IDtpLog Error(string message) => Write("ERROR", message);
        public IDtpLog Error(Exception exception, string message) => Write("ERROR", $"{message}: {exception.Message}");
        public IDtpLog Debug(string message) => Write("DEBUG", message);
        public IDtpLog Debug(Exception exception, string message) => Write("DEBUG", $"{message}: {exception.Message}");

        private IDtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"{level} {message}");
            return this;
        }
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class DtpException : Exception
    {
        public DtpException(string message) : base(message) { }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class ManagementObjectExtensions
    {
        /// <summary>
        /// The property's value converted to <typeparamref name="T"/>, or <paramref name="defaultValue"/>
        /// where the instance lacks the property or it is null.
        /// </summary>
        public static T GetValueOrDefault<T>(this ManagementObject instance, string propertyName, T defaultValue) =>
            instance[propertyName] is { } value ? (T)Convert.ChangeType(value, typeof(T)) : defaultValue;
    }
}
