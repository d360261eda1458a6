namespace Poodle.Core.Services;

/// <summary>
/// One directory under a project that could be the web root, with its path relative to the project,
/// the entry file found there, whether it is the recommended choice and whether it exposes the
/// project's source.
/// </summary>
public sealed record RootCandidate(
    string Path,
    string Relative,
    string EntryFile,
    bool IsRecommended,
    bool ExposesSource);
