using System.Diagnostics;
using System.Text;
using Poodle.Core.Native;

namespace Poodle.Core.Terminal;

/// <summary>
/// One shell running under a pseudo console, joined to the <see cref="VtScreen"/> that draws it:
/// the shell's output is fed into the screen as it arrives, and keys, pastes and size changes go
/// back the other way. A tab owns one; restarting a tab makes a new one.
/// </summary>
public sealed class TerminalSession : IDisposable
{
    private readonly string _folder;
    private readonly object _writeLock = new();
    private readonly object _consoleLock = new();
    private IntPtr _console;
    private FileStream? _input;
    private FileStream? _output;
    private Process? _process;
    private volatile bool _running;
    private bool _disposed;
    private (string Title, string? Folder) _titleFolder = ("", null);

    public TerminalSession(ShellInfo shell, string folder, int cols, int rows, int scrollback)
    {
        Shell = shell;
        _folder = folder;
        Screen = new VtScreen(cols, rows, scrollback);
        // Answers to the shell's queries (cursor position, device attributes) are typed back.
        Screen.Respond = Write;
    }

    public ShellInfo Shell { get; }

    public VtScreen Screen { get; }

    /// <summary>
    /// Where the shell is now, as far as it tells: the folder of an OSC 7 (or OSC 9;9) report,
    /// else the one in its title, else the folder it started in. Only a folder that exists on
    /// this machine counts, so a WSL path or the shell's own exe in the title is passed over.
    /// </summary>
    public string CurrentFolder
    {
        get
        {
            string title;
            string? reported;
            lock (Screen.SyncRoot) (title, reported) = (Screen.Title, Screen.WorkingDirectory);
            if (!string.IsNullOrEmpty(reported) && Directory.Exists(reported)) return reported;
            // The title's folder is looked up once per title, since the page reads this often.
            if (_titleFolder.Title != title)
                _titleFolder = (title, FolderFromTitle(title) is { } folder && Directory.Exists(folder) ? folder : null);
            return _titleFolder.Folder ?? _folder;
        }
    }

    public bool IsRunning => _running;

    public int? ExitCode { get; private set; }

    /// <summary>The screen changed; raised on the reader thread.</summary>
    public event Action? Updated;

    /// <summary>The shell ended, with its exit code; raised on a pool thread.</summary>
    public event Action<int>? Exited;

    /// <summary>
    /// The Windows folder a shell's title names: Git Bash writes "MINGW64:/c/site", WSL's bash
    /// "user@host: /mnt/c/site", and a Windows title may read "Administrator: C:\site". Null
    /// when the title holds no such path.
    /// </summary>
    public static string? FolderFromTitle(string title)
    {
        var text = title.Trim();
        // A colon past the second character ends a label; the one in "C:\" does not.
        var colon = text.IndexOf(':');
        if (colon > 1) text = text[(colon + 1)..].TrimStart();
        if (text.Length >= 3 && char.IsAsciiLetter(text[0]) && text[1] == ':' && text[2] is '\\' or '/')
            return text.Replace('/', '\\');
        if (text.StartsWith("/mnt/", StringComparison.Ordinal)) text = text[4..];
        // "/c" or "/c/..." is drive C in MSYS and, after /mnt, in WSL.
        if (text.Length >= 2 && text[0] == '/' && char.IsAsciiLetter(text[1]) && (text.Length == 2 || text[2] == '/'))
            return char.ToUpperInvariant(text[1]) + @":\" + text[Math.Min(3, text.Length)..].Replace('/', '\\');
        return null;
    }

    /// <summary>
    /// Starts the shell in its folder under a pseudo console of the screen's size, with
    /// <paramref name="environment"/> as its whole environment, inside <paramref name="job"/> so
    /// it ends with Poodle. Throws when it cannot start; nothing is left behind then.
    /// </summary>
    public void Start(IReadOnlyDictionary<string, string> environment, JobObject job)
    {
        if (!PseudoConsole.IsSupported)
            throw new PlatformNotSupportedException("The terminal needs Windows 10 version 1809 or newer.");
        int cols, rows;
        lock (Screen.SyncRoot) (cols, rows) = (Screen.Cols, Screen.Rows);
        try
        {
            _console = PseudoConsole.Create(cols, rows, out var input, out var output);
            _input = new FileStream(input, FileAccess.Write, 1);
            _output = new FileStream(output, FileAccess.Read, 1);
            // The output is read from the start: a console whose pipe fills up stops.
            new Thread(ReadOutput) { IsBackground = true, Name = "Terminal " + Shell.Id }.Start();
            // Git's bash needs a login shell to read its profile, which puts its tools on the path.
            var arguments = Shell.Id == "gitbash" ? " --login -i" : "";
            _process = PseudoConsole.Start(_console, $"\"{Shell.Path}\"{arguments}", _folder, environment, job);
        }
        catch
        {
            Dispose();
            throw;
        }
        _running = true;
        _process.Exited += (_, _) => OnExited();
        _process.EnableRaisingEvents = true;
    }

    /// <summary>Types <paramref name="text"/> into the shell; ignored once it has ended.</summary>
    public void Write(string text)
    {
        if (!_running || text.Length == 0) return;
        var bytes = Encoding.UTF8.GetBytes(text);
        lock (_writeLock)
        {
            try
            {
                _input?.Write(bytes);
                _input?.Flush();
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // The shell is going; its exit is reported by OnExited.
            }
        }
    }

    /// <summary>
    /// Pastes <paramref name="text"/>, its line breaks as Enter. Wrapped in bracketed-paste marks
    /// when the program asked for them, so it takes a multi-line paste as text, not as commands.
    /// </summary>
    public void Paste(string text)
    {
        text = text.Replace("\r\n", "\r").Replace('\n', '\r');
        bool bracketed;
        lock (Screen.SyncRoot) bracketed = Screen.BracketedPaste;
        Write(bracketed ? "\e[200~" + text + "\e[201~" : text);
    }

    /// <summary>Resizes the screen and tells the console, which redraws the shell at the new size.</summary>
    public void Resize(int cols, int rows)
    {
        lock (Screen.SyncRoot)
        {
            Screen.Resize(cols, rows);
            (cols, rows) = (Screen.Cols, Screen.Rows);
        }
        lock (_consoleLock)
            if (_console != IntPtr.Zero) PseudoConsole.Resize(_console, cols, rows);
    }

    private void ReadOutput()
    {
        var buffer = new byte[16 * 1024];
        try
        {
            int read;
            while ((read = _output!.Read(buffer, 0, buffer.Length)) > 0)
            {
                lock (Screen.SyncRoot) Screen.Feed(buffer.AsSpan(0, read));
                Updated?.Invoke();
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The console closed the pipe.
        }
    }

    private void OnExited()
    {
        int code;
        try { code = _process!.ExitCode; }
        catch (InvalidOperationException) { code = -1; }
        ExitCode = code;
        _running = false;
        // Closing the console flushes the shell's last output to the reader before the exit
        // is told, so the end note comes after it.
        CloseConsole();
        if (_disposed) return;
        Updated?.Invoke();
        Exited?.Invoke(code);
    }

    private void CloseConsole()
    {
        lock (_consoleLock)
        {
            if (_console == IntPtr.Zero) return;
            PseudoConsole.Close(_console);
            _console = IntPtr.Zero;
        }
    }

    /// <summary>Ends the shell and whatever it started, and lets go of the console.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _running = false;
        try { _process?.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Already gone.
        }
        CloseConsole();
        _input?.Dispose();
        _output?.Dispose();
        _process?.Dispose();
    }
}
