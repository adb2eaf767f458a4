/*
 * Drives the launcher's window and its headless modes. The interactive tests start DalteDor.exe
 * and click at fixed coordinates inside it with xdotool. They retry in loops because the window
 * appears, and its buttons respond, only after a delay. The other tests use --render-ui, --ui-test
 * and RealmStatus.Fetch against the local site. Started processes are killed in finally blocks so
 * a failed assertion leaves none running.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DalteDor.Tests
{
    public class WindowTests
    {
        [Fact]
        public void WindowOpensAfterTheLauncherCheckAndPlayStartsTheGame()
        {
            Game game = new Game();
            // This publishes the built game program from Game.Out/game as the release, and
            // --update-only installs it.
            game.Publish(1, Path.Combine(Game.Out, "game"));
            Assert.Equal(0, game.Run("--update-only"));
            // The stand-in game is a native program, and Linux wants the execute bit that Windows lacks.
            Process.Start("chmod", "+x " + game["Evverio.exe"]).WaitForExit();
            using (Process launcher = Game.Start(game["DalteDor.exe"]))
            {
                try
                {
                    // "Spielen" stays disabled until the check is done, so clicks before that are lost.
                    for (int i = 0; i < 60 && !Process.GetProcessesByName("Evverio").Any(); i++) Click("DalteDor", 886, 616);
                    // Play only started after the launcher's own check had run and found it
                    // unchanged.
                    Assert.Contains("CHECK version=1.1 sequence=1 changed=False", File.ReadAllText(game["Launcher/selfupdate.log"]));
                    Assert.Single(Process.GetProcessesByName("Evverio"));
                }
                finally
                {
                    // The game is killed before the launcher.
                    foreach (Process running in Process.GetProcessesByName("Evverio")) running.Kill();
                    launcher.Kill();
                }
            }
        }

        [Fact]
        public void SettingsWritesTheConfigurationWhenItIsMissing()
        {
            Game game = new Game();
            game.Publish(1, "Evverio.exe", "game 1");
            using (Process launcher = Game.Start(game["DalteDor.exe"]))
            {
                try
                {
                    // The body is empty because Click returns true once xdotool finds the window,
                    // so this just waits for it to open.
                    for (int i = 0; i < 60 && !Click("DalteDor", 338, 616); i++) { }
                    // The file is deleted only after the launcher is up, so the file under test
                    // must come from the settings window.
                    File.Delete(game["DalteDor.ini"]);
                    for (int i = 0; i < 60 && !File.Exists(game["DalteDor.ini"]); i++) Click("Launcher-Einstellungen", 394, 170);
                    // Only the Updates section with BaseUrl is expected, with \n line endings.
                    Assert.Equal("[Updates]\nBaseUrl=" + game.Url + "\n", File.ReadAllText(game["DalteDor.ini"]));
                }
                finally
                {
                    launcher.Kill();
                }
            }
        }

        [Fact]
        public void RenderModesWriteAPngOfTheWindowWithoutTouchingTheInstallation()
        {
            Game game = new Game();
            foreach (string mode in new[] { "--render-ui", "--render-ui-error" })
            {
                // Site and mode are joined without a separator, e.g. Site + "--render-ui" +
                // ".png".
                string png = game.Site + mode + ".png";
                Assert.Equal(0, game.Run(mode, png));
                using (Image image = Image.FromFile(png)) Assert.True(image.Width >= 1100 && image.Height >= 680);
            }
            // No Launcher folder may be created, which shows these modes leave the installation
            // untouched.
            Assert.False(Directory.Exists(game["Launcher"]));
        }

        [Fact]
        public void UiTestReportsAReadyClientAndAFailedCheck()
        {
            Game game = new Game();
            game.Publish(1, "Evverio.exe", "game 1");
            // --ui-test writes ui.png next to the JSON file.
            Assert.Equal(0, game.Run("--ui-test", game["ui.json"]));
            Assert.Equal("{\"PlayEnabled\":true,\"Status\":\"Client ist aktuell\"}", File.ReadAllText(game["ui.json"]));
            Assert.True(File.Exists(game["ui.png"]));

            // Nothing serves on the port from FreePort, so the update check fails.
            Game offline = new Game(null, "http://127.0.0.1:" + Game.FreePort() + "/");
            Assert.Equal(0, offline.Run("--ui-test", offline["ui.json"]));
            // A failed check still exits with 0 but disables Play.
            Assert.Equal("{\"PlayEnabled\":false,\"Status\":\"Update fehlgeschlagen\"}", File.ReadAllText(offline["ui.json"]));
        }

        [Fact]
        public void RealmStatusReadsOnlineAndMaintenanceAndRefusesAStatusWithoutOnline()
        {
            Game game = new Game();
            File.WriteAllText(Path.Combine(game.Site, "realm.json"), "{\"online\": true, \"maintenance\": false}");
            RealmStatus status = RealmStatus.Fetch(game.Url);
            // Online is nullable, so a status without the field can be told apart from false.
            Assert.True(status.Online.Value);
            Assert.False(status.Maintenance);
            File.WriteAllText(Path.Combine(game.Site, "realm.json"), "{\"online\": false, \"maintenance\": true}");
            status = RealmStatus.Fetch(game.Url);
            Assert.False(status.Online.Value);
            Assert.True(status.Maintenance);
            File.WriteAllText(Path.Combine(game.Site, "realm.json"), "{\"maintenance\": false}");
            // A status that lacks online is refused, even though maintenance is present.
            Assert.Throws<InvalidDataException>(() => RealmStatus.Fetch(game.Url));
        }

        /// <summary>Clicks at x, y in the window of that title, if it is open, and gives it a second.</summary>
        private static bool Click(string title, int x, int y)
        {
            // The ^ and $ anchors make xdotool match the whole title, %1 picks the first matching
            // window, and the coordinates are relative to it; a nonzero exit code means no such
            // window was found.
            using (Process xdotool = Process.Start("xdotool", "search --name ^" + title + "$ mousemove --window %1 " + x + " " + y + " click 1"))
            {
                xdotool.WaitForExit();
                Thread.Sleep(1000);
                return xdotool.ExitCode == 0;
            }
        }
    }
}
