/*
 * Copies a fixed set of appearance fields between a settings object and a boot.json file in the
 * given data directory. ApplyTo overwrites fields from the file if it exists, but blank strings
 * and a non-positive font scale leave the current values in place. Write serializes the current
 * fields and skips writing when the JSON equals the last text it wrote, and Follow runs Write on
 * every Changed event of the store. Read failures are logged as warnings, while write failures are
 * ignored.
 */
using System.IO;
using System.Text.Json;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;

namespace Poodle.App.Services;

/// <summary>
/// The appearance settings, mirrored to a small <c>boot.json</c> in the
/// data directory so they can be applied to the settings at startup.
/// </summary>
public static class BootSnapshot
{
    /// <summary>
    /// Serializes the compare-and-write on _last, so concurrent Changed handlers cannot both pass
    /// the check and race on the file.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Holds the JSON this process last wrote. It is null until the first write, so the first Write
    /// always reaches the disk.
    /// </summary>
    private static string? _last;

    private record Snapshot(
        string? Language, AppTheme Theme, string? Accent, string? Design,
        string? CardStyle, string? UiFont, int FontScale, bool BoldText,
        string? BottomBar, bool StartMinimized, bool Animations);

    private static string PathIn(string dataDirectory) =>
        Path.Combine(dataDirectory, "boot.json");

    public static void ApplyTo(PoodleSettings settings, string dataDirectory)
    {
        try
        {
            var path = PathIn(dataDirectory);
            if (!File.Exists(path))
                return;

            var snapshot = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(path));
            if (snapshot is null)
                return;

            if (!string.IsNullOrWhiteSpace(snapshot.Language))
                settings.Language = snapshot.Language;
            settings.Theme = snapshot.Theme;
            if (!string.IsNullOrWhiteSpace(snapshot.Accent))
                settings.Accent = snapshot.Accent;
            if (!string.IsNullOrWhiteSpace(snapshot.Design))
                settings.Design = snapshot.Design;
            if (!string.IsNullOrWhiteSpace(snapshot.CardStyle))
                settings.CardStyle = snapshot.CardStyle;
            // A null UiFont clears the font to an empty string instead of keeping the current
            // value.
            settings.UiFont = snapshot.UiFont ?? string.Empty;
            // A value missing from the file deserializes to 0, so the existing scale is kept.
            if (snapshot.FontScale > 0)
                settings.FontScale = snapshot.FontScale;
            settings.BoldText = snapshot.BoldText;
            if (!string.IsNullOrWhiteSpace(snapshot.BottomBar))
                settings.BottomBar = snapshot.BottomBar;
            settings.StartMinimized = snapshot.StartMinimized;
            settings.Animations = snapshot.Animations;
        }
        catch (Exception ex)
        {
            PoodleLog.Warn($"boot.json could not be read: {ex.Message}");
        }
    }

    /// <summary>Keep the snapshot current from here on.</summary>
    public static void Follow(ISettingsStore store, string dataDirectory)
        => store.Changed += (_, s) => Write(s, dataDirectory);

    public static void Write(PoodleSettings s, string dataDirectory)
    {
        try
        {
            var shot = new Snapshot(
                s.Language, s.Theme, s.Accent, s.Design, s.CardStyle,
                s.UiFont, s.FontScale, s.BoldText,
                s.BottomBar, s.StartMinimized, s.Animations);
            var json = JsonSerializer.Serialize(shot);

            lock (Gate)
            {
                // Equal JSON means no appearance field changed, for example when only another
                // setting raised Changed.
                if (json == _last)
                    return;
                File.WriteAllText(PathIn(dataDirectory), json);
                // This is set only after the write succeeds, so a failed write is tried again on
                // the next call.
                _last = json;
            }
        }
        catch { }
    }
}
