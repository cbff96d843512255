// Stand-in for the host's System Notification plug-in: its support interface, its ETW network event,
// and an ETW session that has no ETW behind it; the host's part raises the events through Raise.
namespace Torritix.TechHub.Plugins.SystemNotification
{
    public interface ISystemNotificationSupport
    {
        void RegisterEvent<T>(Action<T> handler);
        void DeregisterEvent<T>(Action<T> handler);
    }
}

namespace Torritix.TechHub.Plugins.SystemNotification.ETW.Events
{
    public class NetworkTraceEvent
    {
        public string ProcessName { get; set; }
        public long RecievedTotalInBytes { get; set; }
        public long SentTotalInBytes { get; set; }
    }
}

namespace Torritix.TechHub.Plugins.SystemNotification.ETW
{
    /// <summary>Keeps the handlers registered per event type and calls them for each raised event.</summary>
    public class EtwSession : ISystemNotificationSupport
    {
        private readonly Dictionary<Type, Delegate> _handlers = [];

        public void RegisterEvent<T>(Action<T> handler)
        {
            lock (_handlers)
            {
                _handlers[typeof(T)] = Delegate.Combine(_handlers.GetValueOrDefault(typeof(T)), handler);
            }
        }

        public void DeregisterEvent<T>(Action<T> handler)
        {
            lock (_handlers)
            {
                _handlers[typeof(T)] = Delegate.Remove(_handlers.GetValueOrDefault(typeof(T)), handler);
            }
        }

        public void Raise<T>(T traceEvent)
        {
            Action<T> handlers;
            lock (_handlers)
            {
                handlers = _handlers.GetValueOrDefault(typeof(T)) as Action<T>;
            }
            handlers?.Invoke(traceEvent);
        }
    }
}
