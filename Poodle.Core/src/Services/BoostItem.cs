namespace Poodle.Core.Services;

/// <summary>
/// One boost as listed for display: its key, scope, whether it is on and whether it can be used.
/// </summary>
public sealed record BoostItem
{
    /// <summary>
    /// Parameter names match the property names, so the this. prefix is needed to assign each
    /// property.
    /// </summary>
    public BoostItem(string Key, string Scope, bool IsOn, bool Available, string? Detail = null)
    {
        this.Key = Key;
        this.Scope = Scope;
        this.IsOn = IsOn;
        this.Available = Available;
        this.Detail = Detail;
    }

    /// <summary>
    /// Gets the stable boost key.
    /// </summary>
    public string Key { get; init; }

    /// <summary>
    /// Gets a human label of the boost's scope.
    /// </summary>
    public string Scope { get; init; }

    public bool IsOn { get; init; }

    public bool Available { get; init; }

    /// <summary>
    /// Gets optional detail.
    /// </summary>
    public string? Detail { get; init; }
}
