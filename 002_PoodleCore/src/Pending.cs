// Compile-only declarations for the parts that later issues write for real. Each type names the
// issue that replaces it; nothing here runs, and each issue deletes its entries as it lands.
using System.Diagnostics;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Native;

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
