using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

using Poodle.App.Mvvm;
using Poodle.App.Services;
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

/// <summary>One candidate server folder, as the root picker shows it.</summary>
public sealed class RootOption : ObservableObject
{
    private bool _selected;

    public RootOption(RootCandidate candidate) => Candidate = candidate;

    public RootCandidate Candidate { get; }
    public string Relative => Candidate.Relative;
    public string Path => Candidate.Path;
    public bool IsRecommended => Candidate.IsRecommended;
    public bool ExposesSource => Candidate.ExposesSource;
    public bool HasEntry => Candidate.EntryFile is not null;
    public string? EntryFile => Candidate.EntryFile;

    public bool IsSelected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }
}

/// <summary>
/// One project exposed through its own tunnel: the server it belongs to, the
/// public address it is reached at, whether it is selected, and its live status.
/// </summary>
public sealed class UltraSiteRow : ObservableObject
{
    private readonly PublicServerViewModel _owner;
    private bool _selected;
    private string? _address;
    private string? _serverName;
    private string? _url;
    private string? _error;
    private string? _errorCode;
    private bool _working;

    internal UltraSiteRow(PublicServerViewModel owner, string? serverName,
        bool selected, string? address)
    {
        _owner = owner;
        _serverName = serverName;
        _selected = selected;
        _address = address;
        OpenCommand = new RelayCommand(
            () => ShellLauncher.OpenUrl(Url ?? string.Empty),
            () => Url is not null);
        CopyCommand = new RelayCommand(
            () => { try { System.Windows.Clipboard.SetText(Url ?? string.Empty); } catch { } },
            () => Url is not null);
    }

    /// <summary>Opens the project's URL in the default browser.</summary>
    public RelayCommand OpenCommand { get; }

    /// <summary>Copies the project's URL to the clipboard.</summary>
    public RelayCommand CopyCommand { get; }

    /// <summary>The virtual host this project is served under.</summary>
    public string? ServerName
    {
        get => _serverName;
        set
        {
            // Blank names are ignored, and so is a change of case alone, so the route is not
            // rebuilt for the same host.
            if (string.IsNullOrWhiteSpace(value) ||
                value.Equals(_serverName, StringComparison.OrdinalIgnoreCase)) return;
            _serverName = value;
            OnPropertyChanged(nameof(ServerName));
            // Everything derived from Host depends on the server name, so it is re-read before the
            // page reacts to the new route.
            RaiseProject();
            // Any earlier error belonged to the old server, so it is cleared.
            Error = null;
            _owner.OnRouteChanged();
        }
    }

    /// <summary>The server whose root this project folder is, so tags and the
    /// security audit can describe it; <see langword="null"/> while this
    /// project is not part of any server (or unplugged).</summary>
    public VirtualHost? Host => _owner.HostFor(_serverName);

    /// <summary><see langword="true"/> while <see cref="Host"/> resolves.</summary>
    public bool HasProject => Host is not null;

    /// <summary>The project's own name, shown in place of the server's.</summary>
    public string ProjectName =>
        Host is { } h ? new DirectoryInfo(ProjectFolder(h)).Name : (_serverName ?? string.Empty);

    /// <summary>The project folder itself — the thing the tunnel exposes, and
    /// the one thing <see cref="RootText"/> is made relative to.</summary>
    public string ProjectPath => Host is { } h ? ProjectFolder(h) : string.Empty;

