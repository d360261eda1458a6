/*
 * Update workflow stages, with Idle as the zero default and Failed last.
 */
namespace Poodle.Core.Models;

public enum UpdateState
{
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Verifying,
    Ready,
    Installing,
    Failed
}
