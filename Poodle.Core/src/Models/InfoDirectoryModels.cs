/*
 * Immutable records describing keyed, titled sections with label-value facts and a list of step
 * strings.
 */
namespace Poodle.Core.Models;

public sealed record InfoFact(string Label, string Value);

public sealed record InfoSection(
    string Key,
    string Title,
    string Summary,
    IReadOnlyList<InfoFact> Facts,
    IReadOnlyList<string> Steps);
