/*
 * Contract for the update workflow: checking a feed for a newer manifest, downloading it, applying
 * it or skipping a version. It exposes the current state, the latest manifest, the downloaded file
 * and progress events.
 */
using Poodle.Core.Models;

namespace Poodle.Core.Abstractions;

public interface IUpdateService
{
    string CurrentVersion { get; }
    UpdateState State { get; }
    UpdateManifest? Latest { get; }
    string? DownloadedFile { get; }
    string FeedUrl { get; }
    bool IsConfigured { get; }
    event EventHandler<UpdateProgress>? Progress;
    Task<UpdateCheckResult> CheckAsync(bool force = false, CancellationToken ct = default);
    Task<bool> DownloadAsync(CancellationToken ct = default);
    Task<bool> ApplyAsync(CancellationToken ct = default);
    void Skip(string version);
}
