/*
 * The six service kinds a controller reports through Kind; Apache is zero.
 */
namespace Poodle.Core.Models;

public enum ServiceKind
{
    Apache,
    MySql,
    FileZilla,
    Tomcat,
    Mailpit,
    Redis
}
