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
        retriever.GetAllProcessInformation();
        using var child = Process.Start("sleep", "30");

        Assert.Equal("sleep", Find(retriever, child.Id)?.Name);
        child.Kill();
        child.WaitForExit();
        Assert.Null(Find(retriever, child.Id));
    }

    [Fact]
    public void DisposeFreesTheCounters()
    {
        var retriever = NewRetriever();
        Assert.NotNull(Own(retriever).ElapsedTimeInSeconds);

        retriever.Dispose();
        Assert.Null(Own(retriever).ElapsedTimeInSeconds);
    }
}
