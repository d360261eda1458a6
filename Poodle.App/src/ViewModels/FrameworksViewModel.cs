using System.Text;
using Poodle.App.Mvvm;
using Poodle.Core.Abstractions;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

/// <summary>
/// The Frameworks page: pick a framework and a folder name, and a new project of it is made in the
/// projects folder by the framework's own create command, the same way its documentation starts
/// one, so the result is what its guides expect.
/// </summary>
/// <remarks>
/// The command's output is shown as it runs, since installing dependencies can take minutes. Once
/// made, the project is offered as a local domain through the Projects page.
/// </remarks>
public sealed class FrameworksViewModel : ObservableObject
{
    /// <summary>
    /// The frameworks <see cref="FrameworkDetector"/> recognises that have a create command of their
    /// own; <c>{name}</c> is the new folder. The flags skip questions, because the command runs
    /// without a console to answer them.
    /// </summary>
    private static readonly (FrameworkCard Card, string Command)[] Catalogue =
    [
        (new("laravel", "Laravel", "PHP"), "composer create-project laravel/laravel {name}"),
        (new("symfony", "Symfony", "PHP"), "composer create-project symfony/skeleton {name}"),
        (new("codeigniter", "CodeIgniter", "PHP"), "composer create-project codeigniter4/appstarter {name}"),
        (new("yii", "Yii", "PHP"), "composer create-project yiisoft/yii2-app-basic {name}"),
        (new("cakephp", "CakePHP", "PHP"), "composer create-project --no-interaction cakephp/app {name}"),
        (new("drupal", "Drupal", "PHP"), "composer create-project drupal/recommended-project {name}"),
        (new("wordpress", "WordPress", "PHP"), "wp core download --path={name}"),
        (new("next", "Next.js", "JavaScript"), "npx --yes create-next-app@latest {name} --yes"),
        (new("nuxt", "Nuxt", "JavaScript"), "npx --yes nuxi@latest init {name} --packageManager npm --gitInit false"),
        (new("angular", "Angular", "JavaScript"), "npx --yes @angular/cli@latest new {name} --defaults --skip-git"),
        (new("svelte", "Svelte", "JavaScript"), "npx --yes sv create {name} --template minimal --types ts --no-add-ons --install npm"),
        (new("astro", "Astro", "JavaScript"), "npm create astro@latest {name} -- --template basics --install --no-git --yes"),
        (new("remix", "Remix / React Router", "JavaScript"), "npx --yes create-react-router@latest {name} --yes"),
        (new("gatsby", "Gatsby", "JavaScript"), "npx --yes gatsby new {name}"),
        (new("vue", "Vue", "JavaScript"), "npm create vue@latest {name} -- --default"),
        (new("react", "React", "JavaScript"), "npm create vite@latest {name} -- --template react"),
        (new("preact", "Preact", "JavaScript"), "npm create vite@latest {name} -- --template preact"),
        (new("solid", "SolidJS", "JavaScript"), "npm create vite@latest {name} -- --template solid"),
        (new("nestjs", "NestJS", "JavaScript"), "npx --yes @nestjs/cli@latest new {name} --package-manager npm --skip-git"),
        (new("node", "Node.js (Express)", "JavaScript"), "npx --yes express-generator {name}"),
        (new("django", "Django", "Python"), "django-admin startproject {name}"),
        (new("flutter", "Flutter", "Dart"), "flutter create {name}"),
    ];

    private readonly CommandRunner _runner;
    private readonly ProjectTools _tools;
    private readonly ISettingsStore _settings;
    private readonly ProjectsViewModel _projects;

    private FrameworkCard? _selected;
    private string _projectName = string.Empty;
    private string _output = string.Empty;
    private string? _error;
    private string? _status;
    private string? _createdPath;
    private bool _isBusy;

    public FrameworksViewModel(CommandRunner runner, ProjectTools tools, ISettingsStore settings, ProjectsViewModel projects)
    {
        _runner = runner;
        _tools = tools;
        _settings = settings;
        _projects = projects;

        PickCommand = new RelayCommand(p => Selected = p as FrameworkCard);
        CreateCommand = new AsyncRelayCommand(CreateAsync,
            () => !IsBusy && Selected is not null && DatabaseAdmin.IsValidName(ProjectName.Trim()));
        AddDomainCommand = new RelayCommand(_ => _projects.Adopt(CreatedPath));
    }

