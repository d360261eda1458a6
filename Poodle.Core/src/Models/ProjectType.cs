/*
 * Project categories, with Unknown as the zero default value.
 */
namespace Poodle.Core.Models;

public enum ProjectType
{
    Unknown,
    Laravel,
    WordPress,
    Php,
    Static
}
