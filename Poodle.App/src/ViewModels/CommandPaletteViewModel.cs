/*
 * Drives a command palette. On open it takes a fresh list of items from the supplied factory, and
 * each change to Query re-ranks them, fills Results with at most nine matches and selects the
 * first. Move cycles the selection with wrap-around. Run closes the palette before invoking the
 * chosen item's action and logs any exception the action throws. Close clears Results and drops
 * the item list, so items live only while the palette is open.
 */
using System.Collections.ObjectModel;
using Poodle.App.Mvvm;
using Poodle.Core.Logging;

namespace Poodle.App.ViewModels;

/// <summary>
/// One thing the palette can do. Built fresh every time the palette opens so it
/// always reflects current services and toggles rather than a stale snapshot.
/// </summary>
public sealed class PaletteItem
{
    public PaletteItem(string title, string group, string icon, Action run, string? keywords = null, string? hint = null)
    {
        Title = title;
        Group = group;
        Icon = icon;
        Run = run;
        Keywords = keywords ?? string.Empty;
        Hint = hint;
    }

    public string Title { get; }
    public string Group { get; }
    public string Icon { get; }
    public string? Hint { get; }
    public string Keywords { get; }
    public Action Run { get; }

    /// <summary>Higher is better.</summary>
    internal int Score { get; set; }
}

public sealed class CommandPaletteViewModel : ObservableObject
{
    /// <summary>
    /// Caps Results at nine entries.
    /// </summary>
    private const int MaxResults = 9;

    private readonly Func<IEnumerable<PaletteItem>> _source;
    private bool _isOpen;
    private string _query = string.Empty;
    private PaletteItem? _selected;
    private List<PaletteItem> _items = new();

    public ObservableCollection<PaletteItem> Results { get; } = new();

    public CommandPaletteViewModel(Func<IEnumerable<PaletteItem>> source)
    {
        _source = source;
        OpenCommand = new RelayCommand(_ => Open());
        CloseCommand = new RelayCommand(_ => Close());
        // An item passed as the parameter, such as a clicked row, wins over the current selection;
        // with no parameter, Selected runs.
        RunCommand = new RelayCommand(p => Run(p as PaletteItem ?? Selected));
    }

    public RelayCommand OpenCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand RunCommand { get; }

    public bool IsOpen
    {
        get => _isOpen;
        private set => Set(ref _isOpen, value);
    }

    public string Query
    {
        get => _query;
        set { if (Set(ref _query, value)) Filter(); }
    }

    public PaletteItem? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    /// <summary>
    /// Stays false while the palette is closed, even though Results is then empty.
    /// </summary>
    public bool HasNoResults => IsOpen && Results.Count == 0;

    public void Open()
    {
        _items = _source().ToList();
        // Set on the field so the setter does not filter as well; Filter is called once below.
        _query = string.Empty;
        OnPropertyChanged(nameof(Query));
        Filter();
        IsOpen = true;
        // Filter ran while IsOpen was still false, so HasNoResults has to be raised again now.
        OnPropertyChanged(nameof(HasNoResults));
    }

    public void Close()
    {
        IsOpen = false;
        Results.Clear();
        _items = new();
    }

    public void Move(int delta)
    {
        if (Results.Count == 0) return;
        var index = Selected == null ? -1 : Results.IndexOf(Selected);
        // The double modulo keeps the index in range for negative steps. With 5 results and
        // nothing selected, delta -1 gives ((-2)%5+5)%5 = 3; from index 4, delta +1 gives 0.
        index = ((index + delta) % Results.Count + Results.Count) % Results.Count;
        Selected = Results[index];
    }

    public void Run(PaletteItem? item)
    {
        if (item == null) return;
        // Closing first clears Results, but the item is still held by this parameter, so its
        // action runs with the palette already shut.
        Close();
        try { item.Run(); }
        catch (Exception ex) { PoodleLog.Warn("Palette action failed: " + ex.Message); }
    }

    private void Filter()
    {
        var needle = Query.Trim();
        IEnumerable<PaletteItem> ranked;

        if (needle.Length == 0)
        {
            // An empty query shows the first nine items in source order without scoring them.
            ranked = _items.Take(MaxResults);
        }
        else
        {
            // Scores are stored on the items, so every item gets a fresh score before ranking.
            foreach (var item in _items) item.Score = Score(needle, item);
            ranked = _items
                .Where(i => i.Score > 0)
                .OrderByDescending(i => i.Score)
                .ThenBy(i => i.Title.Length)
                .Take(MaxResults);
        }

        Results.Clear();
        foreach (var item in ranked) Results.Add(item);
        Selected = Results.FirstOrDefault();
        OnPropertyChanged(nameof(HasNoResults));
    }

    /// <summary>
    /// Tiny fuzzy matcher: every word of the query must appear somewhere (as a
    /// prefix, mid-word, or as an ordered subsequence for typos/abbreviations).
    /// Prefix and whole-word hits outweigh scattered subsequence matches.
    /// </summary>
    internal static int Score(string query, PaletteItem item)
    {
        // A word found in the haystack earns 3 points, plus 3 at a word start, 4 if it is in the
        // title, and 5 if the title starts with it. For "op" against the title "Open file", the
        // total is 3+3+4+5 = 15.
        var haystack = (item.Title + " " + item.Keywords + " " + item.Group).ToLowerInvariant();
        var title = item.Title.ToLowerInvariant();
        var score = 0;

        foreach (var word in query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var at = haystack.IndexOf(word, StringComparison.Ordinal);
            if (at < 0)
            {
                // Fall back to ordered-subsequence (fuzzy) matching, scored lowest.
                if (!IsSubsequence(word, title)) return 0;
                score += 1;
                continue;
            }

            // Only the first occurrence is tested for a word start. For "file" in the title
            // "Profile file", the hit inside "profile" scores 3+0+4 = 7.
            var boundary = at == 0 || !char.IsLetterOrDigit(haystack[at - 1]);
            var inTitle = title.Contains(word, StringComparison.Ordinal);
            score += 3 + (boundary ? 3 : 0) + (inTitle ? 4 : 0) + (title.StartsWith(word, StringComparison.Ordinal) ? 5 : 0);
        }
        return score;
    }

    /// <summary>
    /// A greedy left-to-right scan; "opf" matches "open file". A single-character word never
    /// matches, so it can only pass as a substring.
    /// </summary>
    private static bool IsSubsequence(string needle, string haystack)
    {
        var n = 0;
        foreach (var c in haystack)
        {
            if (n < needle.Length && c == needle[n]) n++;
        }
        return n == needle.Length && needle.Length > 1;
    }
}
