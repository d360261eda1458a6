using System.Collections.ObjectModel;
using System.Windows;
using Poodle.App.Mvvm;
using Poodle.App.Services;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

/// <summary>
/// The PHP page: the installed versions, the active one's extensions and its php.ini. A switch goes
/// through <see cref="IPhpManager"/> and restarts a running Apache, because the page is where the
/// active version changes and Apache only loads PHP when it starts.
/// </summary>
public sealed class PhpViewModel : ObservableObject, ILazyPage
{
    private readonly IPhpManager _php;
    private readonly ServiceOrchestrator _orchestrator;
    private PhpVersion? _active;
    private string? _status;
    private bool _loaded;

    public PhpViewModel(IPhpManager php, ServiceOrchestrator orchestrator)
    {
        _php = php;
        _orchestrator = orchestrator;
        // Discovery and switches elsewhere (dashboard picker, palette) raise this off the UI thread;
        // a page not opened yet reads it all when it opens.
        _php.VersionsChanged += (_, _) => Application.Current?.Dispatcher.InvokeAsync(() => { if (_loaded) Refresh(); });

        SwitchCommand = new AsyncRelayCommand(SwitchAsync, p => p is PhpVersion v && v != Active);
        ToggleExtensionCommand = new RelayCommand(ToggleExtension, p => p is PhpExtension && Active is not null);
        OpenIniCommand = new RelayCommand(OpenIni, () => Active is not null);
        RefreshCommand = new AsyncRelayCommand(() => _php.DiscoverAsync());
    }

    public ObservableCollection<PhpVersion> Versions { get; } = [];

    /// <summary>The active version's extensions, as its php.ini names them.</summary>
    public ObservableCollection<PhpExtension> Extensions { get; } = [];

    public PhpVersion? Active
    {
        get => _active;
        private set => Set(ref _active, value);
    }

    /// <summary>What the last action did, or null.</summary>
    public string? Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public bool HasVersions => Versions.Count > 0;

    public AsyncRelayCommand SwitchCommand { get; }
    public RelayCommand ToggleExtensionCommand { get; }
    public RelayCommand OpenIniCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }

    public Task EnsureLoadedAsync()
    {
        if (_loaded) return Task.CompletedTask;
        _loaded = true;
        Refresh();
        return Task.CompletedTask;
    }

    private void Refresh()
    {
        Versions.Clear();
        foreach (var version in _php.Versions) Versions.Add(version);
        Active = _php.Active;
        Extensions.Clear();
        if (Active is not null)
            foreach (var extension in PhpIniWriter.ReadExtensions(Active.IniPath)) Extensions.Add(extension);
        OnPropertyChanged(nameof(HasVersions));
        SwitchCommand.RaiseCanExecuteChanged();
        ToggleExtensionCommand.RaiseCanExecuteChanged();
        OpenIniCommand.RaiseCanExecuteChanged();
    }

    private async Task SwitchAsync(object? parameter, CancellationToken ct)
    {
        if (parameter is not PhpVersion version) return;
        if (!await _php.SwitchAsync(version, ct))
        {
            Status = string.Format(Localized("Str.Php.SwitchFailed", "PHP {0} could not be made active."), version.Version);
            return;
        }
        Status = string.Format(Localized("Str.Toast.PhpSwitched", "PHP {0} is now active."), version.Version);
        var apache = _orchestrator[ServiceKind.Apache];
        // A stopped Apache stays stopped; it loads the new PHP when it next starts.
        if (apache.Current.State == ServiceState.Running)
            await apache.RestartAsync(ct);
    }

    /// <summary>Writes the switch into php.ini; the running PHP keeps its old set until Apache restarts.</summary>
    private void ToggleExtension(object? parameter)
    {
        if (parameter is not PhpExtension extension || Active is null) return;
        try
        {
            // Off is never refused; on is, when this PHP has no DLL for the extension.
            Status = PhpIniWriter.SetExtension(Active, extension.Name, !extension.Enabled) || extension.Enabled
                ? Localized("Str.Php.RestartToApply", "Saved to php.ini. Restart Apache for it to take effect.")
                : string.Format(Localized("Str.Php.ExtensionMissing", "{0} stays off: this PHP has no ext\\php_{0}.dll."), extension.Name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = ex.Message;
        }
        Refresh();
    }

    private void OpenIni()
    {
        if (Active is null) return;
        // Before the first start-up there is no php.ini yet, only its templates beside it.
        if (File.Exists(Active.IniPath)) ShellLauncher.OpenUrl(Active.IniPath);
        else ShellLauncher.OpenFolder(Active.Directory);
    }

    private static string Localized(string key, string fallback) =>
        Application.Current?.TryFindResource(key) as string ?? fallback;
}
