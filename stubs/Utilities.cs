// Stand-in for the host SDK's utilities: the SemaphoreSlim and IEnumerable extensions, and the helper
// that reads a file's product version.
using System.Diagnostics;

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class Extensions
    {
        /// <summary>Waits on the semaphore; disposing the result releases it.</summary>
        public static IDisposable DisposableWait(this SemaphoreSlim semaphore)
        {
            semaphore.Wait();
            return new Releaser(semaphore);
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }

        private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
        {
            public void Dispose() => semaphore.Release();
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public static class FileVersionInfoHelper
    {
        /// <summary>Returns the file's product version, or an error text where it can't be read.</summary>
        public static (string productVersion, string error) GetProductVersion(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return (null, "the path is empty");
            }
            try
            {
                return (FileVersionInfo.GetVersionInfo(path).ProductVersion, null);
            }
            catch (Exception ex)
            {
                return (null, $"{path}: {ex.Message}");
            }
        }
    }
}
