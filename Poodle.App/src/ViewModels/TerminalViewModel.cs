using System.Collections.ObjectModel;
using Poodle.App.Mvvm;
using Poodle.App.Services;
using Poodle.Core.Abstractions;
using Poodle.Core.Native;
using Poodle.Core.Services;
using Poodle.Core.Terminal;

namespace Poodle.App.ViewModels;

/// <summary>A folder the terminal can open in.</summary>
/// <param name="Label">What the picker shows.</param>
/// <param name="Path">The folder itself.</param>
public sealed record TerminalFolder(string Label, string Path);

/// <summary>
/// Everything the <em>Terminal</em> page shows: the shells it can open, the folder
/// each tab is in, and the font - plus the Poodle tools on the session's path, which
/// is the part no ordinary terminal sets up.
/// </summary>
public sealed class TerminalViewModel : ObservableObject, IPageActivation
{
        private readonly ISettingsStore _settings;
        private readonly IPhpManager _php;
        private readonly IVirtualHostManager _hosts;
        private readonly JobObject _job;
        private TerminalTab? _active;
        private TerminalFolder? _folder;
        private string? _note;
        private bool _loadedFolders;

        public TerminalViewModel(ISettingsStore settings, IPhpManager php, IVirtualHostManager hosts, ThemeManager themes, JobObject job)
        {
                _settings = settings;
                _php = php;
                _hosts = hosts;
                _job = job;
                Shells = Poodle.Core.Terminal.ShellCatalog.Find();
                themes.ThemeChanged += (_, _) => ThemeChanged?.Invoke();
                NewTabCommand = new RelayCommand(p => NewTab(p as string ?? (p as ShellInfo)?.Id));
                CloseTabCommand = new RelayCommand(p => CloseTab(p as TerminalTab ?? Active));
                SelectTabCommand = new RelayCommand(p => { if (p is TerminalTab t) Active = t; });
                NextTabCommand = new RelayCommand(() => Cycle(1));
                RunCommand = new RelayCommand(p => Run(p as QuickCommand), _ => Active?.IsRunning == true);
                OpenExternalCommand = new RelayCommand(() =>
                        ShellLauncher.OpenTerminal(Active?.Session.CurrentFolder ?? SelectedFolder?.Path ?? PoodlePaths.Root));
                OpenFolderCommand = new RelayCommand(() =>
                        ShellLauncher.OpenFolder(Active?.Session.CurrentFolder ?? SelectedFolder?.Path ?? PoodlePaths.Root));
                DuplicateTabCommand = new RelayCommand(p =>
                {
                        var source = p as TerminalTab ?? Active;
                        if (source is not null) OpenTab(source.Session.Shell, source.Session.CurrentFolder);
                });
                RenameTabCommand = new RelayCommand(p =>
                {
                        var tab = p as TerminalTab ?? Active;
                        if (tab is not null) tab.IsRenaming = true;
                });
                FinishRenameCommand = new RelayCommand(p => { if (p is TerminalTab t) { t.IsRenaming = false; SaveTabs(); } });
                AddCommandCommand = new RelayCommand(AddMyCommand, () => NewCommandText.Trim().Length > 0);
                RemoveCommandCommand = new RelayCommand(p => RemoveMyCommand(p as QuickCommand));
                ToggleSettingsCommand = new RelayCommand(() => IsSettingsOpen = !IsSettingsOpen);
                ToggleSearchCommand = new RelayCommand(() => IsSearchOpen = !IsSearchOpen);
                SetCursorCommand = new RelayCommand(p => { if (p is string shape) CursorShape = shape; });
                Tabs.CollectionChanged += (_, _) => SaveTabs();
        }

        public IReadOnlyList<string> CursorChoices { get; } = new[] { "bar", "block", "underline" };

        public IReadOnlyList<int> ScrollbackChoices { get; } = new[] { 1000, 5000, 10000, 25000, 50000 };

        /// <summary>Opened sessions, in tab order.</summary>
        public ObservableCollection<TerminalTab> Tabs { get; } = new();

