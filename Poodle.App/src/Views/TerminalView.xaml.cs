using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Poodle.App.Controls;
using Poodle.App.ViewModels;

namespace Poodle.App.Views;

/// <summary>
/// The console. <see cref="TerminalControl"/> owns the window and the keystrokes; everything
/// here is the chrome around it — the tab strip, the search bar and the scrollbar.
/// </summary>
public partial class TerminalView : UserControl {
    TerminalViewModel _vm;
    bool _syncingScroll;
    /// <summary>
    /// A copy note stays up for 1.6 seconds, and a second copy inside that time restarts the full
    /// span.
    /// </summary>
    readonly DispatcherTimer _noteTimer = new() { Interval = TimeSpan.FromSeconds(1.6) };

    public TerminalView() {
        InitializeComponent();

        // Both this and Loaded call Attach, and the reference check there makes the second call a
        // no-op.
        DataContextChanged += (_, _) => Attach(DataContext as TerminalViewModel);
        Loaded += (_, _) => { Attach(DataContext as TerminalViewModel); Term.Focus(); };
        // Detaching on unload drops the model's handlers and clears the control's session, so a
        // view that is gone no longer reacts to the model.
        Unloaded += (_, _) => Attach(null);

        Term.ViewChanged += SyncScrollBar;
        // The control only signals; this is the whole of what its caller has to do with it.
        Term.Copied += () => ShowNote(TryFindResource("Str.Term.Copied") as string ?? "Copied");
        Term.FontSizeChanged += size => { if (_vm != null) _vm.FontSize = size; };
        Term.RestartRequested += () => { if (_vm?.Active is { } tab) _vm.Restart(tab); };
        Term.SizeChanged += (_, _) => _vm?.RaiseStatus();

        Scroll.ValueChanged += (_, e) => {
            // Set while the bar is filled in from the control, so that filling it in doesn't
            // scroll the control back.
            if (_syncingScroll) return;
            // The scrollbar counts the history's own length — its maximum tracks the count,
            // so the two never disagree about how far up there is to go.
            Term.ScrollTo((int) Math.Round(Scroll.Maximum - e.NewValue));
        };

        _noteTimer.Tick += (_, _) => { _noteTimer.Stop(); if (_vm != null) _vm.Note = null; };
    }

    /// <summary>
    /// The model is the only source of the font size, cursor style and copy-on-select, so these are
    /// pushed into the control each time a model is attached.
    /// </summary>
    void Attach(TerminalViewModel vm) {
        if (ReferenceEquals(vm, _vm)) return;
        if (_vm != null) {
            _vm.PropertyChanged -= OnVmChanged;
            _vm.ThemeChanged -= OnThemeChanged;
        }
        _vm = vm;
        // With no model there is no session to show.
        if (_vm == null) { Term.Session = null; return; }

        _vm.PropertyChanged += OnVmChanged;
        _vm.ThemeChanged += OnThemeChanged;
        Term.TerminalFontSize = _vm.FontSize;
        Term.DefaultCursorStyle = _vm.CursorStyleCode;
        Term.CopyOnSelect = _vm.CopyOnSelect;
        Term.Session = _vm.Active?.Session;
        SyncScrollBar();
    }

    // Changing the theme recolors every cell; this repaints the whole screen in one go.
    void OnThemeChanged() =>
        Dispatcher.BeginInvoke(new Action(Term.ApplyTheme));

