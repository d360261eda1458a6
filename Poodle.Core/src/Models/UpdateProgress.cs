namespace Poodle.Core.Models;

/// <summary>
/// One step of an update in flight, for the progress display. <see cref="Percent"/> is meaningful
/// while downloading.
/// </summary>
public readonly record struct UpdateProgress(UpdateState State, double Percent, string Message);
