using System.Windows;
using System.Windows.Input;
using Poodle.App.Mvvm;
using Poodle.App.Services;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

/// <summary>
/// One service on the dashboard, following its controller's snapshots. Starting goes through the
/// orchestrator so the services it depends on come up with it, and any failure goes to the shell's
/// failure panel. A service that is not installed is installed (or its download page opened)
/// instead of started.
/// </summary>
public sealed class ServiceCardViewModel : ObservableObject, IDisposable
{
    private readonly IServiceController _service;
    private readonly ServiceOrchestrator _orchestrator;
    private readonly Action<ServiceFailure> _showFailure;
    private readonly ISettingsStore _settings;
    private readonly ToolInstaller _toolInstaller;
    private readonly INotifier _notifier;
    private ServiceSnapshot _snapshot;
    private bool _busy;
    private bool _refreshing;

    /// <summary>The elevator is not needed here: the controllers ask for elevation themselves.</summary>
    public ServiceCardViewModel(IServiceController service, ServiceOrchestrator orchestrator, Action<ServiceFailure> showFailure,
        ISettingsStore settings, ToolInstaller toolInstaller, IElevator elevator, INotifier notifier)
    {
        _service = service;
        _orchestrator = orchestrator;
        _showFailure = showFailure;
        _settings = settings;
        _toolInstaller = toolInstaller;
        _notifier = notifier;
        _snapshot = service.Current;
        _service.Changed += OnChanged;

        ToggleCommand = new AsyncRelayCommand(ToggleAsync, () => !IsBusy);
        RestartCommand = new AsyncRelayCommand(RestartAsync, () => !IsBusy && IsRunning);
        OpenCommand = new RelayCommand(Open);
    }

    public ServiceKind Kind => _service.Kind;

    public string DisplayName => _service.Definition.DisplayName;

    public bool IsInstalled => _service.Definition.IsInstalled;

