namespace Poodle.Core.Abstractions;

/// <summary>
/// Tells the user something happened outside the page they are looking at. Core services report
/// through this so they never depend on how the App shows it.
/// </summary>
public interface INotifier
{
    void Info(string title, string message, string? imageUrl = null, string? notificationId = null, string? linkUrl = null);
    void Warn(string title, string message, string? imageUrl = null, string? notificationId = null, string? linkUrl = null);
    void Error(string title, string message, string? imageUrl = null, string? notificationId = null, string? linkUrl = null);
}
