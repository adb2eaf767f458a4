using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

// The window test runs the game, and a client update refuses to run beside it.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DalteDor.Tests
{
    /// <summary>
    /// A temporary game folder with the built DalteDor.exe and Evverio-Update.exe, whose
    /// DalteDor.ini points at its own site on the one stand-in UpdateServer that all tests share.
    /// </summary>
    internal sealed class Game
    {
        internal static readonly string Out = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The folder is unique per run, so concurrent or leftover runs never share sites, games or
        /// HOME.
        /// </summary>
        internal static readonly string Temp = Path.Combine(Path.GetTempPath(), "daltedor-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly string Home = Path.Combine(Temp, "home");
        private static readonly string Sites = Path.Combine(Temp, "sites");
        /// <summary>
        /// The server starts once, on first use, and every Game shares it, each under its own id
        /// path.
        /// </summary>
        private static readonly Lazy<int> Port = new Lazy<int>(StartServer);
        internal readonly string Root, Site, Url;

        internal Game(string parent = null, string url = null)
        {
            string id = Guid.NewGuid().ToString("N");
            Site = Path.Combine(Sites, id);
            Directory.CreateDirectory(Site);
            // A test can pass a URL of its own, for example a port where nothing listens.
            Url = url ?? "http://127.0.0.1:" + Port.Value + "/" + id + "/";
            // A test can pass a parent folder, for example one under HOME/Desktop.
            Root = Path.Combine(parent ?? Path.Combine(Temp, "games"), id);
            Directory.CreateDirectory(Root);
            foreach (string name in new[] { "DalteDor.exe", "Evverio-Update.exe" }) File.Copy(Path.Combine(Out, name), Path.Combine(Root, name));
            File.WriteAllText(Path.Combine(Root, "DalteDor.ini"), "[Updates]\r\nBaseUrl=" + Url + "\r\n");
        }

        internal string this[string relative] { get { return Path.Combine(Root, relative); } }
        internal string LastLine { get { return File.ReadAllLines(this["Launcher/launcher.log"]).Last(); } }

        internal int Run(params string[] args) { return Wait(Start(this["DalteDor.exe"], args)); }

        /// <summary>Publishes release SEQUENCE (version 1.SEQUENCE) of the given path/content pairs and the built launcher.</summary>
        internal void Publish(int sequence, params string[] files)
        {
            string client = Path.Combine(Temp, "clients", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(client);
            // Arguments come in path, content pairs. An odd count makes files[i + 1] run out of
            // range.
            for (int i = 0; i < files.Length; i += 2)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(client, files[i])));
                File.WriteAllText(Path.Combine(client, files[i]), files[i + 1]);
            }
            Publish(sequence, client);
        }

        internal void Publish(int sequence, string client)
        {
            // The server receives the site, the sequence, the version "1.<sequence>", the client
            // folder, and Out for the launcher files.
            Assert(Wait(Start(Path.Combine(Out, "UpdateServer.exe"), "publish", Site, sequence.ToString(), "1." + sequence, client, Out)) == 0);
        }

        internal void Sign(string relative) { Assert(Wait(Start(Path.Combine(Out, "UpdateServer.exe"), "sign", Path.Combine(Site, relative))) == 0); }

        internal static string Sha(string content)
        {
            // The hash is written as lowercase hex without dashes, the form used in object names
            // such as "<hash>.bin".
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLowerInvariant();
        }

        internal static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            // The probe releases the port, so the caller can bind it afterwards.
            probe.Stop();
            return port;
        }

        /// <summary>Starts a .NET program under Mono with HOME in the tests' own folder.</summary>
        internal static Process Start(string exe, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", String.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            // With HOME inside the test folder, the Desktop and Downloads checks look only at test
            // folders.
            info.EnvironmentVariables["HOME"] = Home;
            return Process.Start(info);
        }

        internal static int Wait(Process process)
        {
            using (process)
            {
                // Standard output is drained before waiting, so a child that fills the pipe cannot
                // block forever.
                process.StandardOutput.ReadToEnd();
                Assert(process.WaitForExit(120000));
                return process.ExitCode;
            }
        }

        private static void Assert(bool condition) { if (!condition) throw new InvalidOperationException("Test setup failed."); }

        private static int StartServer()
        {
            Directory.CreateDirectory(Sites);
            int port = FreePort();
            Process server = Start(Path.Combine(Out, "UpdateServer.exe"), "serve", Sites, port.ToString());
            // Cleanup runs while the domain unloads or the process exits. Any failure there is
            // ignored.
            EventHandler stop = delegate { try { server.Kill(); Directory.Delete(Temp, true); } catch (Exception) { } };
            AppDomain.CurrentDomain.DomainUnload += stop;
            AppDomain.CurrentDomain.ProcessExit += stop;
            // The server's first output line signals that it is listening before any Game uses the
            // port.
            Assert(server.StandardOutput.ReadLine() != null);
            return port;
        }
    }
}
