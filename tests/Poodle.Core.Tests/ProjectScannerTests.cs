/*
 * Runs ProjectScanner over folders built in a temporary root and checks what it recognizes and the
 * URL it gives each project. A folder counts only when it holds project files: artisan plus a
 * composer.json requiring laravel/framework marks Laravel, a package.json marks Node.js, and a
 * folder holding only a README is skipped. With ProjectRoots unset, the scan falls back to the
 * htdocs folder of the stack.
 */
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

public sealed class ProjectScannerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("poodle-projects-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates the nested folder under the root, parents included, and returns its full path.
    /// </summary>
    private string Folder(params string[] parts) => Directory.CreateDirectory(Path.Combine([_root, .. parts])).FullName;

    [Fact]
    public async Task FindsLaravelAndNodeProjectsButNotAPlainFolder()
    {
        var shop = Folder("shop");
        Folder("shop", "app");
        File.WriteAllText(Path.Combine(shop, "artisan"), "#!/usr/bin/env php");
        File.WriteAllText(Path.Combine(shop, "composer.json"), "{\n  \"require\": {\n    \"laravel/framework\": \"^11.0\",\n    \"php\": \"^8.2\"\n  }\n}");
        File.WriteAllText(Path.Combine(Folder("shop", "public"), "index.php"), "<?php");
        File.WriteAllText(Path.Combine(Folder("chat"), "package.json"), """{ "dependencies": { "express": "^4.19.0" } }""");
        File.WriteAllText(Path.Combine(Folder("notes"), "README.md"), "just notes");
        var settings = new TestSettingsStore(new PoodleSettings { ProjectRoots = _root, ApachePort = 8080 });

        var found = new List<ProjectInfo>();
        await foreach (var project in new ProjectScanner(settings).ScanAsync()) found.Add(project);

        // Order() keeps the check independent of the order in which the scan yields projects.
        Assert.Equal(["chat", "shop"], found.Select(p => p.Name).Order());
        var laravel = found.Single(p => p.Name == "shop");
        Assert.Equal(ProjectType.Laravel, laravel.Type);
        Assert.Equal("Laravel 11.0", laravel.Framework);
        // A Laravel project's URL ends at its public folder and includes ApachePort 8080; the
        // version in "Laravel 11.0" comes from the ^11.0 constraint.
        Assert.Equal("http://localhost:8080/shop/public", laravel.Url);
        var node = found.Single(p => p.Name == "chat");
        Assert.Equal("node", node.FrameworkKey);
        Assert.Equal("Node.js", node.Framework);
        Assert.Equal("http://localhost:8080/chat", node.Url);
    }

    [Fact]
    public async Task WithoutProjectRootsTheStacksHtdocsIsScanned()
    {
        File.WriteAllText(Path.Combine(Folder("htdocs", "site"), "index.html"), "<h1>hi</h1>");
        var settings = new TestSettingsStore(new PoodleSettings { StackRoot = _root });

        var found = new List<ProjectInfo>();
        await foreach (var project in new ProjectScanner(settings).ScanAsync()) found.Add(project);

        // With the default settings, the URL carries no port number.
        Assert.Equal("http://localhost/site", Assert.Single(found).Url);
    }
}
