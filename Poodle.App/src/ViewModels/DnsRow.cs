using Poodle.App.Mvvm;
using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

/// <summary>
/// A zone record presented without the management noise: it knows which
/// lines are <c>Poodle</c>'s own bookmarks and which is the one serving
/// <em>this</em> site, so the list can mark both at a glance.
/// </summary>
public sealed class DnsRow : ObservableObject
{
    private bool _confirmingDelete;

    public DnsRow(DnsRecord record, DnsZone zone, string? tunnelTarget, string? thisSite)
    {
        Record = record;
        // The label is relative to the zone, so the list can show short names rather than full
        // hostnames.
        ShortName = CloudflareDnsService.ShortName(zone, record.Name);
        // A tunnel record counts as this app's own only when it targets this app's tunnel; with no
        // known target, every tunnel record counts.
        IsPoodle = record.PointsToTunnel
            && (tunnelTarget is null || record.Content.Equals(tunnelTarget, StringComparison.OrdinalIgnoreCase));
        // This site is always one of the app's own records, so a foreign tunnel record with the
        // same name is never marked as this site.
        IsThisSite = IsPoodle && thisSite is not null
            && record.Name.Equals(thisSite, StringComparison.OrdinalIgnoreCase);
    }

    public DnsRecord Record { get; }
    public string Type => Record.Type;
    public string ShortName { get; }

    /// <summary>The record's value, with the priority anchored first on an
    /// MX line the way DNS itself reads.</summary>
    public string Content => Record.Type == "MX"
        ? Record.Priority + "  " + Record.Content
        : Record.Content;

    public bool Proxied => Record.Proxied;
    public bool CanProxy => Record.CanBeProxied;
    public string TtlText => PublicServerViewModel.TtlLabel(Record.Ttl);

    public bool IsPoodle { get; }
    public bool IsThisSite { get; }

    public bool IsConfirmingDelete
    {
        get => _confirmingDelete;
        set => Set(ref _confirmingDelete, value);
    }
}