        /// <summary>The folders offered in the current working directory picker.</summary>
        public ObservableCollection<TerminalFolder> Folders { get; } = new();

        /// <summary>Commands a click types for you.</summary>
        public ObservableCollection<QuickCommand> QuickCommands { get; } = new();

        /// <summary>Runs when the theme changes, to repaint the canvas.</summary>
        public event Action? ThemeChanged;

        /// <summary>The tab on screen.</summary>
        public TerminalTab? Active
        {
                get => _active;
                set
                {
                        if (ReferenceEquals(_active, value)) return;
                        if (_active is not null) _active.IsActive = false;
                        _active = value;
                        if (_active is not null) _active.IsActive = true;
                        OnPropertyChanged();
                        OnPropertyChanged(nameof(HasTabs));
                        OnPropertyChanged(nameof(StatusText));
                        BuildQuickCommands();
                        RunCommand.RaiseCanExecuteChanged();
                }
        }

        public bool HasTabs => Tabs.Count > 0;

        /// <summary>The shell a new tab starts in - and is remembered.</summary>
        public ShellInfo? DefaultShell
        {
                get => Shells.FirstOrDefault(s => s.Id == _settings.Current.TerminalShell) ?? Shells.FirstOrDefault();
                set
                {
                        if (value is null) return;
                        _settings.Current.TerminalShell = value.Id;
                        _settings.Save();
                        OnPropertyChanged();
                }
        }

        /// <summary>The folder a new tab opens in - and is remembered.</summary>
        public TerminalFolder? SelectedFolder
        {
                get => _folder;
                set
                {
                        if (value is null || Equals(_folder, value)) return;
                        _folder = value;
                        _settings.Current.TerminalFolder = value.Path;
                        _settings.Save();
                        OnPropertyChanged();
                }
        }

        public IReadOnlyList<ShellInfo> Shells { get; }

        public bool HasShells => Shells.Count > 0;

        public bool IsSupported => PseudoConsole.IsSupported;

        /// <summary>Which tools the terminal found on the session's path.</summary>
        public string ToolsText { get; private set; } = string.Empty;

        public double FontSize
        {
                get => _settings.Current.TerminalFontSize is >= 8 and <= 36 ? _settings.Current.TerminalFontSize : 14;
                set
                {
                        if (Math.Abs(value - _settings.Current.TerminalFontSize) < 0.01) return;
                        _settings.Current.TerminalFontSize = value;
                        _settings.Save();
                        OnPropertyChanged();
                }
        }

        /// <summary>Active shell, folder and size, on one line.</summary>
        public string StatusText
        {
                get
                {
                        if (Active is not { } tab) return string.Empty;
                        int cols, rows;
                        lock (tab.Session.Screen.SyncRoot)
                        {
                                cols = tab.Session.Screen.Cols;
                                rows = tab.Session.Screen.Rows;
                        }
                        var ended = tab.IsRunning ? string.Empty :
                                "  ·  " + string.Format(Localized("Str.Term.Ended", "ended ({0}) - press Enter to start again"), tab.Session.ExitCode ?? 0);
                        return $"{tab.ShellName}  ·  {tab.Session.CurrentFolder}  ·  {cols}×{rows}{ended}";
                }
        }

        /// <summary>Shown in the page when the terminal cannot run.</summary>
        public string? Note
        {
                get => _note;
                set => Set(ref _note, value);
        }

        /// <inheritdoc />
        public void OnShown()
        {
                _ = LoadFoldersAsync();
                if (!_restored)
                {
                        _restored = true;
                        if (RestoreTabs && IsSupported) RestoreSavedTabs();
                }
                if (Tabs.Count == 0 && IsSupported && HasShells) NewTab(null);
        }

