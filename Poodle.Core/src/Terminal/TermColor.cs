namespace Poodle.Core.Terminal;

/// <summary>
/// Packs a cell colour into one int: 0 is the default, 1..256 a palette index plus one, and a
/// true colour carries <see cref="RgbFlag"/> above its 24 RGB bits.
/// </summary>
public static class TermColor
{
    private const int RgbFlag = 1 << 24;

    public static int Indexed(int index) => Math.Clamp(index, 0, 255) + 1;

    public static int Rgb(int r, int g, int b) =>
        RgbFlag | (Math.Clamp(r, 0, 255) << 16) | (Math.Clamp(g, 0, 255) << 8) | Math.Clamp(b, 0, 255);

    public static bool IsRgb(int code) => (code & RgbFlag) != 0;
}
