/*
 * Tests both memory retrievers. The static retriever reads JSON WMI repositories written to
 * temporary files: the tests expect module capacities to be summed, the first memory array's
 * maximum to be used, and null when a query fails. The dynamic retriever reads live /proc
 * counters: the tests expect consistent values after Init and a DtpException without it.
 */
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Xunit;

namespace Torritix.TechHub.Plugins.Tests
{
    // The static tests share WMI_REPOSITORY, so they stay in one class, which xunit runs in order.
    public class MemoryStaticInfoRetrieverTests
    {
        /// <summary>
        /// When the repository is null, no file is written, so reading it fails and WmiHelper
        /// yields no collection. The finally block deletes the file even if retrieval throws, and
        /// File.Delete ignores a missing file.
        /// </summary>
        private static MemoryStaticInfoEx? Retrieve(string? repository)
        {
            var path = Path.Combine(Path.GetTempPath(), $"wmi-{Guid.NewGuid()}.json");
            if (repository != null)
            {
                File.WriteAllText(path, repository);
            }

            Environment.SetEnvironmentVariable("WMI_REPOSITORY", path);
            try
            {
                return new MemoryStaticInfoRetriever(new ConsoleLog()).GetMemoryStaticInfo();
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void SumsModulesAndTakesTheFirstArray()
        {
            var before = DateTimeOffset.UtcNow;
            var result = Retrieve("""
                {"Win32_PhysicalMemory": [{"Capacity": 8589934592}, {"Capacity": 4294967296}, {"Speed": 3200}],
                 "Win32_PhysicalMemoryArray": [{"MaxCapacity": 33554432}, {"MaxCapacity": 1048576}]}
                """);

            Assert.NotNull(result);
            // 8589934592 + 4294967296 = 12884901888, so the module without Capacity adds nothing.
            Assert.Equal(12884901888UL, result.Info.TotalCapacityInBytes);
            // Only the first array's MaxCapacity, 33554432, is expected, so the second array's
            // 1048576 is ignored.
            Assert.Equal(33554432UL, result.Info.MaxSupportedMemoryInKilobytes);
            Assert.Equal("System Memory", result.Info.Name);
            Assert.Equal("Memory", result.Info.Description);
            Assert.Equal(new[] { "Memory" }, result.Info.Capability);
            // The collection time is expected in UTC and taken during the call.
            Assert.Equal(TimeSpan.Zero, result.CollectionTime.Offset);
            Assert.InRange(result.CollectionTime, before, DateTimeOffset.UtcNow);
        }

        [Theory]
        [InlineData("""{"Win32_PhysicalMemory": [{"Capacity": 8589934592}]}""")] // no memory array
        [InlineData(null)] // no repository: the module query fails
        public void ReturnsNullWhenAQueryFails(string? repository)
        {
            Assert.Null(Retrieve(repository));
        }
    }

    public class MemoryDynamicInfoRetrieverTests
    {
        [Fact]
        public void ReadsTheCountersAfterInit()
        {
            IMemoryDynamicInfoRetriever retriever = new MemoryDynamicInfoRetriever(new ConsoleLog());
            retriever.Init();
            Thread.Sleep(200);

            var info = retriever.GetMemoryDynamicInfo().Info;

            Assert.True(info.AvailableMemoryInBytes > 0);
            // The expected division truncates, so for example 5000 bytes gives 4 KB.
            Assert.Equal(info.AvailableMemoryInBytes / 1024, info.FreeMemoryInKiloBytes);
            Assert.Equal(info.AvailableMemoryInBytes, info.OBSOLETEAvailableMemoryInBytes);
            Assert.True(info.PagesPerSecond >= 0);
            Assert.True(info.PageFaultsPerSecond >= 0);
        }

        [Fact]
        public void ThrowsWithoutInit()
        {
            Assert.Throws<DtpException>(() => new MemoryDynamicInfoRetriever(new ConsoleLog()).GetMemoryDynamicInfo());
        }
    }
}