        /// <summary>
        /// Opens a session in <paramref name="folder"/> - the way the project view's Terminal
        /// action reaches it. With the same folder already on a live tab, that tab comes
        /// forward instead of a second shell starting in the same place.
        /// </summary>
        public void OpenIn(string folder)
        {
                if (!Directory.Exists(folder)) return;
                _restored = true;
                if (Tabs.Count == 0 && RestoreTabs) RestoreSavedTabs();
                var existing = Tabs.FirstOrDefault(t => t.IsRunning
                        && t.Session.CurrentFolder.TrimEnd('\\').Equals(folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
                if (existing is not null) { Active = existing; return; }
                if (DefaultShell is { } shell) OpenTab(shell, folder);
        }

        private bool _restored;

        /// <summary>
        /// Brings back the tabs the last session left open - those whose shell and
        /// folder are still there to start in; the rest are quietly left behind.
        /// </summary>
        private void RestoreSavedTabs()
        {
                var saved = (_settings.Current.TerminalTabs ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries).Take(8);
                foreach (var entry in saved)
                {
                        var bits = entry.Split('|');
                        if (bits.Length < 2) continue;
                        var shell = Shells.FirstOrDefault(s => s.Id == bits[0]);
                        if (shell is null || !Directory.Exists(bits[1])) continue;
                        var opened = OpenTab(shell, bits[1]);
                        if (opened is not null && bits.Length > 2 && bits[2].Length > 0) opened.CustomTitle = bits[2];
                }
        }

        private void SaveTabs()
        {
                if (!_restored) return;
                _settings.Current.TerminalTabs = string.Join(
                        "\n", Tabs.Select(t => $"{t.ShellId}|{t.Session.CurrentFolder}|{t.CustomTitle?.Replace("|", " ") ?? string.Empty}"));
                _settings.Save();
        }

        /// <inheritdoc />
        public void OnHidden()
        {
                // Sessions keep running when the page is left - the point of a terminal.
        }

        /// <summary>Rebuilds the folder picker from what is actually on disk.</summary>
        private async Task LoadFoldersAsync()
        {
                var list = new List<TerminalFolder> { new("Poodle", PoodlePaths.Root) };
                try
                {
                        var hosts = await _hosts.LoadAsync();
                        foreach (var host in hosts)
                        {
                                var folder = !string.IsNullOrWhiteSpace(host.ProjectPath) && Directory.Exists(host.ProjectPath)
                                        ? host.ProjectPath
                                        : PublicServerViewModel.ProjectFolderOf(host.DocumentRoot);
                                if (Directory.Exists(folder) && list.All(f => !f.Path.Equals(folder, StringComparison.OrdinalIgnoreCase)))
                                        list.Add(new TerminalFolder($"{new DirectoryInfo(folder).Name}  ·  {host.ServerName}", folder));
                        }
                }
                catch (Exception ex)
                {
                        Poodle.Core.Logging.PoodleLog.Info("Terminal folders: " + ex.Message);
                }

                var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (Directory.Exists(profile))
                        list.Add(new TerminalFolder(Localized("Str.Term.Home", "Home"), profile));

                Folders.Clear();
                foreach (var f in list)
                        Folders.Add(f);

                var saved = _settings.Current.TerminalFolder;
                _folder = Folders.FirstOrDefault(f => f.Path.Equals(saved, StringComparison.OrdinalIgnoreCase))
                        ?? _folder ?? Folders.FirstOrDefault();
                OnPropertyChanged(nameof(SelectedFolder));
                _loadedFolders = true;
        }

        private void NewTab(string? shellId)
        {
                if (!IsSupported)
                {
                        Note = Localized("Str.Term.Unsupported", "The terminal needs Windows 10 version 1809 or newer.");
                        return;
                }
                var shell = Shells.FirstOrDefault(s => s.Id == shellId) ?? DefaultShell;
                if (shell is null) return;
                if (shellId is not null) DefaultShell = shell;

                var folder = SelectedFolder?.Path;
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                        folder = Directory.Exists(_settings.Current.TerminalFolder)
                                ? _settings.Current.TerminalFolder
                                : Directory.Exists(PoodlePaths.Root)
                                        ? PoodlePaths.Root
                                        : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                OpenTab(shell, folder);
        }

        private TerminalTab? OpenTab(ShellInfo shell, string folder)
        {
                var tab = new TerminalTab(new TerminalSession(shell, folder, 120, 30, Scrollback));
                if (!Start(tab)) return null;
                Tabs.Add(tab);
                Active = tab;
                OnPropertyChanged(nameof(HasTabs));
                return tab;
        }

        /// <summary>Connects to the session's events and starts the shell.</summary>
        /// <returns>True once the shell is running.</returns>
        private bool Start(TerminalTab tab)
        {
                var session = tab.Session;
                session.Screen.TitleChanged = () =>
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                        {
                                tab.Raise();
                                OnPropertyChanged(nameof(StatusText));
                                if (ReferenceEquals(tab, Active)) BuildQuickCommands();
                                SaveTabs();
                        });
                session.Exited += _ =>
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                        {
                                lock (session.Screen.SyncRoot)
                                        session.Screen.Feed($"\r\n\x1b[2m[{string.Format(Localized("Str.Term.Ended", "ended ({0}) - press Enter to start again"), session.ExitCode ?? 0)}]\x1b[0m\r\n");
                                tab.Raise();
                                OnPropertyChanged(nameof(StatusText));
                                RunCommand.RaiseCanExecuteChanged();
                        });
                try
                {
                        session.Start(BuildEnvironment(), _job);
                        return true;
                }
                catch (Exception ex)
                {
                        Poodle.Core.Logging.PoodleLog.Warn($"Terminal could not start {session.Shell.Path}: {ex.Message}");
                        Note = string.Format(Localized("Str.Term.StartFailed", "{0} could not be started: {1}"), session.Shell.Name, ex.Message);
                        App.ReportProblem(Note, null, "Str.Nav.Terminal");
                        return false;
                }
        }

