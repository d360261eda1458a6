/*
 * Exercises VtScreen, a character grid driven by escape sequences, and the folder tracking in
 * TerminalSession. The tests feed in text along with sequences for colour, cursor position,
 * wrapping, the alternate screen, scroll regions and resizing. They then read back lines, cells,
 * the cursor and the scrollback count. The last tests check how a window title or an OSC 7 report
 * becomes a Windows folder.
 */
using Poodle.Core.Terminal;

namespace Poodle.Core.Tests;

public sealed class VtScreenTests
{
    [Fact]
    public void ColoursWideCharactersAndCursorMovesLandInTheLines()
    {
        var screen = new VtScreen(20, 4);

        // SGR 31 colours only "red" before 0 resets it. The wide character fills two cells. CUP
        // 1;10 moves to row 0, column 9, so Z lands right after "red plain", which fills columns 0
        // to 8.
        screen.Feed("\e[31mred\e[0m plain\r\n漢x\e[1;10HZ");

        var first = screen.ScreenLine(0);
        Assert.Equal("red plainZ", first.Text());
        Assert.Equal(TermColor.Indexed(1), first.Cells[0].Fg);
        // After the reset, the foreground reads as 0, the default, not indexed colour 1.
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

        // 38;2;r;g;b sets a true colour, kept as 0xRRGGBB and marked so that IsRgb spots it;
        // 38;5;n picks a palette entry.
        screen.Feed("\e[38;2;1;2;3mA\e[38;5;200mB");

        var cells = screen.ScreenLine(0).Cells;
        Assert.True(TermColor.IsRgb(cells[0].Fg));
        Assert.Equal(0x010203, cells[0].Fg & 0xFFFFFF);
        Assert.False(TermColor.IsRgb(cells[1].Fg));
        // Palette entry 200 is stored as 201, so 0 stays free for the default colour.
        Assert.Equal(201, cells[1].Fg);
    }

    [Fact]
    public void ALongLineWrapsSoftlyAndAFullLineWrapsOnlyOnTheNextCharacter()
    {
        var screen = new VtScreen(10, 4);

        // With ten columns, "abcdefghij" fills row 0 and K wraps to row 1, marking row 0 as
        // Wrapped. "0123456789" fills row 2 exactly, and the cursor stays at its end until the
        // next character, so the CR LF goes to row 3.
        screen.Feed("abcdefghijKLM\r\n0123456789\r\nz");

        Assert.True(screen.ScreenLine(0).Wrapped);
        Assert.Equal("KLM", screen.ScreenLine(1).Text());
        // TextBetween joins the two rows across the soft wrap without a line break.
        Assert.Equal("abcdefghijKLM", screen.TextBetween(0, 0, 1, 10));
        // The exact-width line's CR LF adds no blank row.
        Assert.Equal("0123456789", screen.ScreenLine(2).Text());
        Assert.False(screen.ScreenLine(2).Wrapped);
        Assert.Equal("z", screen.ScreenLine(3).Text());
    }

    [Fact]
    public void TheAlternateScreenLeavesTheShellsScreenAndCursorAsTheyWere()
    {
        var screen = new VtScreen(10, 3);
        screen.Feed("$ vim\r\n");

        // Mode 1049 switches to the alternate screen and saves the cursor, which sits at row 1
        // after the CR LF; 3;1H then writes on the third row.
        screen.Feed("\e[?1049h\e[3;1Hfile");
        Assert.True(screen.IsAlternateScreen);
        Assert.Equal(["", "", "file"], screen.ScreenText());

        screen.Feed("\e[?1049l");
        Assert.False(screen.IsAlternateScreen);
        Assert.Equal(["$ vim", "", ""], screen.ScreenText());
        // Leaving the alternate screen puts the cursor back at column 0, row 1.
        Assert.Equal((0, 1), (screen.CursorX, screen.CursorY));
    }

    [Fact]
    public void AScrollRegionScrollsOnlyItsRowsAndKeepsNothingInScrollback()
    {
        var screen = new VtScreen(10, 4);
        // Region 2;3 covers rows 1 and 2 counting from zero. "a" goes on row 1 and "b" on row 2.
        // The next CR LF scrolls only the region, pushing "a" out, and "c" lands on row 2, while
        // "top" and "status" stay put.
        screen.Feed("top\e[4;1Hstatus\e[2;3r\e[2;1Ha\r\nb\r\nc");

        Assert.Equal(["top", "b", "c", "status"], screen.ScreenText());
        Assert.Equal(0, screen.ScrollbackCount);
    }

    [Theory]
    [InlineData(100, 2)]
    [InlineData(0, 0)]
    public void ShrinkingKeepsTheCursorRowAndSendsTopRowsToScrollbackWhenThereIsOne(int scrollback, int kept)
    {
        // The third argument is the scrollback size. With 100, rows "1" and "2" move into
        // scrollback; with 0 they are dropped. The cursor, on "4", ends up on the last row.
        var screen = new VtScreen(10, 4, scrollback);
        screen.Feed("1\r\n2\r\n3\r\n4");

        screen.Resize(10, 2);

        Assert.Equal(["3", "4"], screen.ScreenText());
        Assert.Equal(kept, screen.ScrollbackCount);
        Assert.Equal(1, screen.CursorY);
    }

    [Theory]
    [InlineData("MINGW64:/c/Users/dev/site", @"C:\Users\dev\site")]
    [InlineData("dev@box: /mnt/d/work", @"D:\work")]
    [InlineData("Administrator: C:/site", @"C:\site")]
    [InlineData("dev@box: ~/site", null)]
    [InlineData("Windows PowerShell", null)]
    public void TheShellsTitleNamesItsWindowsFolder(string title, string? folder) =>
        Assert.Equal(folder, TerminalSession.FolderFromTitle(title));

    [Fact]
    public void TheSessionFollowsAReportedFolderAndOtherwiseStaysWhereItStarted()
    {
        var start = Path.GetTempPath();
        var here = Directory.CreateTempSubdirectory("poodle-term-");
        try
        {
            using var session = new TerminalSession(new ShellInfo("cmd", "Command Prompt", "cmd.exe"), start, 20, 4, 0);

            // This title leaves CurrentFolder at the start folder.
            session.Screen.Feed("\e]0;C:\\WINDOWS\\system32\\cmd.exe\a");
            Assert.Equal(start, session.CurrentFolder);

            // OSC 7 with a file URI, ended by ESC backslash, moves CurrentFolder to that folder.
            session.Screen.Feed($"\e]7;{new Uri(here.FullName).AbsoluteUri}\e\\");
            Assert.Equal(here.FullName, session.CurrentFolder);
        }
        finally
        {
            here.Delete();
        }
    }
}
