namespace Poodle.Core.Terminal;

/// <summary>
/// One character cell. A mutable struct so the screen can copy its pen and change only the rune;
/// Rune 0 is an empty cell, and Fg/Bg 0 are the theme's default colours (see <see cref="TermColor"/>).
/// </summary>
public struct Cell
{
    public int Rune;
    public int Fg;
    public int Bg;
    public CellFlags Flags;

    /// <summary>Same colours and attributes, so the renderer can draw both cells in one run.</summary>
    public readonly bool SameStyle(ref Cell other) =>
        Fg == other.Fg && Bg == other.Bg && Flags == other.Flags;
}
