namespace Poodle.App.Services;

/// <summary>What a starting app process says about itself.</summary>
public sealed record FrameworkRuntimeStartResult(bool Ok, int Port, string Output)
{
    /// <summary>
    /// A failure carries port 0 and keeps the process output for display.
    /// </summary>
    public static FrameworkRuntimeStartResult Failed(string output) => new(false, 0, output);
}
