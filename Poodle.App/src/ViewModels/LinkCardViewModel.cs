/*
 * Holds one published site's address and local name, and turns the latest health sample into
 * display text: state label, hint, response time, HTTP status, uptime and data center. Localized
 * text falls back to English when a resource key is absent. Apply stores each new sample and keeps
 * a rolling window of recent response times. It then rebuilds both speed graph point sets and
 * raises a change for every property. Until the first Apply, State reads "checking" and the
 * figures show a dash.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Poodle.App.Mvvm;
using Poodle.App.Services;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

/// <summary>One published address, with its live health.</summary>
public sealed class LinkCardViewModel : ObservableObject
{
    /// <summary>
    /// Number of response times kept for the graph; once it is exceeded, the oldest ones drop off
    /// the front.
    /// </summary>
    private const int History = 60;

    private LinkSample? _sample;
    private readonly Queue<double> _speeds = new();

    public PointCollection SpeedLine { get; private set; } = [];
    public PointCollection SpeedArea { get; private set; } = [];

    public LinkCardViewModel(PublishedSite site)
    {
        Url = site.Url;
        LocalName = site.LocalName;
        OpenCommand = new RelayCommand(() => ShellLauncher.OpenUrl(Url));
        CopyCommand = new RelayCommand(() =>
        {
            // Any failure to set the clipboard is ignored, so the copy command never throws.
            try { Clipboard.SetText(Url); }
            catch { }
        });
    }

    public string Url { get; }
    public string Host => Url.Replace("https://", string.Empty).TrimEnd('/');
    public string LocalName { get; }
    public RelayCommand OpenCommand { get; }
    public RelayCommand CopyCommand { get; }

    public string State => _sample?.State ?? "checking";

    public string StateText => State switch
    {
        "live" => Localized("Str.Links.Live", "Live"),
        "app_error" => Localized("Str.Links.AppError", "Site error"),
        "tunnel_down" => Localized("Str.Links.TunnelDown", "Tunnel down"),
        "origin_down" => Localized("Str.Links.OriginDown", "Site not answering"),
        "unreachable" => Localized("Str.Links.Unreachable", "Unreachable"),
        _ => Localized("Str.Links.Checking", "Checking…"),
    };

    /// <summary>Plain-language next step for the states you can fix yourself.</summary>
    public string? Hint => State switch
    {
        "tunnel_down" => Localized("Str.Links.TunnelDownHint", "Cloudflare cannot reach this computer. Press Stop and Publish again."),
        "origin_down" => Localized("Str.Links.OriginDownHint", "The tunnel works, but the local site did not answer. Is the web server running?"),
        "unreachable" => Localized("Str.Links.UnreachableHint", "No answer from the internet. A brand-new address can take a minute."),
        "app_error" => string.Format(
            Localized("Str.Links.AppErrorHint", "The site itself answered HTTP {0}."),
            _sample?.Status),
        _ => null,
    };

    public bool HasHint => Hint != null;

    public string SpeedText => _sample?.ResponseMs is double ms
        ? ms.ToString("0", CultureInfo.InvariantCulture)
        : "—";

    public string StatusText => _sample is { Status: > 0 } s
        ? "HTTP " + s.Status
        : "—";

    public string UptimeText
    {
        get
        {
            if (_sample is not { Checks: > 0 } s)
                return "—";
            var percent = 100.0 * s.Good / s.Checks;
            // For example, 57 good of 60 checks gives "95.0%", while 60 of 60 gives "100%" with no
            // decimal.
            return percent.ToString(s.Good == s.Checks ? "0" : "0.0", CultureInfo.InvariantCulture) + "%";
        }
    }

    public string DataCenterText => _sample?.DataCenter ?? "—";

    internal void Apply(LinkSample sample)
    {
        _sample = sample;
        // A sample without a response time enters as 0, so the graph keeps one point per sample.
        _speeds.Enqueue(sample.ResponseMs ?? 0);
        while (_speeds.Count > History)
            _speeds.Dequeue();
        SpeedLine = SiteCardViewModel.GraphOf(_speeds, false);
        SpeedArea = SiteCardViewModel.GraphOf(_speeds, true);
        // The empty property name tells bindings that every property changed, which also covers
        // the graph collections whose setters raise nothing.
        OnPropertyChanged(string.Empty);
    }

    private static string Localized(string key, string fallback)
        => Application.Current?.TryFindResource(key) as string ?? fallback;
}
