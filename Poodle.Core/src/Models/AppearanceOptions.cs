namespace Poodle.Core.Models;

/// <summary>A card surface the user can pick; the key is what settings keep.</summary>
public sealed record CardStyleOption(string Key, string Name);

/// <summary>A design: its key names the Design.*.xaml dictionary, Accent the palette it starts with.</summary>
public sealed record DesignOption(string Key, string Name, string Accent);

/// <summary>A look bundles a design with the bottom bar it is shown with.</summary>
public sealed record LookOption(string Key, string Name, string Design, string BottomBar);
