namespace Poodle.Core.Services;

public sealed record BoostResult
{
    /// <summary>
    /// BeforeMs and AfterMs are null when no timing was measured; Applied lists the boosts that
    /// were applied.
    /// </summary>
    public BoostResult(bool Ok, double? BeforeMs, double? AfterMs, IReadOnlyList<string> Applied, string Message)
    {
        this.Ok = Ok;
        this.BeforeMs = BeforeMs;
        this.AfterMs = AfterMs;
        this.Applied = Applied;
        this.Message = Message;
    }

    public bool Ok { get; init; }

    /// <summary>
    /// Milliseconds measured before the apply.
    /// </summary>
    public double? BeforeMs { get; init; }

    /// <summary>
    /// Milliseconds measured after the apply.
    /// </summary>
    public double? AfterMs { get; init; }

    public IReadOnlyList<string> Applied { get; init; }

    public string Message { get; init; }
}
