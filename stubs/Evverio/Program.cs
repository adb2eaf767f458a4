// Stand-in for the game Evverio, which can't be had here: a window titled Evverio that stays open
// until it is closed, so that the launcher's "Spielen" has a game to start and to wait for.
using System;
using System.Windows.Forms;

namespace Evverio
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new Form { Text = "Evverio" });
        }
    }
}
