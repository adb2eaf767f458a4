using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace DalteDor
{
    /// <summary>
    /// Keeps the game client in the install root current with the signed release of the update
    /// server: every listed file is checked, what differs is downloaded, verified and installed in
    /// one journaled transaction that Recover rolls back when it was interrupted.
    /// </summary>
    public sealed class UpdateEngine
    {
        public const string DefaultServer = "https://update.evverio.de/";
        private const string JournalPath = "Launcher/transaction.xml";
        private const string CachePath = "Launcher/verification.xml";
        private const string DownloadPath = "Launcher/client-download";
        // The largest manifest that is downloaded and the largest journal that is read.
        private const int DocumentLimit = 16777216;
        private readonly string root, server, configuredServer;
        private readonly Action<ProgressInfo> progress;
        private readonly Func<bool> cancelled;

        public string Version { get; private set; }
        public int Changed { get; private set; }
        public int Downloaded { get; private set; }
        public int HashesComputed { get; private set; }
        public int VerificationCacheHits { get; private set; }

        public UpdateEngine(string root, string server, Action<ProgressInfo> progress, Func<bool> cancelled, string configuredServer)
        {
            this.root = root; this.server = server; this.progress = progress; this.cancelled = cancelled; this.configuredServer = configuredServer;
        }

        public static bool GameRunning()
        {
            Process[] games = Process.GetProcessesByName("Evverio");
            foreach (Process game in games) game.Dispose();
            return games.Length > 0;
        }

        public void Run(bool checkOnly, bool repair)
        {
            Report("Client wird geprüft", "Das Client-Manifest wird vom Server abgerufen.", -1);
            Uri baseUri = SelfUpdate.BaseUri(server);
            byte[] raw = SelfUpdate.Download(new Uri(baseUri, "manifest.json"), DocumentLimit, cancelled);
            SelfUpdate.Verify(raw, Convert.FromBase64String(Encoding.ASCII.GetString(SelfUpdate.Download(new Uri(baseUri, "manifest.sig"), 4096, cancelled)).Trim()));
            Manifest manifest = SelfUpdate.Json<Manifest>(raw);
            // Files and baseFiles must both end up installed; remove and baseFiles may be missing.
            List<UpdateFile> listed = manifest == null || manifest.Files == null ? null : manifest.Files.Concat(manifest.BaseFiles ?? new List<UpdateFile>()).ToList();
            List<UpdateFile> removed = manifest == null ? null : manifest.Remove ?? new List<UpdateFile>();
            if (listed == null || manifest.Format != 1 || manifest.Sequence <= 0 || String.IsNullOrWhiteSpace(manifest.Version) || manifest.Version.Length > 80 || manifest.Version.Any(Char.IsControl) || listed.Any(f => f == null || !SelfUpdate.IsHashText(f.Hash) || f.Size < 0) || removed.Any(f => f == null) || listed.Concat(removed).Any(f => f.Path == null)) throw new InvalidDataException("Ungültiges Client-Manifest.");
            foreach (UpdateFile f in listed.Concat(removed)) SelfUpdate.Local(root, f.Path);
            SelfUpdate.ValidateClientRelease(server, manifest.Sequence, manifest.Version);
            Version = manifest.Version;

            Dictionary<string, VerificationRecord> cache = repair ? new Dictionary<string, VerificationRecord>(StringComparer.OrdinalIgnoreCase) : LoadCache();
            Dictionary<string, string> hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<UpdateFile> install = new List<UpdateFile>();
            foreach (UpdateFile f in listed)
            {
                SelfUpdate.Cancel(cancelled);
                string current = hashes[f.Path] = CurrentHash(f.Path, cache);
                // A preserved file keeps the player's own version unless it is missing or one that
                // an earlier release installed.
                if (current != f.Hash && (f.Mode != "preserve" || current == null || (f.PreviousHashes != null && f.PreviousHashes.Contains(current)))) install.Add(f);
            }
            List<UpdateFile> delete = removed.Where(f => File.Exists(SelfUpdate.Local(root, f.Path))).ToList();
            Changed = install.Count + delete.Count;
            if (checkOnly) return;
            if (Changed > 0 && GameRunning()) throw new IOException("Evverio läuft noch. Bitte das Spiel schließen, damit der Client aktualisiert werden kann.");

            string downloads = SelfUpdate.Local(root, DownloadPath);
            Uri objects = SelfUpdate.BaseUri(configuredServer ?? server);
            for (int i = 0; i < install.Count; i++)
            {
                UpdateFile f = install[i];
                Report("Client wird aktualisiert", f.Path, i * 100 / install.Count);
                byte[] bytes = SelfUpdate.Download(new Uri(objects, "objects/" + f.Hash + ".bin"), (int)Math.Min(f.Size, Int32.MaxValue), cancelled);
                string download = Path.Combine(downloads, f.Hash + ".bin");
                SelfUpdate.WriteAtomic(download, bytes);
                if (bytes.Length != f.Size || SelfUpdate.HashFile(download) != f.Hash) throw new InvalidDataException("Client-Datei ist beschädigt: " + f.Path);
                Downloaded++;
            }

            // The originals are backed up before the journal names them, so a journal on disk
            // always has a complete backup to roll back to. Without changes no journal is written.
            Journal journal = new Journal { Directory = "Launcher/client-backup" };
            journal.Entries.AddRange(install.Select(f => new JournalEntry { Path = f.Path, Hash = f.Hash }));
            journal.Entries.AddRange(delete.Select(f => new JournalEntry { Path = f.Path, Delete = true }));
            if (Changed > 0) try
            {
                foreach (JournalEntry entry in journal.Entries)
                {
                    string target = SelfUpdate.Local(root, entry.Path);
                    entry.Original = File.Exists(target);
                    if (entry.Original) SelfUpdate.WriteAtomic(SelfUpdate.Local(root, journal.Directory + "/" + entry.Path), File.ReadAllBytes(target));
                }
                using (MemoryStream stream = new MemoryStream()) { new XmlSerializer(typeof(Journal)).Serialize(stream, journal); SelfUpdate.WriteAtomic(SelfUpdate.Local(root, JournalPath), stream.ToArray()); }
                foreach (JournalEntry entry in journal.Entries)
                {
                    Report("Client wird installiert", entry.Path, 100);
                    string target = SelfUpdate.Local(root, entry.Path);
                    if (entry.Delete) File.Delete(target); else SelfUpdate.WriteAtomic(target, File.ReadAllBytes(Path.Combine(downloads, entry.Hash + ".bin")));
                }
            }
            catch
            {
                Recover();
                throw;
            }

            foreach (UpdateFile f in install) hashes[f.Path] = f.Hash;
            VerificationState state = new VerificationState();
            foreach (UpdateFile f in listed)
            {
                FileInfo file = new FileInfo(SelfUpdate.Local(root, f.Path));
                state.Files.Add(new VerificationRecord { Path = f.Path, Hash = hashes[f.Path], Size = file.Length, ModifiedTicks = file.LastWriteTimeUtc.Ticks, CreatedTicks = file.CreationTimeUtc.Ticks });
            }
            using (MemoryStream stream = new MemoryStream()) { new DataContractSerializer(typeof(VerificationState)).WriteObject(stream, state); SelfUpdate.WriteAtomic(SelfUpdate.Local(root, CachePath), stream.ToArray()); }
            SelfUpdate.WriteAtomic(SelfUpdate.Local(root, "Launcher/last-sequence.txt"), Encoding.ASCII.GetBytes(manifest.Sequence.ToString(CultureInfo.InvariantCulture)));
            File.Delete(SelfUpdate.Local(root, JournalPath));
            foreach (string folder in new[] { SelfUpdate.Local(root, journal.Directory), downloads }) if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Report("Client ist aktuell", "Dein Spiel ist auf dem neuesten Stand.", 100);
        }

        /// <summary>
        /// Puts back every original that an interrupted transaction backed up and deletes every
        /// file that it added. Without a journal there is nothing to do.
        /// </summary>
        public void Recover()
        {
            string path = SelfUpdate.Local(root, JournalPath);
            if (!File.Exists(path)) return;
            if (new FileInfo(path).Length > DocumentLimit) throw new InvalidDataException("Ungültiges Client-Updatejournal.");
            Journal journal;
            using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = DocumentLimit })) journal = (Journal)new XmlSerializer(typeof(Journal)).Deserialize(reader);
            // The backup folder must lie inside root/Launcher, since it is deleted at the end.
            if (journal == null || journal.Directory == null || journal.Entries == null || journal.Entries.Any(e => e == null || e.Path == null) || !SelfUpdate.Local(root, journal.Directory).StartsWith(SelfUpdate.Local(root, "Launcher") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ungültiges Client-Updatejournal.");
            Report("Client wird wiederhergestellt", "Ein unterbrochenes Update wird zurückgenommen.", -1);
            foreach (JournalEntry entry in journal.Entries)
            {
                string target = SelfUpdate.Local(root, entry.Path);
                if (entry.Original) SelfUpdate.WriteAtomic(target, File.ReadAllBytes(SelfUpdate.Local(root, journal.Directory + "/" + entry.Path)));
                else if (File.Exists(target)) File.Delete(target);
            }
            string backup = SelfUpdate.Local(root, journal.Directory);
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            File.Delete(path);
        }

        private Dictionary<string, VerificationRecord> LoadCache()
        {
            Dictionary<string, VerificationRecord> cache = new Dictionary<string, VerificationRecord>(StringComparer.OrdinalIgnoreCase);
            string path = SelfUpdate.Local(root, CachePath);
            if (!File.Exists(path)) return cache;
            VerificationState state;
            using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) state = (VerificationState)new DataContractSerializer(typeof(VerificationState)).ReadObject(reader);
            // A state of another format, or one without files, counts as empty.
            if (state != null && state.Format == 1 && state.Files != null) foreach (VerificationRecord record in state.Files) if (record != null && record.Path != null) cache[record.Path] = record;
            return cache;
        }

        /// <summary>
        /// Returns the file's SHA-256, or null when it is missing. A cached hash is used only while
        /// the file's size, last write and creation time are those recorded with it.
        /// </summary>
        private string CurrentHash(string path, Dictionary<string, VerificationRecord> cache)
        {
            FileInfo file = new FileInfo(SelfUpdate.Local(root, path));
            if (!file.Exists) return null;
            VerificationRecord record;
            if (cache.TryGetValue(path, out record) && record.Size == file.Length && record.ModifiedTicks == file.LastWriteTimeUtc.Ticks && record.CreatedTicks == file.CreationTimeUtc.Ticks)
            {
                VerificationCacheHits++;
                return record.Hash;
            }
            HashesComputed++;
            return SelfUpdate.HashFile(file.FullName);
        }

        private void Report(string status, string detail, int percent)
        {
            if (progress != null) progress(new ProgressInfo(status, detail, percent));
        }
    }
}
