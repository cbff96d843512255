// Stand-in for the kernel32 process functions the plug-in calls: reads this machine's /proc. A handle
// is the process ID itself; the last error is set the way the Windows calls set it.
using System.Runtime.InteropServices;
using System.Text;

namespace PInvoke
{
    public static class Kernel32
    {
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_INVALID_PARAMETER = 87;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        public enum ProcessAccess
        {
            PROCESS_QUERY_LIMITED_INFORMATION = 0x1000,
        }

        public static nint OpenProcess(ProcessAccess desiredAccess, bool inheritHandle, int processId)
        {
            if (Directory.Exists($"/proc/{processId}"))
            {
                return processId;
            }
            Marshal.SetLastPInvokeError(ERROR_INVALID_PARAMETER);
            return 0;
        }

        /// <summary>Writes the process's image path into the buffer and its length into size.</summary>
        public static bool QueryFullProcessImageName(nint process, int flags, StringBuilder exeName, ref int size)
        {
            string path;
            try
            {
                path = new FileInfo($"/proc/{process}/exe").LinkTarget;
            }
            catch (Exception)
            {
                path = null;
            }
            if (path == null || path.Length >= size)
            {
                Marshal.SetLastPInvokeError(path == null ? ERROR_ACCESS_DENIED : ERROR_INSUFFICIENT_BUFFER);
                return false;
            }
            exeName.Clear().Append(path);
            size = path.Length;
            return true;
        }

        public static bool CloseHandle(nint handle) => true;
    }
}
