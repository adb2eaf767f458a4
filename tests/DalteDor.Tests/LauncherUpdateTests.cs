/*
 * Runs the built launcher's self-update path against releases published to the test site. Each
 * test builds a Game, publishes a numbered release, runs one command-line switch through Run, then
 * checks the exit code, the last printed line and files under Launcher/. A launcher update stages
 * a copy of the release under Launcher/self-update and hands it to a separate helper process. The
 * helper writes to selfupdate.log after the launcher has returned, so WaitForHelperErrors polls
 * that log.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Xunit;

namespace DalteDor.Tests
{
    public class LauncherUpdateTests
    {
        [Fact]
        public void LauncherCheckReportsWhetherTheLauncherFilesDifferFromTheRelease()
        {
            Game game = new Game();
            game.Publish(1);
            // Before anything is installed, a check against a freshly published release finds
            // nothing pending, because the files on disk match it.
            Assert.Equal(0, game.Run("--launcher-check-only"));
            Assert.EndsWith("LAUNCHER RESULT pending=False", game.LastLine);
            Assert.Equal(0, game.Run("--launcher-update-only"));
            Assert.True(File.Exists(game["Launcher/launcher-installed.json"]));
            // Changing the bytes of a single launcher file is enough to flip the next check to
            // pending=True.
            File.WriteAllText(game["Evverio-Update.exe"], "old helper");
            Assert.Equal(0, game.Run("--launcher-check-only"));
            Assert.EndsWith("LAUNCHER RESULT pending=True", game.LastLine);
        }

        [Fact]
        public void LauncherUpdateStagesTheVerifiedReleaseForTheHelper_AndAnInterruptedOneRestartsIt()
        {
            Game game = new Game();
            game.Publish(1);
            File.WriteAllText(game["Evverio-Update.exe"], "old helper");
            Assert.Equal(0, game.Run("--launcher-update-only"));
            // Single() also asserts that exactly one staging folder was made.
            string stage = Directory.GetDirectories(game["Launcher/self-update"]).Single();
            byte[] helper = File.ReadAllBytes(Path.Combine(Game.Out, "Evverio-Update.exe"));
            // The stage holds the release helper twice: once as helper.exe to run, and once under
            // files/ next to the other release files it will copy.
            Assert.Equal(helper, File.ReadAllBytes(Path.Combine(stage, "helper.exe")));
            Assert.Equal(helper, File.ReadAllBytes(Path.Combine(stage, "files", "Evverio-Update.exe")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Game.Out, "DalteDor.exe")), File.ReadAllBytes(Path.Combine(stage, "files", "DalteDor.exe")));
            Assert.Contains("HANDOFF " + stage, File.ReadAllText(game["Launcher/selfupdate.log"]));
            // Under Mono the helper refuses to apply (see README.md); it logs that once it has run.
            WaitForHelperErrors(game, 1);

            // This journal mimics a helper cut off while committing both files; its process id is
            // this test's own, which exists while the test runs.
            LauncherJournal journal = new LauncherJournal { Stage = stage, Token = "0123456789abcdef0123456789abcdef", Phase = "Committing", HelperPid = Process.GetCurrentProcess().Id };
            journal.Files.Add(new LauncherJournalFile { Path = "DalteDor.exe" });
            journal.Files.Add(new LauncherJournalFile { Path = "Evverio-Update.exe" });
            using (FileStream file = File.Create(game["Launcher/self-update/journal.xml"])) new XmlSerializer(typeof(LauncherJournal)).Serialize(file, journal);
            string log = File.ReadAllText(game["Launcher/launcher.log"]);
            Assert.Equal(0, game.Run("--launcher-check-only"));
            // With the journal present, the check must leave launcher.log untouched instead of
            // doing its normal work.
            Assert.Equal(log, File.ReadAllText(game["Launcher/launcher.log"]));
            // A second HELPER ERROR shows that the helper was started again for the interrupted
            // commit.
            WaitForHelperErrors(game, 2);
        }

        [Fact]
        public void LauncherReleaseIsRefusedWhenOlderThanTheInstalledOneOrWronglySigned()
        {
            Game game = new Game();
            game.Publish(2);
            Assert.Equal(0, game.Run("--launcher-update-only"));
            // Release 1 is now older than the installed release 2, and the changed helper gives
            // the launcher something to update.
            game.Publish(1);
            File.WriteAllText(game["Evverio-Update.exe"], "old helper");
            Assert.Equal(1, game.Run("--launcher-update-only"));
            Assert.EndsWith("ERROR Der Update-Server bietet einen veralteten Launcher-Release an.", game.LastLine);

            game.Publish(3);
            // One appended space changes the manifest's bytes, so its signature no longer matches.
            File.AppendAllText(Path.Combine(game.Site, "releases/3/launcher-manifest.json"), " ");
            Assert.Equal(1, game.Run("--launcher-update-only"));
            Assert.Contains("Launcher-Updatesignatur stimmt nicht", game.LastLine);
            // A refused release must not leave a staging folder behind.
            Assert.False(Directory.Exists(game["Launcher/self-update"]));
        }

        [Fact]
        public void UnknownArgumentAndAGameFolderOnTheDesktopAreRefused()
        {
            Game game = new Game();
            Assert.Equal(1, game.Run("--unknown"));
            Assert.EndsWith("ERROR Unbekanntes Startargument.", game.LastLine);
            Game desktop = new Game(Path.Combine(Game.Home, "Desktop"));
            Assert.Equal(1, desktop.Run("--check-only"));
            Assert.Contains("Desktop und Downloads sind kein Installationsort.", desktop.LastLine);
        }

        [Fact]
        public void UpdateHelperRefusesArgumentsThatAreNotTheLaunchers()
        {
            // Arguments the launcher would not pass, here --apply with "x", make the helper exit
            // with 1.
            Assert.Equal(1, Game.Wait(Game.Start(Path.Combine(Game.Out, "Evverio-Update.exe"), "--apply", "x")));
        }

        private static void WaitForHelperErrors(Game game, int count)
        {
            // Polls up to 300 times at 100 ms, so for about 30 seconds, until at least count error
            // lines appear.
            for (int i = 0; i < 300 && File.ReadAllLines(game["Launcher/selfupdate.log"]).Count(l => l.Contains("HELPER ERROR")) < count; i++) Thread.Sleep(100);
            // The count must match exactly, so an extra helper error also fails the test.
            Assert.Equal(count, File.ReadAllLines(game["Launcher/selfupdate.log"]).Count(l => l.Contains("HELPER ERROR")));
        }
    }
}
