/*
 * Builds the info sections for the current language and swaps the default port values in known
 * sections for the ports set in settings. Reload builds a signature from the language and every
 * port setting, and rebuilds Sections only when that signature differs or the collection is empty.
 * Reload runs once at construction, again on every language change, and again from
 * EnsureLoadedAsync, so port edits made since the last build show up when the page loads.
 * WithLivePorts picks a replacement table by section key and rewrites only facts whose whole value
 * matches a table key.
 */
using System.Collections.ObjectModel;
using Poodle.App.Mvvm;
using Poodle.App.Services;
using Poodle.Core.Abstractions;
using Poodle.Core.Models;

namespace Poodle.App.ViewModels;

public sealed class InfoViewModel : ObservableObject, ILazyPage
{
    private readonly ISettingsStore _settings;
    private readonly LocalizationService _localization;
    private string? _builtFor;

    public InfoViewModel(ISettingsStore settings, LocalizationService localization)
    {
        _settings = settings;
        _localization = localization;

        // A null command parameter is passed on to OpenUrl as an empty string.
        OpenLinkCommand = new RelayCommand(p => ShellLauncher.OpenUrl(p?.ToString() ?? string.Empty));

        _localization.LanguageChanged += (_, _) => Reload();
        Reload();
    }

    public ObservableCollection<InfoSection> Sections { get; } = new();

    public RelayCommand OpenLinkCommand { get; }

    public Task EnsureLoadedAsync()
    {
        Reload();
        return Task.CompletedTask;
    }

    public void Reload()
    {
        var current = _settings.Current;
        // For example, language "en" with Apache on 8080 gives a string starting "en|8080|…", so a
        // change to any listed port or the language produces a new signature.
        var signature = string.Join('|',
        [
            _localization.Language,
            current.ApachePort,
            current.ApacheSslPort,
            current.MySqlPort,
            current.FileZillaPort,
            current.TomcatPort,
            current.TomcatShutdownPort,
            current.MailpitSmtpPort,
            current.MailpitWebPort,
            current.RedisPort,
        ]);
        // The Count check forces a build when the collection is empty even if the signature
        // matches.
        if (signature == _builtFor && Sections.Count > 0)
            return;

        _builtFor = signature;
        Sections.Clear();
        foreach (var section in InfoContent.For(_localization.Language))
            Sections.Add(WithLivePorts(section));
    }

    // tik žinomiems informacijos skyriams: seni numatytieji reikšmės, sekamos kur kas
    // anksčiau, dabar pakeičiamos į aktualias
    private InfoSection WithLivePorts(InfoSection section)
    {
        var current = _settings.Current;
        Dictionary<string, string> replacements = section.Key switch
        {
            "apache" => new Dictionary<string, string>
            {
                ["http://localhost"] = current.ApachePort == 80
                    ? "http://localhost"
                    : $"http://localhost:{current.ApachePort}",
                ["80 (HTTPS on 443)"] = $"{current.ApachePort} (HTTPS on {current.ApacheSslPort})",
            },
            "mysql" => new Dictionary<string, string>
            {
                ["3306"] = current.MySqlPort.ToString(),
                ["http://localhost/phpmyadmin/"] = current.ApachePort == 80
                    ? "http://localhost/phpmyadmin/"
                    : $"http://localhost:{current.ApachePort}/phpmyadmin/",
            },
            "filezilla" => new Dictionary<string, string> { ["21"] = current.FileZillaPort.ToString() },
            "tomcat" => new Dictionary<string, string>
            {
                ["http://localhost:8080"] = $"http://localhost:{current.TomcatPort}",
                ["8005"] = current.TomcatShutdownPort.ToString(),
            },
            "mailpit" => new Dictionary<string, string>
            {
                ["1025"] = current.MailpitSmtpPort.ToString(),
                ["http://localhost:8025"] = $"http://localhost:{current.MailpitWebPort}",
            },
            "redis" => new Dictionary<string, string> { ["6379"] = current.RedisPort.ToString() },
            _ => new Dictionary<string, string>(),
        };
        // Sections with unknown keys are returned as the same instance.
        if (replacements.Count == 0)
            return section;

        // Facts with no matching key pass through unchanged. Matching ones are copied with the new
        // value, so the source content is not modified.
        var facts = section.Facts
            .Select(f => replacements.TryGetValue(f.Value, out var value) ? f with { Value = value } : f)
            .ToArray();
        return section with { Facts = facts };
    }
}
