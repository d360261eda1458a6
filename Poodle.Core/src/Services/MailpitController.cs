using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Poodle.Core.Abstractions;
using Poodle.Core.Logging;
using Poodle.Core.Models;
using Poodle.Core.Native;

namespace Poodle.Core.Services;

// =========================================================================================
//  Mailpit - a local fake SMTP server with a web inbox
//
//  Mailpit is a single executable: it listens for SMTP on port 1025 and serves a web UI on
//  port 8025. Catching outgoing mail and reading it in a browser takes one process and no
//  installer.
//
//  Two details decide how it runs:
//
//  1. QUIET MODE.
//     MP_QUIET is set explicitly to false for Mailpit, so its console output is kept.
//
//  2. THE STORE IS AN ABSOLUTE PATH.
//     Mailpit's default store is relative to the current directory. We pass --database
//     with an absolute path instead, so the store is not a function of where Poodle was
//     launched from.
// =========================================================================================
public sealed class MailpitController : ServiceControllerBase
{
    /// <summary>
    /// Kept for WebPort's fallback and may be null; then a web port not set in the definition
    /// resolves to 8025.
    /// </summary>
    private readonly ISettingsStore? _settings;

    // Several backends are "Mailpit" to the rest of Poodle, and they are not
    // flag-compatible: each one gets its own argument syntax in BuildArguments.
    private bool IsSmtp4Dev => Definition.ProviderId.Equals("smtp4dev", StringComparison.OrdinalIgnoreCase);
    private bool IsMailHog => Definition.ProviderId.Equals("mailhog", StringComparison.OrdinalIgnoreCase);
    private bool IsMailDev => Definition.ProviderId.Equals("maildev", StringComparison.OrdinalIgnoreCase);

    // MailDev is written in JavaScript, so the process started is node and the MailDev
    // script goes into the arguments. node is looked up on PATH; if it is not found the
    // plain name is used.
    protected override string StartFileName => IsMailDev
        ? StackLocator.FindOnPath("node.exe") ?? "node.exe"
        : base.StartFileName;

    // smtp4dev also serves IMAP (143) and POP3 (110), and those bind always. On a machine
    // that already runs a POP3 or IMAP server, smtp4dev would fail over two ports the
    // inbox never uses, so we move just those two when they are taken and say so in the
    // log. The chosen ports are kept for the current run only; the next start re-checks.
    private int _imapPort = 143;
    /// <summary>
    /// These standard ports stand until PrepareRuntimeAsync picks for smtp4dev. Only that path
    /// overwrites them, so other providers never read them.
    /// </summary>
    private int _pop3Port = 110;

    public MailpitController(ServiceDefinition definition, IPortScanner ports,
        IProcessMonitor monitor, JobObject job, ISettingsStore? settings = null,
        IElevator? elevator = null)
        : base(definition, ports, monitor, job, elevator)
    {
        _settings = settings;
        UseSettings(settings);
    }

    /// <summary>
    /// The port moved here is the readiness port, which is WebPort, so it lands in MailpitWebPort.
    /// The SMTP port goes through ApplyAdditionalPort instead.
    /// </summary>
    protected override bool ApplyPort(PoodleSettings settings, int port)
    {
        settings.MailpitWebPort = port;
        return true;
    }

    // The readiness probe is the web port, so moving the readiness port must move the
    // web port, which lives in the definition's secondary port.
    protected override ServiceDefinition WithMovedReadinessPort(ServiceDefinition definition, int port)
        => definition with { SecondaryPort = port };

    // The SMTP port is the definition's Port, so its auto-move updates the setting here
    // and the definition in WithMovedAdditionalPort.
    protected override bool ApplyAdditionalPort(PoodleSettings settings, int currentPort, int newPort)
    {
        // SMTP is the only additional port. Any other port returns false and leaves the settings
        // untouched.
        if (currentPort != SmtpPort) return false;
        settings.MailpitSmtpPort = newPort;
        return true;
    }

