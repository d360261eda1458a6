namespace Poodle.Core.Services;

/// <summary>
/// Poodle's own folder and the tools kept beside it. The stack (apache, php, htdocs, ...) lives
/// next to the program, so every path here starts from where Poodle runs.
/// </summary>
public static class PoodlePaths
{
    public static string Root { get; } =
        Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

    /// <summary>Programs Poodle fetches for the user (composer, cloudflared, a JDK, ...).</summary>
    public static string ToolsRoot => Path.Combine(Root, "tools");

    public static string ToolDirectory(string toolId) => Path.Combine(ToolsRoot, toolId);

    /// <summary>The stack's folder; an unset one is the folder Poodle runs from.</summary>
    public static string StackRoot(Models.PoodleSettings settings) =>
        string.IsNullOrWhiteSpace(settings.StackRoot) ? Root : settings.StackRoot;
}
