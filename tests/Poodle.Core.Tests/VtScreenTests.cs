using Poodle.Core.Terminal;

namespace Poodle.Core.Tests;

public sealed class VtScreenTests
{
    [Fact]
    public void ColoursWideCharactersAndCursorMovesLandInTheLines()
    {
        var screen = new VtScreen(20, 4);

        screen.Feed("\e[31mred\e[0m plain\r\n漢x\e[1;10HZ");

        var first = screen.ScreenLine(0);
        Assert.Equal("red plainZ", first.Text());
        Assert.Equal(TermColor.Indexed(1), first.Cells[0].Fg);
        Assert.Equal(0, first.Cells[4].Fg);
        Assert.Equal('Z', first.Cells[9].Rune);

        var second = screen.ScreenLine(1);
        Assert.Equal("漢x", second.Text());
        Assert.True((second.Cells[0].Flags & CellFlags.Wide) != 0);
        Assert.True((second.Cells[1].Flags & CellFlags.WideTail) != 0);
        Assert.Equal('x', second.Cells[2].Rune);
    }

    [Fact]
    public void TrueColourIsKeptApartFromThePalette()
    {
        var screen = new VtScreen(10, 2);

        screen.Feed("\e[38;2;1;2;3mA\e[38;5;200mB");

        var cells = screen.ScreenLine(0).Cells;
        Assert.True(TermColor.IsRgb(cells[0].Fg));
        Assert.Equal(0x010203, cells[0].Fg & 0xFFFFFF);
        Assert.False(TermColor.IsRgb(cells[1].Fg));
        Assert.Equal(201, cells[1].Fg);
    }
}
