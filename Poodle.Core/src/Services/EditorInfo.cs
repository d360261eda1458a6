namespace Poodle.Core.Services;

/// <summary>
/// An editor that can open a folder: its key, display name, executable and argument template,
/// where <c>{path}</c> stands for the quoted folder.
/// </summary>
public sealed record EditorInfo(string Key, string Name, string ExecutablePath, string Arguments = "{path}")
{
    /// <summary>The argument template with <c>{path}</c> replaced by the quoted folder.</summary>
    public string BuildArguments(string folder) =>
        Arguments.Replace("{path}", "\"" + folder + "\"", StringComparison.Ordinal);
}
