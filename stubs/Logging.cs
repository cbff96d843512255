// Stand-in for the host SDK's logging: the log interface the plug-in writes to, one log that writes
// "ERROR …" / "DEBUG …" lines to a TextWriter, and the SDK base class whose constructor takes the log.
namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception exception);
        IDtpLog Debug(Exception exception, string message);
        IDtpLog Error(string message);
        IDtpLog Error(Exception exception, string message);
    }

    public class TextWriterLog(TextWriter writer) : IDtpLog
    {
        private IDtpLog Write(string level, string text)
        {
            lock (writer)
            {
                writer.WriteLine($"{level} {text}");
            }
            return this;
        }

        public IDtpLog Debug(string message) => Write("DEBUG", message);
        public IDtpLog Debug(Exception exception) => Write("DEBUG", exception.ToString());
        public IDtpLog Debug(Exception exception, string message) => Write("DEBUG", $"{message}: {exception}");
        public IDtpLog Error(string message) => Write("ERROR", message);
        public IDtpLog Error(Exception exception, string message) => Write("ERROR", $"{message}: {exception}");
    }
}

namespace Torritix.TechHub.Sdk.Common
{
    public abstract class DebugExProperty
    {
        protected DebugExProperty(Utilities.Logging.IDtpLog log)
        {
        }
    }
}
