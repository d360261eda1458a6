/*
 * Emulates a terminal screen by turning a byte stream into a grid of cells. Feed decodes UTF-8
 * into code points, and Process runs each one through an escape-sequence state machine. The
 * resulting actions (printing, cursor moves, scrolling, erasing, mode changes) edit whichever of
 * the main or alternate row arrays is active. Rows that scroll off the top of a full-height region
 * on the main screen go into a bounded ring of scrollback lines, which GetLine and TextBetween
 * address together with the screen through one absolute line index. Cursor, pen, region and partly
 * parsed sequences persist between calls, so a sequence split across two Feed calls resumes on the
 * next one. Changes mark rows in Dirty and bump Version, while query replies, bell and title
 * changes go out through the Respond, Bell and TitleChanged callbacks.
 */
using System.Text;

namespace Poodle.Core.Terminal;

// The virtual screen: a fixed grid plus an alternate screen and scrollback,
// driven by an ECMA-48 / DEC VT command parser. It knows nothing about ConPTY
// or the UI, so the whole thing is testable by feeding it bytes.

public sealed class VtScreen
{
    /// <summary>
    /// Exposed for callers to lock on; no member of this class acquires it, so any coordination
    /// between feeding and reading is up to the caller.
    /// </summary>
    public object SyncRoot { get; } = new();

    /// <summary>
    /// Cap on scrollback lines used when the constructor is not given one.
    /// </summary>
    public const int DefaultScrollback = 10_000;

    /// <summary>
    /// Maximum number of scrollback lines; zero disables scrollback, so lines scrolled off the top
    /// are recycled straight back into the screen.
    /// </summary>
    private readonly int _scrollbackLimit;
    /// <summary>
    /// Stateful decoder kept across Feed calls, so a multi-byte sequence split between two chunks
    /// is completed by the next call; the false, false arguments mean no byte-order mark and
    /// invalid bytes become replacement characters instead of exceptions.
    /// </summary>
    private readonly Decoder _utf8 = new UTF8Encoding(false, false).GetDecoder();
    /// <summary>
    /// Decode buffer; Feed passes at most half its length in bytes per pass, so the decoded chars
    /// always fit.
    /// </summary>
    private readonly char[] _chars = new char[16 * 1024];

    // Main screen scrolled-off lines: a ring buffer so trimming is O(1).
    private readonly List<TermLine> _scrollback = [];
    /// <summary>
    /// Slot of the oldest scrollback line once the ring is full; it stays 0 while the list is still
    /// growing, because PushScrollback only advances it after the cap is reached.
    /// </summary>
    private int _scrollbackStart;

    /// <summary>
    /// Parser states. The Escape-suffixed string states record that an ESC arrived inside a string
    /// control, so the next code point decides whether it was the backslash of ST or something to
    /// reprocess from Ground.
    /// </summary>
    private enum State
    {
        Ground,
        Escape,
        EscapeIntermediate,
        Csi,
        /// <summary>
        /// Swallows the rest of a malformed CSI up to its final byte in 0x40..0x7e.
        /// </summary>
        CsiIgnore,
        Osc,
        OscEscape,
        Dcs,
        DcsEscape,
        /// <summary>
        /// SOS, PM and APC strings, discarded until ST or BEL.
        /// </summary>
        Ignore,
        IgnoreEscape,
    }

    private State _state;
    /// <summary>
    /// CSI parameters, at most 32; separators beyond that count are dropped and each value
    /// saturates at 99999.
    /// </summary>
    private readonly int[] _params = new int[32];
    private readonly bool[] _sub = new bool[32];   // param[i] arrived after a ':'
    /// <summary>
    /// Stays 0 until a digit or separator arrives; P and P0 then treat every parameter as absent.
    /// </summary>
    private int _paramCount;
    /// <summary>
    /// Set once any digit or separator is seen, so a private marker arriving after that point
    /// aborts the sequence.
    /// </summary>
    private bool _paramStarted;
    /// <summary>
    /// Intermediate bytes 0x20..0x2f of the current ESC or CSI sequence, matched as a whole string
    /// by the dispatchers.
    /// </summary>
    private string _intermediates = "";
    /// <summary>
    /// CSI private marker (one of &lt; = &gt; ?), or the null char when none was given.
    /// </summary>
    private char _private;
    /// <summary>
    /// OSC payload; Process stops appending once it reaches 4096 chars.
    /// </summary>
    private readonly StringBuilder _osc = new();

    /// <summary>
    /// Each screen is an array of Rows line objects; scrolling moves the objects between slots
    /// instead of copying cells.
    /// </summary>
    private TermLine[] _main;
    private TermLine[] _alt;
    /// <summary>
    /// Zero-based cursor column and row within the active screen.
    /// </summary>
    private int _x, _y;
    /// <summary>
    /// Set when a character lands in the last column: the cursor stays there and the wrap happens
    /// only when the next printable character arrives, so a line exactly Cols wide does not produce
    /// an extra blank line. Most cursor moves and erases clear it.
    /// </summary>
    private bool _wrapPending;
    /// <summary>
    /// Attributes and colours copied into every printed cell; Blank also takes the background of
    /// erased cells from it.
    /// </summary>
    private Cell _pen;
    /// <summary>
    /// One DECSC slot per screen; a default value has Valid false, which RestoreCursor treats as
    /// home with a plain pen.
    /// </summary>
    private SavedCursor _savedMain, _savedAlt;
    /// <summary>
    /// DECSTBM keeps _top below _bottom; ScrollUp and ScrollDown only move rows between the two.
    /// </summary>
    private int _top, _bottom;          // scrolling region, inclusive
    /// <summary>
    /// One flag per column; NewTabs sets a stop at every eighth column starting at 8.
    /// </summary>
    private bool[] _tabs;
    private readonly bool[] _g = new bool[4];   // G0-G3: line-drawing when true
    /// <summary>
    /// Which designated set, 0 or 1 (switched by SI/SO), Print consults for line drawing.
    /// </summary>
    private int _gl;
    /// <summary>
    /// Last printed code point, repeated by CSI b.
    /// </summary>
    private int _lastRune = ' ';
    /// <summary>
    /// High surrogate waiting for its low half; kept across Feed calls.
    /// </summary>
    private char _pendingHigh;

