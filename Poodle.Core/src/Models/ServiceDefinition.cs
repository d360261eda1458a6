namespace Poodle.Core.Models;

/// <summary>
/// Static description of a managed service: what it runs, where its config lives and which ports it
/// uses. <see cref="IsInstalled"/> answers whether the executable is actually present so the launcher
/// can grey out services that aren't installed yet.
/// </summary>
public sealed record ServiceDefinition
{
    /// <summary>
    /// A null value means the disk has not been checked yet. The first read of IsInstalled stores
    /// the result, so installing or removing the executable later goes unseen by this instance. A
    /// `with` copy carries the stored result even when ExecutablePath changes. Record equality
    /// compares this field too, so two otherwise identical definitions differ if only one has been
    /// checked.
    /// </summary>
    private bool? _installed;

    /// <summary>Stable identity used for persistence and lookups.</summary>
    public required ServiceKind Kind { get; init; }

    /// <summary>Human-readable name shown in the UI.</summary>
    public required string DisplayName { get; init; }

    /// <summary>The providers-catalogue id this definition was generated from; empty when there is none.</summary>
    public string ProviderId { get; init; } = string.Empty;

    /// <summary>Absolute path to the service executable. May not exist if the component isn't installed.</summary>
    public string ExecutablePath { get; init; } = string.Empty;

    /// <summary>Absolute path to the service's main config file.</summary>
    public string ConfigPath { get; init; } = string.Empty;

    /// <summary>Absolute path to the service's log file; empty if it writes none.</summary>
    public string LogPath { get; init; } = string.Empty;

    /// <summary>Optional working directory.</summary>
    public string WorkingDirectory { get; init; } = string.Empty;

    /// <summary>Primary network port.</summary>
    public int Port { get; init; }

    /// <summary>Secondary port where applicable; zero when unused.</summary>
    public int SecondaryPort { get; init; }

    /// <summary>Process name (without extension) used to locate a running instance.</summary>
    public string ProcessName { get; init; } = string.Empty;

    /// <summary>True when the executable exists on disk; checked once and then remembered.</summary>
    public bool IsInstalled => _installed ??= !string.IsNullOrEmpty(ExecutablePath) && File.Exists(ExecutablePath);
}
