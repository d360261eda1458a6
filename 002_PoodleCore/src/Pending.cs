// Compile-only declarations for the parts that later issues write for real. Each type names the
// issue that replaces it; nothing here runs, and each issue deletes its entries as it lands.
using System.Diagnostics;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Native;
using Poodle.Core.Terminal;

namespace Poodle.Core.Native
{
    /// <summary>Pending: "Services start and stop".</summary>
    public sealed class JobObject : IDisposable
    {
        public void Assign(Process process) => throw new NotImplementedException();
        public void Dispose() => throw new NotImplementedException();
    }

    /// <summary>Pending: "Services start and stop".</summary>
    public static class ErrorDialogs
    {
        public static void Suppress() => throw new NotImplementedException();
    }

    /// <summary>Pending: "Services start and stop".</summary>
    public static class DialogLifter
    {
        public static T WhileLifting<T>(Func<T> action) => throw new NotImplementedException();
    }
}

namespace Poodle.Core.Data
{
    /// <summary>Pending: "Settings and the data store".</summary>
    public sealed class PoodleDatabase : IAsyncDisposable
    {
        public PoodleDatabase(string path) => throw new NotImplementedException();
        public Task InitializeAsync() => throw new NotImplementedException();
        public ValueTask DisposeAsync() => throw new NotImplementedException();
    }
}

namespace Poodle.Core.Models
{
    /// <summary>Pending: "The main window".</summary>
    public sealed class AccentOption
    {
        public string Key => throw new NotImplementedException();
        public string Hex => throw new NotImplementedException();
        public string Hex2 => throw new NotImplementedException();
        public bool IsGradient => throw new NotImplementedException();
    }

    /// <summary>Pending: "The main window".</summary>
    public static class AccentPalette
    {
        public static IReadOnlyList<AccentOption> All => throw new NotImplementedException();
        public static IReadOnlyList<AccentOption> Solid => throw new NotImplementedException();
        public static IReadOnlyList<AccentOption> Blends => throw new NotImplementedException();
        public static AccentOption Resolve(string? key) => throw new NotImplementedException();
        public static bool IsCustom(string? key) => throw new NotImplementedException();
        public static string? NormalizeHex(string? value) => throw new NotImplementedException();
    }
}

namespace Poodle.Core.Terminal
{
    /// <summary>Pending: "The built-in terminal".</summary>
    public static class ShellCatalog
    {
        public static IReadOnlyList<ShellInfo> Find() => throw new NotImplementedException();
    }

    /// <summary>Pending: "The built-in terminal".</summary>
    public static class PseudoConsole
    {
        public static bool IsSupported => throw new NotImplementedException();
    }

    /// <summary>Pending: "The built-in terminal".</summary>
    public sealed class TerminalSession : IDisposable
    {
        public TerminalSession(ShellInfo shell, string folder, int cols, int rows, int scrollback) => throw new NotImplementedException();
        public ShellInfo Shell => throw new NotImplementedException();
        public VtScreen Screen => throw new NotImplementedException();
        public string CurrentFolder => throw new NotImplementedException();
        public bool IsRunning => throw new NotImplementedException();
        public int? ExitCode => throw new NotImplementedException();
        public event Action? Updated { add => throw new NotImplementedException(); remove => throw new NotImplementedException(); }
        public event Action<int>? Exited { add => throw new NotImplementedException(); remove => throw new NotImplementedException(); }
        public void Start(IReadOnlyDictionary<string, string> environment, JobObject job) => throw new NotImplementedException();
        public void Write(string text) => throw new NotImplementedException();
        public void Paste(string text) => throw new NotImplementedException();
        public void Resize(int cols, int rows) => throw new NotImplementedException();
        public void Dispose() => throw new NotImplementedException();
    }
}

