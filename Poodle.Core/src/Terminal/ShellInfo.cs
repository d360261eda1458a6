namespace Poodle.Core.Terminal;

/// <summary>A shell the terminal can open; Id is what the TerminalShell setting keeps.</summary>
public sealed record ShellInfo(string Id, string Name, string Path);
