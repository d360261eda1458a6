/*
 * Log severities, whose underlying values rise from Debug at 0 to Error at 3.
 */
namespace Poodle.Core.Logging;

public enum LogLevel
{
    Debug,
    Info,
    Warn,
    Error
}
