namespace Poodle.Core.Models;

/// <summary>
/// The shared <c>.poodle</c> dev-domain convention — one place for the local host suffix.
/// </summary>
public static class LocalDomain
{
    /// <summary>The suffix without the dot.</summary>
    public const string Suffix = "poodle";

    /// <summary>The dotted suffix appended to a bare host name.</summary>
    public const string DotSuffix = ".poodle";

    /// <summary>Completes a host name with the dev suffix when it carries none; `api` → `api.poodle`.</summary>
    public static string Complete(string name)
    {
        // Null and empty names come back unchanged; any dot counts as already qualified, so
        // "api.test" stays as is.
        return !string.IsNullOrEmpty(name) && !name.Contains('.') ? name + DotSuffix : name;
    }
}