        /// <summary>Starts a dead tab's shell again in the same folder.</summary>
        public void Restart(TerminalTab tab)
        {
                var index = Tabs.IndexOf(tab);
                if (index < 0) return;
                var next = new TerminalTab(new TerminalSession(
                        tab.Session.Shell, tab.Session.CurrentFolder, tab.Session.Screen.Cols, tab.Session.Screen.Rows, Scrollback))
                {
                        CustomTitle = tab.CustomTitle,
                };
                if (!Start(next)) return;
                tab.Session.Dispose();
                Tabs[index] = next;
                Active = next;
        }

        private void CloseTab(TerminalTab? tab)
        {
                if (tab is null) return;
                var index = Tabs.IndexOf(tab);
                Tabs.Remove(tab);
                tab.Session.Dispose();
                if (ReferenceEquals(Active, tab))
                        Active = Tabs.Count == 0 ? null : Tabs[Math.Clamp(index - 1, 0, Tabs.Count - 1)];
                OnPropertyChanged(nameof(HasTabs));
        }

        private void Cycle(int step)
        {
                if (Tabs.Count < 2 || Active is null) return;
                var index = (Tabs.IndexOf(Active) + step + Tabs.Count) % Tabs.Count;
                Active = Tabs[index];
        }

        private void Run(QuickCommand? command)
        {
                if (command is null || Active is not { IsRunning: true } tab) return;
                tab.Session.Write(command.Command + "\r");
        }

        /// <summary>The page says this again on the title and size changing.</summary>
        public void RaiseStatus() => OnPropertyChanged(nameof(StatusText));

        /// <summary>The shell's environment, with Poodle's tools at the front of the path.</summary>
        private Dictionary<string, string> BuildEnvironment()
        {
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
                        if (entry.Key is string key && entry.Value is string value) values[key] = value;

                var path = new List<string>();
                if (_php.Active?.IniPath is { } iniPath)
                {
                        var folder = Path.GetDirectoryName(iniPath);
                        if (folder is not null && Directory.Exists(folder)) path.Add(folder);
                }
                try { path.Add(ToolFolders.PathValue()); } catch { /* the tools are gone - plain terminal */ }
                if (values.TryGetValue("PATH", out var current)) path.Add(current);
                values["PATH"] = string.Join(Path.PathSeparator, path.Where(p => p.Length > 0));

                values["TERM"] = "xterm-256color";
                values["COLORTERM"] = "truecolor";
                values["TERM_PROGRAM"] = "Poodle";
                values["POODLE_ROOT"] = PoodlePaths.Root;

                ToolsText = DescribeTools(values["PATH"]);
                OnPropertyChanged(nameof(ToolsText));
                return values;
        }

