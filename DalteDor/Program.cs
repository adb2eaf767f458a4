/*
 * Entry point of a Windows Forms launcher. It holds a named mutex for the whole run so a second
 * instance exits at once. It removes the launcher handshake flags and takes the server from
 * DalteDor.ini or a --server override. It then dispatches on the remaining arguments to UI
 * previews, a UI test, client update, check or repair runs, launcher self-update checks, or the
 * interactive window. Exit codes are 0 for handled runs, 1 for any exception and 2 when the mutex
 * is already taken.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
#pragma warning disable CA1416

namespace DalteDor
{
    [DataContract]
    internal sealed class UiTestResult
    {
        [DataMember] public bool PlayEnabled;
        [DataMember] public string Status;
    }

    internal static class Program
    {
        /// <summary>
        /// Creates the Launcher folder on every call so the first write after a fresh install
        /// succeeds. The empty catch drops any I/O failure, so logging can never abort a run.
        /// </summary>
        internal static void Log(string root, string message)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "Launcher"));
                File.AppendAllText(Path.Combine(root, "Launcher", "launcher.log"), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the first line whose trimmed text starts with BaseUrl=, ignoring case, and cuts off
        /// those 8 characters. For example, "  BASEURL=  abc " gives "abc". "BaseUrl=" with nothing
        /// after it returns an empty string, not the default. A missing file or no matching line
        /// falls back to UpdateEngine.DefaultServer.
        /// </summary>
        private static string Server(string root)
        {
            string path = Path.Combine(root, "DalteDor.ini");
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    if (line.Trim().StartsWith("BaseUrl=", StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Trim().Substring(8).Trim();
                    }
                }
            }
            return UpdateEngine.DefaultServer;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Assigns rather than adds, so every later web request in this process uses only TLS
            // 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string root = AppDomain.CurrentDomain.BaseDirectory;
            bool createdNew;
            // The mutex is requested as initially owned and is held until the using block ends,
            // which covers every mode below.
            using (Mutex single = new Mutex(true, SelfUpdate.MutexName(root, false), out createdNew))
            {
                if (!createdNew)
                {
                    // Command-line runs fail silently with code 2; only a plain start shows the
                    // message.
                    if (args.Length == 0)
                    {
                        MessageBox.Show("Der DalteDor ist bereits geöffnet.", "Evverio");
                    }
                    return 2;
                }
                try
                {
                    // The ack form needs the flag plus two values for Acknowledge. Those three are
                    // then shifted off, so ["--launcher-ack","a","b","--update-only"] becomes
                    // ["--update-only"].
                    bool launcherAck = args.Length >= 3 && args[0] == "--launcher-ack";
                    bool launcherRecovered = args.Length >= 1 && args[0] == "--launcher-recovered";
                    if (launcherAck)
                    {
                        SelfUpdate.Acknowledge(root, args[1], args[2]);
                        string[] rest = new string[args.Length - 3];
                        Array.Copy(args, 3, rest, 0, rest.Length);
                        args = rest;
                    }
                    else if (launcherRecovered)
                    {
                        string[] rest = new string[args.Length - 1];
                        Array.Copy(args, 1, rest, 0, rest.Length);
                        args = rest;
                        SelfUpdate.MarkRecovered();
                    }
                    string server = Server(root);
                    // --server is recognised only as the middle of exactly three arguments.
                    // ["--update-only","--server","X"] becomes ["--update-only"] with server X.
                    // originalArgs keeps the unstripped form to hand to RecoverIfNeeded and Check.
                    bool serverArg = args.Length == 3 && args[1] == "--server";
                    string[] originalArgs = args;
                    if (serverArg)
                    {
                        server = args[2];
                        args = new[] { args[0] };
                    }
                    // The render previews return before GuardInstallLocation and transaction
                    // recovery run.
                    if (args.Length == 2 && args[0] == "--render-ui")
                    {
                        using (LauncherForm preview = new LauncherForm(root, server, true))
                        {
                            preview.Render(args[1]);
                        }
                        return 0;
                    }
                    if (args.Length == 2 && args[0] == "--render-ui-error")
                    {
                        using (LauncherForm preview = new LauncherForm(root, server, true))
                        {
                            preview.RenderFailure(args[1]);
                        }
                        return 0;
                    }
                    SelfUpdate.GuardInstallLocation(root);
                    // An interrupted transaction is replayed before any update or UI mode.
                    // Progress goes to the log, and the cancel callback always answers false.
                    if (File.Exists(SelfUpdate.Local(root, "Launcher/transaction.xml")))
                    {
                        new UpdateEngine(root, server, delegate(ProgressInfo p) { Log(root, p.Status + " · " + p.Detail); }, delegate { return false; }, null).Recover();
                    }
                    if (args.Length == 2 && args[0] == "--ui-test")
                    {
                        SelfUpdate.ClientDiagnosticMode = true;
                        using (LauncherForm form = new LauncherForm(root, server, false))
                        {
                            form.TestCapture(args[1]);
                            Application.Run(form);
                        }
                        return 0;
                    }
                    if (args.Length == 1 && (args[0] == "--update-only" || args[0] == "--check-only" || args[0] == "--repair-client"))
                    {
                        // The client update may use a different server from
                        // ResolveServerForClient. The configured server is still passed to the
                        // engine as its last argument.
                        string updateServer = SelfUpdate.ResolveServerForClient(root, server, true);
                        UpdateEngine engine = new UpdateEngine(root, updateServer, delegate(ProgressInfo p) { Log(root, p.Status + " · " + p.Detail); }, delegate { return false; }, server);
                        engine.Run(args[0] == "--check-only", args[0] == "--repair-client");
                        Log(root, "RESULT version=" + engine.Version + " changed=" + engine.Changed + " downloaded=" + engine.Downloaded + " hashed=" + engine.HashesComputed + " cached=" + engine.VerificationCacheHits);
                        return 0;
                    }
                    if (args.Length == 1 && (args[0] == "--launcher-check-only" || args[0] == "--launcher-update-only"))
                    {
                        // Recovery is skipped when this process was started with either handshake
                        // flag. A true result ends the run with code 0.
                        if (!launcherAck && !launcherRecovered && SelfUpdate.RecoverIfNeeded(root, originalArgs))
                        {
                            return 0;
                        }
                        bool pending = SelfUpdate.Check(root, server, delegate(ProgressInfo p) { Log(root, p.Status + " · " + p.Detail); }, delegate { return false; }, originalArgs, args[0] == "--launcher-check-only");
                        Log(root, "LAUNCHER RESULT pending=" + pending);
                        return 0;
                    }
                    // Unknown argument combinations reach the catch below. They return 1 without a
                    // message box because args is not empty.
                    if (args.Length != 0)
                    {
                        throw new ArgumentException("Unbekanntes Startargument.");
                    }
                    if (!launcherAck && !launcherRecovered && SelfUpdate.RecoverIfNeeded(root, new string[0]))
                    {
                        return 0;
                    }
                    // A true result from CheckAndLaunch ends the process without showing the
                    // window. After a recovered start, this check is bypassed entirely.
                    if (!launcherRecovered && SelfUpdate.CheckAndLaunch(root, server, delegate(ProgressInfo p) { Log(root, p.Status + " · " + p.Detail); }, delegate { return false; }, new string[0]))
                    {
                        return 0;
                    }
                    Application.Run(new LauncherForm(root, server, false));
                    return 0;
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, not the stack trace. args here is the
                    // possibly shortened array, which decides whether a message box appears.
                    Log(root, "ERROR " + ex.Message);
                    if (args.Length == 0)
                    {
                        MessageBox.Show(ex.Message, "DalteDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return 1;
                }
            }
        }
    }
}