    protected override ServiceDefinition WithMovedAdditionalPort(ServiceDefinition definition,
        int currentPort, int newPort)
    {
        // A port other than the definition's own SMTP port returns the definition unchanged.
        if (currentPort != definition.Port) return definition;
        return definition with { Port = newPort };
    }

    public override ServiceKind Kind => ServiceKind.Mailpit;

    // The web port: the definition's secondary port when set, otherwise the saved
    // setting, and 8025 when neither gives a positive port.
    public int WebPort
    {
        get
        {
            // A null or non-positive SecondaryPort fails the pattern, so the setting is read
            // instead. SecondaryPort 9025 gives 9025; SecondaryPort 0 with a saved 8100 gives
            // 8100.
            var explicitWeb = Definition.SecondaryPort is > 0 ? Definition.SecondaryPort : (_settings?.Current.MailpitWebPort);
            var port = explicitWeb ?? 8025;
            // A saved 0 or negative setting reaches here and becomes 8025.
            return port <= 0 ? 8025 : port;
        }
    }

    /// <summary>
    /// A Port of 0 or less means the default SMTP port 1025.
    /// </summary>
    private int SmtpPort => Definition.Port > 0 ? Definition.Port : 1025;

    protected override int ReadinessPort => WebPort;
    protected override IReadOnlyList<int> AdditionalPorts => [SmtpPort];

