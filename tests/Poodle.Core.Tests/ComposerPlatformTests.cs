/*
 * Reads a project's minimum PHP version with ComposerPlatform.Read from a temporary folder, then
 * checks IsSatisfiedBy against that floor.
 */
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

public sealed class ComposerPlatformTests : IDisposable
{
    private readonly string _project = Directory.CreateTempSubdirectory("poodle-composer-").FullName;

    public void Dispose() => Directory.Delete(_project, recursive: true);

    [Fact]
    public void ComposerJsonFloorJudgesVersionsNumerically()
    {
        File.WriteAllText(Path.Combine(_project, "composer.json"), """{ "require": { "php": "^8.2 || ^9.0" } }""");

        var requirement = ComposerPlatform.Read(_project);

        Assert.NotNull(requirement);
        // Of the alternatives ^8.2 and ^9.0, the lower floor, 8.2, is kept.
        Assert.Equal("8.2", requirement.Required);
        // Versions compare part by part as numbers, so 8.10.1 passes because 10 is greater than 2,
        // which a string compare would get wrong.
        Assert.True(requirement.IsSatisfiedBy("8.10.1"));
        Assert.True(requirement.IsSatisfiedBy("8.2.0"));
        Assert.False(requirement.IsSatisfiedBy("8.1.27"));
    }

    [Fact]
    public void PlatformCheckWinsOverComposerJson()
    {
        File.WriteAllText(Path.Combine(_project, "composer.json"), """{ "require": { "php": ">=7.4" } }""");
        var vendor = Directory.CreateDirectory(Path.Combine(_project, "vendor", "composer")).FullName;
        File.WriteAllText(Path.Combine(vendor, "platform_check.php"), "<?php if (!(PHP_VERSION_ID >= 80300)) { exit(1); }");

        var requirement = ComposerPlatform.Read(_project);

        // PHP_VERSION_ID 80300 in platform_check.php reads as 8.3.0 and wins over the >=7.4 in
        // composer.json; 8.3 with no patch part still satisfies it.
        Assert.Equal("8.3.0", requirement?.Required);
        Assert.False(requirement!.IsSatisfiedBy("8.2.99"));
        Assert.True(requirement.IsSatisfiedBy("8.3"));
    }
}
