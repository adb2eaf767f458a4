/*
 * Declares the data shapes for launcher release metadata: a manifest listing files with hash and
 * size, an envelope pairing a payload string with a signature, a pointer naming a release by
 * version and sequence, and a journal recording per-file state. The data-contract classes map
 * members to lowercase wire keys through DataMember, while the journal classes carry no contract
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteDor {
    [DataContract]
    public sealed class LauncherFile {
        /// <summary>
        /// The DataMember names set the serialized keys, so renaming a field keeps the format, but
        /// changing a Name changes which key is read and written.
        /// </summary>
        [DataMember(Name="path")] public string Path;
        [DataMember(Name="sha256")] public string Hash;
        [DataMember(Name="size")] public long Size;
    }

    [DataContract]
    public sealed class LauncherManifest {
        [DataMember(Name="format")] public int Format;
        [DataMember(Name="version")] public string Version;
        [DataMember(Name="sequence")] public long Sequence;
        [DataMember(Name="files")] public List<LauncherFile> Files;
    }

    [DataContract]
    internal sealed class ReleaseEnvelope {
        /// <summary>
        /// Payload and Signature are both plain strings, and this type does not fix their encoding.
        /// </summary>
        [DataMember(Name="payload")] public string Payload;
        [DataMember(Name="signature")] public string Signature;
    }

    [DataContract]
    internal sealed class ReleasePointer {
        [DataMember(Name="format")] public int Format { get; set; }
        [DataMember(Name="release")] public string Release { get; set; }
        [DataMember(Name="version")] public string Version { get; set; }
        [DataMember(Name="sequence")] public long Sequence { get; set; }
    }

    public sealed class LauncherJournalFile {
        public string Path;
        public bool Original;
        public string OriginalHash;
    }

    public sealed class LauncherJournal {
        public string Stage;
        public string Token;
        public string Phase;
        public int HelperPid;
        public long HelperStart;
        public bool StateOriginal;
        /// <summary>
        /// Files starts as an empty list, so entries can be added without a null check.
        /// </summary>
        public List<LauncherJournalFile> Files = new List<LauncherJournalFile>();
    }
}
