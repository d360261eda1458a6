namespace Poodle.App.ViewModels;

/// <summary>
/// What the last probe showed for one path; <see cref="Leaked"/> marks a finding.
/// </summary>
public sealed record ProbeLine(string Path, string Text, bool Leaked);
