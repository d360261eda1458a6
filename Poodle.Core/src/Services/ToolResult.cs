/*
 * Outcome of a tool run: a success flag plus its output or failure message.
 */
namespace Poodle.Core.Services;

public sealed record ToolResult(bool Ok, string Output)
{
    public static ToolResult Failed(string message) => new(false, message);
}
