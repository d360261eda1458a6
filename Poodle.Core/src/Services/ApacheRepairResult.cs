namespace Poodle.Core.Services;

/// <summary>What an Apache repair changed, one line per action, so the user sees what was touched.</summary>
public sealed record ApacheRepairResult(bool Changed, IReadOnlyList<string> Actions)
{
    public string Summary => Actions.Count == 0
        ? "Nothing needed repairing."
        : string.Join(Environment.NewLine, Actions);
}
