/*
 * Replaces the installed launcher and helper executables with staged copies, journaling each phase
 * so that an interrupted or failed update can be rolled back. Main checks the six arguments and
 * hands off to Apply. Apply validates the stage and takes a per-root helper mutex, then waits for
 * the parent launcher to exit. In recover mode it restores from the saved journal. Otherwise it
 * backs up the current files, copies the manifest files in and starts the new launcher, which must
 * confirm its start by writing the token to an ack file. Installed files change only while the
 * launcher mutex is held, and that mutex is released before any launcher is started.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace DalteDor
{
    internal static class SelfUpdateHelper
    {
        /// <summary>
        /// Writes to a sibling temporary file and flushes it to disk before swapping it in, so the
        /// target is never left partly written. File.Replace is used when the target exists and
        /// File.Move when it does not.
        /// </summary>
        private static void AtomicCopy(string source, string target)
        {
            string temporary = target + ".launcher-update.tmp"; using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) using (FileStream output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); }
            if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
        }
        /// <summary>
        /// Returns once the matching parent has exited or is gone. It throws if a live process with
        /// that id does not match, or if it is still running after 60 seconds.
        /// </summary>
        private static void WaitParent(string root, int pid, long start)
        {
            // Matching the start time and the executable path guards against a reused process id.
            // ArgumentException means no process has that id, and InvalidOperationException or
            // Win32Exception that it exited while being read; each is taken as the parent having
            // already exited.
            try { using (Process parent = Process.GetProcessById(pid)) { if (parent.StartTime.ToUniversalTime().Ticks != start || !string.Equals(parent.MainModule.FileName, SelfUpdate.Local(root, SelfUpdate.LauncherName), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Der Launcher-Prozess passt nicht zum Update."); if (!parent.WaitForExit(60000)) throw new IOException("Der Launcher wurde nicht rechtzeitig beendet. Update abgebrochen."); } }
            catch (ArgumentException) { } catch (InvalidOperationException) { } catch (Win32Exception) { }
        }
        /// <summary>
        /// Waits up to 30 seconds for the launcher mutex; an abandoned mutex counts as acquired. On
        /// failure the mutex is disposed before rethrowing. On success the caller owns it and must
        /// release and dispose it.
        /// </summary>
        private static Mutex LockLauncher(string root)
        {
            Mutex mutex = new Mutex(false, SelfUpdate.MutexName(root, false)); bool owned = false; try { try { owned = mutex.WaitOne(30000); } catch (AbandonedMutexException) { owned = true; } if (!owned) throw new IOException("Ein weiterer Launcher blockiert das Update."); return mutex; } catch { mutex.Dispose(); throw; }
        }
        /// <summary>
        /// Records the helper's own process id and start time in the journal. Each backup copy is
        /// re-hashed against the original, so a bad copy aborts before anything installed is
        /// touched. The journal is saved only after all backups exist.
        /// </summary>
        private static LauncherJournal Prepare(string root, string stage, string token)
        {
            Directory.CreateDirectory(Path.Combine(stage, "backup")); LauncherJournal journal = new LauncherJournal { Stage = stage, Token = token, Phase = "Prepared" }; using (Process process = Process.GetCurrentProcess()) { journal.HelperPid = process.Id; journal.HelperStart = process.StartTime.ToUniversalTime().Ticks; }
            foreach (string file in new[] { SelfUpdate.LauncherName, SelfUpdate.HelperName })
            {
                // A file that did not exist gets Original false and no hash, which later makes
                // Restore delete it instead of copying a backup over it.
                string target = SelfUpdate.Local(root, file); LauncherJournalFile entry = new LauncherJournalFile { Path = file, Original = File.Exists(target) }; if (entry.Original) { entry.OriginalHash = SelfUpdate.HashFile(target); AtomicCopy(target, Path.Combine(stage, "backup", file)); if (SelfUpdate.HashFile(Path.Combine(stage, "backup", file)) != entry.OriginalHash) throw new IOException("Launcher-Sicherung wurde nicht korrekt geschrieben."); } journal.Files.Add(entry);
            }
            string state = SelfUpdate.Local(root, "Launcher/launcher-installed.json"); journal.StateOriginal = File.Exists(state); if (journal.StateOriginal) AtomicCopy(state, Path.Combine(stage, "backup", "launcher-installed.json"));
            SelfUpdate.SaveJournal(root, journal); return journal;
        }
        private static void Restore(string root, LauncherJournal journal)
        {
            // All backups are verified against their recorded hashes before any installed file is
            // overwritten, so a damaged backup throws with the installation still unchanged.
            SelfUpdate.StageManifest(root, journal.Stage); foreach (LauncherJournalFile file in journal.Files) if (file.Original) { string backup = SelfUpdate.Local(root, SelfUpdate.Relative(root, Path.Combine(journal.Stage, "backup", file.Path))); if (!File.Exists(backup) || SelfUpdate.HashFile(backup) != file.OriginalHash) throw new InvalidDataException("Launcher-Sicherung ist beschädigt: " + file.Path); }
            // Files that had no original are deleted, so a rollback also removes files that the
            // update newly created.
            foreach (LauncherJournalFile file in journal.Files) { string target = SelfUpdate.Local(root, file.Path); if (file.Original) AtomicCopy(Path.Combine(journal.Stage, "backup", file.Path), target); else if (File.Exists(target)) File.Delete(target); }
            string state = SelfUpdate.Local(root, "Launcher/launcher-installed.json"); if (journal.StateOriginal) AtomicCopy(Path.Combine(journal.Stage, "backup", "launcher-installed.json"), state); else if (File.Exists(state)) File.Delete(state);
            // The failure notice written here is removed again by the next successful Apply.
            journal.Phase = "RolledBack"; SelfUpdate.SaveJournal(root, journal); File.WriteAllText(SelfUpdate.Local(root, "Launcher/launcher-update-failed.txt"), "Das letzte Launcher-Update konnte nicht gestartet werden. Die vorige Version wurde wiederhergestellt. Bitte Evverio-Setup.exe erneut herunterladen oder das Update später erneut versuchen."); File.Delete(SelfUpdate.Local(root, "Launcher/self-update/journal.xml"));
        }
        /// <summary>
        /// With acknowledge set, the launcher receives the stage and the token so it can write the
        /// ack file. The token is passed unquoted, which relies on Apply having already checked
        /// that it contains only hex digits.
        /// </summary>
        private static Process StartLauncher(string root, string stage, string token, bool acknowledge)
        {
            string prefix = acknowledge ? "--launcher-ack " + SelfUpdate.Quote(stage) + " " + token + " " : "--launcher-recovered "; string arguments = prefix + string.Join(" ", SelfUpdate.RestartArgs(stage).Select(SelfUpdate.Quote)); return Process.Start(new ProcessStartInfo(SelfUpdate.Local(root, SelfUpdate.LauncherName), arguments) { WorkingDirectory = root, UseShellExecute = false });
        }
        /// <summary>
        /// Polls every 100 ms for up to 30 seconds and succeeds only when the ack file's text
        /// equals the token exactly. It gives up early if the child exits. For example, a child
        /// that quits after 2 seconds without writing the ack yields false at about 2.1 seconds.
        /// </summary>
        private static bool AwaitAck(Process child, string stage, string token)
        {
            Stopwatch watch = Stopwatch.StartNew(); while (watch.ElapsedMilliseconds < 30000) { string ack = Path.Combine(stage, "ack"); if (File.Exists(ack) && File.ReadAllText(ack) == token) return true; if (child.HasExited) return false; Thread.Sleep(100); } return false;
        }
        /// <summary>
        /// InvalidOperationException is ignored, which covers a child that exited between the
        /// HasExited check and Kill.
        /// </summary>
        private static void StopChild(Process child)
        {
            if (child == null) return; try { if (!child.HasExited) { child.Kill(); child.WaitForExit(10000); } } catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Returns 0 after either a successful update or a completed recovery; every failure leaves
        /// by throwing.
        /// </summary>
        private static int Apply(string root, string stage, int parentPid, long parentStart, string token, bool recover)
        {
            SelfUpdate.GuardInstallLocation(root);
            // The running helper must be the staged helper.exe, and its hash must equal the
            // manifest entry for Evverio-Update.exe. Single() throws if the manifest lists that
            // entry zero or several times. The token must be exactly 32 hex digits with no dashes.
            SelfUpdate.ValidateStage(root, stage); LauncherManifest manifest = SelfUpdate.StageManifest(root, stage); SelfUpdate.VerifyStagedFiles(root, stage, manifest); string helperPath = Process.GetCurrentProcess().MainModule.FileName; if (!string.Equals(helperPath, Path.Combine(stage, "helper.exe"), StringComparison.OrdinalIgnoreCase) || SelfUpdate.HashFile(helperPath) != manifest.Files.Single(f => f.Path == SelfUpdate.HelperName).Hash) throw new InvalidDataException("Der gestartete Updatehelfer ist nicht der signierte Updatehelfer."); SelfUpdate.CheckInstalledSequence(root, manifest.Sequence); Guid parsedToken; if (!Guid.TryParseExact(token, "N", out parsedToken)) throw new InvalidDataException("Ungültiges Launcher-Updatetoken."); bool helperOwned;
            // The helper mutex is created already owned, so a second helper for the same root
            // fails at once. Recovery demands that the journal's stage and token equal the
            // arguments. A leftover journal blocks a fresh update. The phase is saved as
            // Committing before any copy, so an interruption leaves a journal for recovery. Files
            // are re-verified before Committed is saved. The installed state is saved only after
            // the new launcher acknowledges.
            using (new Mutex(true, SelfUpdate.MutexName(root, true), out helperOwned)) { if (!helperOwned) throw new IOException("Ein Launcher-Update läuft bereits."); WaitParent(root, parentPid, parentStart); LauncherJournal journal = null; Process child = null; Mutex launcherMutex = null; try { launcherMutex = LockLauncher(root); if (recover) { journal = SelfUpdate.ReadJournal(root); if (journal.Stage != stage || journal.Token != token) throw new InvalidDataException("Wiederherstellungsjournal stimmt nicht."); Restore(root, journal); SelfUpdate.Log(root, "RECOVERED interrupted transaction"); launcherMutex.ReleaseMutex(); launcherMutex.Dispose(); launcherMutex = null; using (StartLauncher(root, stage, token, false)) { } return 0; } if (File.Exists(SelfUpdate.Local(root, "Launcher/self-update/journal.xml"))) throw new IOException("Eine unterbrochene Aktualisierung muss zuerst wiederhergestellt werden."); journal = Prepare(root, stage, token); journal.Phase = "Committing"; SelfUpdate.SaveJournal(root, journal); foreach (LauncherFile file in manifest.Files) AtomicCopy(Path.Combine(stage, "files", file.Path), SelfUpdate.Local(root, file.Path)); if (!SelfUpdate.FilesMatch(root, manifest)) throw new IOException("Installiertes Launcher-Update ist unvollständig."); journal.Phase = "Committed"; SelfUpdate.SaveJournal(root, journal); launcherMutex.ReleaseMutex(); launcherMutex.Dispose(); launcherMutex = null; child = StartLauncher(root, stage, token, true); if (child == null || !AwaitAck(child, stage, token)) throw new IOException("Der neue Launcher hat seinen Start nicht bestätigt."); SelfUpdate.SaveInstalled(root, stage); journal.Phase = "Complete"; SelfUpdate.SaveJournal(root, journal); File.Delete(SelfUpdate.Local(root, "Launcher/self-update/journal.xml")); string failed = SelfUpdate.Local(root, "Launcher/launcher-update-failed.txt"); if (File.Exists(failed)) File.Delete(failed); SelfUpdate.Log(root, "SUCCESS version=" + manifest.Version + " sequence=" + manifest.Sequence); return 0; }
                catch (Exception exception) { StopChild(child); SelfUpdate.Log(root, "ERROR " + exception.Message); if (journal != null) { if (launcherMutex == null) launcherMutex = LockLauncher(root); Restore(root, journal); launcherMutex.ReleaseMutex(); launcherMutex.Dispose(); launcherMutex = null; SelfUpdate.Log(root, "ROLLED BACK " + manifest.Version); using (StartLauncher(root, stage, token, false)) { } } throw; }
                finally { if (child != null) child.Dispose(); if (launcherMutex != null) { launcherMutex.ReleaseMutex(); launcherMutex.Dispose(); } }
            }
        }
        /// <summary>
        /// Expects exactly six arguments: mode, root, stage, parent process id, parent start ticks
        /// in UTC, and token. Any exception yields exit code 1, and it is logged only if the root
        /// was already normalized.
        /// </summary>
        private static int Main(string[] args)
        {
            string root = null; try { if (args.Length != 6 || (args[0] != "--apply" && args[0] != "--recover")) throw new ArgumentException("Der Evverio-Updatehelfer wird ausschließlich vom Launcher gestartet."); root = SelfUpdate.NormalizeRoot(args[1]); return Apply(root, Path.GetFullPath(args[2]), int.Parse(args[3]), long.Parse(args[4]), args[5], args[0] == "--recover"); }
            catch (Exception exception) { if (root != null) SelfUpdate.Log(root, "HELPER ERROR " + exception.Message); return 1; }
        }
    }
}