namespace Poodle.Core.Services
{
    /// <summary>Pending: "Services start and stop".</summary>
    public abstract class ServiceControllerBase : IServiceController
    {
        protected ServiceControllerBase(ServiceDefinition definition, IPortScanner ports, IProcessMonitor monitor, JobObject job, IElevator? elevator = null)
            => throw new NotImplementedException();
        public abstract ServiceKind Kind { get; }
        public ServiceDefinition Definition => throw new NotImplementedException();
        public ServiceSnapshot Current => throw new NotImplementedException();
        public event EventHandler<ServiceSnapshot> Changed { add => throw new NotImplementedException(); remove => throw new NotImplementedException(); }
        public Task<ServiceFailure> StartAsync(CancellationToken ct = default) => throw new NotImplementedException();
        public Task<ServiceFailure> StopAsync(CancellationToken ct = default) => throw new NotImplementedException();
        public Task<ServiceFailure> RestartAsync(CancellationToken ct = default) => throw new NotImplementedException();
        public Task RefreshAsync(CancellationToken ct = default) => throw new NotImplementedException();
        public void Reconfigure(ServiceDefinition definition) => throw new NotImplementedException();
        protected IPortScanner Ports => throw new NotImplementedException();
        protected void UseSettings(ISettingsStore? settings) => throw new NotImplementedException();
        protected abstract bool ApplyPort(PoodleSettings settings, int port);
        protected abstract string BuildArguments();
        protected abstract Task<ServiceFailure?> ValidateAsync(CancellationToken ct);
        protected virtual (string FileName, string Arguments)? GracefulStopCommand() => throw new NotImplementedException();
        protected virtual TimeSpan GraceBeforeKill => throw new NotImplementedException();
        protected virtual TimeSpan StartTimeout => throw new NotImplementedException();
        protected virtual IReadOnlyList<int> AdditionalPorts => throw new NotImplementedException();
        protected virtual IReadOnlyList<string> WindowsServiceNames => throw new NotImplementedException();
        protected virtual string StartFileName => throw new NotImplementedException();
        protected virtual void Configure(ProcessStartInfo info) => throw new NotImplementedException();
        protected virtual Task<ServiceFailure?> PrepareRuntimeAsync(CancellationToken ct) => throw new NotImplementedException();
        protected virtual int ReadinessPort => throw new NotImplementedException();
        protected virtual ServiceDefinition WithMovedReadinessPort(ServiceDefinition definition, int port) => throw new NotImplementedException();
        protected virtual bool ApplyAdditionalPort(PoodleSettings settings, int currentPort, int newPort) => throw new NotImplementedException();
        protected virtual ServiceDefinition WithMovedAdditionalPort(ServiceDefinition definition, int currentPort, int newPort) => throw new NotImplementedException();
    }

    /// <summary>Pending: "Services start and stop".</summary>
    public sealed class ApacheController : ServiceControllerBase
    {
        public ApacheController(ServiceDefinition definition, IPortScanner ports, IProcessMonitor monitor, JobObject job, ISettingsStore settings, IElevator elevator, IVirtualHostManager hosts)
            : base(definition, ports, monitor, job, elevator) => throw new NotImplementedException();
        public override ServiceKind Kind => throw new NotImplementedException();
        public bool IsApache => throw new NotImplementedException();
        public Task<ApacheRepairResult> RepairAsync(bool recoverTlsOnly = false, CancellationToken ct = default) => throw new NotImplementedException();
        public Task<(bool Ok, string Raw)> RunConfigTestAsync(CancellationToken ct = default) => throw new NotImplementedException();
        protected override bool ApplyPort(PoodleSettings settings, int port) => throw new NotImplementedException();
        protected override string BuildArguments() => throw new NotImplementedException();
        protected override Task<ServiceFailure?> ValidateAsync(CancellationToken ct) => throw new NotImplementedException();
    }

    /// <summary>Pending: "Services start and stop".</summary>
    public static class StackLocator
    {
        public static IReadOnlyList<ServiceDefinition> BuildDefinitions(PoodleSettings settings, bool discover = true) => throw new NotImplementedException();
        public static string? FindOnPath(string fileName) => throw new NotImplementedException();
    }

    /// <summary>Pending: "Services start and stop".</summary>
    public sealed class PortScanner : IPortScanner
    {
        public Task<bool> IsListeningAsync(int port, CancellationToken ct = default) => throw new NotImplementedException();
        public Task<bool> WaitUntilListeningAsync(int port, TimeSpan timeout, CancellationToken ct = default) => throw new NotImplementedException();
        public Task<bool> WaitUntilFreeAsync(int port, TimeSpan timeout, CancellationToken ct = default) => throw new NotImplementedException();
        public Task<PortOwner> WhoOwnsAsync(int port, CancellationToken ct = default) => throw new NotImplementedException();
        public Task<IReadOnlyDictionary<int, PortOwner>> WhoOwnsAsync(IEnumerable<int> ports, CancellationToken ct = default) => throw new NotImplementedException();
    }

    /// <summary>Pending: "Services start and stop".</summary>
    public sealed class ProcessMonitor : IProcessMonitor, IAsyncDisposable
    {
        public Task StartAsync(CancellationToken ct = default) => throw new NotImplementedException();
        public void SetCountersEnabled(bool enabled) => throw new NotImplementedException();
        public void SetInterval(TimeSpan interval) => throw new NotImplementedException();
        public ValueTask DisposeAsync() => throw new NotImplementedException();
    }

