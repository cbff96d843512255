/*
 * Runs the retriever against this machine's live processes and the stub ETW session. Each test
 * builds a retriever over a shared StringWriter log and session, takes snapshots, raises network
 * events and checks the figures or the logged lines. Events are named Process_<pid>, and snapshot
 * entries are found by PID, mostly the test's own.
 */
using System.Diagnostics;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.Datatypes;
using Torritix.TechHub.Plugins.SystemNotification.ETW;
using Torritix.TechHub.Plugins.SystemNotification.ETW.Events;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Xunit;

public class ProcessInformationRetrieverTests
{
    private readonly StringWriter _log = new();
    private readonly EtwSession _session = new();

    /// <summary>
    /// Without a session the retriever gets null support, which the logging test uses to reach the
    /// register and deregister failure paths.
    /// </summary>
    private ProcessInformationRetriever NewRetriever(bool withSession = true) =>
        new(new TextWriterLog(_log), withSession ? _session : null);

    private static ProcessInformation Find(IProcessInformationRetriever retriever, int pid) =>
        retriever.GetAllProcessInformation().SingleOrDefault(p => p.ProcessId == pid);

    private static ProcessInformation Own(IProcessInformationRetriever retriever) => Find(retriever, Environment.ProcessId);

    private void Raise(long received, long sent, string name = null) => _session.Raise(new NetworkTraceEvent
    {
        ProcessName = name ?? $"Process_{Environment.ProcessId}",
        RecievedTotalInBytes = received,
        SentTotalInBytes = sent,
    });

    [Fact]
    public void SnapshotHoldsOwnProcessWithItsFigures()
    {
        using var retriever = NewRetriever();
        ProcessInformation own = Own(retriever);

        Assert.Equal(Process.GetCurrentProcess().ProcessName, own.Name);
        Assert.Equal(Environment.ProcessPath, own.ModulePath);
        Assert.True(own.ElapsedTimeInSeconds > 0);
        Assert.True(own.WorkingSetPrivateInBytes > 0);
        Assert.True(own.SamplingIntervalInSeconds > 0);
        Assert.NotNull(own.ProcessorTimeInSeconds);
    }

    [Fact]
    public void SnapshotAddsStartedProcessAndDropsExitedOne()
    {
        using var retriever = NewRetriever();
        // A first snapshot is taken before the child starts, so a later call has to pick the child
        // up.
        retriever.GetAllProcessInformation();
        using var child = Process.Start("sleep", "30");

        Assert.Equal("sleep", Find(retriever, child.Id)?.Name);
        child.Kill();
        // Waiting for exit makes sure the process is gone before the next snapshot, which must
        // then no longer list that PID.
        child.WaitForExit();
        Assert.Null(Find(retriever, child.Id));
    }

    [Fact]
    public void NetworkTotalsGoToTheNextSnapshotOnlyWhileActive()
    {
        using var retriever = NewRetriever();
        retriever.Activate();
        Raise(100, 10);
        Raise(50, 0);
        // An event with an empty name reaches no process: 150 is 100 plus 50, and the 5 is not
        // counted.
        Raise(5, 5, name: "");

        ProcessInformation first = Own(retriever);
        Assert.Equal(150UL, first.NetworkReceivedTotalInBytes);
        Assert.Equal(10UL, first.NetworkSentTotalInBytes);

        // Each snapshot takes the totals gathered since the previous one. A 0/0 event after the
        // first snapshot leaves both totals null, so nothing carries over and zero reads as null.
        Raise(0, 0);
        ProcessInformation second = Own(retriever);
        Assert.Null(second.NetworkReceivedTotalInBytes);
        Assert.Null(second.NetworkSentTotalInBytes);

        retriever.Deactivate();
        // Once the retriever is deactivated, raised events no longer reach it.
        Raise(100, 5);
        Assert.Null(Own(retriever).NetworkReceivedTotalInBytes);
    }

    [Fact]
    public void MissingSupportAndNullEventAreLoggedNotThrown()
    {
        using (var withoutSupport = NewRetriever(withSession: false))
        {
            withoutSupport.Activate();
            withoutSupport.Deactivate();
        }
        using var retriever = NewRetriever();
        retriever.Activate();
        _session.Raise<NetworkTraceEvent>(null);

        string log = _log.ToString();
        Assert.Contains("ERROR ProcessInfoPlugin: failed to register NetworkTraceEvent", log);
        Assert.Contains("ERROR ProcessInformationRetriever: failed to deregister NetworkTraceEvent", log);
        Assert.Contains("ERROR OnProcessNetworkDataEvent: EventTraceWindowsArgs is null", log);
    }

    [Fact]
    public void DisposeClosesTheQueries()
    {
        var retriever = NewRetriever();
        Assert.NotNull(Own(retriever).ElapsedTimeInSeconds);

        retriever.Dispose();
        // Assert.Throws matches the exact type, so the retriever must throw a plain Exception
        // here, not a subclass.
        var closed = Assert.Throws<Exception>(() => retriever.GetAllProcessInformation());
        Assert.StartsWith("failed to collect data for PID counters", closed.Message);
    }
}
