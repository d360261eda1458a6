/*
 * Tests UpdateService against a small HTTP server on a loopback port chosen by the system. The
 * server hands out a JSON feed and a 300,000-byte random package from an in-memory map of paths.
 * Each test publishes a manifest through Publish, which also points the settings' feed URL at the
 * server. The tests then cover finding an update, rejecting a bad checksum, skipping a version and
 * a feed that was never set. Settings are stored in a real PoodleDatabase file in the temporary
 * folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Poodle.Core.Data;
using Poodle.Core.Models;
using Poodle.Core.Services;

namespace Poodle.Core.Tests;

public sealed class UpdateServiceTests : IAsyncLifetime
{
    private readonly string _folder = Directory.CreateTempSubdirectory("poodle-update-").FullName;
    /// <summary>
    /// Port 0 lets the system pick a free port, which BaseUrl reads back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly byte[] _package = RandomNumberGenerator.GetBytes(300_000);
    private PoodleDatabase _database = null!;
    private SettingsStore _settings = null!;

    private string BaseUrl => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

    public async Task InitializeAsync()
    {
        _listener.Start();
        // The serve loop runs in the background without being awaited and ends when DisposeAsync
        // stops the listener.
        _ = ServeAsync();
        _database = new PoodleDatabase(Path.Combine(_folder, "poodle.db"));
        await _database.InitializeAsync();
        _settings = new SettingsStore(_database);
    }

    /// <summary>
    /// The listener stops first, ending the server loop. The settings are then disposed before the
    /// database they use.
    /// </summary>
    public async Task DisposeAsync()
    {
        _listener.Stop();
        await _settings.DisposeAsync();
        await _database.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>A minimal HTTP server: one request per connection, the body from <see cref="_files"/>.
    /// It ends when the listener is stopped.</summary>
    private async Task ServeAsync()
    {
        while (true)
        {
            TcpClient client;
            // AcceptTcpClientAsync throws once the listener is stopped, and that is the loop's
            // only exit.
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            using (client)
            {
                // A client dropping mid-response raises IOException, which is ignored so the loop
                // keeps serving.
                try { await AnswerAsync(client.GetStream()); }
                catch (IOException) { }
            }
        }
    }

    private async Task AnswerAsync(NetworkStream stream)
    {
        var head = new StringBuilder();
        var buffer = new byte[4096];
        int read;
        // Reads until the blank line that ends the headers, or until the stream ends; any request
        // body is left unread.
        while (!head.ToString().Contains("\r\n\r\n") && (read = await stream.ReadAsync(buffer)) > 0)
            head.Append(Encoding.ASCII.GetString(buffer, 0, read));
        // The second space-separated token of the request line is the path, so "GET /feed.json
        // HTTP/1.1" gives "/feed.json". Unknown paths get 404 with an empty body.
        var found = _files.TryGetValue(head.ToString().Split(' ')[1], out var body);
        body ??= [];
        // An exact Content-Length plus Connection: close tells the client where the body ends.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
        await stream.WriteAsync(body);
    }

    private UpdateService Publish(string version, string sha256)
    {
        _files["/pkg/Poodle-app.zip"] = _package;
        var manifest = new UpdateManifest
        {
            Version = version,
            App = new UpdatePackage { Url = BaseUrl + "/pkg/Poodle-app.zip", Sha256 = sha256, Size = _package.Length },
        };
        // Web defaults write camelCase property names.
        _files["/feed.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        _settings.Current.UpdateFeedUrl = BaseUrl + "/feed.json";
        return new UpdateService(_settings, _folder);
    }

    /// <summary>
    /// The package's SHA-256 as lowercase hex, the form the passing tests put in the manifest.
    /// </summary>
    private string PackageHash => Convert.ToHexStringLower(SHA256.HashData(_package));

    [Fact]
    public async Task ANewerVersionIsFoundAndDownloaded()
    {
        var updates = Publish("99.0.0", PackageHash);

        var result = await updates.CheckAsync();
        var downloaded = await updates.DownloadAsync();

        Assert.True(result.Available);
        Assert.Equal("99.0.0", result.LatestVersion);
        Assert.True(downloaded);
        Assert.Equal(UpdateState.Ready, updates.State);
        Assert.Equal(_package, File.ReadAllBytes(updates.DownloadedFile!));
        Assert.NotEmpty(_settings.Current.LastUpdateCheck);
    }

    [Fact]
    public async Task APackageWithAnotherChecksumIsRejected()
    {
        // Sixty-four zeros is a well-formed hex digest that does not match the package. The
        // download must therefore fail and leave no file in the updates folder.
        var updates = Publish("99.0.0", new string('0', 64));

        Assert.True((await updates.CheckAsync()).Available);
        Assert.False(await updates.DownloadAsync());
        Assert.Equal(UpdateState.Failed, updates.State);
        Assert.Null(updates.DownloadedFile);
        Assert.Empty(Directory.GetFiles(Path.Combine(_folder, "updates")));
    }

    [Fact]
    public async Task ASkippedVersionIsNotOffered()
    {
        var updates = Publish("99.0.0", PackageHash);
        // Skipping the published version makes the check report no update and leaves Latest null.
        updates.Skip("99.0.0");

        var result = await updates.CheckAsync();

        Assert.False(result.Available);
        Assert.Null(updates.Latest);
        Assert.Equal(UpdateState.UpToDate, updates.State);
    }

    [Fact]
    public async Task AnUnconfiguredFeedReportsSo()
    {
        var updates = new UpdateService(_settings, _folder);

        // No feed URL is set in these settings, so the check returns an error and no update.
        var result = await updates.CheckAsync(force: true);

        Assert.False(updates.IsConfigured);
        Assert.False(result.Available);
        Assert.NotNull(result.Error);
    }
}
