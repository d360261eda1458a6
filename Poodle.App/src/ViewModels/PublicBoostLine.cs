namespace Poodle.App.ViewModels;

/// <summary>
/// One site's speed before and after a public boost; <see cref="Improved"/> marks a real gain.
/// </summary>
public sealed record PublicBoostLine(string Site, string Text, bool Improved);