    /// <summary>The frameworks, one group per family (PHP, JavaScript, ...), in catalogue order.</summary>
    public IReadOnlyList<IGrouping<string, FrameworkCard>> Families { get; } =
        Catalogue.Select(c => c.Card).GroupBy(c => c.Family).ToArray();

    public RelayCommand PickCommand { get; }

    public AsyncRelayCommand CreateCommand { get; }

    public RelayCommand AddDomainCommand { get; }

    public FrameworkCard? Selected
    {
        get => _selected;
        set { if (Set(ref _selected, value)) { CreateCommand.RaiseCanExecuteChanged(); } }
    }

    /// <summary>The new project's folder name; the same safe characters as a database name.</summary>
    public string ProjectName
    {
        get => _projectName;
        set { if (Set(ref _projectName, value)) { CreateCommand.RaiseCanExecuteChanged(); } }
    }

    /// <summary>Where new projects go: the first projects folder, which the Projects page scans.</summary>
    public string ProjectsFolder => ProjectScanner.Roots(_settings.Current)[0];

    /// <summary>Everything the create command printed so far.</summary>
    public string Output { get => _output; private set => Set(ref _output, value); }

    public string? Error { get => _error; private set => Set(ref _error, value); }

    public string? Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>The project just made; while set, the page offers to add it as a local domain.</summary>
    public string? CreatedPath
    {
        get => _createdPath;
        private set { if (Set(ref _createdPath, value)) { OnPropertyChanged(nameof(HasCreated)); } }
    }

    public bool HasCreated => CreatedPath is not null;

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (Set(ref _isBusy, value)) { CreateCommand.RaiseCanExecuteChanged(); } }
    }

    private async Task CreateAsync()
    {
        var card = Selected!;
        var name = ProjectName.Trim();
        var folder = ProjectsFolder;
        var target = Path.Combine(folder, name);
        // The folder shown follows Settings, which may have changed since the page was drawn.
        OnPropertyChanged(nameof(ProjectsFolder));
        CreatedPath = null;
        Status = null;
        // Create commands refuse a folder that is already there, or worse, write into it.
        if (Directory.Exists(target))
        {
            Error = Text("Str.Frameworks.Exists", "A folder of that name is already in the projects folder. Choose another name.");
            return;
        }

        Error = null;
        IsBusy = true;
        var command = Catalogue.First(c => c.Card.Key == card.Key).Command.Replace("{name}", name, StringComparison.Ordinal);
        var output = new StringBuilder("> " + command + Environment.NewLine);
        Output = output.ToString();
        try
        {
            Directory.CreateDirectory(folder);
            int? exitCode;
            if (command.StartsWith("composer ", StringComparison.Ordinal))
            {
                // Poodle's own Composer under a PHP it has: the App's PATH holds neither.
                var result = await _tools.ComposerAsync(folder, command["composer ".Length..]).ConfigureAwait(true);
                output.AppendLine(result.Output);
                Output = output.ToString();
                exitCode = result.Ok ? 0 : null;
            }
            else
            {
                await foreach (var line in _runner.RunAsync(command, folder, null).ConfigureAwait(true))
                {
                    output.AppendLine(line.Text);
                    Output = output.ToString();
                }
                exitCode = _runner.LastExitCode;
            }

            // The shared runner's exit code is read after the stream ends, and Composer's run gives
            // none when it fails; a missing code counts as failure.
            if (exitCode == 0 && Directory.Exists(target))
            {
                CreatedPath = target;
                Status = string.Format(Text("Str.Frameworks.Created", "{0} is ready in {1}."), card.Name, target);
                _projects.RefreshCommand.Execute(null);
            }
            else
            {
                Error = string.Format(Text("Str.Frameworks.Failed", "The create command stopped with code {0}. See the output below."),
                    exitCode?.ToString() ?? "?");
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

    private static string Text(string key, string fallback)
        => System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;
}