    // Exposed-state events / responses.
    public bool CursorVisible { get; private set; } = true;
    /// <summary>
    /// Raw DECSCUSR value; a value of 0 leaves CursorStyleSet false.
    /// </summary>
    public int CursorStyle { get; private set; } = 1;
    public bool CursorStyleSet { get; private set; }      // DECSCUSR was used
    public bool IsAlternateScreen { get; private set; }
    public bool ApplicationCursorKeys { get; private set; }
    public bool ApplicationKeypad { get; private set; }
    public bool BracketedPaste { get; private set; }
    public bool AutoWrap { get; private set; } = true;
    public bool OriginMode { get; private set; }
    public bool InsertMode { get; private set; }
    public bool NewLineMode { get; private set; }
    public bool ReverseVideo { get; private set; }
    public int MouseTracking { get; private set; }      // 0 off, 1000 / 1002 / 1003
    public bool SgrMouse { get; private set; }
    public bool FocusEvents { get; private set; }
    public string Title { get; private set; } = "";
    /// <summary>
    /// Set from OSC 7 file URIs or OSC 9;9; null until one of them arrives.
    /// </summary>
    public string? WorkingDirectory { get; private set; }
    /// <summary>
    /// Incremented after each Feed and each size-changing Resize, so a view can tell whether
    /// anything may have changed.
    /// </summary>
    public long Version { get; private set; }

    // Rows touched since the view last cleared them.
    public bool[] Dirty { get; private set; }
    /// <summary>
    /// ScrollUp adds one per line pushed into scrollback; only ClearScrollback resets it here,
    /// otherwise the caller does.
    /// </summary>
    public int ScrolledOff { get; set; }          // lines pushed into scrollback since the last query
    public Action<string>? Respond { get; set; }  // query responses (DSR, DA, CPR)
    public Action? Bell { get; set; }
    public Action? TitleChanged { get; set; }

    /// <summary>
    /// Sizes are clamped to at least 2 columns and 1 row; both screens start blank, the scrolling
    /// region spans all rows, and every row starts dirty so the first paint draws everything.
    /// </summary>
    public VtScreen(int cols, int rows, int scrollback = DefaultScrollback)
    {
        Cols = Math.Max(2, cols);
        Rows = Math.Max(1, rows);
        _scrollbackLimit = Math.Max(0, scrollback);
        _main = NewBuffer(Cols, Rows);
        _alt = NewBuffer(Cols, Rows);
        _tabs = NewTabs(Cols);
        _bottom = Rows - 1;
        Dirty = new bool[Rows];
        MarkAllDirty();
    }

    public int Cols { get; private set; }
    public int Rows { get; private set; }
    /// <summary>
    /// Reports a pending-wrap position as the last column, never past it.
    /// </summary>
    public int CursorX => Math.Min(_x, Cols - 1);
    public int CursorY => _y;

    public int ScrollbackCount => _scrollback.Count;

    /// <summary>
    /// With scrollback count n and start slot s, an absolute index a &lt; n maps to slot (s + a) %
    /// n; for example n = 10, s = 3, a = 8 gives slot 1. Larger indexes address screen rows and are
    /// clamped to the last row.
    /// </summary>
    public TermLine GetLine(int absolute)
    {
        // Absolute: scrollback lines first (0..n), then screen rows.
        if (absolute < _scrollback.Count)
            return _scrollback[(_scrollbackStart + absolute) % _scrollback.Count];
        return Screen[
            Math.Clamp(absolute - _scrollback.Count, 0, Rows - 1)];
    }

    /// <summary>
    /// Reads from whichever screen is active, with no bounds adjustment.
    /// </summary>
    public TermLine ScreenLine(int row) => Screen[row];

    /// <summary>
    /// Every drawing method resolves this at call time, so a screen switch takes effect
    /// immediately.
    /// </summary>
    private TermLine[] Screen => IsAlternateScreen ? _alt : _main;

    // ---- Input ------------------------------------------------------------

    public void Feed(ReadOnlySpan<byte> data)
    {
        // Decodes in chunks; the flush argument false keeps an incomplete trailing UTF-8 sequence
        // inside the decoder for the next call.
        while (data.Length > 0)
        {
            var take = Math.Min(data.Length, _chars.Length / 2);
            var decoded = _utf8.GetChars(data[..take], _chars, false);
            for (var i = 0; i < decoded; i++)
            {
                var ch = _chars[i];
                // Surrogate pairs are recombined into one code point before parsing. A high
                // surrogate is held until its low half arrives, while a lone low surrogate, or a
                // high surrogate followed by anything else, is dropped.
                if (char.IsHighSurrogate(ch)) { _pendingHigh = ch; continue; }
                if (char.IsLowSurrogate(ch))
                {
                    if (_pendingHigh != 0) Process(char.ConvertToUtf32(_pendingHigh, ch));
                    _pendingHigh = '\0';
                    continue;
                }
                _pendingHigh = '\0';
                Process(ch);
            }
            data = data[take..];
        }
        // Bumped once per call, not once per code point.
        Version++;
    }

