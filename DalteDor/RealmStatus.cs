using System;
using System.IO;
using System.Runtime.Serialization;

namespace DalteDor
{
    /// <summary>
    /// The game server's status as the update server publishes it in realm.json, for example
    /// {"online": true, "maintenance": false}.
    /// </summary>
    [DataContract]
    public sealed class RealmStatus
    {
        [DataMember(Name = "online")] public bool? Online;
        [DataMember(Name = "maintenance")] public bool Maintenance;

        /// <summary>
        /// Reads realm.json at the update address under the launcher's download rules. A status
        /// without online is refused, since the window reads Online.Value.
        /// </summary>
        public static RealmStatus Fetch(string server)
        {
            RealmStatus status = SelfUpdate.Json<RealmStatus>(SelfUpdate.Download(new Uri(SelfUpdate.BaseUri(server), "realm.json"), 4096, null));
            if (status == null || status.Online == null) throw new InvalidDataException("Ungültiger Spielserver-Status.");
            return status;
        }
    }
}
