using System.Text.RegularExpressions;

namespace Poodle.Apache;

/// <summary>
/// Regex helpers for Apache config file manipulation.
/// </summary>
public static partial class ApacheConfRegex
{
}