    /// <summary>
    /// Where the web root sits below the project folder — <c>public\</c> for
    /// the usual layout, <c>/</c> when they coincide, and the full path when
    /// the root has been pointed somewhere outside the project.
    /// </summary>
    public string RootText
    {
        get
        {
            if (Host is not { } h) return string.Empty;
            // Both paths are trimmed of trailing separators so that "C:\p\" and "C:\p" compare
            // equal.
            string project = ProjectFolder(h).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string root = Path.GetFullPath(h.DocumentRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (root.Equals(project, StringComparison.OrdinalIgnoreCase)) return "/";
            // The separator is appended so that a sibling such as "C:\proj2" does not count as
            // inside "C:\proj". For example, project "C:\proj" and root "C:\proj\public" give
            // "public\".
            if (root.StartsWith(project + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return root[(project.Length + 1)..] + '\\';
            // A root outside the project is shown as its full path.
            return root;
        }
    }

    /// <summary>The project folder behind <paramref name="h"/> — the owned
    /// <see cref="VirtualHost.ProjectPath"/> while it still exists, else the
    /// folder above the root.</summary>
    internal static string ProjectFolder(VirtualHost h) =>
        string.IsNullOrWhiteSpace(h.ProjectPath) || !Directory.Exists(h.ProjectPath)
            ? PublicServerViewModel.ProjectFolderOf(h.DocumentRoot)
            : Path.GetFullPath(h.ProjectPath);

    /// <summary>Re-reads <see cref="Host"/> and everything derived from it.</summary>
    internal void RaiseProject()
    {
        OnPropertyChanged(nameof(Host));
        OnPropertyChanged(nameof(HasProject));
        OnPropertyChanged(nameof(ProjectName));
        OnPropertyChanged(nameof(ProjectPath));
        OnPropertyChanged(nameof(RootText));
        RaiseSecurity();
    }

    /// <summary>
    /// Whether this site should be exposed. Turning it on is refused while the
    /// page has no room for another site.
    /// </summary>
    public bool IsSelected
    {
        get => _selected;
        set
        {
            // No free slot: refuse, whoever asks. Deselecting is always allowed.
            if (value && !_selected && !_owner.CanSelectMore) return;
            // Set reports no change when the value is the same, so the page is only told about
            // real transitions.
            if (!Set(ref _selected, value)) return;
            _owner.OnUltraSelectionChanged();
        }
    }

    /// <summary>
    /// The public address this site is exposed under — a bare hostname
    /// (<c>site.example.com</c>) or a full URL.
    /// </summary>
    public string? Address
    {
        get => _address;
        set
        {
            // The address is stored in cleaned form, so Set compares against the cleaned value and
            // an edit that cleans to the same text does nothing.
            string? cleaned = PublicServerViewModel.CleanAddress(value);
            if (!Set(ref _address, cleaned)) return;
            Error = null;
            OnPropertyChanged(nameof(Preview));
            _owner.OnRouteChanged();
        }
    }

    /// <summary>The address normalised the way the tunnel will receive it, or
    /// empty when <see cref="Address"/> is not a recognisable hostname.</summary>
    public string Preview =>
        PublicTunnelService.NormalizePublicHostname(Address, out _) is { } host
            ? "https://" + host : string.Empty;

    /// <summary>The address normalised the way the tunnel will receive it, or
    /// <see langword="null"/> when it is not a hostname yet.</summary>
    internal string? Hostname =>
        PublicTunnelService.NormalizePublicHostname(Address, out _);

    /// <summary>
    /// Whether the checkbox may change: a selected site may always be cleared,
    /// any other only while there is room for one more.
    /// </summary>
    public bool CanToggle => IsSelected || _owner.CanSelectMore;

    // --- the tunnel the server keeps for this site ----------------------------------

    /// <summary>The public address this site is served at while its tunnel runs;
    /// <see langword="null"/> while there is none.</summary>
    public string? Url
    {
        get => _url;
        internal set
        {
            // Both commands depend on Url, so the buttons are re-enabled or disabled whenever it
            // changes.
            if (!Set(ref _url, value)) return;
            OnPropertyChanged(nameof(IsLive));
            RaiseStatus();
            OpenCommand.RaiseCanExecuteChanged();
            CopyCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsLive => Url is not null;

    /// <summary>Its own <c>cloudflared</c> is starting or stopping — shown on the card.</summary>
    public bool IsWorking
    {
        get => _working;
        internal set
        {
            if (!Set(ref _working, value)) return;
            RaiseStatus();
        }
    }

    /// <summary>The single word the card shows — stopping, starting, live, error or
    /// stopped — namespaced under <c>Str.Site</c> for the translators.</summary>
    public string Status =>
        IsWorking ? (IsSelected ? "starting" : "stopping") :
        IsLive ? "live" : HasError ? "error" : "stopped";

    /// <summary>The <see cref="Status"/> as the current language words it.</summary>
    public string StatusText => Localized("Str.Site." + Status, Status);

    /// <summary>The green light — free to start: nothing is live and nothing is
    /// being done to it.</summary>
    public bool CanStart => !IsLive && !IsWorking;

    /// <summary>The red light: this site is live or selected, nothing is being
    /// done to it, and the server itself is up.</summary>
    public bool CanStop => (IsLive || IsSelected) && !IsWorking && _owner.IsRunning;

    internal void RaiseStatus()
    {
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanStop));
    }

    /// <summary>The security audit of the project, as "passed/total".</summary>
    public string SecurityText
    {
        get
        {
            if (Host is not { } h) return string.Empty;
            var (passed, total) = _owner.SecurityFor(h);
            return $"{passed}/{total}";
        }
    }

    public bool SecurityOk
    {
        get
        {
            if (Host is not { } h) return false;
            var (passed, total) = _owner.SecurityFor(h);
            // A project with no audit items counts as passing, since 0 equals 0.
            return passed == total;
        }
    }

    internal void RaiseSecurity()
    {
        OnPropertyChanged(nameof(SecurityText));
        OnPropertyChanged(nameof(SecurityOk));
    }

    /// <summary>Looks a key up the way XAML would, tolerating its absence.</summary>
    private static string Localized(string key, string fallback) =>
        System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;

    /// <summary>This site's own failure, shown under its row.</summary>
    public string? Error
    {
        get => _error;
        internal set
        {
            // Unchanged values return early, so the same error is reported only once.
            if (!Set(ref _error, value)) return;
            OnPropertyChanged(nameof(HasError));
            App.ReportProblem(value ?? string.Empty, null, "Str.Nav.PublicServer");
            RaiseStatus();
            // The code only describes the current error, so clearing the error also turns off the
            // replace offer.
            if (value is null) ErrorCode = null;
        }
    }

    public bool HasError => Error is not null;

    /// <summary>
    /// What the error means, beyond its words — so a failure a person can
    /// <em>remedy</em> is told apart from one that only reports.
    /// </summary>
    /// <remarks>
    /// Cleared with the error.
    /// </remarks>
    internal string? ErrorCode
    {
        get => _errorCode;
        set
        {
            // No equality check here, so CanReplace is raised even when the code is unchanged.
            _errorCode = value;
            OnPropertyChanged(nameof(CanReplace));
        }
    }

    /// <summary>
    /// Whether the button may offer to take this hostname's record over: only
    /// when the failure was an existing DNS record.
    /// </summary>
    public bool CanReplace => _errorCode is "dns_exists";

    internal void RaiseToggle()
    {
        OnPropertyChanged(nameof(CanToggle));
        RaiseStatus();
    }

    /// <summary>Deselects without telling the page.</summary>
    internal void DeselectQuietly()
    {
        // These quiet setters skip the page's selection handler and the free-slot check, so the
        // page must keep its own counts in step.
        if (!_selected) return;
        _selected = false;
        OnPropertyChanged(nameof(IsSelected));
    }

    /// <summary>Selects without telling the page.</summary>
    internal void SelectQuietly()
    {
        if (_selected) return;
        _selected = true;
        OnPropertyChanged(nameof(IsSelected));
    }
}
