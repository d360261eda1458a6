using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace Poodle.App.ViewModels;

public sealed record LanguageOption(string Key, string Name);

public sealed class AutoStartOption : Mvvm.ObservableObject
{
    private readonly Action<Core.Models.ServiceKind, bool> _onChanged;
    private bool _selected;

    public AutoStartOption(Core.Models.ServiceKind kind, string name, bool selected,
        Action<Core.Models.ServiceKind, bool> onChanged)
    {
        _onChanged = onChanged;
        _selected = selected;
        Kind = kind;
        Name = name;
    }

    public Core.Models.ServiceKind Kind { get; }
    public string Name { get; }

    public bool IsSelected
    {
        get => _selected;
        set
        {
            // The callback fires only on a real change, so setting the value it already holds
            // reports nothing.
            if (!Set(ref _selected, value)) return;
            _onChanged(Kind, value);
        }
    }
}

public sealed class DesignChoice : Mvvm.ObservableObject
{
    private bool _isSelected;

    public DesignChoice(Core.Models.DesignOption option) => Option = option;

    public Core.Models.DesignOption Option { get; }
    public string Key => Option.Key;

    /// <summary>Localized name -- falls back to the design's own display
    /// name when no string resource exists for it.</summary>
    public string Name => Localized("Str.Design." + Option.Key, Option.Name);

    /// <summary>One-line note under the name -- empty when the design has
    /// no hint key.</summary>
    public string Description => Localized("Str.Design." + Option.Key + ".Hint", "");

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    /// <summary>Recompute Name/Description against the current culture --
    /// called once a language switch has swapped the string resources.</summary>
    public void RefreshText()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
    }

    /// <summary>
    /// With no running application, or when the resource is missing or not a string, the fallback
    /// text is returned.
    /// </summary>
    internal static string Localized(string key, string fallback)
        => Application.Current?.TryFindResource(key) as string ?? fallback;
}

/// <summary>One look preset in the design picker -- the axis next to
/// DesignChoice and the card style.</summary>
public sealed class LookChoice : Mvvm.ObservableObject
{
    private bool _isSelected;

    public LookChoice(Core.Models.LookOption option) => Option = option;

    public Core.Models.LookOption Option { get; }
    public string Key => Option.Key;

    public string Name => DesignChoice.Localized("Str.Look." + Option.Key, Option.Name);
    public string Description => DesignChoice.Localized("Str.Look." + Option.Key + ".Hint", "");

    /// <summary>True when the preset places its bar at the side.</summary>
    public bool IsSidebar => Option.BottomBar == "sidebar";

    /// <summary>The default preset.</summary>
    public bool IsDefault => Option.Key == "studio";

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public void RefreshText()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
    }
}

public sealed class CardStyleChoice : Mvvm.ObservableObject
{
    private bool _isSelected;
    private readonly string _prefix;

    /// <summary>
    /// The prefix chooses the resource family, so the same option type can be labelled from a
    /// different string set.
    /// </summary>
    public CardStyleChoice(Core.Models.CardStyleOption option, string prefix = "Str.Card.")
    {
        Option = option;
        _prefix = prefix;
    }

    public Core.Models.CardStyleOption Option { get; }
    public string Key => Option.Key;

    public string Name => DesignChoice.Localized(_prefix + Option.Key, Option.Name);

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public void RefreshText() => OnPropertyChanged(nameof(Name));
}

/// <summary>
/// The Sites page: local virtual hosts, public hosting or the load monitor.
/// </summary>
public sealed class SitesViewModel : Mvvm.ObservableObject, ILazyPage, IPageActivation
{
    public const string LocalTab = "local";
    public const string PublicTab = "public";
    public const string MonitorTab = "monitor";

    private bool _shown;
    private string _tab = LocalTab;

    public SitesViewModel(VirtualHostsViewModel hosts, PublicServerViewModel publicServer,
        MonitorViewModel monitor)
    {
        Hosts = hosts;
        PublicServer = publicServer;
        Monitor = monitor;
        // Any parameter other than the public or monitor key, including null, selects the local
        // tab, so Tab always holds one of the three constants.
        SelectTabCommand = new Mvvm.RelayCommand(p => Tab = p?.ToString() switch
        {
            PublicTab => PublicTab,
            MonitorTab => MonitorTab,
            _ => LocalTab
        });
        // Publish from the folder context menu: switch to the public tab
        // and go through the same publish flow as the page's own
        // publish button.
        hosts.PublishRequested += async (_, host) =>
        {
            // The tab is switched before publishing so the public page is visible while the
            // publish runs.
            Tab = PublicTab;
            // The continuation stays on the UI thread because the publish flow updates bound
            // state.
            await publicServer.PublishSiteAsync(host.ServerName).ConfigureAwait(true);
        };
    }

