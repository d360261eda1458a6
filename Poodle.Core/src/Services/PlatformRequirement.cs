namespace Poodle.Core.Services;

/// <summary>
/// The lowest PHP a project accepts, and the file it was read from. Both sides are compared as
/// numbers, so "8.10" is newer than "8.2".
/// </summary>
public sealed record PlatformRequirement(string Required, string Source)
{
    public bool IsSatisfiedBy(string version)
    {
        var have = Parse(version);
        var need = Parse(Required);
        return have != null && need != null && have >= need;
    }

    /// <summary>"8" and "8.3" are padded as Composer's own floor is; a suffix such as "-dev" is ignored.</summary>
    private static Version? Parse(string value)
    {
        var digits = new string(value.Trim().TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');
        return Version.TryParse(ComposerPlatform.Pad(digits), out var parsed) ? parsed : null;
    }
}