    void OnVmChanged(object sender, PropertyChangedEventArgs e) {
        switch (e.PropertyName) {
            case nameof(TerminalViewModel.SearchText):
                // Any edit to the query restarts the search from its beginning instead of stepping
                // on to the next match.
                Find(backwards: false, restart: true);
                break;
            case nameof(TerminalViewModel.IsSearchOpen):
                if (_vm?.IsSearchOpen == true)
                    Dispatcher.BeginInvoke(new Action(() => { SearchBox.Focus(); SearchBox.SelectAll(); }), DispatcherPriority.Input);
                else
                    Term.Focus();
                break;
            // Pushing them through again is what makes the settings sheet a live preview —
            // the control reads these rather than reaching into the model.
            case nameof(TerminalViewModel.CursorStyleCode):
                Term.DefaultCursorStyle = _vm.CursorStyleCode;
                break;
            case nameof(TerminalViewModel.CopyOnSelect):
                Term.CopyOnSelect = _vm.CopyOnSelect;
                break;
            case nameof(TerminalViewModel.Active):
                // A new tab has its own history length and position, so the scrollbar is refreshed
                // with it.
                Term.Session = _vm?.Active?.Session;
                SyncScrollBar();
                Dispatcher.BeginInvoke(new Func<bool>(Term.Focus), DispatcherPriority.Input);
                break;
        }
    }

    void SyncScrollBar() {
        _syncingScroll = true;
        try {
            // The count is the history's length, so the bar's extents are simply the
            // count — the thumb keeps its real size.
            int max = Term.ScrollbackCount;
            Scroll.Minimum = 0;
            Scroll.Maximum = max;
            // Both are clamped to at least 1 so a control with no rows yet still gives the bar a
            // usable thumb and page step.
            Scroll.ViewportSize = Math.Max(1, Term.VisibleRows);
            Scroll.LargeChange = Math.Max(1, Term.VisibleRows - 1);
            Scroll.SmallChange = 3;
            Scroll.Value = max - Term.ScrollOffset;
            // Hidden rather than Collapsed keeps the bar's room in the layout, so the console
            // doesn't change width when history first appears.
            Scroll.Visibility = max > 0 ? Visibility.Visible : Visibility.Hidden;
        } finally {
            _syncingScroll = false;
        }
        _vm?.RaiseStatus();
    }

    void ShowNote(string text) {
        // The note lives on the model, so with no model attached there is nowhere to show it.
        if (_vm == null) return;
        _vm.Note = text;
        _noteTimer.Stop();
        _noteTimer.Start();
    }

    void Find(bool backwards, bool restart = false) {
        if (_vm == null) return;
        var (current, total) = Term.Find(_vm.SearchText, backwards, restart);
        // An empty query clears the status, while a query with no matches shows "0/0".
        _vm.SearchStatus = _vm.SearchText.Length == 0 ? string.Empty
            : total == 0 ? "0/0" : $"{current}/{total}";
    }

    void OnSearchKey(object sender, KeyEventArgs e) {
        switch (e.Key) {
            case Key.Enter:
                // Shift+Enter searches backwards and plain Enter forwards, both going on from the
                // current match.
                Find(backwards: (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                e.Handled = true;
                break;
            // With no model there's no search state to close, so Escape is left unhandled and
            // passes on.
            case Key.Escape when _vm != null:
                _vm.IsSearchOpen = false;
                e.Handled = true;
                break;
        }
    }

    void OnFindNext(object sender, RoutedEventArgs e) => Find(false);
    void OnFindPrev(object sender, RoutedEventArgs e) => Find(true);

    void OnClearClick(object sender, RoutedEventArgs e) { Term.ClearAll(); Term.Focus(); }
    /// <summary>
    /// The control reports its new size through FontSizeChanged, which is how the zoom gets back
    /// into the model.
    /// </summary>
    void OnZoomInClick(object sender, RoutedEventArgs e) { Term.TerminalFontSize += 1; }
    void OnZoomOutClick(object sender, RoutedEventArgs e) { Term.TerminalFontSize -= 1; }

    void OnNewTabClick(object sender, RoutedEventArgs e) {
        if (_vm == null) return;

        // With only one kind this is just the button it always was — a second click off the
        // end of the menu would otherwise be the only giveaway that something changed.
        if (_vm.Shells.Count <= 1) { _vm.NewTabCommand.Execute(null); return; }

        // The menu doesn't inherit the view's DataContext, so it is handed over here.
        if (NewTabButton.ContextMenu is { } menu) {
            menu.DataContext = _vm;
            menu.PlacementTarget = NewTabButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}
