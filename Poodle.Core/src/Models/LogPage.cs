/*
 * Holds one page of log lines with its start and end offsets and the file's total length.
 */
namespace Poodle.Core.Models;

public sealed record LogPage(
    IReadOnlyList<string> Lines,
    long                  StartOffset,
    long                  EndOffset,
    long                  FileLength)
{
    /// <summary>
    /// More remains while the page stops short of the file's end, e.g. EndOffset 500 of 800.
    /// </summary>
    public bool HasMore => EndOffset < FileLength;
    /// <summary>
    /// Shared zero-length page with no lines, so HasMore is false.
    /// </summary>
    public static readonly LogPage Empty = new([], 0, 0, 0);
}
