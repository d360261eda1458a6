/*
 * Shows a window of lines from a log file through LogTail and tracks two byte offsets: where the
 * shown content starts and where reading last ended. ReloadAsync reads the last 500 lines and
 * resets both offsets. LoadOlderAsync reads the page before the start offset and puts it above the
 * current lines. Timer ticks append only bytes past the end offset. The timer runs only when the
 * page is loaded, shown and AutoRefresh is on. The filter is applied as lines are added, so
 * changing it means rereading the tail.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Poodle.App.Mvvm;
using Poodle.App.Services;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

public sealed record LogSource(string Name, string Path);

// pasaulis: failas su esamu dydžiu + iki 500 eilučių nuo pabaigos; auto atnaujina tik
// tai, kas priklyta
public sealed class LogsViewModel : ObservableObject, ILazyPage, IPageActivation, IDisposable
{
    private const int PageSize = 500;

    private readonly ISettingsStore _settings;
    private readonly DispatcherTimer _refresh;
    private LogTail? _tail;
    private LogSource? _source;
    /// <summary>
    /// Offset of the oldest byte shown. LoadOlderAsync reads backwards from here, and 0 means the
    /// top of the file is reached.
    /// </summary>
    private long _startOffset;
    /// <summary>
    /// Offset up to which the file has been read. Ticks only ask for content after this point.
    /// </summary>
    private long _endOffset;
    private bool _loaded;
    /// <summary>
    /// Tracks visibility from OnShown and OnHidden. The timer may start only while this is true.
    /// </summary>
    private bool _shown;
    private string _filter = string.Empty;
    private bool _autoRefresh = true;

    public LogsViewModel(ISettingsStore settings)
    {
        _settings = settings;
        _refresh = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(settings.Current.EffectiveLogRefreshMs) };
        _refresh.Tick += OnRefreshTick;

        // Settings → Practical → Logs → Auto-refresh interval keičia timerį be papildomo perkrovimo
        settings.Changed += (_, current) =>
        {
            var interval = TimeSpan.FromMilliseconds(current.EffectiveLogRefreshMs);
            // The interval update is posted to the timer's own dispatcher. It is skipped when the
            // value has not changed.
            _refresh.Dispatcher.BeginInvoke(() =>
            {
                if (_refresh.Interval != interval)
                    _refresh.Interval = interval;
            });
        };

        LoadOlderCommand = new AsyncRelayCommand(LoadOlderAsync);
        ReloadCommand = new AsyncRelayCommand(ReloadAsync);
        ClearCommand = new AsyncRelayCommand(ClearAsync);
        CopyCommand = new RelayCommand(CopyAll);
        OpenFileCommand = new RelayCommand(() => { if (_source is not null) ShellLauncher.RevealFile(_source.Path); });
    }

    /// <summary>
    /// This is an async void event handler, so exceptions are caught and logged here. Otherwise
    /// they would escape onto the dispatcher.
    /// </summary>
    private async void OnRefreshTick(object? sender, EventArgs e)
    {
        try
        {
            await AppendNewAsync();
        }
        catch (Exception ex)
        {
            PoodleLog.Warn("Log auto-refresh failed: " + ex.Message);
        }
    }

    public ObservableCollection<string> Lines { get; } = new();
    public ObservableCollection<LogSource> Sources { get; } = new();

    public AsyncRelayCommand LoadOlderCommand { get; }
    public AsyncRelayCommand ReloadCommand { get; }
    public AsyncRelayCommand ClearCommand { get; }
    public RelayCommand CopyCommand { get; }
    public RelayCommand OpenFileCommand { get; }

    public LogSource? Source
    {
        get => _source;
        set
        {
            if (!Set(ref _source, value))
                return;
            // Each new source gets its own LogTail. The reload is not awaited.
            _tail = value is null ? null : new LogTail(value.Path);
            _ = ReloadAsync();
        }
    }

    // filtras eilutėms rodyti; tail perskaitymai lieka nuo failo, ~500 eilučių
    public string Filter
    {
        get => _filter;
        set
        {
            if (!Set(ref _filter, value))
                return;
            // A filter change rereads only the last 500 lines. Lines loaded earlier with LoadOlder
            // are dropped and must be loaded again.
            _ = ReloadAsync();
        }
    }

    public bool AutoRefresh
    {
        get => _autoRefresh;
        set
        {
            if (!Set(ref _autoRefresh, value))
                return;
            if (value && _shown)
                _refresh.Start();
            else
                _refresh.Stop();
        }
    }

    /// <summary>
    /// Size uses integer division, so a 1500-byte file shows as 1 KB.
    /// </summary>
    public string StatusLine => _tail is null ? "No log selected" : $"{Lines.Count} lines · {_tail.Length / 1024} KB";

    public Task EnsureLoadedAsync()
    {
        // Runs once. Assigning Source below triggers the first reload through the setter.
        if (_loaded)
            return Task.CompletedTask;
        _loaded = true;

        Sources.Clear();
        Sources.Add(new LogSource("Poodle", PoodleLog.FilePath));
        Source = Sources[0];
        if (AutoRefresh && _shown)
            _refresh.Start();
        return Task.CompletedTask;
    }

    private async Task ReloadAsync()
    {
        // A missing file or no source empties the list instead of failing.
        if (_tail is null || !_tail.Exists)
        {
            Lines.Clear();
            OnPropertyChanged(nameof(StatusLine));
            return;
        }

        var page = await _tail.ReadTailAsync(PageSize);
        _startOffset = page.StartOffset;
        // The end offset is set to the file length, so the next tick reads only content written
        // after this read.
        _endOffset = page.FileLength;
        Lines.Clear();
        foreach (var line in page.Lines)
        {
            if (Matches(line))
                Lines.Add(line);
        }

        OnPropertyChanged(nameof(StatusLine));
    }

    private async Task LoadOlderAsync()
    {
        if (_tail is null || _startOffset <= 0)
            return;
        var page = await _tail.ReadBeforeAsync(_startOffset, PageSize);
        _startOffset = page.StartOffset;
        // ankstesnė dalis rodoma virš esamų eilučių
        for (var i = page.Lines.Count - 1; i >= 0; i--)
        {
            if (Matches(page.Lines[i]))
                Lines.Insert(0, page.Lines[i]);
        }

        OnPropertyChanged(nameof(StatusLine));
    }

    private async Task AppendNewAsync()
    {
        if (_tail is null || !_tail.Exists)
            return;
        var page = await _tail.ReadAppendedAsync(_endOffset);
        // An empty read leaves _endOffset where it was.
        if (page.Lines.Count == 0)
            return;
        _endOffset = page.EndOffset;
        foreach (var line in page.Lines)
        {
            if (Matches(line))
                Lines.Add(line);
        }

        // UI puslapis: augantis žurnalas neišpučia atminties
        while (Lines.Count > 5000)
            Lines.RemoveAt(0);
        OnPropertyChanged(nameof(StatusLine));
    }

    private async Task ClearAsync()
    {
        _tail?.Clear();
        // Reloading afterwards shows the file as it is after Clear, with offsets reset.
        await ReloadAsync();
    }

    private void CopyAll()
    {
        try
        {
            // Copies only the lines now shown, so filtered-out lines are not included.
            Clipboard.SetText(string.Join(Environment.NewLine, Lines));
        }
        catch
        {
            // clipboard gali būti užimtas — neryškinam
        }
    }

    /// <summary>
    /// An empty filter matches every line. Otherwise it is an ordinal, case-insensitive substring
    /// test.
    /// </summary>
    private bool Matches(string line) => _filter.Length == 0 ||
        line.Contains(_filter, StringComparison.OrdinalIgnoreCase);

    public void OnShown()
    {
        _shown = true;
        // Before the first load only the flag is recorded. EnsureLoadedAsync starts the timer
        // later if the page is still shown.
        if (!_loaded)
            return;
        if (AutoRefresh)
        {
            _refresh.Start();
            // The immediate tick picks up entries written while the page was hidden, without
            // waiting a full interval.
            OnRefreshTick(this, EventArgs.Empty); // nauji įrašai nepraleidžiami
        }
    }

    public void OnHidden()
    {
        _shown = false;
        _refresh.Stop();
    }

    public void Dispose() => _refresh.Stop();
}
