// Stand-in for the host SDK's WMI helper: Win32_Process alone, one object per process running on
// this machine, read through System.Diagnostics.Process.
using System.Collections;
using System.Diagnostics;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;

namespace Torritix.TechHub.Common.Utilities
{
    public interface IManagementObjectHelper : IDisposable
    {
        T GetValueOrDefault<T>(string propertyName);
    }

    /// <summary>A list whose disposal disposes its items.</summary>
    public class DisposableEnumerable<T>(IReadOnlyList<T> items) : IEnumerable<T>, IDisposable where T : IDisposable
    {
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() => items.ForEach(item => item.Dispose());
    }

    public class SmarterWmiHelper2(string scope, string className)
    {
        public DisposableEnumerable<IManagementObjectHelper> Get()
        {
            if (className != "Win32_Process")
            {
                throw new NotSupportedException($"{scope}:{className} is not served here");
            }
            return new([.. Process.GetProcesses().Select(process => new ProcessObject(process))]);
        }

        private sealed class ProcessObject(Process process) : IManagementObjectHelper
        {
            /// <summary>
            /// Only the Name property is served and any other name gives default, unlike
            /// Win32_Process, which also has ProcessId and ExecutablePath.
            /// </summary>
            public T GetValueOrDefault<T>(string propertyName) =>
                propertyName == "Name" && process.ProcessName is T name ? name : default;

            public void Dispose() => process.Dispose();
        }
    }
}
