namespace Poodle.App.ViewModels;

/// <summary>One TTL choice: the value in seconds and the label shown for it.</summary>
public sealed record TtlOption(int Value, string Label);
