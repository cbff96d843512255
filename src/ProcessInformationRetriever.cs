/*
 * Collects per-process performance data on Windows by pairing Performance Data Helper counters
 * from the "Process" category with details read from each process's executable, plus network byte
 * totals taken from ETW network trace events. The constructor opens two queries and starts an
 * asynchronous first pass: one query holds an "ID Process" counter per instance name to map
 * instances to PIDs, the other holds the metric counters of each tracked process.
 * GetAllProcessInformation waits for that pass, then, under a semaphore, refreshes the
 * instance-to-PID map, adds and drops tracked processes, samples the metrics, and attaches the
 * network totals before clearing them. Activate and Deactivate attach and detach the network
 * handler, and Dispose releases every counter and query.
 */
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Plugins.SystemNotification;
using Torritix.TechHub.Plugins.SystemNotification.ETW.Events;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Builds process records lazily: a record is created once per instance name and PID pair and
    /// is reused on each refresh for as long as that pair is still reported.
    /// </summary>
    public class ProcessInformationRetriever : DebugExProperty, IProcessInformationRetriever, IDisposable
    {
        /// <summary>
        /// Category used for both the PID counters and the metric counters.
        /// </summary>
        private const string PerformanceCategoryName = "Process";

        private readonly IDtpLog _log;
        private readonly ISystemNotificationSupport _sns;

        /// <summary>
        /// Keyed by instance name and PID together, so an instance name that now reports a
        /// different PID is treated as a new process and the old entry is dropped.
        /// </summary>
        private Dictionary<(string name, int pid), ProcessInformationExtension> _allProcessEx = [];
        /// <summary>
        /// Holds one "ID Process" counter per live instance name, all created on _pidQuery; the key
        /// set is brought in line with the current instance names on each refresh.
        /// </summary>
        private Dictionary<string, IPdhCounter> _allProcessIdCounter = [];

        /// <summary>
        /// Holds the metric counters of all tracked processes, so a single CollectData call samples
        /// every one of them.
        /// </summary>
        private IPdhQuery _query;
        /// <summary>
        /// Set to null if instance names cannot be read during the first pass, after which every
        /// refresh finds no instances and returns an empty list.
        /// </summary>
        private IPdhQuery _pidQuery;
        /// <summary>
        /// GetAllProcessInformation and Dispose both wait on this before touching the dictionaries
        /// it fills.
        /// </summary>
        private Task _initialTask;

        /// <summary>
        /// Written from the ETW handler and read and cleared by GetAllProcessInformation, so every
        /// access locks on this dictionary.
        /// </summary>
        private readonly Dictionary<string, NetworkCounterData> _processNetworkCounterData = [];

        /// <summary>
        /// A count of one serializes refreshes and disposal.
        /// </summary>
        private readonly SemaphoreSlim _sem = new(1);
        /// <summary>
        /// The first pass waits this long after its metric sample, so the first refresh samples at
        /// least a second later.
        /// </summary>
        private readonly TimeSpan MinimalPerformanceSampleTime = TimeSpan.FromSeconds(1);

        // Tracking timestamp of last sample for rate calculations.
        private DateTime _lastSampleTimestamp = DateTime.MinValue;

        /// <summary>
        /// The first pass starts here, and Task.Yield lets the constructor return before counter
        /// enumeration runs.
        /// </summary>
        public ProcessInformationRetriever(IDtpLog log, ISystemNotificationSupport sns) : base(log)
        {
            _log = log;
            _sns = sns;
            _query = PdhQuery.OpenQuery();
            _pidQuery = PdhQuery.OpenQuery();
            _initialTask = InitialDataCollectAsync();
        }

        /// <summary>
        /// Failures, including a missing notification service, are logged rather than thrown.
        /// </summary>
        public void Activate()
        {
            try
            {
                // Throwing here sends the missing-service case down the same logging path as a
                // failed registration.
                if (_sns == null)
                {
                    throw new Exception("System Notification Support is N/A");
                }
                _sns.RegisterEvent<NetworkTraceEvent>(OnProcessNetworkDataEvent);
                _log.Debug("ProcessInformationRetriever: event handler is added to ETW session");
            }
            catch (Exception ex)
            {
                _log.Error("ProcessInfoPlugin: failed to register NetworkTraceEvent").Debug(ex);
            }
        }

        public void Deactivate()
        {
            try
            {
                if (_sns == null)
                {
                    throw new Exception("System Notification Support is N/A");
                }
                _sns.DeregisterEvent<NetworkTraceEvent>(OnProcessNetworkDataEvent);
                _log.Debug("ProcessInformationRetriever: event handler is removed from ETW session");
            }
            catch (Exception ex)
            {
                _log.Error("ProcessInformationRetriever: failed to deregister NetworkTraceEvent").Debug(ex);
            }
        }
        /// <summary>
        /// Runs on the event source's thread and adds each event's byte counts to running totals
        /// per process name.
        /// </summary>
        private void OnProcessNetworkDataEvent(NetworkTraceEvent etwData)
        {
            if (etwData is null)
            {
                _log.Error("OnProcessNetworkDataEvent: EventTraceWindowsArgs is null");
                return;
            }

            // Events are dropped only when neither direction carries bytes, or when they have no
            // process name.
            if ((etwData.RecievedTotalInBytes <= 0 && etwData.SentTotalInBytes <= 0) ||
                string.IsNullOrEmpty(etwData.ProcessName))
            {
                return;
            }

            try
            {
                // Accumulate network statistics for the process
                lock (_processNetworkCounterData)
                {
                    // NetworkCounterData is a record (a reference type), so an existing entry is
                    // updated in place; the store below is what adds a new one. Example: two
                    // events of 100 and 50 received bytes give a total of 150.
                    var current = _processNetworkCounterData.TryGetValue(
                                                            etwData.ProcessName,
                                                            out NetworkCounterData value) ? value : new NetworkCounterData();

                    current.RecievedTotalInBytes += (ulong)etwData.RecievedTotalInBytes;
                    current.SentTotalInBytes += (ulong)etwData.SentTotalInBytes;

                    _processNetworkCounterData[etwData.ProcessName] = current;

                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to trace counter data.Exception")
                    .Debug(ex);
            }
        }

        /// <summary>
        /// Called after each refresh, so the totals cover only the time since the previous
        /// GetAllProcessInformation call.
        /// </summary>
        public void ResetNetworkCounterData()
        {
            lock (_processNetworkCounterData)
            {
                _processNetworkCounterData.Clear();
            }
        }


        /// <summary>
        /// Tries the native image path first and returns once version data is read from that file;
        /// if opening the process or reading its path fails, it falls back to Process.MainModule.
        /// </summary>
        private void GetModuleInfo(Process process, Datatypes.ProcessInformation procInfo)
        {
            // Fallback that reads the same fields from the managed process object; its own
            // failures are only logged, leaving the fields unset.
            void GetModuleInfoFromManagedStack()
            {
                try
                {
                    _log.Debug($"instead, try using System.Diagnostics.Process stack to retrieve module info...");
                    // Reading MainModule can throw for processes this account cannot inspect,
                    // which the catch below logs.
                    ProcessModule? mainModule = process.MainModule;
                    procInfo.ModulePath = mainModule?.FileName;
                    (procInfo.ProductVersion, string error) = FileVersionInfoHelper.GetProductVersion(mainModule?.FileName);
                    if (!string.IsNullOrEmpty(error)) {
                        _log.Error($"failed to get product version").Debug("GetModuleInfo: " + error);
                    }
                    procInfo.FileDescription = mainModule?.FileVersionInfo?.FileDescription;
                    procInfo.FileVersion = mainModule?.FileVersionInfo?.FileVersion;
                    procInfo.ProductName = mainModule?.FileVersionInfo?.ProductName;
                }
                catch (Exception ex)
                {
                    _log.Error($"failed to access process' MainModule property").Debug($"pid: {process.Id}, reason: {ex})");
                }
            }

            // Only limited query rights are requested, which is all QueryFullProcessImageName
            // needs.
            nint handle = PInvoke.Kernel32.OpenProcess(PInvoke.Kernel32.ProcessAccess.PROCESS_QUERY_LIMITED_INFORMATION, false, process.Id);
            if (handle != IntPtr.Zero)
            {
                try
                {
                    // bufLen is the buffer capacity on input and the number of characters written
                    // on output, so ToString(0, bufLen) returns exactly the path.
                    int bufLen = 1024;
                    StringBuilder textBuf = new(bufLen);
                    if (PInvoke.Kernel32.QueryFullProcessImageName(handle, 0, textBuf, ref bufLen))
                    {
                        string path = textBuf.ToString(0, bufLen);
                        procInfo.ModulePath = path;
                        try
                        {
                            (procInfo.ProductVersion, string error) = FileVersionInfoHelper.GetProductVersion(path);
                            if (!string.IsNullOrEmpty(error))
                            {
                                _log.Error($"failed to get product version").Debug("GetModuleInfo: " + error);
                            }
                            procInfo.FileDescription = FileVersionInfo.GetVersionInfo(path).FileDescription;
                            procInfo.FileVersion = FileVersionInfo.GetVersionInfo(path).FileVersion;
                            procInfo.ProductName = FileVersionInfo.GetVersionInfo(path).ProductName;
                            // Returning here skips the managed fallback, and the finally block
                            // still closes the handle.
                            return;
                        }
                        catch (Exception ex)
                        {
                            _log.Error($"failed to find file").Debug($"path: {path}, reason: {ex}");
                            // When the path is known but its file cannot be read, the method
                            // returns without trying the fallback.
                            return;
                        }
                    }
                    else
                    {
                        // Read right after the failed call so that no later call replaces the
                        // error code.
                        int errCode = Marshal.GetLastPInvokeError();
                        _log.Error("failed to read process' module info").Debug($"pid: {process.Id}, error code: {errCode}");
                    }
                }
                finally
                {
                    // Closes the handle on every path once it has been opened, including the early
                    // returns.
                    PInvoke.Kernel32.CloseHandle(handle);
                }
            }
            else
            {
                int errCode = Marshal.GetLastPInvokeError();
                _log.Error("failed to open process").Debug($"pid: {process.Id}, error code: {errCode}");
            }

            GetModuleInfoFromManagedStack();
        }

        /// <summary>
        /// "_Total" is the sum over all instances and is not a process, so it is excluded; a null
        /// _pidQuery gives an empty set.
        /// </summary>
        private HashSet<string> GetAllInstanceNames()
        {
            return _pidQuery?
                .GetInstanceNames(PerformanceCategoryName)
                .Where(n => n != "_Total")
                .ToHashSet()
                ?? [];
        }

        /// <summary>
        /// First pass: creates PID counters, builds records for every instance found, and takes the
        /// first metric sample so the first refresh can compute rates and an interval.
        /// </summary>
        private async Task InitialDataCollectAsync()
        {
            // Forces the rest of the method to run asynchronously, away from the constructor's
            // thread.
            await Task.Yield();

            HashSet<string> allInstNames;
            try
            {
                allInstNames = GetAllInstanceNames();
            }
            catch (Exception ex)
            {
                _log.Error(ex, "failed to get instance names of performance counters");
                // With the PID query gone, later calls see no instances and report no processes.
                _pidQuery = null;
                try
                {
                    using DisposableEnumerable<IManagementObjectHelper> wmiInfos = new SmarterWmiHelper2(@"root\cimv2", "Win32_Process").Get();
                    const int maxLogChars = 1024;
                    var joined = string.Join(", ", wmiInfos.Select(obj => obj.GetValueOrDefault<string>("Name")));
                    if (joined.Length > maxLogChars)
                    {
                        // Cuts the text to 1021 characters plus "...", so the logged list is at
                        // most 1024 characters.
                        joined = joined[..(maxLogChars - 3)] + "...";
                    }
                    _log.Debug("all process names from WMI: " + joined);
                }
                catch (Exception ex2)
                {
                    _log.Error(ex2, "failed to query Win32_Process from WMI");
                }
                return;
            }

            foreach (var name in allInstNames)
            {
                try
                {
                    // A failure here skips only this instance; the next refresh tries to create
                    // its counter again.
                    var counter = _pidQuery!.CreateCounter(PerformanceCategoryName, "ID Process", name);
                    _allProcessIdCounter.Add(name, counter);
                }
                catch (Exception e)
                {
                    _log.Error("failed to create PID counter").Debug(e.Message);
                }
            }

            try
            {
                // PID counters are raw values, so one collection is enough to read them; if it
                // fails, the pass stops before taking the first metric sample.
                _pidQuery!.CollectData();
            }
            catch (Exception e)
            {
                _log.Error(e, "failed to collect counter data");
                return;
            }

            // PIDs should be immediately available
            foreach (var (name, counter) in _allProcessIdCounter)
            {
                try
                {
                    int pid = counter.ReadValue<int>();
                    ProcessInformationExtension procEx = BuildProcessInformationExtension(name, pid);
                    if (procEx != null)
                    {
                        // Indexer assignment, so a repeated key overwrites instead of throwing.
                        _allProcessEx[(name, pid)] = procEx;
                    }
                }
                catch (Exception e)
                {
                    _log.Error("failed to read counter for PID").Debug(e.Message);
                    continue;
                }
            }

            // It takes some time for data collection for the first time
            try
            {
                _query!.CollectData();
                // Records when the first sample was taken, so the first refresh gets a sampling
                // interval.
                _lastSampleTimestamp = DateTime.Now;
            }
            catch
            {
                _log.Error("failed to collect query data");
            }
            // Keeps the task incomplete for the minimum sample time, so callers waiting on it
            // cannot sample sooner.
            await Task.Delay(MinimalPerformanceSampleTime);
        }

        /// <summary>
        /// Blocks until the first pass is done, and throws if the PID counters cannot be collected;
        /// other failures are logged and yield null fields or missing entries.
        /// </summary>
        public List<Datatypes.ProcessInformation> GetAllProcessInformation()
        {
            _initialTask.Wait();

            using var _ = _sem.DisposableWait();

            // Get new instance names
            var allInstNames = GetAllInstanceNames();

            // Remove counters of instances that no longer exist
            foreach (var name in _allProcessIdCounter.Keys.ToArray())
            {
                // Instances that vanished have their counters disposed before removal; ToArray
                // avoids changing the dictionary while it is being enumerated.
                if (!allInstNames.Contains(name))
                {
                    _allProcessIdCounter[name].Dispose();
                    _allProcessIdCounter.Remove(name);
                }
            }

            foreach (var name in allInstNames)
            {
                if (!_allProcessIdCounter.ContainsKey(name))
                {
                    try
                    {
                        var counter = _pidQuery!
                            .CreateCounter(PerformanceCategoryName, "ID Process", name);
                        _allProcessIdCounter.Add(name, counter);
                    }
                    catch (Exception e)
                    {
                        _log.Error("failed to create PID counter").Debug(e.Message);
                    }
                }
            }

            try
            {
                // If this throws, the method exits before any tracked process is marked, added or
                // removed.
                _pidQuery?.CollectData();
            }
            catch (Exception e)
            {
                throw new Exception("failed to collect data for PID counters: " + e.Message);
            }

            // Deactivate all existing processes
            foreach (var (_, ex) in _allProcessEx)
            {
                // Mark step: every record is marked inactive here, and only the ones whose name
                // and PID are read again below are marked active.
                ex.IsActiveProcess = false;
            }

            int nAdded = 0;

            // Gather active processes and add new ones
            foreach (var (name, counter) in _allProcessIdCounter)
            {
                int pid;
                try
                {
                    pid = counter.ReadValue<int>();
                }
                catch (Exception e)
                {
                    _log.Error("failed to read counter for PID").Debug(e.Message);
                    continue;
                }

                (string, int) tuple = (name, pid);
                // Example: if instance "app#1" was PID 400 and now reads 512, the lookup misses, a
                // new record is built for (app#1, 512), and the old (app#1, 400) entry stays
                // inactive and is removed below.
                if (_allProcessEx.TryGetValue(tuple, out var procEx))
                {
                    // Found existing process
                    procEx.IsActiveProcess = true;
                }
                else
                {
                    try
                    {
                        var newProcEx = BuildProcessInformationExtension(name, pid);
                        if (newProcEx != null)
                        {
                            _allProcessEx.Add(tuple, newProcEx);
                            ++nAdded;
                        }
                    }
                    catch (Exception e)
                    {
                        _log.Error("failed to read process info form PID").Debug(e.Message);
                    }
                }
            }
            int oldCount = _allProcessEx.Count;
            // Sweep step: inactive records are disposed inside the filter as ToDictionary
            // enumerates it, and a new dictionary replaces the old one.
            _allProcessEx = _allProcessEx
                .Where(pair =>
                {
                    ProcessInformationExtension procEx = pair.Value;
                    bool isActive = procEx.IsActiveProcess;
                    if (!isActive)
                    {
                        procEx.Dispose();
                    }
                    return isActive;
                })
                .ToDictionary(pair => pair.Key, pair => pair.Value);
            // Counts only removals, because records added in this call are all active.
            int nRemoved = oldCount - _allProcessEx.Count;
            _log.Debug($"{nAdded} new processes were recorded; {nRemoved} processes were removed from records");

            try
            {
                // Samples all metric counters, including those of processes added in this call; a
                // failure is only logged.
                _query!.CollectData();
            }
            catch (Exception e)
            {
                _log.Error(e, "failed to collect query data");
            }

            // Calculate timestamp and interval since last sample
            DateTime sampleTimestamp = DateTime.Now;
            // If the core count is not positive, the CPU share and processor time become null.
            int? cpuCount = Environment.ProcessorCount > 0 ? Environment.ProcessorCount : null;
            // Null when there is no earlier sample or the clock moved backwards; otherwise it is
            // the seconds since the last sample, e.g. 2.5.
            float? samplingInterval = _lastSampleTimestamp != DateTime.MinValue && _lastSampleTimestamp < sampleTimestamp
                ? (float)(sampleTimestamp - _lastSampleTimestamp).TotalSeconds
                : null;

            foreach (var procEx in _allProcessEx.Values)
            {
                Datatypes.ProcessInformation procInfo = procEx.ProcInfo;

                // Returns null when the counter was never created or reading it raises a
                // Win32Exception; InvalidValueException is treated as a value not yet available
                // and is not logged.
                float? ReadFromCounter(string pcName)
                {
                    try
                    {
                        return procEx.PerfCounters.TryGetValue(pcName, out IPdhCounter counter) ? counter.ReadValue<float>() : null;
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        if (ex is not PdhCounter.InvalidValueException)
                        {
                            _log.Error("Failure during the collection of Process information.").Debug(ex, $"Failed to retrieve from PerformanceCounter: {pcName} for process {procInfo.Name}");
                        }
                        return null;
                    }
                }

                // ProcessorTime is a raw value retrieved from Windows System Monitor
                // Dividing by the number of CPU cores to normalize the data (Relative part of the process in overall cpu work.)
                // Dividing by 100 turns the percentage into a fraction, which is scaled by the sampling interval to get seconds.
                float? cpu = ReadFromCounter("% Processor Time");
                // Example: 200% on 8 cores gives 200 / 8 / 100 = 0.25, and with a 2 s interval the
                // processor time is 0.5 s; a null in any operand makes the result null.
                float? cpuShare = cpu / cpuCount / 100;
                procInfo.ProcessorTimeInSeconds = cpuShare * samplingInterval;

                procInfo.ElapsedTimeInSeconds = ReadFromCounter("Elapsed Time");
                procInfo.DataBytesPerSec = ReadFromCounter("IO Data Bytes/sec");
                // The nullable casts drop any fractional part of the float reading.
                procInfo.PagedPoolBytes = (ulong?)ReadFromCounter("Pool Paged Bytes");
                procInfo.PoolNonpagedBytes = (ulong?)ReadFromCounter("Pool Nonpaged Bytes");
                procInfo.WorkingSetPrivateInBytes = (ulong?)ReadFromCounter("Working Set - Private");
                // adding sampling interval to process information
                procInfo.SamplingIntervalInSeconds = samplingInterval;

                // Retrieve network counter data from our dictionary
                lock (_processNetworkCounterData)
                {
                    // Looks totals up by "Process_" plus the PID, so totals stored under any other
                    // key are not attached.
                    string processKey = $"Process_{procInfo.ProcessId}";
                    // Cleared first so a process with no entry reports null rather than the
                    // previous interval's totals.
                    procInfo.NetworkReceivedTotalInBytes = procInfo.NetworkSentTotalInBytes = null;
                    if (_processNetworkCounterData.TryGetValue(processKey, out NetworkCounterData networkCounterData))
                    {
                        procInfo.NetworkReceivedTotalInBytes = networkCounterData.RecievedTotalInBytes;
                        procInfo.NetworkSentTotalInBytes = networkCounterData.SentTotalInBytes;
                    }
                }
            }

            // Reset network counter data after reading
            ResetNetworkCounterData();

            // Update last sample timestamp
            _lastSampleTimestamp = sampleTimestamp;

            // Returns one entry per tracked process that is still active.
            return [.. _allProcessEx.Values.Select(ex => ex.ProcInfo)];
        }

        /// <summary>
        /// Returns null when the PID no longer maps to a readable process, so no key is stored and
        /// the instance is tried again on the next refresh.
        /// </summary>
        private ProcessInformationExtension BuildProcessInformationExtension(string instName, int pid)
        {
            // Marked active from the start, so a record added during a refresh survives that
            // refresh's sweep.
            ProcessInformationExtension procEx = new() { IsActiveProcess = true };

            try
            {
                // Throws if no process has this PID, for example when it exited after its counter
                // was read.
                var process = Process.GetProcessById(pid);
                procEx.ProcInfo = new()
                {
                    ProcessId = (uint)pid,
                    Name = process.ProcessName,
                };
                GetModuleInfo(process, procEx.ProcInfo);
            }
            catch (Exception ex)
            {
                _log.Error("Failure during the collection of Process information.").Debug(ex);
                return null;
            }

            // A metric counter that cannot be created is left out of PerfCounters, so
            // ReadFromCounter returns null for it.
            void CreatePerfCounter(string pcName)
            {
                try
                {
                    procEx.PerfCounters.Add(pcName, _query!.CreateCounter(PerformanceCategoryName, pcName, instName));
                }
                catch (Exception e)
                {
                    _log.Error("failed to create Performance Counter").Debug($"domain: {PerformanceCategoryName}, counter: {pcName}, instance: {instName}, reason: {e.Message}");
                }
            }

            CreatePerfCounter("% Processor Time");
            CreatePerfCounter("Elapsed Time");
            CreatePerfCounter("IO Data Bytes/sec");
            CreatePerfCounter("Pool Paged Bytes");
            CreatePerfCounter("Pool Nonpaged Bytes");
            CreatePerfCounter("Working Set - Private");

            return procEx;
        }

        /// <summary>
        /// Waits for the first pass and takes the semaphore, so no refresh is changing the
        /// dictionaries during cleanup.
        /// </summary>
        public void Dispose()
        {
            // The initial collection may still be adding counters, so it is waited for first.
            _initialTask.Wait();
            using var _ = _sem.DisposableWait();

            foreach (var procEx in _allProcessEx.Values)
            {
                // Disposes each tracked process's metric counters before the query that owns them.
                procEx.Dispose();
            }
            _query?.Dispose();
            // PID counters are disposed before their query, in the same order as the metric
            // counters above.
            _allProcessIdCounter.Values.ForEach(counter => counter.Dispose());
            _pidQuery?.Dispose();
        }

        /// <summary>
        /// Pairs the reported data with the metric counters of one tracked process and with the
        /// flag used by the mark-and-sweep refresh.
        /// </summary>
        private class ProcessInformationExtension : IDisposable
        {
            public Datatypes.ProcessInformation ProcInfo;

            public readonly Dictionary<string, IPdhCounter> PerfCounters = [];

            /// <summary>
            /// Set false at the start of each refresh and true again when its name and PID are read
            /// back.
            /// </summary>
            public bool IsActiveProcess;

            public void Dispose()
            {
                // Disposes only the counters; ProcInfo stays readable after disposal.
                PerfCounters.Values.ForEach(counter =>
                {
                    counter.Dispose();
                });
            }
        }
        /// <summary>
        /// A record type, so the stored instance is mutated in place; totals are unsigned 64-bit
        /// byte counts.
        /// </summary>
        private record NetworkCounterData
        {
            public ulong RecievedTotalInBytes;
            public ulong SentTotalInBytes;
        }
    }
}