    public void Feed(string text) => Feed(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Dispatches one code point. String states are checked first so that controls inside an OSC,
    /// DCS or ignored string are absorbed rather than executed; only after that are C0 controls
    /// handled.
    /// </summary>
    private void Process(int c)
    {
        // String controls absorb everything until ST / BEL.
        switch (_state)
        {
            case State.Osc:
                // BEL terminates an OSC the same way ST does.
                if (c == 7) { FinishOsc(); _state = State.Ground; return; }
                if (c == 27) { _state = State.OscEscape; return; }
                // Controls other than BEL and ESC are dropped, and the payload stops growing at
                // 4096 chars, but the sequence still ends normally.
                if (c >= 0x20 && _osc.Length < 4096) _osc.Append(char.ConvertFromUtf32(c));
                return;
            // ESC inside an OSC ends the string whatever follows; a following code point that is
            // not the backslash of ST is reprocessed from Ground.
            case State.OscEscape:
                FinishOsc();
                _state = State.Ground;
                if (c != '\\') Process(c);
                return;
            case State.Dcs:
            case State.Ignore:
                // In DCS only ESC ends the string, while BEL also ends the ignored SOS/PM/APC
                // strings.
                if (c == 27) { _state = _state == State.Dcs ? State.DcsEscape : State.IgnoreEscape; return; }
                if (c == 7 && _state == State.Ignore) _state = State.Ground;
                return;
            case State.DcsEscape:
            case State.IgnoreEscape:
                _state = State.Ground;
                if (c != '\\') Process(c);
                return;
        }

        // Controls handled in any state.
        if (c < 0x20 || c == 0x7f)
        {
            if (c == 27) { BeginEscape(); return; }
            if (c == 24 || c == 26) { _state = State.Ground; return; }   // CAN / SUB
            Control(c);
            return;
        }

        switch (_state)
        {
            case State.Ground:
                Print(c);
                break;

            case State.Escape:
                Escape(c);
                break;

            case State.EscapeIntermediate:
                // Further intermediates accumulate; the first code point outside 0x20..0x2f
                // completes the sequence.
                if (c is >= 0x20 and <= 0x2f) { _intermediates += (char)c; return; }
                EscapeWithIntermediate(c);
                _state = State.Ground;
                break;

            case State.Csi:
                CsiByte(c);
                break;

            case State.CsiIgnore:
                // Parameters and intermediates are discarded until a final byte ends the ignored
                // sequence.
                if (c is >= 0x40 and <= 0x7e) _state = State.Ground;
                break;
        }
    }

    private void BeginEscape()
    {
        _state = State.Escape;
        _intermediates = "";
    }

    private void Control(int c)
    {
        switch (c)
        {
            case 7: Bell?.Invoke(); break;
            // BS first pulls an out-of-range column back onto the grid, then moves left, stopping
            // at column 0.
            case 8: if (_x >= Cols) _x = Cols - 1; if (_x > 0) _x--; _wrapPending = false; break;
            case 9: Tab(1); break;
            // LF, VT and FF all act as a line feed; with new-line mode set they also return to
            // column 0.
            case 10 or 11 or 12:
                LineFeed();
                if (NewLineMode) _x = 0;
                break;
            case 13: _x = 0; _wrapPending = false; break;
            case 14: _gl = 1; break; // SO
            case 15: _gl = 0; break; // SI
        }
    }

    // ---- Printing ----------------------------------------------------------

    private void Print(int rune)
    {
        // With the invoked set in line-drawing mode, 0x5f..0x7e index the 32-entry LineDrawing
        // table; for example 0x71 uses entry 0x12.
        if (_g[_gl] && rune is >= 0x5f and <= 0x7e) rune = LineDrawing[rune - 0x5f];

        // Zero-width code points, as CharWidth reports them, are dropped entirely and leave
        // _lastRune unchanged.
        var width = CharWidth.Of(rune);
        if (width == 0) return;
        _lastRune = rune;

        var buffer = Screen;
        // A deferred wrap from the previous character happens now. The row is marked Wrapped so
        // TextBetween joins it with the next, and the cursor moves to column 0 of the next line,
        // scrolling at the region bottom. Without AutoWrap the character overwrites the last
        // column instead.
        if (_wrapPending)
        {
            if (AutoWrap)
            {
                buffer[_y].Wrapped = true;
                _x = 0;
                LineFeed();
            }
            _wrapPending = false;
        }

        // A wide character cannot start in the last column: with AutoWrap that cell is blanked and
        // the character moves to the next line, and without AutoWrap the character is discarded.
        if (width == 2 && _x == Cols - 1)
        {
            if (AutoWrap)
            {
                buffer[_y].Cells[_x] = Blank();
                buffer[_y].Wrapped = true;
                _x = 0;
                LineFeed();
            }
            else return;
        }

        // Fetched again after any wrap, because LineFeed may have moved _y or rotated rows.
        var line = Screen[_y];
        if (InsertMode) InsertCells(line, _x, width);

        // Clears the other half of any wide character being overwritten at either target column,
        // so no orphaned head or tail remains.
        FixWideAt(line, _x);
        if (width == 2) FixWideAt(line, _x + 1);

        // The Wide bits are recomputed from width, never inherited from the pen.
        var cell = _pen;
        cell.Rune = rune;
        cell.Flags &= ~(CellFlags.Wide | CellFlags.WideTail);
        if (width == 2) cell.Flags |= CellFlags.Wide;
        line.Cells[_x] = cell;

        if (width == 2)
        {
            // The tail cell holds rune 0 and WideTail, which FixWideAt uses to find its head.
            var tail = _pen;
            tail.Rune = 0;
            tail.Flags = tail.Flags & ~CellFlags.Wide | CellFlags.WideTail;
            line.Cells[_x + 1] = tail;
        }

        Dirty[_y] = true;
        // Example: with Cols = 80, a narrow character at _x = 79 makes _x 80; it is pulled back to
        // 79 and the wrap is deferred.
        _x += width;
        if (_x >= Cols)
        {
            _x = Cols - 1;
            _wrapPending = true;
        }
    }

    // Overwriting half of a wide character blanks its partner.
    private void FixWideAt(TermLine line, int x)
    {
        // Out-of-range columns are ignored, which covers _x + 1 when the cursor is in the last
        // column.
        if (x < 0 || x >= Cols) return;
        var flags = line.Cells[x].Flags;
        if ((flags & CellFlags.Wide) != 0 && x + 1 < Cols) line.Cells[x + 1] = Blank();
        if ((flags & CellFlags.WideTail) != 0 && x > 0) line.Cells[x - 1] = Blank();
    }

    /// <summary>
    /// Erased cells carry no flags and the default foreground; they take the pen background, or the
    /// default 0 while the pen has Inverse set.
    /// </summary>
    private Cell Blank() => new() { Bg = (_pen.Flags & CellFlags.Inverse) != 0 ? 0 : _pen.Bg };

    // ---- Cursor movement ----------------------------------------------------

    private void Tab(int count)
    {
        // Advances to the next stop, or to the last column if none remains. With default stops, a
        // tab at _x = 3 lands on 8, and at _x = 78 of 80 it lands on 79 and stays there.
        if (_x >= Cols) _x = Cols - 1;
        while (count-- > 0)
        {
            var next = _x + 1;
            while (next < Cols - 1 && !_tabs[next]) next++;
            _x = Math.Min(next, Cols - 1);
        }
        _wrapPending = false;
    }

    private void BackTab(int count)
    {
        // Moves to the previous stop, stopping at column 0 even when that column is not a stop.
        while (count-- > 0 && _x > 0)
        {
            var previous = _x - 1;
            while (previous > 0 && !_tabs[previous]) previous--;
            _x = previous;
        }
        _wrapPending = false;
    }

    private void MoveTo(int x, int y)
    {
        // In origin mode y counts from the region top and is confined to the region; for example
        // region 5..20 with y = 0 gives row 5.
        var top = OriginMode ? _top : 0;
        var bottom = OriginMode ? _bottom : Rows - 1;
        _x = Math.Clamp(x, 0, Cols - 1);
        _y = Math.Clamp(y + top, top, bottom);
        _wrapPending = false;
    }

    private void MoveRelative(int dx, int dy)
    {
        // The region margins limit a move only on the side the cursor is inside. With region
        // 5..20, CUD 30 from row 2 stops at row 20, and CUU 30 from row 22 stops at row 5. Taking
        // the minimum with Cols - 1 first drops any pending-wrap overflow.
        var top = _y >= _top ? _top : 0;
        var bottom = _y <= _bottom ? _bottom : Rows - 1;
        _x = Math.Clamp(Math.Min(_x, Cols - 1) + dx, 0, Cols - 1);
        _y = Math.Clamp(_y + dy, top, bottom);
        _wrapPending = false;
    }

    // ---- Scrolling ----------------------------------------------------------

    private void LineFeed()
    {
        // Scrolls only on the region's bottom margin; below the region the cursor moves down until
        // the last row and then stays.
        _wrapPending = false;
        if (_y == _bottom) ScrollUp(1);
        else if (_y < Rows - 1) _y++;
    }

    private void ReverseIndex()
    {
        // Scrolls down only on the region's top margin; above the region the cursor moves up to
        // row 0 and stays.
        _wrapPending = false;
        if (_y == _top) ScrollDown(1);
        else if (_y > 0) _y--;
    }

    /// <summary>
    /// Moves rows _top+1.._bottom up by n, clamped to the region height, and puts a blank row at
    /// _bottom. Only a region starting at row 0 on the main screen feeds scrollback: the leaving
    /// row goes into the ring, and the line handed back (new or evicted) becomes the blank bottom
    /// row.
    /// </summary>
    private void ScrollUp(int n)
    {
        var buffer = Screen;
        n = Math.Clamp(n, 1, _bottom - _top + 1);
        var main = !IsAlternateScreen && _top == 0;
        for (var i = 0; i < n; i++)
        {
            var removed = buffer[_top];
            for (var y = _top; y < _bottom; y++) buffer[y] = buffer[y + 1];
            TermLine fresh;
            if (main && _scrollbackLimit > 0)
            {
                fresh = PushScrollback(removed);
                ScrolledOff++;
            }
            else fresh = removed;
            // A line evicted from scrollback may have a different width, so it is resized before
            // clearing.
            fresh.Resize(Cols);
            fresh.Clear(0, Cols, Blank());
            fresh.Wrapped = false;
            buffer[_bottom] = fresh;
        }
        for (var y = _top; y <= _bottom; y++) Dirty[y] = true;
    }

    private void ScrollDown(int n)
    {
        var buffer = Screen;
        // Mirror of ScrollUp that never touches scrollback: the bottom row is recycled as the
        // blank top row.
        n = Math.Clamp(n, 1, _bottom - _top + 1);
        for (var i = 0; i < n; i++)
        {
            var removed = buffer[_bottom];
            for (var y = _bottom; y > _top; y--) buffer[y] = buffer[y - 1];
            removed.Clear(0, Cols, Blank());
            removed.Wrapped = false;
            buffer[_top] = removed;
        }
        for (var y = _top; y <= _bottom; y++) Dirty[y] = true;
    }

    /// <summary>
    /// Below the cap the line is appended and a fresh line returned. Once full, the oldest slot is
    /// overwritten, the start advances and the evicted line is handed back for reuse. For example,
    /// with limit 3, start 0 and lines A B C, pushing D stores D in slot 0, start becomes 1, A is
    /// returned, and GetLine(0) then yields B.
    /// </summary>
    private TermLine PushScrollback(TermLine line)
    {
        if (_scrollback.Count < _scrollbackLimit)
        {
            _scrollback.Add(line);
            return new TermLine(Cols);
        }
        // Ring: reuse the overwritten line's storage for the new one.
        var recycled = _scrollback[_scrollbackStart];
        _scrollback[_scrollbackStart] = line;
        _scrollbackStart = (_scrollbackStart + 1) % _scrollback.Count;
        return recycled;
    }

    /// <summary>
    /// Also resets ScrolledOff; visible rows are only marked dirty, not cleared.
    /// </summary>
    public void ClearScrollback()
    {
        _scrollback.Clear();
        _scrollbackStart = 0;
        ScrolledOff = 0;
        MarkAllDirty();
    }

    // ---- Erasing ----------------------------------------------------------

    private void EraseInDisplay(int mode)
    {
        // Modes: 0 erases from the cursor to the end, 1 from the start through the cursor, 2 the
        // whole screen, and 3 the scrollback only; other values only clear the pending wrap.
        var buffer = Screen;
        switch (mode)
        {
            case 0:
                EraseInLine(0);
                for (var y = _y + 1; y < Rows; y++)
                {
                    buffer[y].Clear(0, Cols, Blank());
                    buffer[y].Wrapped = false;
                    Dirty[y] = true;
                }
                break;
            case 1:
                EraseInLine(1);
                for (var y = 0; y < _y; y++)
                {
                    buffer[y].Clear(0, Cols, Blank());
                    buffer[y].Wrapped = false;
                    Dirty[y] = true;
                }
                break;
            case 2:
                for (var y = 0; y < Rows; y++)
                {
                    buffer[y].Clear(0, Cols, Blank());
                    buffer[y].Wrapped = false;
                    Dirty[y] = true;
                }
                break;
            case 3:
                ClearScrollback();
                break;
        }
        _wrapPending = false;
    }

    private void EraseInLine(int mode)
    {
        var line = Screen[_y];
        // A pending-wrap position counts as the last column. Mode 1 keeps the Wrapped flag because
        // the end of the line is untouched.
        var x = Math.Min(_x, Cols - 1);
        switch (mode)
        {
            case 0:
                line.Clear(x, Cols, Blank());
                line.Wrapped = false;
                break;
            case 1:
                line.Clear(0, x + 1, Blank());
                break;
            case 2:
                line.Clear(0, Cols, Blank());
                line.Wrapped = false;
                break;
        }
        Dirty[_y] = true;
        _wrapPending = false;
    }

    private void InsertCells(TermLine line, int at, int n)
    {
        // The count is clamped to the room left. For example, with Cols 10, at 7 and n 5, n
        // becomes 3, no cells are copied and 7..9 are blanked; cells pushed past the edge are
        // lost.
        n = Math.Min(n, Cols - at);
        if (n <= 0) return;
        Array.Copy(line.Cells, at, line.Cells, at + n, Cols - at - n);
        line.Clear(at, at + n, Blank());
    }

    private void DeleteCells(int n)
    {
        var line = Screen[_y];
        var x = Math.Min(_x, Cols - 1);
        // Shifts the rest of the line left and blanks n cells at the right edge; with Cols 10, x 2
        // and n 3, cells 5..9 move to 2..6 and 7..9 are blanked.
        n = Math.Min(n, Cols - x);
        Array.Copy(line.Cells, x + n, line.Cells, x, Cols - x - n);
        line.Clear(Cols - n, Cols, Blank());
        Dirty[_y] = true;
        _wrapPending = false;
    }

    private void EraseCells(int n)
    {
        // Blanks cells from the cursor without shifting anything.
        var x = Math.Min(_x, Cols - 1);
        Screen[_y].Clear(x, x + n, Blank());
        Dirty[_y] = true;
        _wrapPending = false;
    }

    private void InsertLines(int n)
    {
        // Acts only with the cursor inside the region. It briefly moves the region top to the
        // cursor row so ScrollDown shifts only rows from the cursor down, restores the top, and
        // returns the cursor to column 0.
        if (_y < _top || _y > _bottom) return;
        var original = _top;
        _top = _y;
        ScrollDown(n);
        _top = original;
        _x = 0;
    }

    private void DeleteLines(int n)
    {
        // Same region trick as InsertLines, but the rows are shifted here instead of through
        // ScrollUp, so deleted rows never reach scrollback.
        if (_y < _top || _y > _bottom) return;
        var original = _top;
        _top = _y;
        var buffer = Screen;
        n = Math.Clamp(n, 1, _bottom - _top + 1);
        for (var i = 0; i < n; i++)
        {
            var removed = buffer[_top];
            for (var y = _top; y < _bottom; y++) buffer[y] = buffer[y + 1];
            removed.Clear(0, Cols, Blank());
            removed.Wrapped = false;
            buffer[_bottom] = removed;
        }
        for (var y = _top; y <= _bottom; y++) Dirty[y] = true;
        _top = original;
        _x = 0;
    }

    // ---- Escape sequences ---------------------------------------------------

    private void Escape(int c)
    {
        // An intermediate byte defers dispatch to EscapeWithIntermediate; any other code point
        // ends the sequence here, so unknown finals are ignored.
        if (c is >= 0x20 and <= 0x2f)
        {
            _intermediates = ((char)c).ToString();
            _state = State.EscapeIntermediate;
            return;
        }
        _state = State.Ground;
        switch ((char)c)
        {
            // Opening a CSI resets every piece of parameter state, because CsiByte only
            // accumulates into it.
            case '[': _state = State.Csi; _paramCount = 0; _paramStarted = false; _private = '\0'; _intermediates = ""; Array.Clear(_params); Array.Clear(_sub); break;
            case ']': _state = State.Osc; _osc.Clear(); break;
            case 'P': _state = State.Dcs; break;
            case 'X' or '^' or '_': _state = State.Ignore; break;
            case 'D': LineFeed(); break;                  // IND
            case 'E': _x = 0; LineFeed(); break;          // NEL
            // HTS sets a tab stop at the cursor column.
            case 'H': if (_x < Cols) _tabs[_x] = true; break;
            case 'M': ReverseIndex(); break;
            case '7': SaveCursor(); break;
            case '8': RestoreCursor(); break;
            case '=': ApplicationKeypad = true; break;
            case '>': ApplicationKeypad = false; break;
            case 'c': Reset(); break;
        }
    }

    private void EscapeWithIntermediate(int c)
    {
        switch (_intermediates)
        {
            // Designates G0-G3: final '0' selects line drawing and any other final selects the
            // normal set.
            case "(": _g[0] = c == '0'; break;
            case ")": _g[1] = c == '0'; break;
            case "*": _g[2] = c == '0'; break;
            case "+": _g[3] = c == '0'; break;
            case "#":
                // DECALN fills the screen with default-attribute 'E' cells, resets the region and
                // homes the cursor.
                if (c == '8')
                {
                    // DECALN screen alignment test.
                    var buffer = Screen;
                    for (var y = 0; y < Rows; y++)
                    {
                        for (var x = 0; x < Cols; x++) buffer[y].Cells[x] = new Cell { Rune = 'E' };
                        Dirty[y] = true;
                    }
                    _top = 0;
                    _bottom = Rows - 1;
                    MoveTo(0, 0);
                }
                break;
        }
    }

    private void CsiByte(int c)
    {
        // Parameter bytes.
        if (c is >= '0' and <= '9')
        {
            if (_paramCount == 0) _paramCount = 1;
            var index = _paramCount - 1;
            if (index < _params.Length)
                _params[index] = Math.Min(_params[index] * 10 + (c - '0'), 99_999);
            _paramStarted = true;
            return;
        }
        // A separator opens the next parameter and records whether it was ':' so SGR can tell
        // subparameters apart; 38:2:1:2:3 yields 38,2,1,2,3 with _sub true from index 1 on. A
        // leading separator first opens an empty parameter 0.
        if (c is ';' or ':')
        {
            if (_paramCount == 0) _paramCount = 1;
            if (_paramCount < _params.Length)
            {
                _sub[_paramCount] = c == ':';
                _params[_paramCount] = 0;
                _paramCount++;
            }
            _paramStarted = true;
            return;
        }
        if (c is '<' or '=' or '>' or '?')
        {
            // A private marker is accepted only before any parameter and only once; otherwise the
            // whole sequence is ignored.
            if (_paramStarted || _private != 0) { _state = State.CsiIgnore; return; }
            _private = (char)c;
            return;
        }
        if (c is >= ' ' and <= '/') { _intermediates += (char)c; return; }
        // A code point outside the final-byte range aborts into CsiIgnore.
        if (c is < '@' or > '~') { _state = State.CsiIgnore; return; }

        _state = State.Ground;
        // Any exception thrown while executing the sequence is discarded, and parsing continues
        // with the next code point.
        try { Csi((char)c); }
        catch (Exception) { }
    }

    // 1-based parameter with a default of `fallback` when absent or zero.
    private int P(int index, int fallback = 1) =>
        index < _paramCount && _params[index] != 0 ? _params[index] : fallback;

    /// <summary>
    /// Raw value, with absent meaning 0; used where 0 selects a mode instead of standing for a
    /// default count.
    /// </summary>
    private int P0(int index) => index < _paramCount ? _params[index] : 0;

    private void Csi(char final)
    {
        // The ? marker routes to DEC private handling; of the other markers only > with final c
        // gets an answer, and everything else is dropped.
        if (_private == '?') { CsiPrivate(final); return; }
        if (_private is '<' or '=' or '>')
        {
            // Secondary device attributes.
            if (final == 'c' && _private == '>') Respond?.Invoke("\x1b[>0;10;1c");
            return;
        }

        // With intermediates only DECSCUSR and DECSTR are handled; every other intermediate
        // sequence is dropped.
        switch (_intermediates)
        {
            case " ":   // DECSCUSR
                if (final != 'q') return;
                CursorStyle = P0(0);
                CursorStyleSet = CursorStyle != 0;
                return;
            case "!" when final == 'p':
                SoftReset();
                return;
        }
        if (_intermediates.Length != 0) return;

        switch (final)
        {
            // ICH inserts blanks at the cursor, shifting the rest of the line right.
            case '@': InsertCells(Screen[_y], Math.Min(_x, Cols - 1), P(0)); Dirty[_y] = true; _wrapPending = false; break;
            case 'A': MoveRelative(0, -P(0)); break;
            case 'B' or 'e': MoveRelative(0, P(0)); break;
            case 'C' or 'a': MoveRelative(P(0), 0); break;
            case 'D': MoveRelative(-P(0), 0); break;
            // CNL and CPL move vertically like CUD and CUU, then go to column 0.
            case 'E': MoveRelative(0, P(0)); _x = 0; break;
            case 'F': MoveRelative(0, -P(0)); _x = 0; break;
            // CHA sets the column directly, ignoring origin mode.
            case 'G' or '`': _x = Math.Clamp(P(0) - 1, 0, Cols - 1); _wrapPending = false; break;
            // CUP takes the row, then the column, both 1-based with 0 or missing meaning 1; CSI
            // 5;10H asks for row 4 and column 9 before the origin offset.
            case 'H' or 'f': MoveTo(P(1) - 1, P(0) - 1); break;
            case 'I': Tab(P(0)); break;
            case 'J': EraseInDisplay(P0(0)); break;
            case 'K': EraseInLine(P0(0)); break;
            case 'L': InsertLines(P(0)); break;
            case 'M': DeleteLines(P(0)); break;
            case 'P': DeleteCells(P(0)); break;
            case 'S': ScrollUpRegionOnly(P(0)); break;
            // SD acts only with at most one parameter.
            case 'T' when _paramCount <= 1: ScrollDown(P(0)); break;
            case 'X': EraseCells(P(0)); break;
            case 'Z': BackTab(P(0)); break;
            // REP repeats the last printed code point, at most once per screen cell.
            case 'b': for (var i = 0; i < Math.Min(P(0), Cols * Rows); i++) Print(_lastRune); break;

            case 'c' when P0(0) == 0: Respond?.Invoke("\x1b[?62;22c"); break;   // DA
            // VPA sets the row, offset by the region top in origin mode and clamped to the screen.
            case 'd': _y = Math.Clamp(P(0) - 1 + (OriginMode ? _top : 0), 0, Rows - 1); _wrapPending = false; break;
            // TBC: 0 clears the stop at the cursor and 3 clears all stops.
            case 'g':
                if (P0(0) == 0) { if (_x < Cols) _tabs[_x] = false; }
                else if (P0(0) == 3) Array.Clear(_tabs);
                break;
            case 'h' or 'l':
                // SM/RM apply each parameter in turn; only mode 4 (insert) and mode 20 (new line)
                // are recognised.
                for (var i = 0; i < Math.Max(1, _paramCount); i++)
                    switch (P0(i))
                    {
                        case 4: InsertMode = final == 'h'; break;
                        case 20: NewLineMode = final == 'h'; break;
                    }
                break;
            case 'm': Sgr(); break;
            case 'n':
                // DSR 5 reports status and DSR 6 the 1-based cursor position, relative to the
                // region top in origin mode; with top 4 and _y 6 the row reported is 3.
                if (P0(0) == 5) Respond?.Invoke("\x1b[0n");
                else if (P0(0) == 6) Respond?.Invoke($"\x1b[{_y + 1 - (OriginMode ? _top : 0)};{Math.Min(_x, Cols - 1) + 1}R");
                break;
            case 'r':
                // A missing bottom means the last row. A region of fewer than two rows, or one
                // reaching past the screen, is rejected with nothing changed; CSI 3;10r gives rows
                // 2..9 and homes the cursor.
                var top = P(0) - 1;
                var bottom = (_paramCount >= 2 && _params[1] > 0 ? _params[1] : Rows) - 1;
                if (top >= bottom || bottom >= Rows) break;
                _top = top;
                _bottom = bottom;
                MoveTo(0, 0);
                break;
            case 's': SaveCursor(); break;
            case 'u': RestoreCursor(); break;
        }
    }

    /// <summary>
    /// SU; on the main screen with the region at row 0 this feeds scrollback through ScrollUp.
    /// </summary>
    private void ScrollUpRegionOnly(int n) => ScrollUp(n);

    private void CsiPrivate(char final)
    {
        // DECSET/DECRST apply each parameter in turn; the private DSR 6 reports the position
        // without any origin offset, and the ? forms of ED and EL behave like the plain ones.
        if (final is 'h' or 'l')
            for (var i = 0; i < Math.Max(1, _paramCount); i++)
                SetPrivateMode(P0(i), final == 'h');
        else if (final == 'n' && P0(0) == 6)
            Respond?.Invoke($"\x1b[?{_y + 1};{Math.Min(_x, Cols - 1) + 1}R");
        else if (final == 'J') EraseInDisplay(P0(0));
        else if (final == 'K') EraseInLine(P0(0));
    }

    private void SetPrivateMode(int mode, bool on)
    {
        switch (mode)
        {
            case 1: ApplicationCursorKeys = on; break;
            case 3: break; // 132-column mode; host handles resize instead
            case 5: ReverseVideo = on; MarkAllDirty(); break;
            // Homes the cursor, which MoveTo places at the region top when origin mode is on.
            case 6: OriginMode = on; MoveTo(0, 0); break;
            case 7:
                AutoWrap = on;
                // Turning auto-wrap off drops any deferred wrap, so the next character overwrites
                // the last column.
                if (!on) _wrapPending = false;
                break;
            case 12: break;                          // cursor blink; shape from DECSCUSR
            case 25: CursorVisible = on; break;

            // Modes 47 and 1047 switch screens without saving the cursor; leaving 1047 clears the
            // alternate screen first.
            case 47 or 1047: SwitchScreen(on, save: false, clear: mode == 1047 && !on); break;
            case 1048: if (on) SaveCursor(); else RestoreCursor(); break;
            case 1049:
                // The cursor is saved while still on the main screen so it lands in the main slot;
                // on exit the switch happens first so RestoreCursor reads that same slot.
                if (on)
                {
                    SaveCursor();
                    SwitchScreen(alt: true, clear: false, save: false);
                    EraseAll(_alt);
                }
                else
                {
                    SwitchScreen(alt: false, clear: false, save: false);
                    RestoreCursor();
                }
                break;

            // Only one tracking mode is held at a time; resetting any of the three turns tracking
            // off.
            case 1000 or 1002 or 1003: MouseTracking = on ? mode : 0; break;
            case 1006: SgrMouse = on; break;
            case 1004: FocusEvents = on; break;
            case 2004: BracketedPaste = on; break;
                // 1005 / 1001 (highlight tracking) - report nothing; apps fall back.
        }
    }

    private void SwitchScreen(bool alt, bool clear, bool save)
    {
        // No-op when already on the requested screen; the cursor position is shared by both
        // screens and left as it is.
        if (alt == IsAlternateScreen) return;
        if (!alt && clear) EraseAll(_alt);
        IsAlternateScreen = alt;
        _wrapPending = false;
        MarkAllDirty();
    }

    private void EraseAll(TermLine[] buffer)
    {
        foreach (var line in buffer) { line.Clear(0, Cols, Blank()); line.Wrapped = false; }
        MarkAllDirty();
    }

    private void SaveCursor()
    {
        // Records position, pen, origin mode, pending wrap, the G0/G1 designations and the invoked
        // set in the active screen's slot; Valid true sets it apart from the default value.
        var saved = new SavedCursor(_x, _y, _pen, OriginMode, _wrapPending,
            _g[0], _g[1], _gl, true);
        if (IsAlternateScreen) _savedAlt = saved;
        else _savedMain = saved;
    }

    private void RestoreCursor()
    {
        var saved = IsAlternateScreen ? _savedAlt : _savedMain;
        if (!saved.Valid)
        {
            _x = _y = 0;
            _pen = default;
            OriginMode = false;
            _wrapPending = false;
            return;
        }
        // The position is clamped in case the screen shrank after saving, and the pending wrap
        // returns only if the cursor is still in the last column.
        _x = Math.Min(saved.X, Cols - 1);
        _y = Math.Min(saved.Y, Rows - 1);
        _pen = saved.Pen;
        OriginMode = saved.Origin;
        _wrapPending = saved.Wrap && _x == Cols - 1;
        _g[0] = saved.G0;
        _g[1] = saved.G1;
        _gl = saved.Gl;
    }

    private void SoftReset()
    {
        // DECSTR resets modes, region, pen, character sets and both saved cursors, but keeps
        // screen contents, cursor position and tab stops.
        CursorVisible = true;
        InsertMode = false;
        OriginMode = false;
        AutoWrap = true;
        ApplicationCursorKeys = false;
        ApplicationKeypad = false;
        _top = 0;
        _bottom = Rows - 1;
        _pen = default;
        _g[0] = _g[1] = false;
        _gl = 0;
        _savedMain = _savedAlt = default;
    }

    private void Reset()
    {
        // RIS adds screen, mouse, paste and cursor-style modes, fresh tab stops and blanked
        // buffers to the soft reset; scrollback and the title are kept.
        SoftReset();
        IsAlternateScreen = false;
        BracketedPaste = false;
        MouseTracking = 0;
        SgrMouse = false;
        ReverseVideo = false;
        CursorStyle = 1;
        CursorStyleSet = false;
        _tabs = NewTabs(Cols);
        EraseAll(_main);
        EraseAll(_alt);
        _x = _y = 0;
        _wrapPending = false;
    }

    // ---- SGR ----------------------------------------------------------------

    private void Sgr()
    {
        // An empty parameter list resets the pen, like SGR 0.
        if (_paramCount == 0) { _pen = default; return; }
        for (var i = 0; i < _paramCount; i++)
        {
            switch (_params[i])
            {
                case 0: _pen = default; break;
                case 1: _pen.Flags |= CellFlags.Bold; break;
                case 2: _pen.Flags |= CellFlags.Dim; break;
                case 3: _pen.Flags |= CellFlags.Italic; break;
                case 4:
                    // 4 alone sets a single underline. With a ':' subparameter, 0 removes the
                    // underline, 2 sets double and any other style sets single, so 4:3 gives
                    // Underline; further subparameters are skipped.
                    if (i + 1 < _paramCount && _sub[i + 1])
                    {
                        var style = _params[++i];
                        while (i + 1 < _paramCount && _sub[i + 1]) i++;
                        _pen.Flags &= ~(CellFlags.Underline | CellFlags.DoubleUnderline);
                        switch (style)
                        {
                            case 2: _pen.Flags |= CellFlags.DoubleUnderline; break;
                            case 0: break;
                            default: _pen.Flags |= CellFlags.Underline; break;
                        }
                    }
                    else _pen.Flags |= CellFlags.Underline;
                    break;
                case 5 or 6: _pen.Flags |= CellFlags.Blink; break;
                case 7: _pen.Flags |= CellFlags.Inverse; break;
                case 8: _pen.Flags |= CellFlags.Hidden; break;
                case 9: _pen.Flags |= CellFlags.Strike; break;
                case 21: _pen.Flags |= CellFlags.DoubleUnderline; break;
                case 22: _pen.Flags &= ~(CellFlags.Bold | CellFlags.Dim); break;
                case 23: _pen.Flags &= ~CellFlags.Italic; break;
                case 24: _pen.Flags &= ~(CellFlags.Underline | CellFlags.DoubleUnderline); break;
                case 25: _pen.Flags &= ~CellFlags.Blink; break;
                case 27: _pen.Flags &= ~CellFlags.Inverse; break;
                case 28: _pen.Flags &= ~CellFlags.Hidden; break;
                case 29: _pen.Flags &= ~CellFlags.Strike; break;
                // 30-37 and 40-47 pick palette 0-7, and 90-97 and 100-107 pick 8-15; for example
                // 94 gives index 12.
                case >= 30 and <= 37: _pen.Fg = TermColor.Indexed(_params[i] - 30); break;
                case 38: _pen.Fg = ExtendedColor(ref i); break;
                // 0 stands for the default colour, the same value Blank uses for an inverse pen.
                case 39: _pen.Fg = 0; break;
                case >= 40 and <= 47: _pen.Bg = TermColor.Indexed(_params[i] - 40); break;
                case 48: _pen.Bg = ExtendedColor(ref i); break;
                case 49: _pen.Bg = 0; break;
                case >= 90 and <= 97: _pen.Fg = TermColor.Indexed(_params[i] - 90 + 8); break;
                case >= 100 and <= 107: _pen.Bg = TermColor.Indexed(_params[i] - 100 + 8); break;
                // Underline colour is parsed only to consume its parameters; the pen is unchanged.
                case 58: ExtendedColor(ref i); break;   // underline color - accepted
            }
        }
    }

    private int ExtendedColor(ref int i)
    {
        // Reads the colour that follows index i and leaves i on the last parameter consumed, so
        // the Sgr loop resumes after it. 5;n gives palette n clamped to 0-255; a missing mode, or
        // any mode other than 5 or 2, yields the default 0.
        if (i + 1 >= _paramCount) return 0;
        var sub = _sub[i + 1];
        var mode = _params[++i];
        if (mode == 5 && i + 1 < _paramCount) return TermColor.Indexed(Math.Clamp(_params[++i], 0, 255));
        if (mode != 2) return 0;

        // 38:2:<cs>:r:g:b or 38;2;r;g;b - colorspace id (sub only) is skipped.
        var values = new List<int>();
        // With ';' separators exactly three values are read. With ':' every following subparameter
        // is read and a fourth, leading value is taken as the colourspace: 38:2::10:20:30 reads
        // 0,10,20,30, drops the 0 and yields 10,20,30.
        while (i + 1 < _paramCount && (sub ? _sub[i + 1] : values.Count < 3))
            values.Add(_params[++i]);
        if (values.Count >= 4) values.RemoveAt(0);      // drop the colorspace
        if (values.Count < 3) return 0;
        return TermColor.Rgb(values[0], values[1], values[2]);
    }

    // ---- OSC ----------------------------------------------------------------

    private void FinishOsc()
    {
        var text = _osc.ToString();
        _osc.Clear();
        // Splits the payload at the first ';' into a selector and its data; a payload without ';'
        // is dropped.
        var split = text.IndexOf(';');
        if (split < 0) return;
        var ps = text[..split];
        var data = text[(split + 1)..];
        switch (ps)
        {
            case "0" or "2":
                // OSC 0 and 2 set the title, truncated to 256 chars, and notify TitleChanged.
                Title = data.Length > 256 ? data[..256] : data;
                TitleChanged?.Invoke();
                break;
            case "7":
                // OSC 7 accepts only absolute file URIs; a path shaped like /C:/work/dir becomes
                // C:\work\dir, and other paths are kept as given.
                if (Uri.TryCreate(data, UriKind.Absolute, out var uri) && uri.IsFile)
                {
                    var path = Uri.UnescapeDataString(uri.AbsolutePath);
                    WorkingDirectory = path.Length >= 3 && path[0] == '/' && path[2] == ':'
                        ? path[1..].Replace('/', '\\') : path;
                }
                break;
            case "9" when data.StartsWith("9;", StringComparison.Ordinal):
                // OSC 9;9;path also sets the directory, with surrounding double quotes stripped.
                WorkingDirectory = data[2..].Trim('"');
                break;
        }
    }

    // ---- Resize -------------------------------------------------------------

    public void Resize(int cols, int rows)
    {
        cols = Math.Max(2, cols);
        rows = Math.Max(1, rows);
        // A same-size call returns early without bumping Version.
        if (cols == Cols && rows == Rows) return;

        if (rows < Rows)
        {
            // Shrink from the top so the cursor stays on screen; dropped rows
            // go to scrollback.
            var drop = Math.Max(0, _y - (rows - 1));
            if (drop > 0 && !IsAlternateScreen)
            {
                for (var i = 0; i < drop; i++)
                {
                    // Dropped rows are kept only when there is a scrollback; past the cap they go
                    // into the ring. The returned line is not used.
                    if (_scrollbackLimit > 0) PushScrollback(_main[0]);
                    for (var y = 0; y < Rows - 1; y++) _main[y] = _main[y + 1];
                    _main[Rows - 1] = new TermLine(Cols);
                }
            }
            _y -= drop;
            _main = [.. _main.Take(rows)];
            _alt = [.. _alt.Take(rows)];
        }
        else if (rows > Rows)
        {
            // Growing appends blank rows at the bottom of both screens; nothing is pulled back
            // from scrollback.
            _main = [.. _main.Concat(Enumerable.Range(0, rows - Rows).Select(_ => new TermLine(cols)))];
            _alt = [.. _alt.Concat(Enumerable.Range(0, rows - Rows).Select(_ => new TermLine(cols)))];
        }

        // Screen rows are resized to the new width here; scrollback lines keep their old width
        // until ScrollUp recycles them.
        foreach (var line in _main) line.Resize(cols);
        foreach (var line in _alt) line.Resize(cols);

        // Existing tab stops are kept where they fit, and columns beyond the old width get the
        // default stops.
        var tabs = NewTabs(cols);
        Array.Copy(_tabs, tabs, Math.Min(_tabs.Length, cols));
        _tabs = tabs;

        Cols = cols;
        Rows = rows;
        // The scrolling region resets to the full screen and any pending wrap is dropped.
        _top = 0;
        _bottom = rows - 1;
        _x = Math.Min(_x, cols - 1);
        _y = Math.Clamp(_y, 0, rows - 1);
        _wrapPending = false;
        // Dirty is reallocated for the new row count, so any earlier reference to the old array
        // goes stale.
        Dirty = new bool[rows];
        MarkAllDirty();
        Version++;
    }

    public void MarkAllDirty()
    {
        for (var i = 0; i < Dirty.Length; i++) Dirty[i] = true;
    }

    private static TermLine[] NewBuffer(int cols, int rows) =>
        [.. Enumerable.Range(0, rows).Select(_ => new TermLine(cols))];

    private static bool[] NewTabs(int cols)
    {
        var tabs = new bool[cols];
        // Stops at 8, 16 and so on; column 0 is never a stop.
        for (var x = 8; x < cols; x += 8) tabs[x] = true;
        return tabs;
    }

    // ---- Export -------------------------------------------------------------

    public string[] ScreenText() => [.. Screen.Select(l => l.Text())];

    public string TextBetween(int startLine, int startCol, int endLine, int endCol)
    {
        // Line indexes are absolute, as in GetLine. Soft-wrapped lines are joined with no break
        // and keep their trailing spaces; other lines, and the last one, are trimmed at the end,
        // and CRLF separates lines that did not wrap.
        var sb = new StringBuilder();
        for (var line = startLine; line <= endLine; line++)
        {
            var l = GetLine(line);
            var from = line == startLine ? startCol : 0;
            var to = line == endLine ? endCol : Cols;
            var text = l.Text(from, to);
            if (line >= endLine || !l.Wrapped) text = text.TrimEnd();
            sb.Append(text);
            if (line < endLine)
            {
                if (!l.Wrapped) sb.Append("\r\n");
            }
        }
        return sb.ToString();
    }

    // DEC line-drawing set (G0/G1 after designating with ESC ( 0).
    private static readonly int[] LineDrawing =
    [
        0x00a0, 0x25c6, 0x2592, 0x2409, 0x240c, 0x240d, 0x240a, 0x00b0, 0x00b1, 0x2424, 0x240b,
        0x2518, 0x2510, 0x250c, 0x2514, 0x253c, 0x23ba, 0x23bb, 0x2500, 0x23bc, 0x23bd,
        0x251c, 0x2524, 0x2534, 0x252c, 0x2502, 0x2264, 0x2265, 0x03c0, 0x2260, 0x00a3, 0x00b7,
    ];

    /// <summary>
    /// Valid is false in the default value, which is how RestoreCursor recognises an unset slot.
    /// </summary>
    private record struct SavedCursor(int X, int Y, Cell Pen, bool Origin, bool Wrap,
        bool G0, bool G1, int Gl, bool Valid);
}
