namespace Poodle.App.ViewModels;

/// <summary>A PHP runtime version with the label it is shown under.</summary>
public sealed record PhpChoice(string Version, string Label)
{
    /// <summary>
    /// ToString returns the label, so a list bound to these choices shows the label and not the
    /// record's default text.
    /// </summary>
    public override string ToString() => Label;
}