        /// <summary>What sits on the session's path, named for the note under the tabs.</summary>
        private string DescribeTools(string path)
        {
                var dirs = path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
                bool Has(params string[] names) => dirs.Any(d =>
                {
                        try { return names.Any(n => File.Exists(Path.Combine(d.Trim('"'), n))); }
                        catch { return false; }
                });
                var found = new List<string>();
                if (_php.Active is { } php) found.Add($"php {php.Version}");
                if (Has("composer.bat", "composer.cmd", "composer.phar", "composer.exe")) found.Add("composer");
                if (Has("node.exe")) found.Add("node");
                if (Has("git.exe")) found.Add("git");
                if (Has("mysql.exe", "mariadb.exe")) found.Add("mysql");
                if (Has("python.exe")) found.Add("python");

                return string.Join("  ·  ", found);
        }

        private void BuildQuickCommands()
        {
                QuickCommands.Clear();
                var folder = Active?.Session.CurrentFolder;
                if (folder is null || !Directory.Exists(folder)) return;
                if (File.Exists(Path.Combine(folder, "artisan")))
                {
                        AddCommand("php artisan optimize");
                        AddCommand("php artisan migrate");
                        AddCommand("php artisan route:list");
                        AddCommand("php artisan tinker");
                }
                if (File.Exists(Path.Combine(folder, "composer.json"))) AddCommand("composer install");
                if (File.Exists(Path.Combine(folder, "package.json")))
                {
                        AddCommand("npm install");
                        AddCommand("npm run dev");
                        AddCommand("npm run build");
                }
                if (Directory.Exists(Path.Combine(folder, ".git"))) AddCommand("git status");
                if (QuickCommands.Count == 0)
                {
                        AddCommand("");
                        AddCommand("composer -V");
                }
                foreach (var own in MyCommands())
                        QuickCommands.Add(new QuickCommand(own, own, true));
        }

        private IEnumerable<string> MyCommands()
                => (_settings.Current.TerminalCommands ?? string.Empty)
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        private void AddMyCommand()
        {
                var command = NewCommandText.Trim();
                if (command.Length == 0) return;
                var own = MyCommands().Where(c => c != command).Append(command).TakeLast(24);
                _settings.Current.TerminalCommands = string.Join("\n", own);
                _settings.Save();
                NewCommandText = string.Empty;
                BuildQuickCommands();
        }

        private void RemoveMyCommand(QuickCommand? command)
        {
                if (command is null || !command.IsMine) return;
                _settings.Current.TerminalCommands = string.Join("\n", MyCommands().Where(c => c != command.Command));
                _settings.Save();
                BuildQuickCommands();
        }

        private static string Localized(string key, string fallback) =>
                System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;

        private void AddCommand(string command) =>
                QuickCommands.Add(new QuickCommand(command, command, false));

        /// <summary>Brings a tab to the front.</summary>
        public RelayCommand SelectTabCommand { get; }

        /// <summary>Opens a new tab, in the given shell or the default one.</summary>
        public RelayCommand NewTabCommand { get; }

        /// <summary>Ends and removes a tab.</summary>
        public RelayCommand CloseTabCommand { get; }

        /// <summary>Moves to the next tab.</summary>
        public RelayCommand NextTabCommand { get; }

        /// <summary>Runs a quick command in the active tab.</summary>
        public RelayCommand RunCommand { get; }

        /// <summary>Opens a real terminal in the current folder.</summary>
        public RelayCommand OpenExternalCommand { get; }

        /// <summary>Shows the current folder in Explorer.</summary>
        public RelayCommand OpenFolderCommand { get; }

        /// <summary>Starts another session with the tab's shell in its folder.</summary>
        public RelayCommand DuplicateTabCommand { get; }

        /// <summary>Lets the tab be named - Enter or leaving the box ends the renaming.</summary>
        public RelayCommand RenameTabCommand { get; }

        /// <summary>Ends the inline rename and keeps the name.</summary>
        public RelayCommand FinishRenameCommand { get; }