    protected override async Task<ServiceFailure?> PrepareRuntimeAsync(CancellationToken ct)
    {
        // smtp4dev's IMAP and POP3 listeners are chosen before start, next to its web
        // and SMTP ports.
        if (!IsSmtp4Dev) return null;

        // Web and SMTP are seeded as taken, so IMAP or POP3 never lands on either. For example, if
        // SMTP was moved to 1143, IMAP skips 1143.
        var taken = new HashSet<int> { SmtpPort, WebPort };

        IReadOnlyDictionary<int, PortOwner> owners;
        try
        {
            // A single lookup covers all six candidates, and PickFree reads only from this result.
            owners = await Ports.WhoOwnsAsync([.. ImapCandidates, .. Pop3Candidates], ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Without the port table there is nothing to choose from, so both listeners
            // get 0 and use automatic ports.
            PoodleLog.Info("smtp4dev: could not read the port table "
                + $"({ex.Message}); IMAP/POP3 use automatic ports.");
            // These overwrite the previous run's picks, so a failed lookup never reuses stale
            // ports.
            _imapPort = 0;
            _pop3Port = 0;
            return null;
        }

        // IMAP picks first. Each pick is added to taken, so a later pick can never repeat it.
        _imapPort = PickFree(ImapCandidates);
        _pop3Port = PickFree(Pop3Candidates);

        // This logs only when a listener left its standard port, including a fall to 0.
        if (_imapPort != 143 || _pop3Port != 110)
            PoodleLog.Info(
                $"smtp4dev: IMAP on {PortList(_imapPort)}, POP3 on {PortList(_pop3Port)} " +
                "(the standard ports are in use).");

        return null;

        // Straight in order, first free candidate wins. 0 only when all three are
        // taken - the binary then uses an automatic port.
        int PickFree(int[] candidates)
        {
            foreach (var port in candidates)
            {
                if (taken.Contains(port)) continue;
                // A candidate absent from owners counts as free. Only an owner reporting not free
                // skips it.
                if (owners.TryGetValue(port, out var owner) && !owner.IsFree) continue;
                taken.Add(port);
                return port;
            }
            return 0;
        }
    }

    // A 0 is passed as-is and means an automatic port.
    internal static string PortList(int port) => port == 0 ? "an automatic port" : "port " + port;

    protected override string BuildArguments()
    {
        if (IsSmtp4Dev)
        {
            // smtp4dev's web address is a URL; the IMAP and POP3 ports are the ones
            // chosen in PrepareRuntimeAsync.
            return $"--urls http://127.0.0.1:{WebPort} " +
                   $"--smtpport={SmtpPort} --imapport={_imapPort} --pop3port={_pop3Port}";
        }

        if (IsMailHog)
        {
            // MailHog's flags are -smtp-bind-addr, -ui-bind-addr and -api-bind-addr;
            // the UI and the API share the web port.
            return $"-smtp-bind-addr 127.0.0.1:{SmtpPort} " +
                   $"-ui-bind-addr 127.0.0.1:{WebPort} " +
                   $"-api-bind-addr 127.0.0.1:{WebPort}";
        }

        if (IsMailDev)
        {
            // MailDev is a node CLI: the script path comes first, then its SMTP and web
            // ports. Loopback only (--ip / --web-ip).
            return $"\"{Definition.ExecutablePath}\" " +
                   $"--smtp {SmtpPort} --web {WebPort} " +
                   $"--ip 127.0.0.1 --web-ip 127.0.0.1";
        }

        // --database takes an absolute path on purpose: the binary's default store is
        // relative to the process's current directory. The file sits in the working
        // directory, or beside the binary when there is none.
        //
        // --listen and --smtp bind 0.0.0.0, unlike the other providers which pass an
        // explicit loopback address, so mail sent from other machines reaches the inbox.
        // The web UI is unauthenticated - it is a local development inbox, not a
        // production mail server.
        var database = Path.Combine(Definition.WorkingDirectory ?? Path.GetDirectoryName(Definition.ExecutablePath)!,
            "mailpit.db");
        return $"--listen 0.0.0.0:{WebPort} --smtp 0.0.0.0:{SmtpPort} --database \"{database}\"";
    }

    protected override void Configure(ProcessStartInfo info)
    {
        // Mailpit only: quiet mode is switched off explicitly.
        if (!IsSmtp4Dev && !IsMailHog && !IsMailDev)
            info.Environment["MP_QUIET"] = "false";
    }

    protected override async Task<ServiceFailure?> ValidateAsync(CancellationToken ct)
    {
        // An installed definition skips every check. Otherwise each provider gets its own install
        // hint.
        if (Definition.IsInstalled) return null;

        if (IsMailHog)
            return new ServiceFailure(Kind, "MailHog is not installed.",
                LogExcerpt: "Press Download next to MailHog in the mail card's list, " +
                      "then put MailHog.exe in the folder Poodle opens.");

        if (IsMailDev)
            return new ServiceFailure(Kind, "MailDev is not installed.",
                LogExcerpt: "MailDev needs Node.js. Press Download next to MailDev in the " +
                      "mail card's list (npm install -g maildev).");

        if (IsSmtp4Dev)
        {
            // smtp4dev is installed with winget from the three-dot menu.
            return new ServiceFailure(Kind, "smtp4dev is not installed.",
                LogExcerpt: "Choose smtp4dev again from the three-dot menu and Poodle will install " +
                      "it with winget.");
        }

        // Reached only by plain Mailpit, after the three named providers.
        return new ServiceFailure(Kind, "Mailpit is not installed.",
            LogExcerpt: "Mailpit is a single executable - there is nothing to install.\r\n\r\n" +
                  "Download mailpit-windows-amd64.zip from\r\n" +
                  "  https://github.com/axllent/mailpit/releases/latest\r\n" +
                  "and put mailpit.exe in the mailpit folder beside Poodle, or point\r\n" +
                  "Settings → Servers → Mailpit at it.");
    }

    // ---------------------------------------------------------------
    //  smtp4dev's IMAP and POP3 listeners are bound up front and
    //  always. These are the ports tried for each, in order; the
    //  readiness probe waits only on the web port.
    // ---------------------------------------------------------------
    private static readonly int[] ImapCandidates = [143, 1143, 3143];
    private static readonly int[] Pop3Candidates = [110, 1110, 3110];

}
