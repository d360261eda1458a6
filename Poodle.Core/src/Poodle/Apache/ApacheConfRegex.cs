using System.Text.RegularExpressions;

namespace Poodle.Apache;

/// <summary>
/// Regex helpers for Apache config file manipulation.
/// </summary>
public static partial class ApacheConfRegex
{
    [GeneratedRegex(@"^[ \t]*Define[ \t]+SRVROOT[ \t]+""?(?<path>[^""\r\n]+?)""?[ \t]*(?=\r?$)", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    public static partial Regex SrvRootDefine();

    [GeneratedRegex(@"^[ \t]*ServerRoot[ \t]+""?(?<path>[^""\r\n]+?)""?[ \t]*(?=\r?$)", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    public static partial Regex ServerRootLine();

    /// <summary>The first Listen line; an address in front of the port is kept.</summary>
    [GeneratedRegex(@"^[ \t]*Listen[ \t]+(?:\S+:)?(?<port>\d+)", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    public static partial Regex ListenLine();

    [GeneratedRegex(@"^[ \t]*#[ \t]*(?<include>Include[ \t]+conf/extra/httpd-vhosts\.conf)", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    public static partial Regex CommentedVhostsInclude();
}
