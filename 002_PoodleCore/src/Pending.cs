// Compile-only declarations for the parts that later issues write for real. Each type names the
// issue that replaces it; nothing here runs, and each issue deletes its entries as it lands.
using System.Diagnostics;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Native;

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
}
