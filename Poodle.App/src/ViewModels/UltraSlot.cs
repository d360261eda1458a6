namespace Poodle.App.ViewModels;

/// <summary>
/// One cell of the ultra slot overview.
/// </summary>
public sealed record UltraSlot(int Number, bool IsUsed, bool IsFree, bool IsLocked);
