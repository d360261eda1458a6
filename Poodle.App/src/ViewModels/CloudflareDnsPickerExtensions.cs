using Poodle.Core.Services;

namespace Poodle.App.ViewModels;

/// <summary>Zone lookups shaped for the picker, which only needs the names.</summary>
internal static class CloudflareDnsPickerExtensions
{
    public static async Task<(DnsResult, IReadOnlyList<string>)> FindZonesForPickerAsync(this CloudflareDnsService dns)
    {
        // Passes no cancellation token, so the lookup cannot be cancelled from here.
        var (result, zones) = await dns.ListZonesAsync(default).ConfigureAwait(false);
        // The picker only needs names, so the zone objects are dropped after this call.
        return (result, zones.Select(z => z.Name).ToList());
    }
}
