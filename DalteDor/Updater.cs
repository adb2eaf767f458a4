/*
 * Plain data types for an update process: a serializable manifest listing files to add, remove or
 * keep as base, a progress report, a journal of file entries tied to a directory, and a
 * serializable record of file hashes, sizes and timestamps. The types hold no logic and share no
 * state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteDor
{
    [DataContract]
    public class UpdateFile
    {
        /// <summary>
        /// Name sets the serialized key, so renaming a field leaves the stored format unchanged.
        /// </summary>
        [DataMember(Name = "path")]    public string Path;
        [DataMember(Name = "sha256")]  public string Hash;
        [DataMember(Name = "size")]    public long Size;
        [DataMember(Name = "mode")]    public string Mode;
        [DataMember(Name = "previousHashes")] public List<string> PreviousHashes;
    }

    [DataContract]
    public class Manifest
    {
        [DataMember(Name = "format")]   public int Format;
        [DataMember(Name = "version")]  public string Version;
        [DataMember(Name = "sequence")] public long Sequence;
        /// <summary>
        /// Files, Remove and BaseFiles all reuse UpdateFile, and each stays null when its key is
        /// absent.
        /// </summary>
        [DataMember(Name = "files")]    public List<UpdateFile> Files;
        [DataMember(Name = "remove")]   public List<UpdateFile> Remove;
        [DataMember(Name = "baseFiles")] public List<UpdateFile> BaseFiles;
    }

    public class ProgressInfo
    {
        public string Status;
        public string Detail;
        public int    Percent;
        public ProgressInfo(string status, string detail, int percent)
        { Status = status; Detail = detail; Percent = percent; }
    }

    public class JournalEntry
    {
        public string Path;
        public string Hash;
        public bool   Original;
        public bool   Delete;
    }

    public class Journal
    {
        public string Directory;
        /// <summary>
        /// The initializer lets code add entries without a null check.
        /// </summary>
        public List<JournalEntry> Entries = new List<JournalEntry>();
    }

    [DataContract]
    public class VerificationRecord
    {
        /// <summary>
        /// Members without Name are serialized under the field name itself.
        /// </summary>
        [DataMember] public string Path;
        [DataMember] public string Hash;
        [DataMember] public long   Size;
        [DataMember] public long   ModifiedTicks;
        [DataMember] public long   CreatedTicks;
    }

    [DataContract]
    public class VerificationState
    {
        /// <summary>
        /// Initializers apply only when the object is built in code; DataContract deserialization
        /// skips them, so a missing key leaves Format 0 and Files null.
        /// </summary>
        [DataMember] public int Format = 1;
        [DataMember] public List<VerificationRecord> Files = new List<VerificationRecord>();
    }
}