    /// <summary>Pending: "Settings and the data store".</summary>
    public sealed class SettingsStore : ISettingsStore, IAsyncDisposable
    {
        public PoodleSettings Current => throw new NotImplementedException();
        public event EventHandler<PoodleSettings>? Changed { add => throw new NotImplementedException(); remove => throw new NotImplementedException(); }
        public Task LoadAsync(CancellationToken ct = default) => throw new NotImplementedException();
        public void Save() => throw new NotImplementedException();
        public void SaveNow() => throw new NotImplementedException();
        public Task FlushAsync(CancellationToken ct = default) => throw new NotImplementedException();
        public ValueTask DisposeAsync() => throw new NotImplementedException();
    }

    /// <summary>Pending: "PHP versions".</summary>
    public sealed class PhpManager : IPhpManager
    {
        public PhpVersion? Active => throw new NotImplementedException();
        public IReadOnlyList<PhpVersion> Versions => throw new NotImplementedException();
        public event EventHandler? VersionsChanged { add => throw new NotImplementedException(); remove => throw new NotImplementedException(); }
        public Task<IReadOnlyList<PhpVersion>> DiscoverAsync(CancellationToken ct = default) => throw new NotImplementedException();
        public Task<IReadOnlyList<string>> EnsureConfiguredAsync(CancellationToken ct = default) => throw new NotImplementedException();
        public Task<bool> SwitchAsync(PhpVersion version, CancellationToken ct = default) => throw new NotImplementedException();
    }

    /// <summary>Pending: "PHP versions".</summary>
    public static partial class PhpRuntimes
    {
        public static (string Root, int Port)? WorkerFor(PoodleSettings settings, string? version) => throw new NotImplementedException();
        public static string? Find(PoodleSettings settings, string branch, bool wantCgi) => throw new NotImplementedException();
    }

    /// <summary>Pending: "Local domains".</summary>
    public sealed class CommandRunner
    {
        public int? LastExitCode => throw new NotImplementedException();
        public IAsyncEnumerable<CommandOutputLine> RunAsync(string command, string? workingDirectory, IReadOnlyDictionary<string, string>? environment, CancellationToken ct = default) => throw new NotImplementedException();
    }

    /// <summary>Pending: "Local domains".</summary>
    public static class SiteBooster
    {
        public static IReadOnlyList<BoostItem> Inspect(PhpVersion? php, VirtualHost host) => throw new NotImplementedException();
        public static Task<double?> MeasureAsync(string origin, string serverName) => throw new NotImplementedException();
        public static bool ApplyPhp(PhpVersion php, IReadOnlyList<BoostItem> items, List<string> applied) => throw new NotImplementedException();
        public static Task<(bool Ok, string Output)> LaravelCacheAsync(PhpVersion php, string project, bool clear = false) => throw new NotImplementedException();
    }

    /// <summary>Pending: "Updates and install reporting".</summary>
    public sealed class UpdateService : IUpdateService
    {
        public string CurrentVersion => throw new NotImplementedException();
        public UpdateState State => throw new NotImplementedException();
        public UpdateManifest? Latest => throw new NotImplementedException();
        public string? DownloadedFile => throw new NotImplementedException();
        public string FeedUrl => throw new NotImplementedException();
        public bool IsConfigured => throw new NotImplementedException();
        public event EventHandler<UpdateProgress>? Progress { add => throw new NotImplementedException(); remove => throw new NotImplementedException(); }
        public Task<UpdateCheckResult> CheckAsync(bool force = false, CancellationToken ct = default) => throw new NotImplementedException();
        public Task<bool> DownloadAsync(CancellationToken ct = default) => throw new NotImplementedException();
        public Task<bool> ApplyAsync(CancellationToken ct = default) => throw new NotImplementedException();
        public void Skip(string version) => throw new NotImplementedException();
    }

    /// <summary>Pending: "Updates and install reporting".</summary>
    public sealed class InstallTelemetryService
    {
        public InstallTelemetryService(ISettingsStore settings, string dataDirectory) => throw new NotImplementedException();
        public string DisplayUid => throw new NotImplementedException();
        public event EventHandler? IdentityChanged { add => throw new NotImplementedException(); remove => throw new NotImplementedException(); }
        public Task InitializeAsync(string appVersion, bool force = false) => throw new NotImplementedException();
        public void StartPresence(string appVersion) => throw new NotImplementedException();
        public void StopPresence() => throw new NotImplementedException();
    }
}
