// The host's part: loads the plug-in with a log on stderr and the ETW-session stand-in, raises one
// network event per stdin line "<process name> <received bytes> <sent bytes>", and prints a snapshot.
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.SystemNotification.ETW;
using Torritix.TechHub.Plugins.SystemNotification.ETW.Events;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

var session = new EtwSession();
// The log goes to stderr, so stdout carries only the snapshot lines.
using var retriever = new ProcessInformationRetriever(new TextWriterLog(Console.Error), session);
// Activate registers for network events; only events raised while the retriever is active reach a
// snapshot.
retriever.Activate();

// Input is read only when redirected, so an interactive run prints the snapshot at once.
if (Console.IsInputRedirected)
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A line needs exactly three words with whole numbers in the last two; "app 100" or "app
        // 1.5 2" is skipped.
        if (words.Length == 3 && long.TryParse(words[1], out long received) && long.TryParse(words[2], out long sent))
        {
            // Raise calls the handler synchronously, so every line is counted before the snapshot
            // below.
            session.Raise(new NetworkTraceEvent { ProcessName = words[0], RecievedTotalInBytes = received, SentTotalInBytes = sent });
        }
        else
        {
            Console.Error.WriteLine($"skipped, not '<process name> <received bytes> <sent bytes>': {line}");
        }
    }
}

// A null figure prints as nothing after its "=".
foreach (var p in retriever.GetAllProcessInformation().OrderBy(p => p.ProcessId))
{
    Console.WriteLine($"{p.ProcessId} {p.Name} path={p.ModulePath} productVersion={p.ProductVersion} " +
        $"fileDescription={p.FileDescription} fileVersion={p.FileVersion} productName={p.ProductName} " +
        $"cpuSeconds={p.ProcessorTimeInSeconds} elapsedSeconds={p.ElapsedTimeInSeconds} ioBytesPerSec={p.DataBytesPerSec} " +
        $"pagedPoolBytes={p.PagedPoolBytes} nonpagedPoolBytes={p.PoolNonpagedBytes} privateWorkingSetBytes={p.WorkingSetPrivateInBytes} " +
        $"networkReceivedBytes={p.NetworkReceivedTotalInBytes} networkSentBytes={p.NetworkSentTotalInBytes} samplingIntervalSeconds={p.SamplingIntervalInSeconds}");
}

retriever.Deactivate();
