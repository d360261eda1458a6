namespace Poodle.Core.Services;

/// <summary>One line a command printed, on either of its output streams.</summary>
public sealed record CommandOutputLine(string Text);
