using Poodle.Core.Abstractions;
using Poodle.Core.Services;

namespace Poodle.App.Services;

/// <summary>
/// Tells the user when a service was moved to another port because something else held its own,
/// so an address that changed under them (localhost:81 instead of localhost) is no surprise.
/// </summary>
public sealed class PortChangeNotifier
{
    private readonly ServiceOrchestrator _orchestrator;
    private readonly INotifier _notifier;
    private bool _started;

    public PortChangeNotifier(ServiceOrchestrator orchestrator, INotifier notifier)
    {
        _orchestrator = orchestrator;
        _notifier = notifier;
    }

    public void Start()
    {
        if (_started) return;
        _started = true;
        _orchestrator.PortMoved += (_, e) => _notifier.Info(
            string.Format(Localized("Str.Port.Moved", "{0} moved to port {1}"), e.ServiceName, e.To),
            string.Format(Localized("Str.Port.MovedBody",
                    "Port {0} is used by {1}, so {2} now runs on port {3}. The new port is saved in Settings → Ports."),
                e.From, e.TakenBy, e.ServiceName, e.To),
            notificationId: $"port-moved-{e.Kind}-{e.To}");
    }

    private static string Localized(string key, string fallback) =>
        System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;
}
