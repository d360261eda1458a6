/*
 * Lists the local database server's databases and runs create, drop, backup, restore and user
 * creation against them, with each action going through DatabaseAdmin on a worker task. Most
 * actions pass through RunAsync, which sets IsBusy, clears the old messages, records the result in
 * Status or Error and then reloads the list unless told not to. The full list is kept in _all and
 * ApplyFilter copies the visible rows into Databases, so changing the filter or the system toggle
 * never queries the server. The server's state arrives through the MySql service's Changed event,
 * which updates IsRunning on the UI dispatcher and reloads only after EnsureLoadedAsync has run.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using Poodle.App.Mvvm;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

/// <summary>
/// The Databases tool: every database in the local server with its size, plus the work that goes
/// with a project — create one, back it up, restore one, make the user a <c>.env</c> file asks
/// for.
/// </summary>
/// <remarks>
/// <para>
/// It shows whatever server is running and says which one.
/// </para>
/// <para>
/// A locked server and a stopped server are different problems with different fixes, so the server
/// row reports them separately rather than going quiet with an empty list.
/// </para>
/// </remarks>
public sealed class DatabasesViewModel : ObservableObject, ILazyPage
{
    private readonly DatabaseAdmin _admin;
    private readonly ServiceOrchestrator _orchestrator;
    private readonly INotifier _notifier;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Every row from the last successful load, system databases included; Databases holds only the
    /// subset that passes the current filter.
    /// </summary>
    private readonly List<DatabaseRow> _all = [];
    private string _rootPassword = string.Empty;

    private bool _isBusy;
    private bool _showSystem;
    private bool _isRunning;
    private string _filter = string.Empty;
    private string _newName = string.Empty;
    private string? _status;
    private string? _error;
    private DatabaseRow? _userFor;
    private string _userName = string.Empty;
    private string _userPassword = string.Empty;
    /// <summary>
    /// The last state seen from the Changed event, used to ignore repeats of the same state.
    /// </summary>
    private ServiceState _lastState;
    /// <summary>
    /// Set by EnsureLoadedAsync; until then, server state changes update IsRunning but do not query
    /// the server.
    /// </summary>
    private bool _loaded;

    public ObservableCollection<DatabaseRow> Databases { get; } = [];

    public DatabasesViewModel(
        DatabaseAdmin admin,
        ServiceOrchestrator orchestrator,
        INotifier notifier,
        ISettingsStore settings)
    {
        _admin = admin;
        _orchestrator = orchestrator;
        _notifier = notifier;
        _settings = settings;
        _rootPassword = settings.Current.DatabaseRootPassword;

        SavePasswordCommand = new AsyncRelayCommand(SavePasswordAsync);
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        // The trimmed name must pass IsValidName, so the button stays disabled while the text box
        // holds an unusable name.
        CreateCommand = new AsyncRelayCommand(CreateAsync, () => !IsBusy && IsRunning && DatabaseAdmin.IsValidName(NewName.Trim()));
        DeleteCommand = new RelayCommand(p =>
        {
            // All confirmation flags are cleared first so at most one row asks for delete
            // confirmation at a time.
            foreach (var row in _all)
            {
                row.ConfirmingDelete = false;
            }

            if (p is DatabaseRow target && target.CanChange)
            {
                target.ConfirmingDelete = true;
            }
        });
        CancelDeleteCommand = new RelayCommand(p => { if (p is DatabaseRow r) { r.ConfirmingDelete = false; } });
        ConfirmDeleteCommand = new AsyncRelayCommand((p, ct) => DropAsync(p as DatabaseRow, ct));
        ExportCommand = new AsyncRelayCommand((p, ct) => ExportAsync(p as DatabaseRow, ct));
        ImportCommand = new AsyncRelayCommand((p, ct) => ImportAsync(p as DatabaseRow, ct));
        ImportNewCommand = new AsyncRelayCommand((_, ct) => ImportAsync(null, ct), _ => !IsBusy && IsRunning);
        NewUserCommand = new RelayCommand(p => BeginUser(p as DatabaseRow));
        CancelUserCommand = new RelayCommand(_ => UserFor = null);
        SaveUserCommand = new AsyncRelayCommand((_, ct) => SaveUserAsync(ct));
        CopyEnvCommand = new RelayCommand(p => CopyEnv(p as DatabaseRow));
        StartServerCommand = new AsyncRelayCommand(StartServerAsync);
        OpenAdminCommand = new RelayCommand(_ => OpenAdmin());

        // The running state seen today, so a database server that is already going does not lose
        // the list until something starts it again; and every change of it, whatever caused it.
        var server = orchestrator[ServiceKind.MySql];
        _lastState = server.Current.State;
        _isRunning = _lastState == ServiceState.Running;
        server.Changed += (_, snapshot) =>
        {
            // A repeated snapshot with an unchanged state is ignored, so a reload happens only
            // when the state really changes.
            if (snapshot.State == _lastState)
            {
                return;
            }

            _lastState = snapshot.State;
            // The property changes and the reload run on the UI dispatcher; if there is no current
            // Application, the update is skipped.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(async () =>
            {
                IsRunning = snapshot.State == ServiceState.Running;
                OnPropertyChanged(nameof(ServerName));

                if (IsRunning && _loaded)
                {
                    await LoadAsync().ConfigureAwait(true);
                }
            });
        };
    }

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand CreateCommand { get; }

    public RelayCommand DeleteCommand { get; }

    public RelayCommand CancelDeleteCommand { get; }

    public AsyncRelayCommand ConfirmDeleteCommand { get; }

    public AsyncRelayCommand ExportCommand { get; }

    public AsyncRelayCommand ImportCommand { get; }

    public AsyncRelayCommand ImportNewCommand { get; }

    public RelayCommand NewUserCommand { get; }

    public RelayCommand CancelUserCommand { get; }

    public AsyncRelayCommand SaveUserCommand { get; }

    public RelayCommand CopyEnvCommand { get; }

    public AsyncRelayCommand StartServerCommand { get; }

    public RelayCommand OpenAdminCommand { get; }

    public string ServerName => _admin.ServerName;

    public bool IsRunning
    {
        get => _isRunning;
        // Changing IsRunning also changes IsStopped, the commands' enabled state and IsEmpty.
        private set { if (Set(ref _isRunning, value)) { OnPropertyChanged(nameof(IsStopped)); RaiseCommands(); } }
    }

    public bool IsStopped => !IsRunning;

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (Set(ref _isBusy, value)) { RaiseCommands(); } }
    }

    public bool ShowSystem
    {
        get => _showSystem;
        set { if (Set(ref _showSystem, value)) { ApplyFilter(); } }
    }

    public string Filter
    {
        get => _filter;
        set { if (Set(ref _filter, value)) { ApplyFilter(); } }
    }

    public string NewName
    {
        get => _newName;
        set { if (Set(ref _newName, value)) { CreateCommand.RaiseCanExecuteChanged(); } }
    }

    /// <summary>A success message — a backup written, a database made.</summary>
    public string? Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>The last failure; null when the last thing worked.</summary>
    public string? Error
    {
        get => _error;
        private set
        {
            // Nothing is raised or reported when the same message is set again; clearing the error
            // reports an empty string.
            if (!Set(ref _error, value))
            {
                return;
            }

            OnPropertyChanged(nameof(NeedsPassword));
            App.ReportProblem(value ?? string.Empty, null, "Str.Nav.Databases");
        }
    }

    /// <summary>The failure is about the password, which is the one thing the user can supply.</summary>
    public bool NeedsPassword => _error is not null && (_error.Contains("Access denied", StringComparison.OrdinalIgnoreCase)
        || _error.Contains("password authentication failed", StringComparison.OrdinalIgnoreCase)
        || _error.Contains("no password supplied", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The root password, for a server that asks for one.
    /// </summary>
    public string RootPassword
    {
        get => _rootPassword;
        set => Set(ref _rootPassword, value);
    }

    public AsyncRelayCommand SavePasswordCommand { get; }

    private async Task SavePasswordAsync()
    {
        // The password is stored and saved before the reload, and the success message appears only
        // if that reload reports no error.
        _settings.Current.DatabaseRootPassword = RootPassword;
        _settings.Save();
        await LoadAsync().ConfigureAwait(true);
        if (Error is null)
        {
            Status = Text("Str.Db.PasswordSaved", "Password saved. Connected.");
        }
    }

    /// <summary>
    /// True only while the server is running and idle, so a stopped server or a load in progress is
    /// not shown as an empty list.
    /// </summary>
    public bool IsEmpty => IsRunning && !IsBusy && Databases.Count == 0;

    /// <summary>How many databases are there and how big they are in total.</summary>
    public string SummaryText
    {
        get
        {
            // Counts only non-system rows from the full list, whatever the filter shows; with
            // none, the text is empty. A DatabaseInfo is built with the summed bytes only to reuse
            // its SizeText formatting.
            var userDatabases = _all.Where(r => !r.IsSystem).ToArray();
            var bytes = userDatabases.Sum(r => r.Info.SizeBytes);
            return userDatabases.Length == 0 ? string.Empty : $"{userDatabases.Length} · {new DatabaseInfo(string.Empty, bytes, 0, false).SizeText}";
        }
    }

    public DatabaseRow? UserFor { get => _userFor; private set { if (Set(ref _userFor, value)) { OnPropertyChanged(nameof(IsMakingUser)); } } }

    public bool IsMakingUser => UserFor is not null;

    public string UserName { get => _userName; set => Set(ref _userName, value); }

    public string UserPassword { get => _userPassword; set => Set(ref _userPassword, value); }

    // -- loading ------------------------------------------------------------------------------

    public async Task EnsureLoadedAsync()
    {
        _loaded = true;
        // IsRunning is read again from the service here rather than trusted from the constructor.
        IsRunning = _orchestrator[ServiceKind.MySql].Current.State == ServiceState.Running;
        OnPropertyChanged(nameof(ServerName));
        await LoadAsync().ConfigureAwait(true);
    }

    private async Task LoadAsync()
    {
        if (!IsRunning)
        {
            // With the server stopped, the rows are dropped so no stale list stays on screen.
            _all.Clear();
            ApplyFilter();
            return;
        }

        IsBusy = true;
        Error = null;
        try
        {
            var (list, error) = await Task.Run(() => _admin.ListAsync()).ConfigureAwait(true);
            // On a failed load, the previous rows are kept and only the error is shown.
            if (error is not null)
            {
                Error = error;
                return;
            }

            _all.Clear();
            _all.AddRange(list.Select(i => new DatabaseRow(i)));
            ApplyFilter();
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    private void ApplyFilter()
    {
        // An empty or blank filter matches every row; otherwise the match is a case-insensitive
        // substring of the name. System rows are skipped unless ShowSystem is on.
        var filter = Filter.Trim();
        Databases.Clear();
        foreach (var row in _all)
        {
            if (row.IsSystem && !ShowSystem)
            {
                continue;
            }

            if (filter.Length is 0 || row.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                Databases.Add(row);
            }
        }

        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(SummaryText));
    }

    // -- actions --------------------------------------------------------------------------------

    private async Task CreateAsync()
    {
        var name = NewName.Trim();
        await RunAsync(ct => _admin.CreateAsync(name, ct)).ConfigureAwait(true);
        // The name box is cleared only on success, so a rejected name stays there to be corrected.
        if (Error is null)
        {
            NewName = string.Empty;
        }
    }

    private Task DropAsync(DatabaseRow? row, CancellationToken ct)
    {
        if (row is null || !row.CanChange)
        {
            return Task.CompletedTask;
        }

        // The confirmation is cleared before dropping; the reload that follows RunAsync builds new
        // rows in any case.
        row.ConfirmingDelete = false;
        var name = row.Name;
        return RunAsync(token => _admin.DropAsync(name, token), ct: ct);
    }

    private async Task ExportAsync(DatabaseRow? row, CancellationToken ct)
    {
        if (row is null)
        {
            return;
        }

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Poodle Backups");
        try
        {
            // A failure to create the default folder is ignored; the dialog still opens and the
            // user can pick another place.
            Directory.CreateDirectory(folder);
        }
        catch
        {
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Text("Str.Db.ExportTitle", "Back up database"),
            InitialDirectory = folder,
            FileName = $"{row.Name}-{DateTime.Now:yyyyMMdd-HHmm}.sql.gz",
            Filter = "Compressed SQL (*.sql.gz)|*.sql.gz|SQL (*.sql)|*.sql",
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var file = dialog.FileName;
        // A backup leaves the list unchanged, so reload is off.
        await RunAsync(token => _admin.ExportAsync(row.Name, file, token), reload: false, ct).ConfigureAwait(true);
        if (Error is null)
        {
            // Where it went is the thing the user wanted to find.
            Services.ShellLauncher.RevealFile(file);
        }
    }

    private async Task ImportAsync(DatabaseRow? row, CancellationToken ct)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Text("Str.Db.ImportTitle", "Restore from a file"),
            Filter = "SQL dumps (*.sql;*.sql.gz)|*.sql;*.gz|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var file = dialog.FileName;
        // Restoring onto a row uses that row's name; the new-database button passes null, so the
        // name comes from the file name.
        var target = row?.Name ?? NameFromFile(file);
        if (!DatabaseAdmin.IsValidName(target))
        {
            Error = Text("Str.Db.BadName", "Use letters, digits, _ or - for the database name.");
            return;
        }

        await RunAsync(token => _admin.ImportAsync(target, file, token), ct: ct).ConfigureAwait(true);
    }

    private void BeginUser(DatabaseRow? row)
    {
        if (row is null || !row.CanChange)
        {
            return;
        }

        Error = null;
        UserFor = row;

        // Names of 27 characters or fewer get "_user" appended, which gives at most 32 characters:
        // "shop" becomes "shop_user". A longer name is used as is, cut to 32 characters, so a
        // 40-character name keeps its first 32.
        UserName = row.Name.Length <= 27 ? row.Name + "_user" : row.Name[..Math.Min(32, row.Name.Length)];
        UserPassword = GeneratePassword();
    }

    private async Task SaveUserAsync(CancellationToken ct)
    {
        var row = UserFor;
        if (row is null)
        {
            return;
        }

        var user = UserName.Trim();
        var password = UserPassword;
        var database = row.Name;
        // No reload, since creating a user does not change the database list.
        await RunAsync(token => _admin.CreateUserAsync(user, password, database, token), reload: false, ct).ConfigureAwait(true);
        if (Error is not null)
        {
            return;
        }

        // When the clipboard refuses the text, the form stays open so the password can still be read.
        if (TryCopy(_admin.EnvSnippet(database, user, password)))
        {
            // Status already holds the result message from RunAsync, so the clipboard note is
            // appended to it rather than replacing it.
            Status = (Status ?? string.Empty) + " " + Text("Str.Db.EnvCopied", "The .env lines are on the clipboard.");
            UserFor = null;
        }
    }

    private void CopyEnv(DatabaseRow? row)
    {
        if (row is null)
        {
            return;
        }

        if (TryCopy(_admin.EnvSnippet(row.Name)))
        {
            Status = Text("Str.Db.EnvCopied", "The .env lines are on the clipboard.");
        }
    }

    private async Task StartServerAsync()
    {
        IsBusy = true;
        try
        {
            // Error is set here only on failure and is not cleared first, so an earlier message
            // stays visible after a successful start.
            var failure = await _orchestrator[ServiceKind.MySql].StartAsync();
            if (failure is not null)
            {
                Error = failure.Reason;
            }
        }
        finally
        {
            IsBusy = false;
        }

        // The state is read again after the start, and the list loads only if the server really is
        // running.
        IsRunning = _orchestrator[ServiceKind.MySql].Current.State == ServiceState.Running;
        if (IsRunning)
        {
            await LoadAsync().ConfigureAwait(true);
        }
    }

    private void OpenAdmin()
    {
        if (_admin.IsPostgres)
        {
            Services.ShellLauncher.OpenUrl("https://www.pgadmin.org/download/");
            return;
        }

        var web = _orchestrator[ServiceKind.Apache].Definition;
        // A port of zero or less counts as 80, and port 80 is left out of the address; a web port
        // of 8080 gives localhost:8080 followed by the phpMyAdmin path.
        var port = web.Port > 0 ? web.Port : 80;
        Services.ShellLauncher.OpenUrl(port == 80 ? "http://localhost/phpmyadmin/" : $"http://localhost:{port}/phpmyadmin/");
    }

    // -- shared -------------------------------------------------------------------------------

    private async Task RunAsync(Func<CancellationToken, Task<DatabaseResult>> action, bool reload = true, CancellationToken ct = default)
    {
        IsBusy = true;
        // Both messages are cleared first so that whatever shows afterwards describes this action
        // alone.
        Error = null;
        Status = null;
        try
        {
            // A cancelled action leaves Status and Error both empty; any other exception becomes
            // the error text.
            var result = await Task.Run(() => action(ct), ct).ConfigureAwait(true);
            if (result.Ok)
            {
                Status = result.Message;
                _notifier.Info(Text("Str.Nav.Databases", "Databases"), result.Message);
            }
            else
            {
                Error = result.Message;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        // The reload runs after IsBusy is cleared, because LoadAsync sets and clears IsBusy
        // itself; it also runs after a failure, so the list matches the server either way.
        if (reload)
        {
            await LoadAsync().ConfigureAwait(true);
        }
    }

    private void RaiseCommands()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        CreateCommand.RaiseCanExecuteChanged();
        ImportNewCommand.RaiseCanExecuteChanged();
        // IsEmpty depends on IsBusy and IsRunning, so it is raised alongside the commands.
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>A database name from a dump's file name — drops the extension and the timestamp.</summary>
    private static string NameFromFile(string file)
    {
        var name = Path.GetFileName(file);
        // ".sql.gz" is tested before ".gz" so both parts are removed, and only the first match is
        // stripped. With the stamp rule below, "shop-12345678-1234.sql.gz" becomes "shop".
        foreach (var ext in new[] { ".sql.gz", ".gz", ".sql" })
        {
            if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            {
                name = name[..^ext.Length];
                break;
            }
        }

        var stamped = Regex.Match(name, @"^(?<db>.+?)-\d{8}-\d{4}$");
        if (stamped.Success)
        {
            name = stamped.Groups["db"].Value;
        }

        // Any character other than an ASCII letter, a digit, '_' or '-' becomes '_', so "my
        // shop.sql" gives "my_shop"; the result is then cut to 64 characters.
        var clean = new string(name.Select(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' ? c : '_').ToArray());
        return clean.Length <= 64 ? clean : clean[..64];
    }

    private static string GeneratePassword()
    {
        // No look-alike characters, so it can be read out or typed.
        const string alphabet = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var bytes = RandomNumberGenerator.GetBytes(16);
        // Each of the 16 random bytes picks one character by the byte modulo the alphabet's 56
        // characters; byte 60 gives index 4, which is 'e'.
        return new string(bytes.Select(b => alphabet[b % alphabet.Length]).ToArray());
    }

    /// <summary>The clipboard can be held by another app for a moment; losing a copy is not worth a crash.</summary>
    private static bool TryCopy(string text)
    {
        try
        {
            System.Windows.Clipboard.SetText(text);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string Text(string key, string fallback)
        => System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;
}

/// <summary>
/// One framework in the picker — its key, the name a person reads, and its family.
/// </summary>
public sealed record FrameworkCard(string Key, string Name, string Family);
