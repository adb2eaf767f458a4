/*
 * Keeps a launcher and its update helper in step with a signed release on an HTTP server. Check
 * gets a signed current.json pointer through ResolveServer, then downloads and verifies the signed
 * launcher manifest and compares it with the installed files. When they differ, it stages both
 * files under Launcher/self-update/<guid>, verifies them and starts the staged helper with
 * --apply. A leftover journal.xml blocks Check until Acknowledge runs, and RecoverIfNeeded
 * restarts the helper with --recover. Paths go through Local, release sequences may not fall below
 * launcher-installed.json or last-sequence.txt, and Resolved and Pointers cache pointers per
 * process under a lock on Resolved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace DalteDor {
  /// <summary>
  /// All state is static, so the caches and both flags apply to the whole process.
  /// </summary>
  public static class SelfUpdate {
    public const string LauncherName = "DalteDor.exe";
    public const string HelperName = "Evverio-Update.exe";
    /// <summary>
    /// Only these two relative paths may appear in a manifest or journal; the array's Contains
    /// compares them ordinally, so case matters.
    /// </summary>
    private static readonly string[] Allowed = new[] { LauncherName, HelperName };
    /// <summary>
    /// Resolved maps the caller's baseUrl string to its release folder URL, and Pointers maps that
    /// URL to its verified pointer so manifests can be matched against it; both are guarded by
    /// locking Resolved.
    /// </summary>
    private static readonly Dictionary<string, string> Resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, ReleasePointer> Pointers = new Dictionary<string, ReleasePointer>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by Acknowledge so that a later Check in this process gets past the leftover journal.
    /// </summary>
    private static bool acknowledged;
    /// <summary>
    /// Set by MarkRecovered and cleared by the first Check that reports it.
    /// </summary>
    private static bool recoveredStart;
    /// <summary>
    /// When true, Check returns false at once and GetResolvedServer returns the base URL without
    /// fetching a signed pointer.
    /// </summary>
    internal static bool ClientDiagnosticMode { get; set; }

    /// <summary>
    /// Example: "C:/Games/X" and "C:\Games\X\" both become "C:\Games\X\"; the trailing separator
    /// keeps prefix tests from matching a sibling such as X2.
    /// </summary>
    public static string NormalizeRoot(string root) { return Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar; }
    public static string MutexName(string root, bool update) {
      // The lowercased normalized root is hashed, so differently spelled paths to one folder share
      // a name; "Local\" scopes the mutex to the session, and the flag keeps the updater's name
      // apart from the launcher's.
      using (var hash = SHA256.Create()) return "Local\\Evverio" + (update ? "SelfUpdate_" : "Launcher_") + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(NormalizeRoot(root).ToLowerInvariant()))).Replace("-", "");
    }
    public static void Log(string root, string text) {
      // Any failure, including in Local, is swallowed so logging never aborts an update;
      // timestamps are UTC round-trip format.
      try { Directory.CreateDirectory(Local(root, "Launcher")); File.AppendAllText(Local(root, "Launcher/selfupdate.log"), DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine); } catch {}
    }
    /// <summary>
    /// Throws if root lies inside the desktop, downloads or Windows folders, or if it equals a
    /// drive root, the user profile or local app data; subfolders of these last three are allowed.
    /// </summary>
    public static void GuardInstallLocation(string root) {
      root = NormalizeRoot(root);
      string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
      using (var shell = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders")) {
        // A per-user value under User Shell Folders, when present, replaces the default Downloads
        // path; it may hold environment variables, hence the expansion.
        var saved = shell == null ? null : shell.GetValue("{374DE290-123F-4565-9164-39C4925E467B}") as string;
        if (!String.IsNullOrWhiteSpace(saved)) downloads = Environment.ExpandEnvironmentVariables(saved);
      }
      foreach (var forbidden in new[] {
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        downloads,
        Environment.GetFolderPath(Environment.SpecialFolder.Windows)
      }) {
        if (!String.IsNullOrEmpty(forbidden) && root.StartsWith(NormalizeRoot(forbidden), StringComparison.OrdinalIgnoreCase))
          throw new IOException("Bitte Evverio mit Evverio-Setup.exe in einem eigenen Spielordner installieren. Desktop und Downloads sind kein Installationsort.");
      }
      foreach (var forbidden in new[] { Path.GetPathRoot(root), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }) {
        if (!String.IsNullOrEmpty(forbidden) && String.Equals(root, NormalizeRoot(forbidden), StringComparison.OrdinalIgnoreCase)) throw new IOException("Bitte einen eigenen Evverio-Spielordner auswählen.");
      }
      // Called only for its checks: it throws if an existing part of root\Launcher is a reparse
      // point.
      Local(root, "Launcher");
    }
    /// <summary>
    /// GetFullPath resolves ".." first, so "Launcher/../../x" leaves root and throws, while root
    /// itself is accepted. Every existing component from the drive root down, including those above
    /// root, must not be a junction or symlink. Components that don't exist yet are skipped.
    /// </summary>
    public static string Local(string root, string relative) {
      root = NormalizeRoot(root);
      string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
      if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.TrimEnd('\\') != root.TrimEnd('\\')) throw new InvalidDataException("Ungültiger Launcher-Dateipfad.");
      string current = Path.GetPathRoot(full);
      foreach (var part in full.Substring(current.Length).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)) {
        current = Path.Combine(current, part);
        if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Verzeichnisverknüpfung im Launcher-Updatepfad.");
      }
      return full;
    }
    internal static Uri BaseUri(string baseUrl) {
      Uri u;
      if (!Uri.TryCreate(baseUrl.TrimEnd('/') + "/", UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) || u.UserInfo != "" || u.Query != "" || u.Fragment != "") throw new InvalidDataException("Ungültige Launcher-Updateadresse.");
      return u;
    }
    /// <summary>
    /// A null callback means never cancelled.
    /// </summary>
    internal static void Cancel(Func<bool> cancelled) { if (cancelled != null && cancelled()) throw new OperationCanceledException("Launcher-Update abgebrochen."); }
    /// <summary>
    /// Returns the whole body of a 200 response with redirects not followed and caching off. Error
    /// statuses surface as WebException from GetResponse, and any other non-200 status throws
    /// IOException. The limit is checked against Content-Length and again against the bytes read,
    /// because the header may be absent (-1).
    /// </summary>
    internal static byte[] Download(Uri url, int limit, Func<bool> cancelled) {
      Cancel(cancelled);
      var request = (HttpWebRequest)WebRequest.Create(url);
      request.AllowAutoRedirect = false; request.Timeout = 20000; request.ReadWriteTimeout = 20000; request.UserAgent = "DalteDor/2.0";
      request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
      using (var response = (HttpWebResponse)request.GetResponse()) {
        if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Launcher-Updateantwort ungültig.");
        if (response.ContentLength > limit) throw new InvalidDataException("Launcher-Updateantwort ist zu groß.");
        using (var stream = response.GetResponseStream()) using (var memory = new MemoryStream()) {
          var buffer = new byte[65536]; int n;
          // Example: with limit 32768, 30000 bytes buffered and a 4096-byte read, it throws before
          // writing.
          while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) { Cancel(cancelled); if (memory.Length + n > limit) throw new InvalidDataException("Launcher-Updateantwort ist zu groß."); memory.Write(buffer, 0, n); }
          return memory.ToArray();
        }
      }
    }
    internal static T Json<T>(byte[] raw) { using (var s = new MemoryStream(raw)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(s); }
    /// <summary>
    /// Verifies a PKCS#1 v1.5 RSA signature over SHA-256 of the exact raw bytes with the public key
    /// in ReleaseKey.Xml. PersistKeyInCsp false keeps the imported key out of the key store.
    /// </summary>
    public static void Verify(byte[] raw, byte[] signature) {
      using (var rsa = new RSACryptoServiceProvider()) {
        rsa.PersistKeyInCsp = false;
        rsa.FromXmlString(ReleaseKey.Xml);
        if (!rsa.VerifyData(raw, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Launcher-Updatesignatur stimmt nicht. Es wurden keine Dateien verändert.");
      }
    }
    /// <summary>
    /// Exactly 64 lowercase hex digits, the form HashFile returns, so manifest hashes compare with
    /// plain string equality.
    /// </summary>
    public static bool IsHashText(string value) { return value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')); }
    public static string HashFile(string path) { using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// The signature is checked before parsing. The manifest needs Format 1, Sequence above 0 and a
    /// Version of 1 to 80 non-control characters. Exactly two files, together with Allowed and the
    /// seen set, means each allowed name appears once, with a hash and a size from 1 byte to 64
    /// MiB.
    /// </summary>
    public static LauncherManifest ParseManifest(byte[] raw, byte[] signature) {
      Verify(raw, signature);
      LauncherManifest m = Json<LauncherManifest>(raw);
      if (m == null || m.Format != 1 || m.Sequence <= 0 || String.IsNullOrWhiteSpace(m.Version) || m.Version.Length > 80 || m.Version.Any(Char.IsControl) || m.Files == null || m.Files.Count != 2) throw new InvalidDataException("Ungültiges Launcher-Manifest.");
      var seen = new HashSet<string>(StringComparer.Ordinal);
      foreach (var f in m.Files) if (f == null || !Allowed.Contains(f.Path) || !seen.Add(f.Path) || !IsHashText(f.Hash) || f.Size <= 0 || f.Size > 67108864) throw new InvalidDataException("Unerlaubte Launcher-Updatedatei.");
      return m;
    }
    /// <summary>
    /// Re-verifies the signed manifest saved in a stage folder; the Relative-then-Local round trip
    /// confines both paths to root.
    /// </summary>
    public static LauncherManifest StageManifest(string root, string stage) {
      ValidateStage(root, stage);
      return ParseManifest(File.ReadAllBytes(Local(root, Relative(root, Path.Combine(stage, "launcher-manifest.json")))), Convert.FromBase64String(File.ReadAllText(Local(root, Relative(root, Path.Combine(stage, "launcher-manifest.sig")))).Trim()));
    }
    /// <summary>
    /// Returns 0 when nothing is recorded; otherwise the stored envelope is re-verified, so an
    /// altered file throws instead of lowering the floor.
    /// </summary>
    private static long InstalledSequence(string root) {
      string path = Local(root, "Launcher/launcher-installed.json");
      if (!File.Exists(path)) return 0;
      if (new FileInfo(path).Length > 65536) throw new InvalidDataException("Gespeicherter Launcher-Releasestand ist ungültig.");
      ReleaseEnvelope env = Json<ReleaseEnvelope>(File.ReadAllBytes(path));
      return ParseManifest(Convert.FromBase64String(env.Payload), Convert.FromBase64String(env.Signature)).Sequence;
    }
    /// <summary>
    /// Equal sequences pass, so the same release may be installed again.
    /// </summary>
    public static void CheckInstalledSequence(string root, long sequence) { if (sequence < InstalledSequence(root)) throw new InvalidDataException("Launcher-Release ist älter als der installierte Stand."); }
    public static string ResolveServer(string root, string baseUrl) {
      Uri baseUri = BaseUri(baseUrl);
      ReleaseEnvelope env = Json<ReleaseEnvelope>(Download(new Uri(baseUri, "current.json"), 32768, null));
      if (env == null || String.IsNullOrEmpty(env.Payload) || String.IsNullOrEmpty(env.Signature)) throw new InvalidDataException("Ungültiger Release-Verweis.");
      byte[] payload=Convert.FromBase64String(env.Payload);
      if(payload.Length>4096) throw new InvalidDataException("Release-Verweis ist zu groß.");
      Verify(payload,Convert.FromBase64String(env.Signature));
      ReleasePointer pointer=Json<ReleasePointer>(payload);
      if(pointer==null||pointer.Format!=1||pointer.Sequence<=0||pointer.Release!="releases/"+pointer.Sequence.ToString(CultureInfo.InvariantCulture)+"/"||String.IsNullOrWhiteSpace(pointer.Version)||pointer.Version.Length>80||pointer.Version.Any(Char.IsControl)) throw new InvalidDataException("Ungültiges Release-Verzeichnis.");
      if(pointer.Sequence<InstalledSequence(root)) throw new InvalidDataException("Der Update-Server bietet einen veralteten Launcher-Release an.");
      string anchor=Local(root,"Launcher/last-sequence.txt");
      if(File.Exists(anchor)){
        long proven;
        // An unparsable anchor is treated like a lower sequence and rejects the pointer.
        if(!Int64.TryParse(File.ReadAllText(anchor),out proven)||pointer.Sequence<proven)throw new InvalidDataException("Der Update-Server bietet einen veralteten Client-Release an.");
      }
      string resolved=new Uri(baseUri,pointer.Release).AbsoluteUri;
      lock(Resolved){Resolved[baseUrl]=resolved;Pointers[resolved]=pointer;}
      return resolved;
    }
    public static string GetResolvedServer(string root,string baseUrl){
      if(ClientDiagnosticMode) return BaseUri(baseUrl).AbsoluteUri;
      // The lock is released before the network call, so two threads may both resolve, and the
      // later result overwrites.
      lock(Resolved){string cached;if(Resolved.TryGetValue(baseUrl,out cached))return cached;}
      return ResolveServer(root,baseUrl);
    }
    /// <summary>
    /// Checks a client manifest's sequence and version against the pointer behind resolved; if
    /// resolved has no cached pointer, nothing is compared.
    /// </summary>
    public static void ValidateClientRelease(string resolved,long sequence,string version){
      ReleasePointer pointer;
      lock(Resolved)if(Pointers.TryGetValue(BaseUri(resolved).AbsoluteUri,out pointer))if(pointer.Sequence!=sequence||pointer.Version!=version)throw new InvalidDataException("Client-Manifest passt nicht zum freigegebenen Release.");
    }
    public static string ResolveServerForClient(string root,string baseUrl,bool allowLegacy){
      // With allowLegacy, a 404 while fetching current.json falls back to the plain base URL;
      // other errors are rethrown after the response is disposed.
      try{return ResolveServer(root,baseUrl);}
      catch(WebException ex){HttpWebResponse response=ex.Response as HttpWebResponse;if(allowLegacy&&response!=null&&response.StatusCode==HttpStatusCode.NotFound){response.Dispose();return BaseUri(baseUrl).AbsoluteUri;}if(response!=null)response.Dispose();throw;}
    }
    /// <summary>
    /// The bytes go to a uniquely named .tmp sibling and are flushed to disk before being swapped
    /// in, so readers see the old or the complete new file. File.Replace needs an existing target,
    /// hence Move for the first write.
    /// </summary>
    internal static void WriteAtomic(string path, byte[] bytes) {
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
      using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
      if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    }
    /// <summary>
    /// Records the staged signed manifest as installed, raising the floor InstalledSequence
    /// enforces.
    /// </summary>
    public static void SaveInstalled(string root, string stage) {
      SaveInstalledBytes(root,File.ReadAllBytes(Path.Combine(stage,"launcher-manifest.json")),Convert.FromBase64String(File.ReadAllText(Path.Combine(stage,"launcher-manifest.sig")).Trim()));
    }
    private static void SaveInstalledBytes(string root,byte[] raw,byte[] signature){
      // Payload and signature are kept base64-encoded so the exact signed bytes can be verified
      // again.
      ReleaseEnvelope env=new ReleaseEnvelope{Payload=Convert.ToBase64String(raw),Signature=Convert.ToBase64String(signature)};
      using(MemoryStream stream=new MemoryStream()){new DataContractJsonSerializer(typeof(ReleaseEnvelope)).WriteObject(stream,env);WriteAtomic(Local(root,"Launcher/launcher-installed.json"),stream.ToArray());}
    }
    /// <summary>
    /// Example: root C:\G\ and path C:\G\Launcher\x give "Launcher/x"; only a prefix test is done
    /// here.
    /// </summary>
    public static string Relative(string root, string path) {
      root = NormalizeRoot(root); path = Path.GetFullPath(path);
      if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Updatepfad liegt außerhalb der Installation.");
      return path.Substring(root.Length).Replace('\\', '/');
    }
    public static void ValidateStage(string root, string stage) {
      string rel = Relative(root, stage);
      const string prefix = "Launcher/self-update/";
      Guid id;
      // The stage must be Launcher/self-update/ plus exactly 32 characters parsing as an N-format
      // GUID, so nested or longer paths fail the length test.
      if (!rel.StartsWith(prefix, StringComparison.Ordinal) || rel.Length != prefix.Length + 32 || !Guid.TryParseExact(rel.Substring(prefix.Length), "N", out id)) throw new InvalidDataException("Ungültiges Launcher-Stagingverzeichnis.");
      Local(root, rel);
    }
    public static bool FilesMatch(string root, LauncherManifest manifest) {
      // The cheap size test runs before hashing; any missing or differing file means an update is
      // needed.
      foreach (var f in manifest.Files) { string path = Local(root, f.Path); if (!File.Exists(path) || new FileInfo(path).Length != f.Size || HashFile(path) != f.Hash) return false; }
      return true;
    }
    public static void VerifyStagedFiles(string root, string stage, LauncherManifest manifest) {
      ValidateStage(root, stage);
      foreach (var f in manifest.Files) { string p = Local(root, Relative(root, Path.Combine(stage, "files", f.Path))); if (!File.Exists(p) || new FileInfo(p).Length != f.Size || HashFile(p) != f.Hash) throw new InvalidDataException("Launcher-Updatedatei ist beschädigt: " + f.Path); }
    }
    public static bool CheckAndLaunch(string root, string baseUrl, Action<ProgressInfo> progress, Func<bool> cancelled, string[] restartArgs) { return Check(root, baseUrl, progress, cancelled, restartArgs, false); }
    /// <summary>
    /// With checkOnly it only reports whether the files differ. Otherwise false means the files
    /// were current and the installed record was refreshed, and true means the helper was started.
    /// </summary>
    public static bool Check(string root, string baseUrl, Action<ProgressInfo> progress, Func<bool> cancelled, string[] restartArgs, bool checkOnly) {
      if(ClientDiagnosticMode)return false;
      // Fires once: the first Check after MarkRecovered throws and clears the flag.
      if (recoveredStart) { recoveredStart = false; throw new IOException("Das letzte Launcher-Update konnte nicht gestartet werden. Die vorige Version wurde wiederhergestellt. Bitte Evverio-Setup.exe erneut herunterladen oder später erneut versuchen."); }
      GuardInstallLocation(root);
      // A leftover journal means an apply or recovery may still be under way; only a process that
      // has acknowledged may go on.
      if (!acknowledged && File.Exists(Local(root, "Launcher/self-update/journal.xml"))) throw new IOException("Ein Launcher-Update wird noch abgeschlossen. Bitte den Launcher erneut öffnen.");
      if (progress != null) progress(new ProgressInfo("Launcher wird geprüft", "Aktuelle Evverio-Version wird abgerufen", -1));
      // ResolveServer is called directly, not the cache, so each check verifies a fresh pointer.
      Cancel(cancelled); Uri baseUri = BaseUri(ResolveServer(root, baseUrl));
      byte[] raw = null, sig = null; LauncherManifest manifest = null; Exception last = null;
      // Up to three tries, 150 ms apart, cover both downloads, signature decoding and
      // verification; cancellation rethrows at once, and clearing last on success ends the loop.
      for (int attempt = 0; attempt < 3; attempt++) { try {
        raw = Download(new Uri(baseUri, "launcher-manifest.json"), 32768, cancelled);
        sig = Convert.FromBase64String(Encoding.ASCII.GetString(Download(new Uri(baseUri, "launcher-manifest.sig"), 4096, cancelled)).Trim());
        manifest = ParseManifest(raw, sig); last=null;
      } catch (OperationCanceledException) { throw; } catch (Exception ex) { last = ex; if (attempt < 2) Thread.Sleep(150); } if (last == null) break; }
      if (last != null) throw new IOException("Launcher-Update konnte nicht geprüft werden. " + last.Message, last);
      ReleasePointer boundPointer;
      // ResolveServer just stored the pointer under this same URL, since BaseUri leaves a URL
      // ending in "/" unchanged.
      lock(Resolved)boundPointer=Pointers[baseUri.AbsoluteUri];
      // The manifest must match the signed pointer's sequence and version, so one release's
      // manifest can't stand in for another.
      if(manifest.Sequence!=boundPointer.Sequence||manifest.Version!=boundPointer.Version||manifest.Sequence<InstalledSequence(root))throw new InvalidDataException("Launcher-Manifest passt nicht zum freigegebenen Release.");
      bool changed = !FilesMatch(root, manifest); Log(root, "CHECK version=" + manifest.Version + " sequence=" + manifest.Sequence + " changed=" + changed);
      if (checkOnly) return changed;
      // Even when nothing changed, the verified manifest becomes the installed record.
      if (!changed) { SaveInstalledBytes(root,raw,sig); return false; }
      Cancel(cancelled);
      var stage = Local(root, "Launcher/self-update/" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Path.Combine(stage, "files"));
      File.WriteAllBytes(Path.Combine(stage, "launcher-manifest.json"), raw); File.WriteAllText(Path.Combine(stage, "launcher-manifest.sig"), Convert.ToBase64String(sig), Encoding.ASCII);
      // Objects are fetched by hash from objects/<hash>.bin under the base URL, not under the
      // release folder, with the manifest size as the limit; VerifyStagedFiles then checks size
      // and hash.
      Uri objects = BaseUri(baseUrl);
      foreach (var f in manifest.Files) { Cancel(cancelled); if (progress != null) progress(new ProgressInfo("Launcher wird aktualisiert", f.Path, -1));
        string target = Path.Combine(stage, "files", f.Path); byte[] bytes = Download(new Uri(objects, "objects/" + f.Hash + ".bin"), (int)f.Size, cancelled); File.WriteAllBytes(target, bytes);
      }
      VerifyStagedFiles(root, stage, manifest);
      // The helper starts from a copy named helper.exe, the name RecoverIfNeeded and Acknowledge
      // look for.
      string helper = Path.Combine(stage, "helper.exe"); File.Copy(Path.Combine(stage, "files", HelperName), helper);
      // The token travels only on the helper's command line; Acknowledge requires it back. Restart
      // arguments are written without a BOM for RestartArgs.
      string token = Guid.NewGuid().ToString("N"); File.WriteAllText(Path.Combine(stage, "restart-args.json"), SerializeArgs(restartArgs ?? new string[0]), new UTF8Encoding(false));
      // This process's id and UTC start ticks are passed together, the pair Running uses to tell a
      // live process from a reused id.
      using (Process current = Process.GetCurrentProcess())
        using (Process process = Process.Start(new ProcessStartInfo(helper,
          "--apply " + Quote(NormalizeRoot(root).TrimEnd('\\')) + " " + Quote(stage) + " " + current.Id + " " + current.StartTime.ToUniversalTime().Ticks + " " + token) { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true }))
          if (process == null) throw new IOException("Launcher-Updatehelfer konnte nicht gestartet werden.");
      Log(root, "HANDOFF " + stage); return true;
    }
    private static string SerializeArgs(string[] args) { using (var stream = new MemoryStream()) { new DataContractJsonSerializer(typeof(string[])).WriteObject(stream, args); return Encoding.UTF8.GetString(stream.ToArray()); } }
    /// <summary>
    /// At most 8 KiB, three strings of up to 2048 non-control characters, and only three shapes:
    /// none, [--launcher-update-only], or [--launcher-update-only, --server, value].
    /// </summary>
    public static string[] RestartArgs(string stage) { byte[] raw = File.ReadAllBytes(Path.Combine(stage, "restart-args.json")); if (raw.Length > 8192) throw new InvalidDataException("Ungültige Neustartargumente."); string[] args = Json<string[]>(raw); if (args == null || args.Length > 3 || args.Any(a => a == null || a.Length > 2048 || a.Any(Char.IsControl))) throw new InvalidDataException("Ungültige Neustartargumente."); if (args.Length != 0 && !(args.Length==1&&args[0]=="--launcher-update-only") && !(args.Length==3&&args[0]=="--launcher-update-only"&&args[1]=="--server")) throw new InvalidDataException("Unerlaubte Neustartargumente."); return args; }
    /// <summary>
    /// Follows Windows command-line quoting: backslashes before a quote are doubled plus one to
    /// escape it, other backslashes stay, trailing ones are doubled before the closing quote.
    /// Example: C:\a b\ becomes "C:\a b\\".
    /// </summary>
    public static string Quote(string value) {
      var builder = new StringBuilder("\""); int slashes = 0;
      foreach (char c in value) { if (c == '\\') slashes++; else if (c == '"') { builder.Append('\\', slashes * 2 + 1); builder.Append(c); slashes = 0; } else { builder.Append('\\', slashes); slashes = 0; builder.Append(c); } }
      builder.Append('\\', slashes * 2); return builder.Append('"').ToString();
    }
    public static void SaveJournal(string root, LauncherJournal journal) { using (var stream = new MemoryStream()) { new XmlSerializer(typeof(LauncherJournal)).Serialize(stream, journal); WriteAtomic(Local(root, "Launcher/self-update/journal.xml"), stream.ToArray()); } }
    public static LauncherJournal ReadJournal(string root) {
      // A missing journal throws from FileInfo.Length; the file is capped at 32 KiB.
      string path=Local(root,"Launcher/self-update/journal.xml");if(new FileInfo(path).Length>32768)throw new InvalidDataException("Ungültiges Launcher-Updatejournal.");
      // DTDs are prohibited and no resolver is set, so no external content is fetched while
      // reading.
      LauncherJournal j; var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=32768}; using (var reader=XmlReader.Create(path,settings)) j = (LauncherJournal)new XmlSerializer(typeof(LauncherJournal)).Deserialize(reader);
      // Needs an N-format GUID token, one of the five phases, two distinct allowed paths and a
      // valid hash wherever Original is set; Stage must also pass ValidateStage.
      Guid tokenId; if (j == null || !Guid.TryParseExact(j.Token, "N", out tokenId) || !new[] { "Prepared", "Committing", "Committed", "Complete", "RolledBack" }.Contains(j.Phase) || j.Files == null || j.Files.Count != 2 || !j.Files.All(f => f != null && Allowed.Contains(f.Path) && (!f.Original || IsHashText(f.OriginalHash))) || j.Files.Select(f => f.Path).Distinct().Count() != 2) throw new InvalidDataException("Ungültiges Launcher-Updatejournal.");
      ValidateStage(root, j.Stage); return j;
    }
    /// <summary>
    /// True only if pid is alive, started at the given UTC ticks and runs expectedPath, so a reused
    /// pid doesn't count; lookup or access failures count as not running.
    /// </summary>
    public static bool Running(int pid, long startTicks, string expectedPath) {
      try { using (Process p = Process.GetProcessById(pid)) return !p.HasExited && p.StartTime.ToUniversalTime().Ticks == startTicks && String.Equals(p.MainModule.FileName, expectedPath, StringComparison.OrdinalIgnoreCase); }
      catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; } catch (Win32Exception) { return false; }
    }
    /// <summary>
    /// Returns false without a journal. Otherwise it refuses while the recorded helper runs, checks
    /// the staged helper.exe against the signed manifest's HelperName entry, rewrites the restart
    /// arguments and starts the helper with --recover and the journal's token.
    /// </summary>
    public static bool RecoverIfNeeded(string root, string[] restartArgs) {
      if (!File.Exists(Local(root, "Launcher/self-update/journal.xml"))) return false;
      var journal = ReadJournal(root); string helper = Local(root, Relative(root, Path.Combine(journal.Stage, "helper.exe")));
      if (Running(journal.HelperPid, journal.HelperStart, helper)) throw new IOException("Das Launcher-Update läuft noch. Bitte einen Moment warten.");
      var manifest = StageManifest(root, journal.Stage); var expected = manifest.Files.Single(f => f.Path == HelperName);
      if (!File.Exists(helper) || new FileInfo(helper).Length != expected.Size || HashFile(helper) != expected.Hash) throw new InvalidDataException("Der Launcher-Updatehelfer ist beschädigt. Bitte Evverio-Setup.exe erneut ausführen.");
      File.WriteAllText(Path.Combine(journal.Stage, "restart-args.json"), SerializeArgs(restartArgs ?? new string[0]), new UTF8Encoding(false));
      using (Process current = Process.GetCurrentProcess()) using (Process process = Process.Start(new ProcessStartInfo(helper, "--recover " + Quote(NormalizeRoot(root).TrimEnd('\\')) + " " + Quote(journal.Stage) + " " + current.Id + " " + current.StartTime.ToUniversalTime().Ticks + " " + journal.Token) { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true })) if (process == null) throw new IOException("Launcher-Wiederherstellung konnte nicht starten."); return true;
    }
    public static void Acknowledge(string root, string stage, string token) {
      // The journal must name this stage and token and be in phase Committed.
      var journal = ReadJournal(root); if (journal.Stage != stage || journal.Token != token || journal.Phase != "Committed") throw new InvalidDataException("Ungültige Launcher-Startbestätigung.");
      var manifest = StageManifest(root, stage); if (!FilesMatch(root, manifest)) throw new InvalidDataException("Aktualisierter Launcher ist unvollständig.");
      // The recorded helper must still be running from this stage's helper.exe.
      if (!Running(journal.HelperPid, journal.HelperStart, Path.Combine(stage, "helper.exe"))) throw new InvalidDataException("Launcher-Updatehelfer ist nicht mehr aktiv.");
      // Writes the token to the stage's ack file and sets acknowledged so Check in this process
      // gets past the journal.
      WriteAtomic(Local(root, Relative(root, Path.Combine(stage, "ack"))), Encoding.ASCII.GetBytes(token)); acknowledged = true; Log(root, "ACK version=" + manifest.Version);
    }
    /// <summary>
    /// Makes the next Check throw once with the recovery message.
    /// </summary>
    public static void MarkRecovered() { recoveredStart = true; }
  }
}
