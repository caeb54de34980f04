/*
 * Runs the main window only after both AppGuard checks pass, in that order; the finally block
 * calls Release on every exit, early returns and exceptions included.
 */
using System;
using System.Windows.Forms;

namespace TelriDex
{
    internal static class Program
    {
        /// <summary>Point d'entree : les deux verrous d'AppGuard, puis la fenetre principale.</summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            try
            {
                if (!AppGuard.TryAcquire()) return;
                if (!AppGuard.EnsureInstalledNotPortable()) return;
                Application.Run(new MainForm());
            }
            finally
            {
                AppGuard.Release();
            }
        }
    }
}
