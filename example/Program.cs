// Does the host's part: creates the plug-in's retrievers with the stand-in log and runs both jobs.
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

// Reads the static memory information once and prints it, then starts the dynamic retriever and
// prints three samples taken one second apart. Log entries go to standard error through
// ConsoleLog, while the results go to standard output.
IDtpLog log = new ConsoleLog();

var staticInfo = new MemoryStaticInfoRetriever(log).GetMemoryStaticInfo();
Console.WriteLine(staticInfo == null
    ? "static memory info: none returned (see the log)"
    : $"static memory info at {staticInfo.CollectionTime:O}: {staticInfo.Info.Name}, total capacity {staticInfo.Info.TotalCapacityInBytes} bytes, maximum {staticInfo.Info.MaxSupportedMemoryInKilobytes} KB");

IMemoryDynamicInfoRetriever dynamicRetriever = new MemoryDynamicInfoRetriever(log);
// Init must run before sampling, because the tests expect GetMemoryDynamicInfo to throw
// DtpException without it.
dynamicRetriever.Init();
for (var sample = 0; sample < 3; sample++)
{
    // The PDH rate counters report change per second between the last two samples.
    Thread.Sleep(1000);
    var (info, time) = dynamicRetriever.GetMemoryDynamicInfo();
    Console.WriteLine($"{time:O}: available {info.AvailableMemoryInBytes} bytes, free {info.FreeMemoryInKiloBytes} KB, {info.PagesPerSecond} pages/sec, {info.PageFaultsPerSecond} page faults/sec");
}
