/*
 * Lays out small project trees in a temporary folder and checks what FrameworkDetector.Identify
 * concludes for them and which document roots DocumentRootChooser.Candidates offers, with the
 * recommended one first.
 */
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

public sealed class FrameworkDetectorTests : IDisposable
{
    private readonly string _project = Directory.CreateTempSubdirectory("poodle-framework-").FullName;

    public void Dispose() => Directory.Delete(_project, recursive: true);

    /// <summary>
    /// Creates an empty file at a project-relative path, making its parent folders first.
    /// </summary>
    private void Touch(string relative)
    {
        var path = Path.Combine(_project, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, string.Empty);
    }

    [Fact]
    public void LaravelIsServedFromPublicAndItsRootIsMarkedAsExposingSource()
    {
        // artisan, .env, composer.json, app/ and public/index.php together make the Laravel
        // layout.
        Touch("artisan");
        Touch(".env");
        Touch("composer.json");
        Touch(Path.Combine("app", "Models", "User.php"));
        Touch(Path.Combine("public", "index.php"));

        var info = FrameworkDetector.Identify(_project);
        var candidates = DocumentRootChooser.Candidates(_project, info);

        Assert.Equal("laravel", info.Key);
        Assert.Equal(Path.Combine(_project, "public"), info.DocumentRoot);
        Assert.True(info.ServedByApache);
        var recommended = candidates[0];
        Assert.Equal((Path.Combine(_project, "public"), true, false, "index.php"),
            (recommended.Path, recommended.IsRecommended, recommended.ExposesSource, recommended.EntryFile));
        // The project root is offered too, matched with trailing separators trimmed, but it is
        // flagged as exposing source and is not recommended.
        var root = Assert.Single(candidates, c => c.Path == _project.TrimEnd('/', '\\'));
        Assert.True(root.ExposesSource);
        Assert.False(root.IsRecommended);
    }

    [Theory]
    [InlineData(null)]
    // A manifest for asset tooling alone names no framework, so the PHP entry page still decides.
    [InlineData("{\"devDependencies\": {\"vite\": \"^5.0.0\"}}")]
    public void PlainPhpFolderIsServedAsItIs(string? packageJson)
    {
        // With only index.php, and at most an asset-only package.json, the project folder itself
        // is the single recommended candidate, with no note.
        Touch("index.php");
        if (packageJson is not null) File.WriteAllText(Path.Combine(_project, "package.json"), packageJson);

        var info = FrameworkDetector.Identify(_project);
        var candidate = Assert.Single(DocumentRootChooser.Candidates(_project, info));

        Assert.Equal(("php", _project, null), (info.Key, info.DocumentRoot, info.Note));
        Assert.True(candidate.IsRecommended);
        Assert.False(candidate.ExposesSource);
    }
}
