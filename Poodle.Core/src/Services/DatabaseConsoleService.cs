/*
 * Defines two records for the database console. DatabaseInfo describes one listed database and
 * turns its byte count into readable text. DatabaseResult pairs a success flag with a message.
 */
namespace Poodle.Core.Services;

/// <summary>
/// A database the console can list.
/// </summary>
public sealed record DatabaseInfo(string Name, long SizeBytes, int Tables, bool IsSystem)
{
    public string SizeText
    {
        get
        {
            // Dividing as a double keeps the fraction. For example, 1536 gives "1.5 KB" and
            // 1048576 gives "1 MB".
            double b = SizeBytes;
            return b switch
            {
                < 1024 => $"{SizeBytes} B",
                < 1024 * 1024 => $"{b / 1024:0.#} KB",
                < 1024L * 1024 * 1024 => $"{b / (1024 * 1024):0.#} MB",
                _ => $"{b / (1024L * 1024 * 1024):0.##} GB",
            };
        }
    }
}

public sealed record DatabaseResult(bool Ok, string Message)
{
    public static DatabaseResult Success(string message) => new(true, message);
    public static DatabaseResult Failure(string message) => new(false, message);
}