    /// <summary>A starting or unresponsive service still has a live process, so it counts and can be stopped.</summary>
    public bool IsRunning => _snapshot.IsActive;

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (!Set(ref _busy, value)) return;
            ToggleCommand.RaiseCanExecuteChanged();
            RestartCommand.RaiseCanExecuteChanged();
        }
    }

    public string StatusText
    {
        get
        {
            if (!IsInstalled) return Str("Str.Service.NotInstalled", "Not installed");
            return _snapshot.State switch
            {
                ServiceState.Running when _snapshot.Port > 0 =>
                    string.Format(Str("Str.Service.RunningOnPort", "Running on port {0}"), _snapshot.Port),
                ServiceState.Running => Str("Str.Service.Running", "Running"),
                ServiceState.Starting => Str("Str.Service.Starting", "Starting…"),
                ServiceState.Stopping => Str("Str.Service.Stopping", "Stopping…"),
                ServiceState.Degraded => Str("Str.Service.Degraded", "Not responding"),
                ServiceState.Error => _snapshot.Message ?? Str("Str.Service.Error", "Stopped with an error"),
                _ => Str("Str.Service.Stopped", "Stopped"),
            };
        }
    }

    public AsyncRelayCommand ToggleCommand { get; }
    public AsyncRelayCommand RestartCommand { get; }
    public ICommand OpenCommand { get; }

    /// <summary>Re-reads everything shown, after a reconfiguration or a language change.</summary>
    public void RefreshLabels()
    {
        _snapshot = _service.Current;
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(StatusText));
        RestartCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The shell's periodic heartbeat: probes the service again, so a process that died without a
    /// word shows as stopped. A probe still under way is not doubled.
    /// </summary>
    public async void Tick()
    {
        if (_refreshing || IsBusy) return;
        _refreshing = true;
        try
        {
            await _service.RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            PoodleLog.Info($"{DisplayName} refresh failed: {ex.Message}");
        }
        finally
        {
            _refreshing = false;
        }
    }

    public void Dispose() => _service.Changed -= OnChanged;

    /// <summary>Controllers raise Changed from their own threads; the card only changes on the UI thread.</summary>
    private void OnChanged(object? sender, ServiceSnapshot snapshot)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => Apply(snapshot));
            return;
        }
        Apply(snapshot);
    }

    private void Apply(ServiceSnapshot snapshot)
    {
        var wasRunning = IsRunning;
        _snapshot = snapshot;
        // The shell recounts its summary and timers on IsRunning, so it only fires on a real change.
        if (wasRunning != IsRunning) OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(StatusText));
        RestartCommand.RaiseCanExecuteChanged();
    }

    private async Task ToggleAsync()
    {
        if (!IsInstalled)
        {
            await InstallAsync().ConfigureAwait(true);
            return;
        }

        await RunAsync(() => IsRunning ? _service.StopAsync() : _orchestrator.StartWithDependenciesAsync(Kind))
            .ConfigureAwait(true);
    }

    private Task RestartAsync() => RunAsync(() => _service.RestartAsync());

    private async Task RunAsync(Func<Task<ServiceFailure?>> action)
    {
        IsBusy = true;
        try
        {
            var failure = await action().ConfigureAwait(true);
            if (failure is not null) _showFailure(failure);
        }
        finally
        {
            IsBusy = false;
            Apply(_service.Current);
        }
    }

    /// <summary>
    /// Installs the provider chosen for this slot with winget when it has a package; otherwise opens
    /// its download page, or says where to point Poodle when there is neither.
    /// </summary>
    private async Task InstallAsync()
    {
        var provider = ServiceProviders.Find(Kind, ServiceProviders.Selected(_settings.Current, Kind));
        if (provider?.WingetId is null)
        {
            if (provider?.DownloadUrl is { } page) ShellLauncher.OpenUrl(page);
            else _notifier.Warn(DisplayName, string.Format(
                Str("Str.Service.NoInstaller", "{0} is not installed. Set its folder in Settings."), DisplayName));
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _toolInstaller.InstallAsync(new ToolInfo
            {
                Id = provider.Id,
                Name = provider.Name,
                WingetId = provider.WingetId,
                DownloadUrl = provider.DownloadUrl,
            }).ConfigureAwait(true);
            if (!result.Ok)
            {
                PoodleLog.Warn($"Installing {provider.Name} failed:\r\n{result.Output}");
                _notifier.Warn(provider.Name, string.Format(
                    Str("Str.Service.InstallFailed", "{0} could not be installed."), provider.Name));
                return;
            }

            // The definitions are rebuilt so the new executable is found and the card can start it.
            _orchestrator.Reconfigure(_settings.Current);
            _notifier.Info(provider.Name, string.Format(Str("Str.Service.Installed", "{0} is installed."), provider.Name));
        }
        finally
        {
            IsBusy = false;
            RefreshLabels();
        }
    }

    /// <summary>Web services open their page in the browser; the others open their folder.</summary>
    private void Open()
    {
        var definition = _service.Definition;
        var url = Kind switch
        {
            ServiceKind.Apache or ServiceKind.Tomcat => LocalUrl(definition.Port),
            ServiceKind.MySql when definition.ProviderId != "postgresql" =>
                LocalUrl(_orchestrator[ServiceKind.Apache].Definition.Port) + "phpmyadmin/",
            ServiceKind.Mailpit when definition.SecondaryPort > 0 => LocalUrl(definition.SecondaryPort),
            _ => null,
        };
        if (url is not null)
        {
            ShellLauncher.OpenUrl(url);
            return;
        }

        ShellLauncher.OpenFolder(!string.IsNullOrWhiteSpace(definition.WorkingDirectory)
            ? definition.WorkingDirectory
            : Path.GetDirectoryName(definition.ExecutablePath));
    }

    /// <summary>Port 80 (or none known) is left out of the URL, as the browser would show it.</summary>
    private static string LocalUrl(int port) => port is 80 or <= 0 ? "http://localhost/" : $"http://localhost:{port}/";

    private static string Str(string key, string fallback) =>
        Application.Current?.TryFindResource(key) as string ?? fallback;
}
