namespace Poodle.App.Services;

/// <summary>
/// Lets a page ask for a terminal in a folder without knowing the window that hosts the terminal.
/// The main view model sets <see cref="Handler"/> once it exists; pages only call <see cref="Open"/>.
/// </summary>
public static class TerminalRouter
{
    public static Action<string>? Handler { get; set; }

    /// <summary>A blank folder asks for nothing, so a host without a folder opens no terminal.</summary>
    public static void Open(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return;
        Handler?.Invoke(folder);
    }
}