        /// <summary>Saves the command in the box as one of the user's own.</summary>
        public RelayCommand AddCommandCommand { get; }

        /// <summary>Removes one of the user's own saved commands.</summary>
        public RelayCommand RemoveCommandCommand { get; }

        /// <summary>Shows or hides the configure panel.</summary>
        public RelayCommand ToggleSettingsCommand { get; }

        /// <summary>Shows or hides the search box in the tab strip.</summary>
        public RelayCommand ToggleSearchCommand { get; }

        /// <summary>Sets the cursor shape.</summary>
        public RelayCommand SetCursorCommand { get; }

        /// <summary>The configure panel - what the little button beside the tabs shows.</summary>
        public bool IsSettingsOpen
        {
                get => _settingsOpen;
                set => Set(ref _settingsOpen, value);
        }

        /// <summary>The tab-strip search box.</summary>
        public bool IsSearchOpen
        {
                get => _searchOpen;
                set
                {
                        if (!Set(ref _searchOpen, value)) return;
                        if (!value) { SearchText = string.Empty; SearchStatus = string.Empty; }
                }
        }

        /// <summary>What is being searched for in the active tab's screen.</summary>
        public string SearchText
        {
                get => _searchText;
                set => Set(ref _searchText, value ?? string.Empty);
        }

        /// <summary>How often <see cref="SearchText"/> was found. Set by the page as it searches.</summary>
        public string SearchStatus
        {
                get => _searchStatus;
                set => Set(ref _searchStatus, value);
        }

        /// <summary>Typed into the quick button row; a button for it stays until removed.</summary>
        public string NewCommandText
        {
                get => _newCommand;
                set
                {
                        if (!Set(ref _newCommand, value ?? string.Empty)) return;
                        AddCommandCommand.RaiseCanExecuteChanged();
                }
        }

        /// <summary>How the cursor looks: bar, block or underline.</summary>
        public string CursorShape
        {
                get => _settings.Current.TerminalCursor is "block" or "underline" ? _settings.Current.TerminalCursor : "bar";
                set
                {
                        _settings.Current.TerminalCursor = value;
                        _settings.Save();
                        OnPropertyChanged();
                        OnPropertyChanged(nameof(CursorStyleCode));
                }
        }

        /// <summary>Whether the cursor blinks.</summary>
        public bool CursorBlink
        {
                get => _settings.Current.TerminalCursorBlink;
                set
                {
                        _settings.Current.TerminalCursorBlink = value;
                        _settings.Save();
                        OnPropertyChanged();
                        OnPropertyChanged(nameof(CursorStyleCode));
                }
        }

        /// <summary>The DECSCUSR code for the cursor's shape and blink - block 1/2, underline 3/4, bar 5/6.</summary>
        public int CursorStyleCode => (CursorShape switch { "block" => 1, "underline" => 3, _ => 5 }) + (CursorBlink ? 0 : 1);

        /// <summary>Copies a selection the moment it is made.</summary>
        public bool CopyOnSelect
        {
                get => _settings.Current.TerminalCopyOnSelect;
                set { _settings.Current.TerminalCopyOnSelect = value; _settings.Save(); OnPropertyChanged(); }
        }

        /// <summary>Lines kept above the top of the screen. Applies to tabs opened afterwards.</summary>
        public int Scrollback
        {
                get => _settings.Current.TerminalScrollback is >= 1000 and <= 100000 ? _settings.Current.TerminalScrollback : VtScreen.DefaultScrollback;
                set { _settings.Current.TerminalScrollback = value; _settings.Save(); OnPropertyChanged(); }
        }

        /// <summary>Whether the tabs and each one's folder are saved to start the next session with.</summary>
        public bool RestoreTabs
        {
                get => _settings.Current.TerminalRestoreTabs;
                set { _settings.Current.TerminalRestoreTabs = value; _settings.Save(); OnPropertyChanged(); }
        }

        private string _newCommand = string.Empty;
        private bool _settingsOpen;
        private bool _searchOpen;
        private string _searchText = string.Empty;
        private string _searchStatus = string.Empty;
}
