using System.Collections.ObjectModel;
using Poodle.App.Mvvm;
using Poodle.App.Services;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

/// <summary>
/// The Projects page: every project folder in the projects folders, with what it is, and the ways
/// into it — the editor, the folder, the terminal, or a local domain of its own.
/// </summary>
/// <remarks>
/// The commands take the project's folder, so the Frameworks page can hand a project it just
/// created to <see cref="Adopt"/> the same way.
/// </remarks>
public sealed class ProjectsViewModel : ObservableObject, ILazyPage
{
    private readonly IProjectScanner _scanner;
    private readonly EditorLocator _editors;
    private readonly VirtualHostsViewModel _hosts;
    private readonly IServiceProvider _provider;

    private bool _isBusy;
    private bool _loaded;
    private string? _error;

    public ObservableCollection<ProjectInfo> Projects { get; } = [];

    public ProjectsViewModel(IProjectScanner scanner, EditorLocator editors, VirtualHostsViewModel hosts, IServiceProvider provider)
    {
        _scanner = scanner;
        _editors = editors;
        _hosts = hosts;
        // The main view model is looked up when needed rather than taken here, because it resolves
        // the pages itself.
        _provider = provider;

        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        OpenEditorCommand = new RelayCommand(p => WithFolder(p as string, OpenInEditor));
        OpenFolderCommand = new RelayCommand(p => WithFolder(p as string, ShellLauncher.OpenFolder));
        TerminalCommand = new RelayCommand(p => WithFolder(p as string, TerminalRouter.Open));
        AdoptCommand = new RelayCommand(p => Adopt(p as string));
    }

    public AsyncRelayCommand RefreshCommand { get; }

    public RelayCommand OpenEditorCommand { get; }

    public RelayCommand OpenFolderCommand { get; }

    public RelayCommand TerminalCommand { get; }

    public RelayCommand AdoptCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    /// <summary>True once a scan has finished and found nothing.</summary>
    public bool IsEmpty => !IsBusy && Projects.Count == 0;

    /// <summary>The last failure; null when the last action worked.</summary>
    public string? Error { get => _error; private set => Set(ref _error, value); }

    /// <summary>Scans the first time the page is shown; later scans go through RefreshCommand.</summary>
    public Task EnsureLoadedAsync()
    {
        if (_loaded) return Task.CompletedTask;
        _loaded = true;
        return LoadAsync();
    }

    /// <summary>
    /// Fills the add form of Local Domains from the folder and shows it, so the domain is made
    /// there with the framework's document root already chosen.
    /// </summary>
    public void Adopt(string? folder) => WithFolder(folder, f =>
    {
        _hosts.Adopt(f);
        ((MainViewModel)_provider.GetService(typeof(MainViewModel))!).Navigate(Page.VirtualHosts);
    });

    private async Task LoadAsync()
    {
        _loaded = true;
        IsBusy = true;
        Error = null;
        Projects.Clear();
        try
        {
            // Projects appear as each batch is identified rather than after the whole scan.
            await foreach (var project in _scanner.ScanAsync().ConfigureAwait(true))
            {
                Projects.Add(project);
            }
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OpenInEditor(string folder)
    {
        if (!_editors.Open(folder))
            Error = Text("Str.Projects.NoEditor", "No editor was found. Choose one in Settings → Editor, or install Visual Studio Code.");
    }

    /// <summary>A folder removed since the scan is reported rather than handed to another program.</summary>
    private void WithFolder(string? folder, Action<string> open)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            Error = Text("Str.Projects.Gone", "The project folder no longer exists. Refresh the list.");
            return;
        }

        Error = null;
        open(folder);
    }

    private static string Text(string key, string fallback)
        => System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;
}
