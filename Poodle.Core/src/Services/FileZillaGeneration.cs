/*
 * Distinguishes Legacy from Modern FileZilla generations, with Unknown as the zero default.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Poodle.Core.Services;

public enum FileZillaGeneration
{
    Unknown,
    Legacy,
    Modern
}
