using System.Text;

namespace Poodle.Core.Terminal;

/// <summary>
/// One row of cells. Wrapped marks a soft break at its end, so copied text joins it with the next
/// row instead of adding a newline.
/// </summary>
public sealed class TermLine
{
    public TermLine(int cols) => Cells = new Cell[cols];

    public Cell[] Cells { get; private set; }

    public bool Wrapped { get; set; }

    /// <summary>Fills [from, to) with <paramref name="blank"/>; the range is clipped to the row.</summary>
    public void Clear(int from, int to, Cell blank)
    {
        from = Math.Max(0, from);
        to = Math.Min(Cells.Length, to);
        for (var x = from; x < to; x++) Cells[x] = blank;
    }

    /// <summary>Keeps the cells that still fit; new cells on the right are empty.</summary>
    public void Resize(int cols)
    {
        if (cols == Cells.Length) return;
        var cells = Cells;
        Array.Resize(ref cells, cols);
        Cells = cells;
    }

    /// <summary>The whole row without its trailing blanks.</summary>
    public string Text() => Text(0, Cells.Length).TrimEnd();

    /// <summary>
    /// The characters of [from, to); empty cells read as spaces and the tail half of a wide
    /// character is skipped, so a wide character comes out once.
    /// </summary>
    public string Text(int from, int to)
    {
        from = Math.Max(0, from);
        to = Math.Min(Cells.Length, to);
        var sb = new StringBuilder(Math.Max(0, to - from));
        for (var x = from; x < to; x++)
        {
            var cell = Cells[x];
            if ((cell.Flags & CellFlags.WideTail) != 0) continue;
            if (cell.Rune == 0) sb.Append(' ');
            else sb.Append(char.ConvertFromUtf32(cell.Rune));
        }
        return sb.ToString();
    }
}
