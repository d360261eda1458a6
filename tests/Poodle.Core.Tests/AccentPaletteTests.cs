/*
 * Checks how AccentPalette.Resolve reads a setting key: palette keys match after trimming and
 * ignoring case, a three-digit hex becomes a custom colour, and a malformed value falls back to
 * the first solid colour.
 */
using Poodle.Core.Models;

namespace Poodle.Core.Tests;

public sealed class AccentPaletteTests
{
    [Fact]
    public void KeysResolveToThePaletteHexToACustomColourAndAnythingElseToTheDefault()
    {
        Assert.Same(AccentPalette.Resolve("ocean"), AccentPalette.Resolve(" OCEAN "));
        Assert.True(AccentPalette.Resolve("ocean").IsGradient);
        Assert.False(AccentPalette.IsCustom("orange"));

        // Each digit is doubled, so 1a2 becomes #11AA22, and no leading # is needed.
        var custom = AccentPalette.Resolve("1a2");
        Assert.Equal("#11AA22", custom.Key);
        Assert.Equal(custom.Hex, custom.Hex2);
        Assert.True(AccentPalette.IsCustom("#1a2"));

        Assert.Equal(AccentPalette.Solid[0], AccentPalette.Resolve("#12345"));
        Assert.False(AccentPalette.IsCustom("teal-ish"));
        Assert.Null(AccentPalette.NormalizeHex("#GG0000"));
    }
}
