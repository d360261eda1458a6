/*
 * Gives tests a minimal HTTP server on a loopback port, plus helpers that find and start the
 * Python scripts under stubs/. The server answers one request per connection and then closes it.
 * With a map, listed paths get their text with 200 and other paths get 404. Without a map, every
 * path gets 200. Any path with no entry in the map gets the Host header echoed as its body.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Poodle.Core.Tests;

/// <summary>
/// A site on 127.0.0.1 for tests: serves the given paths and echoes the Host header on the rest.
/// Also finds the repository's stand-ins (stubs/) that the public-server tests point Poodle at.
/// </summary>
internal sealed class LocalOrigin : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which Url reads back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public LocalOrigin(IReadOnlyDictionary<string, string>? files = null)
    {
        _listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
        // The accept loop runs until Dispose stops the listener, which makes the pending accept
        // throw so the loop returns.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                using (client)
                {
                    var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    // The path is the second word of the request line; when the connection ends
                    // before any line arrives, / is used.
                    var path = (await reader.ReadLineAsync())?.Split(' ')[1] ?? "/";
                    var host = string.Empty;
                    // Headers are read up to the blank line, and any request body is never read.
                    for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                        if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) host = line[5..].Trim();
                    var found = files is null || files.ContainsKey(path);
                    var body = Encoding.UTF8.GetBytes(files?.GetValueOrDefault(path) ?? "origin host=" + host);
                    // Content-Length and Connection: close tell the client where the reply ends.
                    var head = $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                    await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(head).Concat(body).ToArray());
                }
            }
        });
    }

    public string Url { get; }

    public void Dispose() => _listener.Stop();

    public static string Stub(string name)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Poodle.sln"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", name);
    }

    /// <summary>Starts a Python stand-in and returns it with the first line it prints.</summary>
    public static (Process Process, string FirstLine) StartStub(string name, params string[] args)
    {
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Stub(name));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        var process = Process.Start(info)!;
        // Blocks for up to 20 seconds waiting for the first output line; a stub that ends its
        // output without printing a line throws instead.
        var line = process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)).GetAwaiter().GetResult();
        return (process, line ?? throw new InvalidOperationException(name + " printed nothing"));
    }
}
