/*
 * Works out the minimum PHP version a Composer project needs. It prefers the exact floor in
 * vendor/composer/platform_check.php and falls back to the "php" constraint in composer.json. Each
 * reader returns null when its file is missing, has no match or throws, and logs a warning when it
 * throws. Read therefore yields null only when both sources give nothing.
 */
using System.Text.RegularExpressions;
using Poodle.Core.Logging;

namespace Poodle.Core.Services;

public static partial class ComposerPlatform
{
    public static PlatformRequirement? Read(string projectPath)
    {
        // A null or blank path returns null before any file-system access.
        if (string.IsNullOrWhiteSpace(projectPath)) return null;

        return FromPlatformCheck(projectPath) ?? FromComposerJson(projectPath);
    }

    /// Composer emits the exact floor as a constant: PHP_VERSION_ID >= 80200.
    private static PlatformRequirement? FromPlatformCheck(string projectPath)
    {
        var path = Path.Combine(projectPath, "vendor", "composer", "platform_check.php");
        if (!File.Exists(path)) return null;

        try
        {
            var match = VersionId().Match(File.ReadAllText(path));
            if (!match.Success) return null;

            // The regex already limits the id to five or six digits, so the parse can't overflow.
            if (!int.TryParse(match.Groups["id"].Value, out var id) || id <= 0) return null;

            // Mirrors PHP's own conversion of PHP_VERSION_ID.
            var patch = id % 100;
            // Worked example: id 80200 gives patch 0, minor 802 % 100 = 2 and major 8, so the
            // result is "8.2.0".
            var minor = id / 100 % 100;
            var major = id / 10000;

            return new PlatformRequirement(
                $"{major}.{minor}.{patch}",
                @"vendor\composer\platform_check.php");
        }
        catch (Exception ex)
        {
            PoodleLog.Warn($"Could not read platform_check.php: {ex.Message}");
            return null;
        }
    }

    private static PlatformRequirement? FromComposerJson(string projectPath)
    {
        var path = Path.Combine(projectPath, "composer.json");
        if (!File.Exists(path)) return null;

        try
        {
            var match = PhpConstraint().Match(File.ReadAllText(path));
            if (!match.Success) return null;

            // For "^7.4 || ^8.0" the tokens 7.4 and 8.0 pad to 7.4.0 and 8.0.0, and "7.4" is
            // returned unpadded.
            var constraint = match.Groups["constraint"].Value;

            // Floor reading: for ">=8.2 <9.0" this yields "8.2", not "9.0".
            var floor = VersionNumber()
                .Matches(constraint)
                .Select(m => m.Value)
                .Where(v => Version.TryParse(Pad(v), out _))
                .OrderBy(v => Version.Parse(Pad(v)))
                .FirstOrDefault();

            // Floor is null when the constraint holds no token that parses as a version.
            return floor is null ? null : new PlatformRequirement(floor, "composer.json");
        }
        catch (Exception ex)
        {
            PoodleLog.Warn($"Could not read composer.json: {ex.Message}");
            return null;
        }
    }

    /// A bare "8" is a valid minimum but fails Version.TryParse, which needs at
    /// least two components. Pad so the comparison is numeric, not text.
    internal static string Pad(string version) => version.Split('.').Length switch
    {
        1 => version + ".0.0",
        2 => version + ".0",
        _ => version,
    };

    /// <summary>
    /// The id must be five or six digits, as in 80200.
    /// </summary>
    [GeneratedRegex(@"PHP_VERSION_ID\s*>=\s*(?<id>\d{5,6})")]
    private static partial Regex VersionId();

    /// Matches the first quoted "php" requirement in the file.
    [GeneratedRegex(@"""php""\s*:\s*""(?<constraint>[^""]+)""")]
    private static partial Regex PhpConstraint();

    [GeneratedRegex(@"\d+(?:\.\d+){0,2}")]
    private static partial Regex VersionNumber();
}