    public VirtualHostsViewModel Hosts { get; }
    public PublicServerViewModel PublicServer { get; }
    public MonitorViewModel Monitor { get; }
    public Mvvm.RelayCommand SelectTabCommand { get; }

    public string Tab
    {
        get => _tab;
        set
        {
            // Current, the three tab flags, the monitor's visibility and loading all follow from
            // _tab, so they are refreshed only on a real change.
            if (!Set(ref _tab, value)) return;
            OnPropertyChanged(nameof(Current));
            OnPropertyChanged(nameof(IsLocal));
            OnPropertyChanged(nameof(IsPublic));
            OnPropertyChanged(nameof(IsMonitor));
            SyncMonitor();
            // Loading is started without waiting because a property setter cannot await. Each
            // child's EnsureLoadedAsync is expected to tolerate repeat calls.
            _ = EnsureLoadedAsync();
        }
    }

    public bool IsLocal => _tab == LocalTab;
    public bool IsPublic => _tab == PublicTab;
    public bool IsMonitor => _tab == MonitorTab;

    /// <summary>The child VM the templated content renders.</summary>
    public object? Current => IsPublic ? PublicServer : IsMonitor ? Monitor : Hosts;

    public Task EnsureLoadedAsync() => IsPublic
        ? PublicServer.EnsureLoadedAsync()
        : IsMonitor ? Monitor.EnsureLoadedAsync() : Hosts.EnsureLoadedAsync();

    /// <summary>Page shown: show the monitor when its tab is active.</summary>
    public void OnShown()
    {
        _shown = true;
        SyncMonitor();
    }

    /// <summary>Page left: hide the monitor.</summary>
    public void OnHidden()
    {
        _shown = false;
        SyncMonitor();
    }

    /// <summary>
    /// The monitor runs only while the page is shown and its tab is active. Every change to either
    /// one calls this, so leaving the page or the tab hides it.
    /// </summary>
    private void SyncMonitor()
    {
        if (_shown && IsMonitor)
            Monitor.Show();
        else Monitor.Hide();
    }
}

/// <summary>
/// One tab of the terminal: a live Core.Terminal.TerminalSession plus the UI
/// state bound to its header.
/// </summary>
public sealed class TerminalTab : Mvvm.ObservableObject
{
    private bool _active;
    private string? _customTitle;
    private bool _renaming;

    public TerminalTab(Core.Terminal.TerminalSession session) => Session = session;

    /// <summary>Set by the user's rename; shows instead of the shell/cwd
    /// title. Clear it to follow the shell's own title.</summary>
    public string? CustomTitle
    {
        get => _customTitle;
        set
        {
            // Blank or whitespace input becomes null, so clearing the rename box returns the tab
            // to the shell's own title instead of showing an empty header.
            var v = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            // Title only changes notice when the stored value actually changed, after trimming.
            if (!Set(ref _customTitle, v)) return;
            OnPropertyChanged(nameof(Title));
        }
    }

    public bool IsRenaming
    {
        get => _renaming;
        set => Set(ref _renaming, value);
    }

    public Core.Terminal.TerminalSession Session { get; }
    public string ShellId => Session.Shell.Id;
    public string ShellName => Session.Shell.Name;

    /// <summary>The shell's own screen title, falling back to shell + folder
    /// while it is unset or only a path.</summary>
    public string Title
    {
        get
        {
            if (CustomTitle is { } custom)
                return custom;
            string raw;
            // The screen title is read under the screen's own lock, which the terminal's writer
            // can also hold while changing it.
            lock (Session.Screen.SyncRoot) raw = Session.Screen.Title;
            // A spawn path (backslashes, .exe) is noise; show shell + folder.
            if (string.IsNullOrWhiteSpace(raw) || raw.Contains('\\')
                || raw.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                raw = ShellName + " · " + FolderName;
            // Titles over 40 characters keep the first 39 and add an ellipsis, so the result is
            // exactly 40. A 50-character title becomes 39 characters plus "…".
            return raw.Length <= 40 ? raw : raw[..39] + "…";
        }
    }

    public string FolderName
    {
        get
        {
            // Trailing separators are stripped first because GetFileName returns empty for
            // "C:\site\". A drive root like "C:\" trims to "C:", has no file name, and shows as
            // "C:".
            var path = Session.CurrentFolder.TrimEnd('\\', '/');
            var name = Path.GetFileName(path);
            return string.IsNullOrEmpty(name) ? path : name;
        }
    }

    public bool IsRunning => Session.IsRunning;

    public bool IsActive
    {
        get => _active;
        set => Set(ref _active, value);
    }

    /// <summary>
    /// Title, FolderName and IsRunning all read from the session, so this is the only way bindings
    /// see session changes.
    /// </summary>
    internal void Raise()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(FolderName));
        OnPropertyChanged(nameof(IsRunning));
    }
}

public sealed record QuickCommand(string Label, string Command, bool IsMine = false);
