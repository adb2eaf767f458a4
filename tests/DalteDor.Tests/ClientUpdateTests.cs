using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using Xunit;

namespace DalteDor.Tests
{
    public class ClientUpdateTests
    {
        [Fact]
        public void UpdateInstallsTheReleaseAndARunAfterItUsesTheVerificationCache()
        {
            Game game = new Game();
            game.Publish(1, "Evverio.exe", "game 1", "data/world.dat", "world 1");
            Assert.Equal(0, game.Run("--update-only", "--server", game.Url));
            // A first install has no local files to hash, so both files are downloaded and none is
            // found in the verification cache.
            Assert.EndsWith("RESULT version=1.1 changed=2 downloaded=2 hashed=0 cached=0", game.LastLine);
            Assert.Equal("game 1", File.ReadAllText(game["Evverio.exe"]));
            Assert.Equal("world 1", File.ReadAllText(game["data/world.dat"]));
            Assert.Equal(0, game.Run("--update-only", "--server", game.Url));
            // On the second run the cache vouches for both files (cached=2), so nothing is hashed
            // and nothing is downloaded.
            Assert.EndsWith("RESULT version=1.1 changed=0 downloaded=0 hashed=0 cached=2", game.LastLine);
        }

        [Fact]
        public void CheckCountsTheChangesOfANewerReleaseAndTouchesNoFile()
        {
            Game game = Installed();
            game.Publish(2, "Evverio.exe", "game 1", "data/world.dat", "world 2");
            Assert.Equal(0, game.Run("--check-only"));
            // Only world.dat differs in release 2. A check counts it as changed=1 but downloads
            // nothing, so the installed file still holds release 1.
            Assert.EndsWith("RESULT version=1.2 changed=1 downloaded=0 hashed=0 cached=2", game.LastLine);
            Assert.Equal("world 1", File.ReadAllText(game["data/world.dat"]));
        }

        [Fact]
        public void RepairHashesEveryFileAndMendsADamagedOne()
        {
            Game game = Installed();
            File.WriteAllText(game["data/world.dat"], "damaged");
            Assert.Equal(0, game.Run("--repair-client"));
            // Repair hashes both files (hashed=2, cached=0) instead of trusting the cache. Only
            // the damaged file is downloaded again.
            Assert.EndsWith("RESULT version=1.1 changed=1 downloaded=1 hashed=2 cached=0", game.LastLine);
            Assert.Equal("world 1", File.ReadAllText(game["data/world.dat"]));
        }

        [Fact]
        public void AStartAfterAnInterruptedUpdateRollsItBack()
        {
            Game game = Installed();
            // This step and the following ones build what an interrupted update leaves behind: the
            // original file moved into the backup folder, new content in its place, an added file,
            // and a journal that lists them.
            Directory.CreateDirectory(game["Launcher/client-backup/data"]);
            File.Move(game["data/world.dat"], game["Launcher/client-backup/data/world.dat"]);
            File.WriteAllText(game["data/world.dat"], "world 2");
            File.WriteAllText(game["added.dat"], "added");
            Journal journal = new Journal { Directory = "Launcher/client-backup" };
            // Original=true marks a file whose backup must be restored. The entry below has no
            // original, so rollback deletes added.dat.
            journal.Entries.Add(new JournalEntry { Path = "data/world.dat", Original = true });
            journal.Entries.Add(new JournalEntry { Path = "added.dat" });
            using (FileStream file = File.Create(game["Launcher/transaction.xml"])) new XmlSerializer(typeof(Journal)).Serialize(file, journal);
            // A check-only start also rolls back first, then removes the journal and the backup
            // folder.
            Assert.Equal(0, game.Run("--check-only"));
            Assert.Equal("world 1", File.ReadAllText(game["data/world.dat"]));
            Assert.False(File.Exists(game["added.dat"]));
            Assert.False(File.Exists(game["Launcher/transaction.xml"]));
            Assert.False(Directory.Exists(game["Launcher/client-backup"]));
        }

        [Fact]
        public void AWronglySignedManifestAndAnObjectThatDoesNotMatchItsHashAreRefused()
        {
            Game game = Installed();
            game.Publish(2, "Evverio.exe", "game 1", "data/world.dat", "world 2");
            // One appended space after publishing changes the signed bytes, so the signature no
            // longer matches.
            File.AppendAllText(Path.Combine(game.Site, "releases/2/manifest.json"), " ");
            Assert.Equal(1, game.Run("--update-only"));
            Assert.Contains("Launcher-Updatesignatur stimmt nicht", game.LastLine);

            game.Publish(3, "Evverio.exe", "game 1", "data/world.dat", "world 3");
            // The object is stored under the hash of "world 3" but holds other content. The update
            // fails and world.dat keeps release 1.
            File.WriteAllText(Path.Combine(game.Site, "objects", Game.Sha("world 3") + ".bin"), "world X");
            Assert.Equal(1, game.Run("--update-only"));
            Assert.EndsWith("ERROR Client-Datei ist beschädigt: data/world.dat", game.LastLine);
            Assert.Equal("world 1", File.ReadAllText(game["data/world.dat"]));
        }

        [Fact]
        public void PreservedFilesKeepThePlayersVersionAndRemovedFilesAreDeleted()
        {
            Game game = new Game();
            game.Publish(1, "edited.ini", "default 1", "kept.ini", "default 1", "old.dat", "old");
            Assert.Equal(0, game.Run("--update-only"));
            File.WriteAllText(game["edited.ini"], "player");
            game.Publish(2, "edited.ini", "default 2", "kept.ini", "default 2", "new.ini", "default 2");
            string path = Path.Combine(game.Site, "releases/2/manifest.json");
            DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(Manifest));
            Manifest manifest;
            using (FileStream file = File.OpenRead(path)) manifest = (Manifest)json.ReadObject(file);
            // Each file may only replace a local copy whose hash is in PreviousHashes. edited.ini
            // no longer hashes to "default 1", so the player's version stays.
            foreach (UpdateFile file in manifest.Files)
            {
                file.Mode = "preserve";
                file.PreviousHashes = new List<string> { Game.Sha("default 1") };
            }
            // gone.dat was never installed, and removing it must not fail the update.
            manifest.Remove = new List<UpdateFile> { new UpdateFile { Path = "old.dat" }, new UpdateFile { Path = "gone.dat" } };
            using (FileStream file = File.Create(path)) json.WriteObject(file, manifest);
            // Rewriting the manifest breaks its signature, so it is signed again.
            game.Sign("releases/2/manifest.json");

            Assert.Equal(0, game.Run("--update-only"));
            Assert.Contains(" changed=3 downloaded=2 ", game.LastLine);
            Assert.Equal("player", File.ReadAllText(game["edited.ini"]));
            Assert.Equal("default 2", File.ReadAllText(game["kept.ini"]));
            Assert.Equal("default 2", File.ReadAllText(game["new.ini"]));
            Assert.False(File.Exists(game["old.dat"]));
        }

        /// <summary>
        /// This helper installs release 1 and checks both files were written, so each test starts
        /// from the same installed client.
        /// </summary>
        private static Game Installed()
        {
            Game game = new Game();
            game.Publish(1, "Evverio.exe", "game 1", "data/world.dat", "world 1");
            game.Run("--update-only");
            Assert.Contains(" changed=2 ", game.LastLine);
            return game;
        }
    }
}
