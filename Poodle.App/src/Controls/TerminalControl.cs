/*
 * Draws a terminal session's screen and scrollback and turns keyboard, mouse and wheel input into
 * text written to that session. The session's Updated event only raises a flag. On each WPF
 * rendering tick OnFrame calls Draw, which locks Screen.SyncRoot, repaints the changed row visuals
 * and then redraws the selection and cursor layers. Shared view state links these parts: _offset
 * counts lines scrolled back from the live bottom, and the selection and find matches use absolute
 * rows, where row 0 is the oldest scrollback line. Size, DPI and font changes go through
 * UpdateMetrics and FitSession, which resize the session to whole cells.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Poodle.App.Services;
using Poodle.Core.Terminal;

namespace Poodle.App.Controls;

/// <summary>
/// Terminal surface that renders a VT screen with DrawingVisuals (one per row so only changed rows
/// repaint), draws the cursor and a character-addressed selection over it, and translates keyboard,
/// mouse and wheel input into the sequences the PTY expects.
/// </summary>
public sealed class TerminalControl : FrameworkElement
{
    /// <summary>
    /// Margin in DIPs on every side of the cell grid. FitSession subtracts it twice from each
    /// dimension, and row transforms, the cursor, selection rectangles and CellAt all add it back.
    /// </summary>
    const double Pad = 10;

    /// <summary>
    /// Z-order comes from insertion order: background at index 0, row visuals inserted from index
    /// 1, then selection, then cursor, and the bell flash appended last the first time it fires.
    /// </summary>
    readonly VisualCollection _visuals;
    readonly DrawingVisual _background = new();
    readonly DrawingVisual _selectionVisual = new();
    readonly DrawingVisual _cursorVisual = new();
    /// <summary>
    /// One visual per visible screen row, rebuilt by EnsureRowVisuals only when the row count
    /// changes.
    /// </summary>
    DrawingVisual[] _rows = [];
    readonly DispatcherTimer _blink;
    readonly DispatcherTimer _resizeTimer;

    TerminalSession? _session;
    /// <summary>
    /// Set by OnUpdated and by any state change that needs a repaint, read and cleared by OnFrame;
    /// volatile so the flag is read without taking a lock.
    /// </summary>
    volatile bool _pending;
    bool _renderingHooked;

    double _cellW, _cellH, _baseline;
    GlyphTypeface? _regular, _bold, _italic, _boldItalic;
    bool _blinkOn = true;
    long _drawnVersion = -1;
    bool _fullRedraw = true;
    /// <summary>
    /// Lines scrolled back from the live bottom; 0 is the live view. The first visible absolute row
    /// is always ScrollbackCount - _offset.
    /// </summary>
    int _offset;

    (int Row, int Col)? _selAnchor, _selCaret;
    /// <summary>
    /// True only during a left-button drag that started selecting and holds mouse capture;
    /// OnMouseUp clears it.
    /// </summary>
    bool _selecting;

    double _fontSize = 14;
    /// <summary>
    /// Device pixels per DIP, used to snap metrics to the pixel grid and passed to glyph runs;
    /// falls back to 1 when the DPI cannot be read.
    /// </summary>
    double _pixelsPerDip = 1;
    /// <summary>
    /// Typeface for characters the monospace glyph face lacks; Face(style, weight) replaces it with
    /// whichever family matched for the regular style.
    /// </summary>
    Typeface _fallbackTypeface = new("Cascadia Mono");

    // Theme + cursor style, set by the host from settings/theme.
    Color _fg, _bg, _cursorColor, _selectionColor;
    bool _dark = true;
    /// <summary>Cursor style used when the running program has not issued DECSCUSR ("5 = blinking bar").</summary>
    public int DefaultCursorStyle { get; set; } = 5;

    /// <summary>
    /// Frozen brushes keyed by packed ARGB, so repeated colors reuse one brush instead of
    /// allocating per run.
    /// </summary>
    readonly Dictionary<int, Brush> _brushes = [];

    public TerminalControl()
    {
        // Row visuals are not in this initial list; EnsureRowVisuals inserts them later between
        // the background and the selection layer.
        _visuals = new VisualCollection(this) { _background, _selectionVisual, _cursorVisual };

        Focusable = true;
        FocusVisualStyle = null;
        Cursor = Cursors.IBeam;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        // Tab and arrow keys belong to the terminal, not to WPF focus navigation.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.None);
        KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.None);
        // Keeps IME composition active, so composed text arrives through OnTextInput rather than
        // as key events.
        InputMethod.SetIsInputMethodEnabled(this, true);

        // Toggles cursor phase and redraws only the cursor visual; started and stopped by the
        // keyboard focus handlers.
        _blink = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(530) };
        _blink.Tick += (_, _) => { _blinkOn = !_blinkOn; DrawCursor(); };

        // Debounce for size changes: each OnRenderSizeChanged restarts it, so FitSession runs
        // once, 60 ms after the last change in a drag.
        _resizeTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(60) };
        _resizeTimer.Tick += (_, _) => { _resizeTimer.Stop(); FitSession(); };

        // Theme resources and the real size are only available once the element is in the tree, so
        // theme and fit wait for Loaded.
        Loaded += (_, _) =>
        {
            HookRendering(true);
            ApplyTheme();
            FitSession();
        };
        Unloaded += (_, _) => { HookRendering(false); _blink.Stop(); };
        // Hidden terminals stop receiving frame callbacks; _pending stays set, so the first frame
        // after becoming visible catches up in one draw.
        IsVisibleChanged += (_, _) => HookRendering(IsVisible && IsLoaded);

        // May run before the element has a DPI; UpdateMetrics catches that and assumes 1 pixel per
        // DIP, and OnDpiChanged later corrects it.
        UpdateMetrics();
    }

    // -------------------------------------------------------------------------
    // Session binding

    public TerminalSession? Session
    {
        get => _session;
        set
        {
            // Assigning the same session again does nothing, which avoids subscribing to Updated
            // twice.
            if (ReferenceEquals(_session, value)) return;
            if (_session is not null)
                _session.Updated -= OnUpdated;
            _session = value;
            // Scroll position, selection and find results all refer to rows of the old screen, so
            // they are reset for the new one.
            _offset = 0;
            ClearSelection();
            if (_session is not null)
            {
                _session.Updated += OnUpdated;
                // The screen's bell callback is replaced and sent through the dispatcher, so Flash
                // runs on the UI thread whatever thread rings the bell.
                _session.Screen.Bell = () => Dispatcher.BeginInvoke(new Action(Flash));
            }
            // Cached find matches point at rows of the previous screen; dropping them makes the
            // next Find rescan.
            _matches = null;
            _fullRedraw = true;
            _pending = true;
            // Resizes the new session to this control's current cell grid; does nothing until the
            // control has a non-zero size.
            FitSession();
            ViewChanged?.Invoke();
        }
    }

    /// <summary>Fires after a change to the scroll position, the scrollback or the visible size.</summary>
    public event Action? ViewChanged;
    public event Action? Copied;

    public double TerminalFontSize
    {
        get => _fontSize;
        set
        {
            // Kept between 8 and 36; a change under 0.01 is ignored. At 36, Ctrl+Plus asks for 37,
            // clamps back to 36 and returns early, so FontSizeChanged does not fire again.
            var clamped = Math.Clamp(value, 8d, 36d);
            if (Math.Abs(clamped - _fontSize) < 0.01) return;
            _fontSize = clamped;
            UpdateMetrics();
            FitSession();
            _fullRedraw = true;
            _pending = true;
            FontSizeChanged?.Invoke(clamped);
        }
    }
    public event Action<double>? FontSizeChanged;
    public int ScrollbackCount { get
        {
            // Reports 0 on the alternate screen, so ScrollTo clamps any offset there to 0 and the
            // view stays live.
            if (_session is null) return 0;
            lock (_session.Screen.SyncRoot)
                return _session.Screen.IsAlternateScreen ? 0 : _session.Screen.ScrollbackCount;
        }
    }

    public int ScrollOffset => _offset;
    public int VisibleRows => _session?.Screen.Rows ?? 0;

    public void ScrollTo(int offset)
    {
        // Example: 500 scrollback lines and a request for 700 gives 500, the oldest line;
        // Ctrl+Shift+Home passes int.MaxValue to get there. Every row shifts, so a full redraw is
        // requested.
        int clamped = Math.Clamp(offset, 0, ScrollbackCount);
        if (clamped == _offset) return;
        _offset = clamped;
        _fullRedraw = true;
        _pending = true;
        ViewChanged?.Invoke();
    }

    public void ScrollBy(int lines) => ScrollTo(_offset + lines);

    /// <summary>
    /// A plain click leaves anchor equal to caret; that zero-width range does not count as a
    /// selection.
    /// </summary>
    public bool HasSelection => _selAnchor is not null && _selCaret is not null && _selAnchor != _selCaret;

    // -------------------------------------------------------------------------
    // Clipboard and selection commands

    public void CopySelection()
    {
        var text = SelectedText();
        if (string.IsNullOrEmpty(text)) return;
        // Clipboard errors are swallowed; Copied fires only after SetText returns without
        // throwing.
        try
        {
            Clipboard.SetText(text);
            Copied?.Invoke();
        }
        catch { }
    }

    public void PasteClipboard()
    {
        // Returns to the live view even when the clipboard held no text or the paste threw.
        try { if (Clipboard.ContainsText()) _session?.Paste(Clipboard.GetText()); } catch { }
        ScrollTo(0);
    }

    public void SelectAll()
    {
        if (_session is null) return;
        lock (_session.Screen.SyncRoot)
        {
            _selAnchor = (0, 0);
            // Caret column Cols is one past the last cell, because selection ends are exclusive,
            // so the last row is covered to its end.
            _selCaret = (_session.Screen.ScrollbackCount + _session.Screen.Rows - 1, _session.Screen.Cols);
        }
        DrawSelection();
    }

    public void ClearScrollback()
    {
        if (_session is null) return;
        lock (_session.Screen.SyncRoot)
            _session.Screen.ClearScrollback();
        _offset = 0;
        ClearSelection();
        _fullRedraw = true;
        _pending = true;
        ViewChanged?.Invoke();
    }

    /// <summary>Copy on selection, like Windows Terminal.</summary>
    public bool CopyOnSelect { get; set; }

    /// <summary>
    /// Clears the scrollback and the screen: cmd gets <c>cls</c>, other shells a form feed.
    /// </summary>
    public void ClearAll()
    {
        if (_session is null) return;
        ClearScrollback();
        // Written straight to the session, so the clear is sent without the scroll reset and
        // restart handling that Typed adds.
        _session.Write(_session.Shell.Id == "cmd" ? "cls\r" : "\x0c");
    }

    // -------------------------------------------------------------------------
    // Find

    List<(int Row, int Start, int End)>? _matches;
    /// <summary>
    /// Query the cached matches were built for; compared ignoring case, so changing only letter
    /// case keeps the cache.
    /// </summary>
    string _matchQuery = string.Empty;
    int _matchIndex = -1;

    /// <summary>
    /// Moves the selection to the next or previous case-insensitive match over scrollback and screen,
    /// scrolling the viewport to it. Returns the match position counted from the bottom and the total.
    /// </summary>
    public (int At, int Count) Find(string query, bool backwards = false, bool restart = false)
    {
        if (_session is null || string.IsNullOrEmpty(query))
        {
            _matches = null;
            ClearSelection();
            return (0, 0);
        }

        // Rescans only when asked, when nothing is cached, or when the query text changed;
        // otherwise repeated calls just step through the cached list.
        if (restart || _matches is null || !string.Equals(query, _matchQuery, StringComparison.OrdinalIgnoreCase))
        {
            _matchQuery = query;
            _matches = [];
            lock (_session.Screen.SyncRoot)
            {
                var screen = _session.Screen;
                // Scans every line, oldest scrollback first, under the screen lock so the row
                // count cannot change mid-scan.
                for (int row = 0, total = screen.ScrollbackCount + screen.Rows; row < total; row++)
                {
                    var (text, columns) = LineText(screen.GetLine(row));
                    int at = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                    while (at >= 0)
                    {
                        // Start and end go through the column map; the end uses the character just
                        // past the match, capped at the sentinel, so End is an exclusive cell
                        // column that spans wide characters.
                        _matches.Add((row, columns[at], columns[Math.Min(at + query.Length, columns.Length - 1)]));
                        // Restarting one character later finds overlapping hits: "aa" in "aaa"
                        // gives matches at 0 and 1.
                        at = text.IndexOf(query, at + 1, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            // Starting one past the end makes the first forward step land on the last, bottom-most
            // match; forward then walks toward older lines. With 3 matches, successive forward
            // calls return (1,3), (2,3), (3,3), then wrap to (1,3).
            _matchIndex = _matches.Count;
        }

        if (_matches.Count == 0)
        {
            ClearSelection();
            return (0, 0);
        }

        // Forward decrements and backwards increments the index; the two checks below wrap it in
        // either direction.
        _matchIndex = backwards ? _matchIndex + 1 : _matchIndex - 1;
        if (_matchIndex < 0) _matchIndex = _matches.Count - 1;
        if (_matchIndex >= _matches.Count) _matchIndex = 0;

        var match = _matches[_matchIndex];
        _selAnchor = (match.Row, match.Start);
        _selCaret = (match.Row, match.End);
        lock (_session.Screen.SyncRoot)
        {
            var screen = _session.Screen;
            // Only scrolls when the match is off screen, and then centres it. Example: 100
            // scrollback lines, 24 rows, match at row 30: offset 100 - (30 - 12) = 82, top becomes
            // 18 and the match shows on visible row 12.
            int top = screen.ScrollbackCount - _offset;
            if (match.Row < top || match.Row >= top + screen.Rows)
                ScrollTo(screen.ScrollbackCount - Math.Max(0, match.Row - screen.Rows / 2));
        }
        DrawSelection();
        // Converts the index into a 1-based position counted from the bottom, so index Count-1
        // reports 1.
        return (_matches.Count - _matchIndex, _matches.Count);
    }

    /// <summary>The line's text plus, for every UTF-16 char (and one past the end), the column it sits in.</summary>
    static (string Text, int[] Columns) LineText(TermLine line)
    {
        var text = new StringBuilder(line.Cells.Length);
        var columns = new List<int>(line.Cells.Length + 1);
        for (int col = 0; col < line.Cells.Length; col++)
        {
            var cell = line.Cells[col];
            // Tail cells of wide characters add no text, so a wide character appears once and maps
            // to its head column.
            if ((cell.Flags & CellFlags.WideTail) != 0) continue;
            // Empty cells become spaces so words in different columns stay apart; a rune outside
            // the BMP gives two UTF-16 chars, both mapped to the same column.
            var chars = cell.Rune == 0 ? " " : char.ConvertFromUtf32(cell.Rune);
            for (int i = 0; i < chars.Length; i++) columns.Add(col);
            text.Append(chars);
        }
        // Sentinel entry equal to the line width, so an index just past the last character still
        // maps to a column.
        columns.Add(line.Cells.Length);
        return (text.ToString(), columns.ToArray());
    }

    // -------------------------------------------------------------------------
    // Link detection

    static readonly Regex UrlPattern = new(
        @"https?://[^\s""'<>`)\]]+|(localhost|127\.0\.0\.1|[a-z0-9-]+\.poodle)(:\d+)?(/[^\s""'<>`)\]]*)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Returns the URL whose cells contain the point, or null; used for Ctrl+click opening and the
    /// hand cursor.
    /// </summary>
    string? LinkAt(Point p)
    {
        if (_session is null) return null;
        // CellAt rounds to the nearest column boundary; shifting half a cell left turns that into
        // the cell under the pointer. Pointer 1.7 cells in: shifted to 1.2, rounds to column 1
        // rather than 2.
        var (row, col) = CellAt(new Point(p.X - _cellW / 2, p.Y));
        string text;
        int[] columns;
        lock (_session.Screen.SyncRoot)
            (text, columns) = LineText(_session.Screen.GetLine(row));

        foreach (Match match in UrlPattern.Matches(text))
        {
            int start = columns[match.Index];
            int end = columns[Math.Min(match.Index + match.Length, columns.Length - 1)];
            if (col >= start && col < end)
            {
                var url = match.Value.TrimEnd('.', ',', ';', ':');
                return url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : "http://" + url;
            }
        }
        return null;
    }

    /// <summary>Visual bell: a brief tint over the whole surface.</summary>
    void Flash()
    {
        // The flash layer is added on first use, above the cursor, and reused after that.
        if (!_visuals.Contains(_flash)) _visuals.Add(_flash);
        using (var dc = _flash.RenderOpen())
            dc.DrawRectangle(BrushOf(Color.FromArgb(34, _cursorColor.R, _cursorColor.G, _cursorColor.B)), null,
                new Rect(0, 0, ActualWidth, ActualHeight));
        // After 120 ms an empty RenderOpen clears the tint; each bell creates its own timer, which
        // stops itself after one tick.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        timer.Tick += (_, _) => { timer.Stop(); using var dc = _flash.RenderOpen(); };
        timer.Start();
    }

    readonly DrawingVisual _flash = new();

    /// <summary>Light or dark colors, called from the host when the theme flips.</summary>
    public void ApplyTheme()
    {
        // Picks dark or light by the perceived brightness of the host's card brush; with no such
        // resource it assumes black and so dark. A white card gives 255, not below 140, so light.
        var card = TryFindResource("Brush.Card") as SolidColorBrush;
        var c = card?.Color ?? Colors.Black;
        _dark = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B < 140;

        _bg = _dark ? Color.FromRgb(0x0F, 0x10, 0x14) : Color.FromRgb(0xFB, 0xFB, 0xFC);
        _fg = _dark ? Color.FromRgb(0xD7, 0xDA, 0xE0) : Color.FromRgb(0x24, 0x29, 0x2F);
        _cursorColor = Color.FromRgb(0xF9, 0x73, 0x16); // Poodle orange
        _selectionColor = Color.FromArgb((byte)(_dark ? 102 : 72), 0xF9, 0x73, 0x16);
        // Drops brushes cached for the previous theme's colors before repainting with the new
        // ones.
        _brushes.Clear();
        DrawBackground();
        _fullRedraw = true;
        _pending = true;
    }

    // -------------------------------------------------------------------------
    // VisualCollection
    // -------------------------------------------------------------------------

    protected override int VisualChildrenCount => _visuals.Count;
    protected override Visual GetVisualChild(int index) => _visuals[index];

    /// <summary>
    /// The guard keeps at most one Rendering subscription however often Loaded, Unloaded and
    /// IsVisibleChanged fire.
    /// </summary>
    void HookRendering(bool on)
    {
        if (on == _renderingHooked) return;
        _renderingHooked = on;
        if (on) CompositionTarget.Rendering += OnFrame;
        else CompositionTarget.Rendering -= OnFrame;
    }

    /// <summary>
    /// Only flags the change; drawing waits for the next frame, so a burst of output costs one draw
    /// per frame.
    /// </summary>
    void OnUpdated() => _pending = true;

    void OnFrame(object? sender, EventArgs e)
    {
        if (!_pending || _session is null) return;
        // Cleared before drawing, so an update that arrives during Draw still schedules another
        // frame.
        _pending = false;
        Draw();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // The background follows the new size at once, while the session resize waits for the
        // debounce timer.
        DrawBackground();
        // Debounce before resizing the PTY.
        _resizeTimer.Stop();
        _resizeTimer.Start();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        UpdateMetrics();
        FitSession();
    }

    void UpdateMetrics()
    {
        // Snap cell width and baseline to the device pixel grid so glyph runs neither overlap nor
        // leave gaps at fractional DPI.
        try { _pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip; }
        catch { _pixelsPerDip = 1.0; }
        _regular = Face(FontStyles.Normal, FontWeights.Normal);
        _bold = Face(FontStyles.Normal, FontWeights.Bold) ?? _regular;
        _italic = Face(FontStyles.Italic, FontWeights.Normal) ?? _regular;
        _boldItalic = Face(FontStyles.Italic, FontWeights.Bold) ?? _bold;

        // Cell width comes from the advance of 'M'; cell height is 108% of the font's line height
        // rounded up to whole device pixels. If Height were 1.2 at size 14 and 1.25 pixels per
        // DIP: 16.8 × 1.08 × 1.25 = 22.68, rounded up to 23, giving 18.4 DIPs.
        if (_regular is not null && _regular.CharacterToGlyphMap.TryGetValue('M', out _))
        {
            // Cell width follows the font's own advance for 'M'.
            _cellW = _regular.AdvanceWidths[_regular.CharacterToGlyphMap['M']] * _fontSize;
            var naturalH = _regular.Height * _fontSize;
            // The baseline sits halfway into the extra height, centring the glyphs vertically in
            // the taller cell.
            _cellH = Math.Ceiling(naturalH * 1.08 * _pixelsPerDip) / _pixelsPerDip;
            _baseline = _regular.Baseline * _fontSize + (_cellH - naturalH) / 2;
        }
        else
        {
            // Rough proportions used when no monospace face from Face(style, weight) is installed.
            _cellW = _fontSize * 0.6;
            _cellH = _fontSize * 1.3;
            _baseline = _fontSize;
        }
        // Example: 8.43 DIPs at 1.5 pixels per DIP is 12.645 pixels, rounded to 13, so the cell is
        // 8.667 DIPs and every column starts on a whole pixel; never below one pixel.
        _cellW = Math.Max(1, Math.Round(_cellW * _pixelsPerDip)) / _pixelsPerDip;
        _baseline = Math.Round(_baseline * _pixelsPerDip) / _pixelsPerDip;
    }

    void FitSession()
    {
        if (_session is null || ActualWidth <= 0 || ActualHeight <= 0) return;
        // Floors to whole cells with at least 10 columns and 3 rows. Width 820 with 8.4-DIP cells:
        // (820 - 20) / 8.4 = 95.2, so 95 columns.
        int cols = Math.Max(10, (int)((ActualWidth - Pad * 2) / _cellW));
        int rows = Math.Max(3, (int)((ActualHeight - Pad * 2) / _cellH));
        _session.Resize(cols, rows);
        EnsureRowVisuals(rows);
        _fullRedraw = true;
        _pending = true;
        ViewChanged?.Invoke();
    }

    // -------------------------------------------------------------------------
    // Rendering

    void EnsureRowVisuals(int rows)
    {
        // Old visuals are removed and new ones inserted from index 1, keeping them above the
        // background and below the selection, cursor and flash layers.
        if (_rows.Length == rows) return;
        foreach (var old in _rows) _visuals.Remove(old);
        _rows = new DrawingVisual[rows];
        for (int i = 0; i < rows; i++)
        {
            // The Y offset set here uses the current cell height; Draw resets it on every repaint
            // because the height changes with font size and DPI.
            _rows[i] = new DrawingVisual { Transform = new TranslateTransform(Pad, Pad + i * _cellH) };
            _visuals.Insert(1 + i, _rows[i]);
        }
    }

    /// <summary>
    /// Paints the whole surface in the background color; rows draw their own non-default backgrounds on top.
    /// </summary>
    void DrawBackground()
    {
        using var dc = _background.RenderOpen();
        dc.DrawRectangle(BrushOf(_bg), null, new Rect(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight)));
    }

    void Draw()
    {
        var s = _session;
        if (s is null) return;
        var screen = s.Screen;
        bool viewChanged = false;

        lock (screen.SyncRoot)
        {
            EnsureRowVisuals(screen.Rows);
            // ScrolledOff counts lines pushed into scrollback since the last draw. When scrolled
            // back, the offset grows by the same amount, capped at the scrollback size: offset 10
            // with 3 new lines becomes 13. The counter is consumed and the view reported as
            // changed because the scrollback grew.
            if (screen.ScrolledOff > 0)
            {
                // Keep a scrolled-back view on the same text while output pushes lines into scrollback.
                if (_offset > 0)
                {
                    _offset = Math.Min(_offset + screen.ScrolledOff, screen.ScrollbackCount);
                    _fullRedraw = true;
                }
                screen.ScrolledOff = 0;
                viewChanged = true;
            }
            // The alternate screen has no scrollback view, so any scroll position there is forced
            // back to live.
            if (screen.IsAlternateScreen && _offset != 0)
            {
                _offset = 0;
                _fullRedraw = true;
                viewChanged = true;
            }

            // Absolute row shown in visual row 0; row i of the view is GetLine(viewportTop + i).
            int viewportTop = screen.ScrollbackCount - _offset;
            for (int i = 0; i < screen.Rows && i < _rows.Length; i++)
            {
                // Dirty flags describe screen rows, not the scrolled view, so skipping clean rows
                // is only valid when live; when scrolled back every row repaints.
                if (!_fullRedraw && _offset == 0 && !screen.Dirty[i]) continue;
                ((TranslateTransform)_rows[i].Transform).Y = Pad + i * _cellH;
                // Row visuals are positioned by their transform, so each row draws at local
                // coordinates starting from 0.
                DrawRow(_rows[i], screen.GetLine(viewportTop + i), screen.Cols, screen.ReverseVideo);
                screen.Dirty[i] = false;
            }
            // A full redraw covers every row, so all dirty flags are cleared, including rows
            // beyond the visual array.
            if (_fullRedraw)
                for (int i = 0; i < screen.Rows; i++) screen.Dirty[i] = false;
            _fullRedraw = false;
            _drawnVersion = screen.Version;
        }

        // Selection and cursor are repainted after every draw, outside the lock; each takes the
        // lock itself for the state it reads.
        DrawSelection();
        DrawCursor();
        if (viewChanged) ViewChanged?.Invoke();
    }

    void DrawRow(DrawingVisual visual, TermLine line, int columns, bool reverseVideo)
    {
        using var dc = visual.RenderOpen();
        var cells = line.Cells;
        // Draws at most the narrower of the screen width and the line's cell count.
        int count = Math.Min(columns, cells.Length);

        // Backgrounds first, one rectangle per run of equal color.
        int x = 0;
        // Adjacent cells with the same background merge into one rectangle; the default background
        // is skipped because the background visual already shows through.
        while (x < count)
        {
            var bg = CellColors(in cells[x], reverseVideo).Bg;
            int start = x;
            while (x < count && CellColors(in cells[x], reverseVideo).Bg == bg) x++;
            // Each rectangle is half a DIP wider than its run, overlapping the next run to cover
            // any seam between them.
            if (bg != _bg)
                dc.DrawRectangle(BrushOf(bg), null, new Rect(start * _cellW, 0, (x - start) * _cellW + 0.5, _cellH));
        }

        // Then text: one glyph run per stretch of cells with the same style and color.
        x = 0;
        var indices = new List<ushort>(count);
        var widths = new List<double>(count);
        while (x < count)
        {
            var cell = cells[x];
            // Blanks, wide tails and hidden cells draw no glyph; underline and strike still draw
            // on blank cells so a decorated gap stays continuous, while wide tails are left to
            // their head cell.
            if (cell.Rune == 0 || cell.Rune == ' ' || (cell.Flags & (CellFlags.WideTail | CellFlags.Hidden)) != 0)
            {
                if ((cell.Flags & (CellFlags.Underline | CellFlags.DoubleUnderline | CellFlags.Strike)) != 0
                    && (cell.Flags & CellFlags.WideTail) == 0)
                    DrawLines(dc, in cell, x, 1, CellColors(in cell, reverseVideo).Fg);
                x++;
                continue;
            }

            // A run collects cells sharing style and foreground color; the first cell always
            // passes the SameStyle check against itself.
            var face = Face(cell.Flags);
            var fg = CellColors(in cell, reverseVideo).Fg;
            int runStart = x;
            indices.Clear();
            widths.Clear();
            // Set when the face has no glyph for a character; that ends the run and the character
            // is drawn by the fallback step below.
            bool missing = false;
            while (x < count)
            {
                var next = cells[x];
                if ((next.Flags & CellFlags.WideTail) != 0)
                {
                    x++;
                    continue;
                }
                // Spaces do not end a run, only empty or hidden cells, a style or color change, or
                // a missing glyph.
                if (next.Rune == 0 || (next.Flags & CellFlags.Hidden) != 0 || !next.SameStyle(ref cell)
                    || CellColors(in next, reverseVideo).Fg != fg)
                    break;
                // Wide characters take two cells and get a double advance, so the following glyph
                // still lands on the grid.
                int span = (next.Flags & CellFlags.Wide) != 0 ? 2 : 1;
                if (face is null || !face.CharacterToGlyphMap.TryGetValue(next.Rune, out var glyph))
                {
                    missing = true;
                    break;
                }
                indices.Add(glyph);
                widths.Add(span * _cellW);
                x += span;
            }

            // Explicit advance widths pin every glyph to its cell regardless of the font's own
            // metrics. Decorations span x - runStart cells, which includes skipped wide tails.
            if (indices.Count > 0 && face is not null)
            {
                // When the run's first character is missing, no glyph was added and x has not
                // moved, so only the fallback step draws and the loop still advances.
                var run = new GlyphRun(face, 0, false, _fontSize, (float)_pixelsPerDip, indices.ToArray(),
                    new Point(runStart * _cellW, _baseline), widths.ToArray(), null, null, null, null, null, null);
                dc.DrawGlyphRun(BrushOf(fg), run);
                DrawLines(dc, in cell, runStart, x - runStart, fg);
            }

            // With no monospace face found at all, every character goes through this path one cell
            // at a time.
            if (missing && x < count)
            {
                // The monospace face lacks this character: let WPF font fallback draw it, centered in its cells.
                var other = cells[x];
                int span = (other.Flags & CellFlags.Wide) != 0 ? 2 : 1;
                var text = new FormattedText(char.ConvertFromUtf32(other.Rune), System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, _fallbackTypeface, _fontSize, BrushOf(CellColors(in other, reverseVideo).Fg), _pixelsPerDip);
                // Centres the fallback glyph horizontally in its one or two cells; a glyph wider
                // than that starts at the cell edge and overflows right.
                double inset = (span * _cellW - text.Width) / 2;
                dc.DrawText(text, new Point(x * _cellW + Math.Max(0, inset), Math.Max(0, _baseline - text.Baseline)));
                DrawLines(dc, in other, x, span, CellColors(in other, reverseVideo).Fg);
                x += span;
            }
        }
    }

    void DrawLines(DrawingContext dc, in Cell cell, int x, int count, Color fg)
    {
        // Line thickness scales with font size in whole device pixels, at least one. Size 14 gives
        // 1 pixel, size 28 gives 2; at 1.5 pixels per DIP one pixel is 0.667 DIPs.
        if ((cell.Flags & (CellFlags.Underline | CellFlags.DoubleUnderline | CellFlags.Strike)) == 0) return;
        var brush = BrushOf(fg);
        double thickness = Math.Max(1 / _pixelsPerDip, Math.Round(_fontSize / 14) / _pixelsPerDip);
        double left = x * _cellW;
        double width = count * _cellW;
        if ((cell.Flags & (CellFlags.Underline | CellFlags.DoubleUnderline)) != 0)
        {
            // Underline sits two device pixels below the baseline but never below the cell; a
            // double underline adds a second line two thicknesses above it.
            double y = Math.Min(_cellH - thickness, _baseline + 2 / _pixelsPerDip);
            dc.DrawRectangle(brush, null, new Rect(left, y, width, thickness));
            if ((cell.Flags & CellFlags.DoubleUnderline) != 0)
                dc.DrawRectangle(brush, null, new Rect(left, Math.Max(0, y - 2 * thickness), width, thickness));
        }
        if ((cell.Flags & CellFlags.Strike) != 0)
            dc.DrawRectangle(brush, null, new Rect(left, _baseline - _fontSize * 0.3, width, thickness));
    }

    /// <summary>
    /// Masks off every flag except bold and italic, so only those two select the face; missing
    /// faces were already replaced with fallbacks in UpdateMetrics.
    /// </summary>
    GlyphTypeface? Face(CellFlags flags) => (flags & (CellFlags.Bold | CellFlags.Italic)) switch
    {
        CellFlags.Bold => _bold,
        CellFlags.Italic => _italic,
        CellFlags.Bold | CellFlags.Italic => _boldItalic,
        _ => _regular,
    };

    (Color Fg, Color Bg) CellColors(in Cell cell, bool reverseVideo)
    {
        // Color code 0 means the theme default; other codes are palette indices plus one, as
        // Resolve expects.
        int fgCode = cell.Fg;
        // Bold brightens the eight basic colors.
        if ((cell.Flags & CellFlags.Bold) != 0 && fgCode >= 1 && fgCode <= 8) fgCode += 8;
        // Codes 1 to 8 are the eight basic colors, so bold moves them to 9 to 16, the bright half
        // of the 16-color palette.
        var fg = fgCode == 0 ? _fg : Resolve(fgCode);
        var bg = cell.Bg == 0 ? _bg : Resolve(cell.Bg);
        // Inverse and screen-wide reverse video cancel each other: with both set, colors are not
        // swapped.
        if (((cell.Flags & CellFlags.Inverse) != 0) ^ reverseVideo) (fg, bg) = (bg, fg);
        // Dim blends foreground halfway toward the background after any swap: light gray
        // (200,200,200) on black becomes (100,100,100).
        if ((cell.Flags & CellFlags.Dim) != 0)
            fg = Color.FromArgb(fg.A, (byte)((fg.R + bg.R) / 2), (byte)((fg.G + bg.G) / 2), (byte)((fg.B + bg.B) / 2));
        return (fg, bg);
    }

    /// <summary>Color code: true color, 16-color theme palette, 6x6x6 cube, or gray ramp.</summary>
    Color Resolve(int code)
    {
        // RGB codes keep red, green and blue in the low three bytes; the byte casts take each one.
        if (TermColor.IsRgb(code)) return Color.FromRgb((byte)(code >> 16), (byte)(code >> 8), (byte)code);
        int index = code - 1;
        // Index 0 to 15 reads the 16-entry palette for the current theme, normal colors then
        // bright.
        if (index < 16) return (_dark ? DarkPalette : LightPalette)[index];
        if (index < 232)
        {
            // 6×6×6 cube with levels 0, 95, 135, 175, 215, 255. Index 196: cube 180, digits 5, 0,
            // 0, so (255, 0, 0).
            int cube = index - 16;
            return Color.FromRgb(Level(cube / 36), Level(cube / 6 % 6), Level(cube % 6));
        }
        // 24-step gray ramp in steps of 10: index 232 is 8, index 255 is 238.
        byte gray = (byte)(8 + (index - 232) * 10);
        return Color.FromRgb(gray, gray, gray);

        static byte Level(int v) => (byte)(v == 0 ? 0 : 55 + v * 40);
    }

    /// <summary>
    /// Turns six-hex-digit strings into opaque colors, two digits per channel.
    /// </summary>
    static Color[] Hex(params string[] values) => values
        .Select(v => Color.FromRgb(Convert.ToByte(v.Substring(0, 2), 16), Convert.ToByte(v.Substring(2, 2), 16), Convert.ToByte(v.Substring(4), 16)))
        .ToArray();

    /// <summary>
    /// Sixteen entries each: the eight normal colors followed by their eight bright forms.
    /// </summary>
    static readonly Color[] DarkPalette = Hex(
        "1E1F24", "F47067", "57AB5A", "C69026", "539BF5", "B083F0", "39C5CF", "ADBAC7",
        "636E7B", "FF938A", "6BC46D", "DAAA3F", "6CB6FF", "DCBDFB", "56D4DD", "F0F3F6");

    static readonly Color[] LightPalette = Hex(
        "24292F", "CF222E", "116329", "7D4E00", "0969DA", "8250DF", "1B7C83", "6E7781",
        "57606A", "A40E26", "1A7F37", "633C01", "218BFF", "A475F9", "3192AA", "8C959F");

    Brush BrushOf(Color color)
    {
        // Packs alpha, red, green and blue into one int, so colors differing only in alpha get
        // separate brushes.
        int key = color.A << 24 | color.R << 16 | color.G << 8 | color.B;
        if (_brushes.TryGetValue(key, out var brush)) return brush;
        // Many distinct true colors could grow the cache without bound, so past 4096 entries it is
        // emptied and starts over.
        if (_brushes.Count > 4096) _brushes.Clear();
        brush = new SolidColorBrush(color);
        // Frozen so the brush becomes read-only and WPF does not track changes to it.
        brush.Freeze();
        _brushes[key] = brush;
        return brush;
    }

    /// <summary>First installed monospace face for the style; the regular one also serves as the fallback typeface.</summary>
    GlyphTypeface? Face(FontStyle style, FontWeight weight)
    {
        // The first family in this list that yields a glyph typeface for the style wins; null when
        // none match.
        foreach (var family in new[] { "Cascadia Mono", "Cascadia Code", "Consolas", "Courier New" })
        {
            var typeface = new Typeface(new FontFamily(family), style, weight, FontStretches.Normal);
            if (!typeface.TryGetGlyphTypeface(out var face)) continue;
            // Only the regular face updates the fallback typeface, so fallback text uses the same
            // family as plain cells.
            if (weight == FontWeights.Normal && style == FontStyles.Normal) _fallbackTypeface = typeface;
            return face;
        }
        return null;
    }

    // -------------------------------------------------------------------------
    // Cursor and selection

    void DrawCursor()
    {
        // Opened first so every early return leaves an empty visual: no cursor when scrolled back,
        // hidden, after exit, or in the off phase of a blink.
        using var dc = _cursorVisual.RenderOpen();
        var s = _session;
        if (s is null || _offset != 0) return;

        int x, y, style;
        bool visible;
        Cell cell;
        lock (s.Screen.SyncRoot)
        {
            var screen = s.Screen;
            x = screen.CursorX;
            y = screen.CursorY;
            visible = screen.CursorVisible && s.IsRunning;
            style = screen.CursorStyleSet ? screen.CursorStyle : DefaultCursorStyle;
            // Reads the cell under the cursor so a wide character gets a double-width cursor and a
            // block can redraw its glyph; x is clamped to the last column to keep the lookup in
            // range.
            cell = screen.ScreenLine(y).Cells[Math.Min(x, screen.Cols - 1)];
        }
        if (!visible) return;

        bool focused = IsKeyboardFocusWithin;
        // DECSCUSR: 0/1 blinking block, 2 steady block, 3/4 underline, 5/6 bar; odd styles blink.
        bool blinking = style is 0 or 1 or 3 or 5;
        // Blinking only hides the cursor while focused; unfocused, the blink timer is stopped and
        // the hollow box stays steady.
        if (focused && blinking && !_blinkOn) return;

        int span = (cell.Flags & CellFlags.Wide) != 0 ? 2 : 1;
        var rect = new Rect(Pad + x * _cellW, Pad + y * _cellH, _cellW * span, _cellH);
        var brush = BrushOf(_cursorColor);
        if (!focused)
        {
            // Hollow box while the terminal does not have keyboard focus.
            dc.DrawRectangle(null, new Pen(brush, 1.2 / _pixelsPerDip),
                new Rect(rect.X + 0.5, rect.Y + 0.5, rect.Width - 1, rect.Height - 1));
            return;
        }

        switch (style)
        {
            case 3 or 4:
                dc.DrawRectangle(brush, null, new Rect(rect.X, rect.Bottom - 2, rect.Width, 2));
                return;
            case 5 or 6:
                // Bar width is at least 2 DIPs; the underline style is a 2-DIP strip along the
                // cell bottom.
                dc.DrawRectangle(brush, null, new Rect(rect.X, rect.Y, Math.Max(2, 2 / _pixelsPerDip), rect.Height));
                return;
        }

        // Block: the character under it is redrawn in the background color.
        dc.DrawRectangle(brush, null, rect);
        // Blank cells need no redrawn glyph; characters missing from the face are left covered by
        // the solid block.
        if (cell.Rune is 0 or 32) return;
        var face = Face(cell.Flags);
        if (face is null || !face.CharacterToGlyphMap.TryGetValue(cell.Rune, out var glyph)) return;
        // The glyph is drawn at the cell's baseline with one or two cell advances, matching how
        // DrawRow placed it.
        var run = new GlyphRun(face, 0, false, _fontSize, (float)_pixelsPerDip, [glyph],
            new Point(rect.X, rect.Y + _baseline), [_cellW * span], null, null, null, null, null, null);
        dc.DrawGlyphRun(BrushOf(_bg), run);
    }

    /// <summary>Absolute row (scrollback included) and column under a point.</summary>
    (int Row, int Col) CellAt(Point p)
    {
        // Returns an absolute row and a column boundary, because selections are half-open ranges
        // between cell edges.
        var s = _session;
        if (s is null) return (0, 0);
        lock (s.Screen.SyncRoot)
        {
            var screen = s.Screen;
            // Rows floor to the row under the point and clamp to the visible rows, so dragging
            // outside the surface picks the top or bottom row.
            int row = Math.Clamp((int)Math.Floor((p.Y - Pad) / _cellH), 0, screen.Rows - 1);
            // Columns round to the nearest edge, from 0 to Cols. With 8-DIP cells, 17 DIPs in is
            // 2.125 and gives edge 2; 21 DIPs is 2.625 and gives edge 3.
            int col = Math.Clamp((int)Math.Round((p.X - Pad) / _cellW), 0, screen.Cols);
            // Adding the viewport's first absolute row makes the result independent of later
            // scrolling.
            return (screen.ScrollbackCount - _offset + row, col);
        }
    }

    ((int Row, int Col) Start, (int Row, int Col) End)? Ordered()
    {
        // Puts the range in reading order and returns null for an empty or zero-width selection.
        if (_selAnchor is not { } a || _selCaret is not { } b || a == b) return null;
        return a.Row < b.Row || a.Row == b.Row && a.Col <= b.Col ? (a, b) : (b, a);
    }

    string SelectedText()
    {
        if (Ordered() is not { } range || _session is null) return string.Empty;
        lock (_session.Screen.SyncRoot)
            return _session.Screen.TextBetween(range.Start.Row, range.Start.Col, range.End.Row, range.End.Col);
    }

    void ClearSelection()
    {
        _selAnchor = _selCaret = null;
        DrawSelection();
    }

    void DrawSelection()
    {
        using var dc = _selectionVisual.RenderOpen();
        if (Ordered() is not { } range || _session is null) return;

        int top, rows, cols;
        lock (_session.Screen.SyncRoot)
        {
            top = _session.Screen.ScrollbackCount - _offset;
            rows = _session.Screen.Rows;
            cols = _session.Screen.Cols;
        }
        var brush = BrushOf(_selectionColor);
        // Clips to the visible rows; the first row starts at its start column, the last ends at
        // its end column, and rows between span the full width. Start (10,5) to end (12,3) with 80
        // columns: 5–80, 0–80, 0–3.
        for (int row = Math.Max(range.Start.Row, top); row <= Math.Min(range.End.Row, top + rows - 1); row++)
        {
            int from = row == range.Start.Row ? range.Start.Col : 0;
            int to = row == range.End.Row ? range.End.Col : cols;
            if (to > from)
                dc.DrawRectangle(brush, null, new Rect(Pad + from * _cellW, Pad + (row - top) * _cellH, (to - from) * _cellW, _cellH));
        }
    }

    void SelectWord((int Row, int Col) at)
    {
        if (_session is null) return;
        lock (_session.Screen.SyncRoot)
        {
            var cells = _session.Screen.GetLine(at.Row).Cells;
            // Word cells are letters, digits, the listed path and URL characters, or any non-ASCII
            // rune, so a double-click takes whole paths and URLs.
            bool IsWord(int i) => i >= 0 && i < cells.Length && cells[i].Rune is not (0 or 32)
                && (char.IsLetterOrDigit((char)Math.Min(cells[i].Rune, 0xFFFF))
                    || "-_./\\:~@?=&%+#".Contains((char)cells[i].Rune)
                    || cells[i].Rune > 127);

            // Clamped so a click past the last cell selects within the line.
            int col = Math.Min(at.Col, cells.Length - 1);
            // A click on a space or punctuation selects just that one cell.
            if (!IsWord(col))
            {
                _selAnchor = (at.Row, col);
                _selCaret = (at.Row, col + 1);
                return;
            }
            // Expands left and right while neighbouring cells are word cells; the caret is end + 1
            // because selection ends are exclusive.
            int start = col;
            while (IsWord(start - 1)) start--;
            int end = col;
            while (IsWord(end + 1)) end++;
            _selAnchor = (at.Row, start);
            _selCaret = (at.Row, end + 1);
        }
    }

    // -------------------------------------------------------------------------
    // Mouse

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        // Takes keyboard focus on any click, so typing goes to the terminal right after clicking
        // it.
        Focus();
        Keyboard.Focus(this);
        var p = e.GetPosition(this);

        // Ctrl+left-click on a link opens it and does nothing else, even when the program is
        // tracking the mouse.
        if (e.ChangedButton == MouseButton.Left && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            var link = LinkAt(p);
            if (link is not null)
            {
                ShellLauncher.OpenUrl(link);
                e.Handled = true;
                return;
            }
        }

        // When the program tracks the mouse, the press goes to it and no local selection or paste
        // happens.
        if (MouseReport(e.ChangedButton, p, true, e)) return;

        if (e.ChangedButton == MouseButton.Right)
        {
            // Right click copies a selection, or pastes when there is none.
            if (HasSelection)
            {
                CopySelection();
                ClearSelection();
            }
            else PasteClipboard();
            e.Handled = true;
            return;
        }

        if (e.ChangedButton != MouseButton.Left) return;

        var cell = CellAt(p);
        // Double-click selects a word, triple-click the whole row (caret at Cols, past the last
        // cell), Shift+click moves the caret of an existing selection, and a single click starts a
        // drag.
        if (e.ClickCount == 2)
            SelectWord(cell);
        else if (e.ClickCount >= 3)
        {
            _selAnchor = (cell.Row, 0);
            _selCaret = (cell.Row, _session?.Screen.Cols ?? 0);
        }
        else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && _selAnchor is not null)
            _selCaret = cell;
        else
        {
            _selAnchor = cell;
            _selCaret = cell;
            _selecting = true;
            CaptureMouse();
        }
        DrawSelection();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Without a drag, movement only updates the pointer: a hand over a link while Ctrl is
        // held, otherwise an I-beam.
        if (!_selecting)
        {
            Cursor = (Keyboard.Modifiers & ModifierKeys.Control) != 0 && LinkAt(e.GetPosition(this)) is not null
                ? Cursors.Hand
                : Cursors.IBeam;
            return;
        }
        // Scrolling happens once per move event outside the surface, not on a timer, so holding
        // the mouse still stops it.
        var p = e.GetPosition(this);
        // Dragging above or below the surface scrolls along with the selection.
        if (p.Y < 0) ScrollBy(1);
        else if (p.Y > ActualHeight) ScrollBy(-1);
        _selCaret = CellAt(p);
        DrawSelection();
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        // Outside a drag, a release goes to a program that tracks the mouse; during a drag it only
        // ends the selection.
        if (!_selecting && MouseReport(e.ChangedButton, e.GetPosition(this), false, e)) return;
        if (!_selecting) return;
        _selecting = false;
        ReleaseMouseCapture();
        // A click released without moving leaves a zero-width range, which is cleared here.
        if (!HasSelection)
        {
            ClearSelection();
            return;
        }
        if (CopyOnSelect) CopySelection();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // Ctrl+wheel changes the font size by one step per event, subject to the 8–36 clamp.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            TerminalFontSize += e.Delta > 0 ? 1 : -1;
            e.Handled = true;
            return;
        }
        if (_session is null) return;

        bool alternate, reportMouse;
        lock (_session.Screen.SyncRoot)
        {
            alternate = _session.Screen.IsAlternateScreen;
            reportMouse = _session.Screen.MouseTracking > 0 && _session.Screen.SgrMouse;
        }
        // A standard notch of 120 gives 3 lines, and small deltas still give 1. Wheel up, positive
        // Delta, scrolls back into history when neither reporting nor the alternate screen
        // applies.
        int lines = Math.Max(1, Math.Abs(e.Delta) / 40);

        if (reportMouse)
        {
            var (screenRow, col) = ReportCell(e.GetPosition(this));
            // One report per three lines, so each standard notch sends a single SGR wheel report:
            // button 64 up, 65 down, with 1-based coordinates.
            for (int i = 0; i < Math.Max(1, lines / 3); i++)
                _session.Write($"\u001b[<{(e.Delta > 0 ? 64 : 65)};{col + 1};{screenRow + 1}M");
        }
        else if (alternate)
        {
            // Full-screen programs without mouse reporting get arrow keys instead.
            string arrow = e.Delta > 0 ? "A" : "B";
            bool app;
            lock (_session.Screen.SyncRoot)
                app = _session.Screen.ApplicationCursorKeys;
            // Honors application cursor mode, so ESC O A and ESC [ A match what the arrow keys
            // themselves would send.
            _session.Write(string.Concat(Enumerable.Repeat((app ? "\u001bO" : "\u001b[") + arrow, lines)));
        }
        else
            ScrollBy(e.Delta > 0 ? lines : -lines);
        e.Handled = true;
    }

    /// <summary>SGR mouse report for programs that asked for it. Shift bypasses reporting so text can still be selected.</summary>
    bool MouseReport(MouseButton button, Point p, bool pressed, MouseButtonEventArgs e)
    {
        if (_session is null || (Keyboard.Modifiers & ModifierKeys.Shift) != 0) return false;

        bool reporting;
        lock (_session.Screen.SyncRoot)
            reporting = _session.Screen.MouseTracking > 0 && _session.Screen.SgrMouse;
        if (!reporting) return false;

        // Only left, middle and right are reported; other buttons return false and fall through to
        // local handling.
        int code = button switch
        {
            MouseButton.Left => 0,
            MouseButton.Middle => 1,
            MouseButton.Right => 2,
            _ => -1,
        };
        if (code < 0) return false;

        var (screenRow, col) = ReportCell(p);
        // SGR format: button, 1-based column and row, ending in M for a press and m for a release.
        _session.Write($"\u001b[<{code};{Math.Max(1, col + 1)};{screenRow + 1}{(pressed ? 'M' : 'm')}");
        e.Handled = true;
        return true;
    }

    /// <summary>The screen row and column under the pointer, as mouse reports name them.</summary>
    (int Row, int Col) ReportCell(Point p)
    {
        // The half-cell shift turns CellAt's boundary rounding into the cell under the pointer.
        var (row, col) = CellAt(new Point(p.X - _cellW / 2, p.Y));
        // Callers have already checked the session for null. The absolute row is converted to a
        // screen row and the column capped at Cols - 1, because CellAt can return Cols.
        lock (_session!.Screen.SyncRoot)
            return (row - (_session.Screen.ScrollbackCount - _offset), Math.Min(col, _session.Screen.Cols - 1));
    }

    // -------------------------------------------------------------------------
    // Focus and keyboard

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // Restarting in the visible phase shows the cursor at once on focus.
        _blinkOn = true;
        _blink.Start();
        if (FocusReports()) _session?.Write("\u001b[I");
        DrawCursor();
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        // The stopped timer leaves _blinkOn alone, and DrawCursor draws the unfocused box whatever
        // the phase.
        _blink.Stop();
        if (FocusReports()) _session?.Write("\u001b[O");
        DrawCursor();
    }

    bool FocusReports()
    {
        if (_session is null) return false;
        lock (_session.Screen.SyncRoot)
            return _session.Screen.FocusEvents;
    }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        base.OnTextInput(e);
        if (_session is null || string.IsNullOrEmpty(e.Text)) return;
        // Control characters are sent from the key handler.
        if (e.Text.Length == 1 && e.Text[0] < ' ') return;
        Typed(e.Text);
        e.Handled = true;
    }

    /// <summary>Fires when Enter is pressed after the shell has exited.</summary>
    public event Action? RestartRequested;

    void Typed(string text)
    {
        if (_session is null) return;
        // After the shell exits, input is dropped except Enter, which asks the host to restart.
        if (!_session.IsRunning)
        {
            if (text == "\r") RestartRequested?.Invoke();
            return;
        }
        // Typing clears any selection, returns to the live view and shows the cursor before
        // sending the text.
        if (HasSelection) ClearSelection();
        ScrollTo(0);
        _blinkOn = true;
        _session.Write(text);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (_session is null) return;

        var modifiers = Keyboard.Modifiers;
        // While Alt is held WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        bool ctrl = (modifiers & ModifierKeys.Control) != 0;
        bool shift = (modifiers & ModifierKeys.Shift) != 0;
        bool alt = (modifiers & ModifierKeys.Alt) != 0;

        if (ctrl && !alt)
        {
            switch (key)
            {
                // Ctrl+C copies only with a selection or with Shift; otherwise it falls through to
                // Sequence and sends 0x03 to the program.
                case Key.C when HasSelection || shift:
                    CopySelection();
                    ClearSelection();
                    e.Handled = true;
                    return;
                case Key.V:
                    PasteClipboard();
                    e.Handled = true;
                    return;
                // Ctrl+Insert copies without clearing the selection, unlike Ctrl+C.
                case Key.Insert:
                    CopySelection();
                    e.Handled = true;
                    return;
                case Key.Add or Key.OemPlus:
                    TerminalFontSize += 1;
                    e.Handled = true;
                    return;
                case Key.Subtract or Key.OemMinus:
                    TerminalFontSize -= 1;
                    e.Handled = true;
                    return;
                case Key.D0 or Key.NumPad0:
                    TerminalFontSize = 14;
                    e.Handled = true;
                    return;
                case Key.A when shift:
                    SelectAll();
                    e.Handled = true;
                    return;
                case Key.Up when shift:
                    ScrollBy(1);
                    e.Handled = true;
                    return;
                case Key.Down when shift:
                    ScrollBy(-1);
                    e.Handled = true;
                    return;
                case Key.Home when shift:
                    // int.MaxValue is clamped by ScrollTo to the oldest scrollback line.
                    ScrollTo(int.MaxValue);
                    e.Handled = true;
                    return;
                case Key.End when shift:
                    ScrollTo(0);
                    e.Handled = true;
                    return;
                // The `when shift` applies to all three keys: Ctrl+Shift+Tab, T and W return
                // unhandled so the event keeps routing to the host.
                case Key.Tab or Key.T or Key.W when shift:
                    // Left to the host.
                    return;
            }
        }

        if (shift && !ctrl && !alt)
        {
            switch (key)
            {
                case Key.PageUp:
                    // Pages by one row less than the screen height, keeping one line of overlap:
                    // 24 rows scroll 23 lines.
                    ScrollBy(Math.Max(1, VisibleRows - 1));
                    e.Handled = true;
                    return;
                case Key.PageDown:
                    ScrollBy(-Math.Max(1, VisibleRows - 1));
                    e.Handled = true;
                    return;
                case Key.Insert:
                    PasteClipboard();
                    e.Handled = true;
                    return;
            }
        }

        // Keys with no sequence stay unhandled, so printable characters arrive later through
        // OnTextInput.
        var sequence = Sequence(key, ctrl, shift, alt);
        if (sequence is null) return;
        Typed(sequence);
        e.Handled = true;
    }

    /// <summary>xterm-style input sequence for a key, or null when the key is left to text input or the host.</summary>
    string? Sequence(Key key, bool ctrl, bool shift, bool alt)
    {
        bool app;
        lock (_session!.Screen.SyncRoot)
            app = _session.Screen.ApplicationCursorKeys;
        // xterm modifier parameter: 1 plus 1 for Shift, 2 for Alt and 4 for Ctrl. Ctrl+Shift+Right
        // gives 6 and sends ESC [ 1 ; 6 C.
        int mod = 1 + (shift ? 1 : 0) + (alt ? 2 : 0) + (ctrl ? 4 : 0);

        // Unmodified arrows, Home and End follow application cursor mode; modified ones always use
        // the CSI 1;mod form.
        string Arrow(char c) => mod <= 1 ? (app ? "\u001bO" : "\u001b[") + c : $"\u001b[1;{mod}{c}";
        string Tilde(int n) => mod <= 1 ? $"\u001b[{n}~" : $"\u001b[{n};{mod}~";
        string Fkey(char c) => mod <= 1 ? "\u001bO" + c : $"\u001b[1;{mod}{c}";

        switch (key)
        {
            // Handled before the Ctrl and Alt mappings below, so these keys keep their own
            // sequences under any modifier.
            case Key.Up: return Arrow('A');
            case Key.Down: return Arrow('B');
            case Key.Right: return Arrow('C');
            case Key.Left: return Arrow('D');
            case Key.Home: return Arrow('H');
            case Key.End: return Arrow('F');
            // Tilde keys carry the modifier as a second parameter: Ctrl+Delete sends ESC [ 3 ; 5
            // ~.
            case Key.Insert: return Tilde(2);
            case Key.Delete: return Tilde(3);
            case Key.PageUp: return Tilde(5);
            case Key.PageDown: return Tilde(6);
            case Key.F1: return Fkey('P');
            case Key.F2: return Fkey('Q');
            case Key.F3: return Fkey('R');
            // Alt+F4 gets no sequence, so it stays unhandled and reaches the host window.
            case Key.F4 when !alt: return Fkey('S');
            // F5 to F12 use codes 15, 17 to 21, 23 and 24; 16 and 22 are skipped.
            case Key.F5: return Tilde(15);
            case Key.F6: return Tilde(17);
            case Key.F7: return Tilde(18);
            case Key.F8: return Tilde(19);
            case Key.F9: return Tilde(20);
            case Key.F10: return Tilde(21);
            case Key.F11: return Tilde(23);
            case Key.F12: return Tilde(24);
            case Key.Enter: return alt ? "\u001b\r" : "\r";
            // Shift+Tab sends back-tab; Ctrl+Tab returns null and is left to the host.
            case Key.Tab: return shift ? "\u001b[Z" : ctrl ? null : "\t";
            case Key.Escape: return "\u001b";
            // Backspace sends DEL normally, BS with Ctrl, and ESC DEL with Alt.
            case Key.Back: return ctrl ? "\b" : alt ? "\u001b\u007f" : "\u007f";
        }

        if (ctrl && !alt)
        {
            // Ctrl+letter maps A to 0x01 through Z to 0x1A, so Ctrl+C is 0x03.
            if (key >= Key.A && key <= Key.Z) return ((char)(key - Key.A + 1)).ToString();
            switch (key)
            {
                // The other C0 controls: Ctrl+Space or Ctrl+2 sends NUL, Ctrl+[ ESC, the backslash
                // key 0x1C, Ctrl+] 0x1D, Ctrl+6 0x1E and Ctrl+/ 0x1F.
                case Key.Space or Key.D2: return "\0";
                case Key.OemOpenBrackets: return "\u001b";
                case Key.OemPipe: return "\u001c";
                case Key.OemCloseBrackets: return "\u001d";
                case Key.D6: return "\u001e";
                case Key.OemQuestion: return "\u001f";
            }
        }

        // Alt with a letter, digit or period sends ESC before the character; Shift uppercases
        // letters. Ctrl+Alt matches neither branch and returns null.
        if (alt && !ctrl)
        {
            if (key >= Key.A && key <= Key.Z)
            {
                char letter = (char)('a' + (key - Key.A));
                return "\u001b" + (shift ? char.ToUpperInvariant(letter) : letter);
            }
            if (key >= Key.D0 && key <= Key.D9) return "\u001b" + (char)('0' + (key - Key.D0));
            if (key == Key.OemPeriod) return "\u001b.";
        }
        // Everything else returns null, leaving the character to text input or the event to the
        // host.
        return null;
    }
}
