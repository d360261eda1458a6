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
            $"{e.ServiceName} moved to port {e.To}",
            $"Port {e.From} is used by {e.TakenBy}, so {e.ServiceName} now runs on port {e.To}. The new port is saved in Settings → Ports.",
            notificationId: $"port-moved-{e.Kind}-{e.To}");
    }
}
