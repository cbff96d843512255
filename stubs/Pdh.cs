// Stand-in for the host SDK's wrapper of the Windows PDH performance counters: the "Process" category
// alone, read from this machine's /proc and System.Diagnostics.Process. Instances are named by process
// name and, where a name repeats, in PID order as name, name#1, name#2, the way Windows names them.
using System.ComponentModel;
using System.Diagnostics;

namespace Torritix.TechHub.Common.Utilities
{
    public interface IPdhQuery : IDisposable
    {
        IEnumerable<string> GetInstanceNames(string category);
        IPdhCounter CreateCounter(string category, string counter, string instance);
        void CollectData();
    }

    public interface IPdhCounter : IDisposable
    {
        T ReadValue<T>();
    }

    public class PdhQuery : IPdhQuery
    {
        internal readonly List<PdhCounter> Counters = [];
        private bool _closed;

        public static IPdhQuery OpenQuery() => new PdhQuery();

        public IEnumerable<string> GetInstanceNames(string category) => ProcessIdsByInstance(category).Keys;

        /// <summary>As in PDH, a counter for an instance that doesn't exist is added, and reads as invalid.</summary>
        public IPdhCounter CreateCounter(string category, string counter, string instance)
        {
            ProcessCategoryOnly(category);
            var created = new PdhCounter(this, counter, instance);
            lock (Counters)
            {
                Counters.Add(created);
            }
            return created;
        }

        /// <summary>Maps each counter's instance to its PID at this moment and samples it.</summary>
        public void CollectData()
        {
            if (_closed)
            {
                throw new Win32Exception("the query is closed");
            }
            Dictionary<string, int> pids = ProcessIdsByInstance(PdhCounter.ProcessCategory);
            lock (Counters)
            {
                Counters.ForEach(counter => counter.Sample(pids.TryGetValue(counter.Instance, out int pid) ? pid : null));
            }
        }

        public void Dispose()
        {
            _closed = true;
            lock (Counters)
            {
                Counters.Clear();
            }
        }

        private static void ProcessCategoryOnly(string category)
        {
            if (category != PdhCounter.ProcessCategory)
            {
                throw new Win32Exception($"no such performance object: {category}");
            }
        }

        private static Dictionary<string, int> ProcessIdsByInstance(string category)
        {
            ProcessCategoryOnly(category);
            var pids = new Dictionary<string, int>();
            var seen = new Dictionary<string, int>();
            foreach (Process process in Process.GetProcesses().OrderBy(p => p.Id))
            {
                using (process)
                {
                    int repeat = seen.GetValueOrDefault(process.ProcessName);
                    seen[process.ProcessName] = repeat + 1;
                    pids[repeat == 0 ? process.ProcessName : $"{process.ProcessName}#{repeat}"] = process.Id;
                }
            }
            return pids;
        }
    }

    public class PdhCounter : IPdhCounter
    {
        internal const string ProcessCategory = "Process";

        /// <summary>The counter has no valid value at the last collect.</summary>
        public class InvalidValueException(string message) : Win32Exception(message);

        // Per counter: whether it is a rate of the figure per second, and how the figure is read.
        private static readonly Dictionary<string, (bool isRate, Func<int, double?> read)> Figures = new()
        {
            ["ID Process"] = (false, pid => pid),
            ["Elapsed Time"] = (false, pid => (DateTime.Now - ReadProcess(pid, p => p.StartTime)).TotalSeconds),
            ["Working Set - Private"] = (false, pid => SumOfFields($"/proc/{pid}/status", 1024, "RssAnon:")),
            ["Pool Nonpaged Bytes"] = (false, pid => SumOfFields($"/proc/{pid}/status", 1024, "VmPTE:")),
            ["Pool Paged Bytes"] = (false, pid => null), // Linux has no such figure
            ["% Processor Time"] = (true, pid => ReadProcess(pid, p => p.TotalProcessorTime).TotalSeconds * 100),
            ["IO Data Bytes/sec"] = (true, pid => SumOfFields($"/proc/{pid}/io", 1, "rchar:", "wchar:")),
        };

        private readonly PdhQuery _query;
        private readonly string _name;
        private readonly (bool isRate, Func<int, double?> read) _figure;
        private (int pid, double value, long timestamp)? _last, _previous;
        private bool _closed;

        internal PdhCounter(PdhQuery query, string name, string instance)
        {
            if (!Figures.TryGetValue(name, out _figure))
            {
                throw new Win32Exception($"no such counter: {ProcessCategory}\\{name}");
            }
            _query = query;
            _name = name;
            Instance = instance;
        }

        internal string Instance { get; }

        internal void Sample(int? pid)
        {
            double? value = null;
            try
            {
                value = pid is int id ? _figure.read(id) : null;
            }
            catch (Exception)
            {
                // The process exited, or the figure can't be read: it reads as invalid.
            }
            _previous = _last;
            _last = value is double figure ? (pid.Value, figure, Stopwatch.GetTimestamp()) : null;
        }

        public T ReadValue<T>()
        {
            if (_closed)
            {
                throw new Win32Exception("the counter is closed");
            }
            if (_last is not { } last)
            {
                throw new InvalidValueException($"{_name}({Instance}) has no value");
            }
            double value = last.value;
            if (_figure.isRate)
            {
                if (_previous is not { } previous || previous.pid != last.pid || previous.timestamp == last.timestamp)
                {
                    throw new InvalidValueException($"{_name}({Instance}) has no two samples of one process");
                }
                value = (last.value - previous.value) / Stopwatch.GetElapsedTime(previous.timestamp, last.timestamp).TotalSeconds;
            }
            return (T)Convert.ChangeType(value, typeof(T));
        }

        public void Dispose()
        {
            _closed = true;
            lock (_query.Counters)
            {
                _query.Counters.Remove(this);
            }
        }

        private static TResult ReadProcess<TResult>(int pid, Func<Process, TResult> read)
        {
            using Process process = Process.GetProcessById(pid);
            return read(process);
        }

        // Adds up the numbers after the named fields of a /proc file, times scale; null where none is there.
        private static double? SumOfFields(string path, double scale, params string[] fields)
        {
            var values = File.ReadLines(path)
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(words => words.Length > 1 && fields.Contains(words[0]))
                .Select(words => double.Parse(words[1]) * scale)
                .ToList();
            return values.Count > 0 ? values.Sum() : null;
        }
    }
}
