using System.Text.RegularExpressions;

namespace Poodle.Apache;

public static partial class ApacheConfRegex
{
    #region Match

    /// <summary>
    /// Extract the path value of an ErrorLog, CustomLog, TransferLog, PidFile, ScriptSock or DefaultRuntimeDir line in Apache config.
    /// </summary>
    /// <returns>Pattern: <c>^[ \t]*(?:ErrorLog|CustomLog|TransferLog|PidFile|ScriptSock|DefaultRuntimeDir)[ \t]+"?(?&lt;path&gt;[^"\r\n \t]+)"?</c></returns>
    [GeneratedRegex( /*lang=regex*/ @"^[ \t]*(?:ErrorLog|CustomLog|TransferLog|PidFile|ScriptSock|DefaultRuntimeDir)[ \t]+""?(?<path>[^""\r\n \t]+)""?", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    public static partial Regex ManagedPath_GetValues();

    /// <summary>
    /// Extracts the PHPIniDir value from an Apache config line.
    /// </summary>
    /// <returns>Pattern: <c>^[ \t]*PHPIniDir[ \t]+"?(?&lt;path&gt;[^"\r\n]+?)"?[ \t]*(?=\r?$)</c></returns>
    [GeneratedRegex( /*lang=regex*/ @"^[ \t]*PHPIniDir[ \t]+""?(?<path>[^""\r\n]+?)""?[ \t]*(?=\r?$)", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    public static partial Regex PHPIniDir_GetValues();

    #endregion
    #region Remove

    /// <summary>
    /// Removes a complete VirtualHost block that contains <c>dummy-host</c>, together with trailing blanks and one line break.
    /// </summary>
    /// <returns>Pattern: <c>&lt;VirtualHost\b[^&gt;]*&gt;.*?dummy-host.*?&lt;/VirtualHost&gt;[ \t]*\r?\n?</c></returns>
    [GeneratedRegex( /*lang=regex*/ @"<VirtualHost\b[^>]*>.*?dummy-host.*?</VirtualHost>[ \t]*\r?\n?", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    public static partial Regex RemoveDummyVirtualHost();

    #endregion
    #region Manage Alias

    /// <summary>
    /// Removes the marked phpmyadmin block (between the <c>poodle phpmyadmin</c> start and end markers) from the input.
    /// </summary>
    /// <returns>Pattern: <c>\r?\n?# &gt;&gt;&gt; poodle phpmyadmin &gt;&gt;&gt;.*?# &lt;&lt;&lt; poodle phpmyadmin &lt;&lt;&lt;[ \t]*\r?\n?</c></returns>
    [GeneratedRegex( /*lang=regex*/ @"\r?\n?# >>> poodle phpmyadmin >>>.*?# <<< poodle phpmyadmin <<<[ \t]*\r?\n?", RegexOptions.Singleline)]
    public static partial Regex ManagedAlias_RemoveConfigBlock();

    /// <summary>
    /// Extract the path from the Alias /phpmyadmin line in Apache config.
    /// </summary>
    /// <returns>Pattern: <c>^[ \t]*Alias[ \t]+/phpmyadmin/?[ \t]+"?(?&lt;path&gt;[^"\r\n]+?)"?[ \t]*(?=\r?$)</c></returns>
    [GeneratedRegex( /*lang=regex*/ @"^[ \t]*Alias[ \t]+/phpmyadmin/?[ \t]+""?(?<path>[^""\r\n]+?)""?[ \t]*(?=\r?$)", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    public static partial Regex ManagedAlias_GetValues();

    #endregion
}
