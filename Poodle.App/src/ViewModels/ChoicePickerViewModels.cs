using Poodle.App.Mvvm;
using Poodle.Core.Models;

namespace Poodle.App.ViewModels;

/// <summary>
/// One row of the proxy PROVIDER picker — a service backend. Carries
/// the catalog option (Id + Name) plus an <see cref="IsActive"/>
/// flag set at construction.
/// </summary>
public sealed class ProviderChoiceViewModel : ObservableObject
{
    private bool _isActive;
    private bool _isInstalling;
    private string? _progress;
    // Defaults to true so a provider renders as already installed
    // (no DOWNLOAD button) until told otherwise.
    private bool _isInstalled = true;

    public ProviderChoiceViewModel(ServiceProviderOption option, bool active)
    {
        Option = option;
        // Assigned to the field directly so construction raises no change notification.
        _isActive = active;
    }

    public ServiceProviderOption Option { get; }
    public string Id => Option.Id;
    public string Name => Option.Name;

    public bool IsActive
    {
        get => _isActive;
        set => Set(ref _isActive, value);
    }

    /// <summary>True when the engine is already on disk. False = the
    /// row offers a DOWNLOAD button.</summary>
    public bool IsInstalled
    {
        get => _isInstalled;
        set
        {
            // Set is assumed to report whether the value changed, so CanDownload is re-announced
            // only on a real transition, never on a repeated assignment.
            if (Set(ref _isInstalled, value))
            {
                OnPropertyChanged(nameof(CanDownload));
            }
        }
    }

    /// <summary>True while the per-engine download action is running.
    /// Disables the DOWNLOAD button so the user can't queue up two
    /// fetches against the same binary.</summary>
    public bool IsInstalling
    {
        get => _isInstalling;
        set
        {
            // Toggling this on hides the button while a fetch runs; toggling it off brings the
            // button back only if the row is still not installed.
            if (Set(ref _isInstalling, value))
            {
                OnPropertyChanged(nameof(CanDownload));
            }
        }
    }

    /// <summary>
    /// Derived, not stored: it has no setter, so IsInstalled and IsInstalling each raise
    /// CanDownload themselves. Only a row that is neither installed nor mid-download offers the
    /// button.
    /// </summary>
    public bool CanDownload => !_isInstalled && !_isInstalling;

    /// <summary>Per-row progress line shown while a download is in
    /// flight.</summary>
    public string? Progress
    {
        get => _progress;
        set => Set(ref _progress, value);
    }
}

/// <summary>
/// One row of the proxy CLIENT (configurator) picker. Carries
/// the catalog option and the resolved binary path so the view
/// shares one source of truth for "is this client already on disk,
/// and where?".
/// </summary>
public sealed class ClientChoiceViewModel : ObservableObject
{
    private string? _path;
    private bool _isInstalling;

    public ClientChoiceViewModel(ServiceProviderOption option)
    {
        Option = option;
    }

    public ServiceProviderOption Option { get; }
    public string Id => Option.Id;
    public string Name => Option.Name;

    /// <summary>Path of the installed binary, or null when the binary
    /// isn't on disk yet.</summary>
    public string? Path
    {
        get => _path;
        set
        {
            // An unchanged path raises nothing, including for the two derived properties below.
            if (!Set(ref _path, value))
            {
                return;
            }

            // IsInstalled and CanDownload both derive from Path being
            // non-null/non-empty, so every Path mutation has to fan out
            // to the two derived properties the row binding reads.
            OnPropertyChanged(nameof(IsInstalled));
            OnPropertyChanged(nameof(CanDownload));
        }
    }

    /// <summary>
    /// An empty string counts as not installed, the same as null, so assigning "" re-offers the
    /// DOWNLOAD button.
    /// </summary>
    public bool IsInstalled => !string.IsNullOrEmpty(_path);

    public bool IsInstalling
    {
        get => _isInstalling;
        set
        {
            if (Set(ref _isInstalling, value))
            {
                OnPropertyChanged(nameof(CanDownload));
            }
        }
    }

    /// <summary>
    /// Reads IsInstalled rather than _path so both rows apply one rule: no path and no running
    /// download.
    /// </summary>
    public bool CanDownload => !IsInstalled && !_isInstalling;
}
