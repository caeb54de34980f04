/*
 * Drives the program's windows on a real display, mostly through reflection: Program.Main with its
 * two start refusals, the startup connection dialog, the mode buttons with their rescans, the
 * media actions, and the status journal. Answering starts a WinForms timer before a blocking call,
 * so windows that call opens are answered from the message loop it runs. Forms come through
 * OpenForm, which stops the scan timer and waits for a running scan before disposal, and device
 * data comes from the Support files each test rewrites.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static TelriDex.Tests.Support;

namespace TelriDex.Tests
{
    /// <summary>The start, the startup dialog and the main window, on the display (xvfb-run here).</summary>
    public class WindowTests
    {
        /// <summary>Runs show, answering each window that it opens with answer; a modal one left after 20 s is closed.</summary>
        private static void Answering(Action<Form> answer, Action show)
        {
            // One deadline for the whole call: past it, answer is no longer called and modal
            // windows are closed, so a test whose answer never closes a window still returns.
            DateTime end = DateTime.Now.AddSeconds(20);
            // A WinForms timer ticks on the UI thread, including inside the message loop of a
            // modal dialog, so answers run while show blocks.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // Copied first, because closing a form changes Application.OpenForms during the
                // loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (DateTime.Now < end) answer(f); else if (f.Modal) f.Close();
            };
            timer.Start();
            // Disposing the timer keeps it from answering windows in later tests.
            try { show(); }
            finally { timer.Dispose(); }
        }

        [Fact]
        public void StartRefusesASecondCopyThenAnyFolderButProgramFiles()
        {
            // Main is private, so it is reached by reflection.
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            string caption = null;
            // Records the caption of the window titled TelriDex... and closes it, which lets Main
            // return.
            Action<Form> closeBox = f => { if (f.Text.StartsWith("TelriDex")) { caption = f.Text; f.Close(); } };

            // Holding this named mutex makes the first AppGuard check refuse, and the box it shows
            // is titled just TelriDex.
            using (new Mutex(false, @"Global\TelriDex_SingleInstance"))
                Answering(closeBox, () => main.Invoke(null, null));
            Assert.Equal("TelriDex", caption);

            // With the mutex released the first check passes; the test folder is not an installed
            // location, so the second check refuses with its own caption.
            Answering(closeBox, () => main.Invoke(null, null));
            Assert.Equal("TelriDex - installation requise", caption);
        }

        [Fact]
        public void StartupDialogListsEveryLinkAndTheChosenDeviceBecomesCurrent()
        {
            WriteDevices(UsbLine, WifiLine);
            WriteEntities(BtIPhone);
            string[] listed = null;
            using (var open = new OpenForm())
            {
                Answering(f =>
                {
                    // Waits until the dialog's OK button is enabled, that is until its scan has
                    // filled the list; other windows are ignored.
                    if (!(f is ConnectionDetectDialog dlg) || !Get<Button>(dlg, "_btnOk").Enabled) return;
                    ListBox list = Get<ListBox>(dlg, "_lst");
                    listed = list.Items.Cast<object>().Select(i => i.ToString()).ToArray();
                    // Index 1 is the Wi-Fi entry, second in the USB, Wi-Fi, Bluetooth order
                    // asserted below.
                    list.SelectedIndex = 1;
                    Click(dlg, "Continuer");
                }, () => Call(open.Form, "ShowStartupConnectionPopup"));

                // Each entry is the link in brackets, the name and the device's Detail.
                Assert.Equal(new[] { "[USB] iPhone de Marie - USB", "[Wi-Fi] iPad du salon - Wi-Fi",
                    "[Bluetooth] iPhone de Marie - Bluetooth connecte" }, listed);
                // Continuing makes the chosen entry's link the form's mode and its device the
                // current one.
                Assert.Equal(IosLinkMode.Wifi, Get<IosLinkMode>(open.Form, "_mode"));
                Assert.Equal(WifiUdid, open.Current.Udid);
                Assert.Equal("Connecte · iPad du salon · Wi-Fi", Get<Label>(open.Form, "_lblHeaderSous").Text);
            }
        }

        [Fact]
        public void ModeButtonsScanListPickAndRescan()
        {
            // A second Wi-Fi device, so the Wi-Fi list holds two entries.
            string otherIPad = "wifi\t00008101-000A1B2C3D4E5F60\tiPad de Paul\tiPad14,1\t17.1";
            WriteDevices(UsbLine, WifiLine, otherIPad);
            using (var open = new OpenForm())
            {
                Click(open.Form, "Wi-Fi");
                ListBox list = Get<ListBox>(open.Form, "_lstDevices");
                // The click's scan finishes later, hence the pumping.
                PumpUntil(() => list.Items.Count == 2);
                Assert.Equal("iPad du salon · iOS 16.7.2", list.Items[0].ToString());
                Assert.Equal("Connecte · iPad du salon · Wi-Fi", Get<Label>(open.Form, "_lblHeaderSous").Text);
                // The first body column is 0 wide while devices are listed; it goes back to 42
                // once the list is empty, below.
                Assert.Equal(0f, Get<TableLayoutPanel>(open.Form, "_body").ColumnStyles[0].Width);

                // Selecting makes the device current and sets the status at once, without pumping.
                list.SelectedIndex = 1;
                Assert.Equal("iPad de Paul", open.Current.Name);
                Assert.Equal("Appareil : iPad de Paul (Wi-Fi)", open.Status);

                // The 2.5 s rescans keep the user's pick and, once it is logged, add no journal line.
                ListBox log = Get<ListBox>(open.Form, "_lstLog");
                Action rescan = () =>
                {
                    // ApplyScanResult is fed a fresh Wi-Fi scan directly, as the timer's rescan
                    // would be; afterwards the pick must still be index 1.
                    Call(open.Form, "ApplyScanResult", IosLinkMode.Wifi, IosConnectionService.Scan(IosLinkMode.Wifi), null, false);
                    Assert.Equal(1, list.SelectedIndex);
                    Assert.Equal("iPad de Paul", open.Current.Name);
                };
                rescan();
                // The first rescan may log the pick; the count taken after it must not grow on the
                // second.
                int lines = log.Items.Count;
                rescan();
                Assert.Equal(lines, log.Items.Count);

                // With no Wi-Fi line left, a timer rescan must empty the list and clear the
                // current device.
                WriteDevices(UsbLine);
                PumpUntil(() => list.Items.Count == 0);
                Assert.Null(open.Current);
                Assert.Equal("Aucun appareil en Wi-Fi.", open.Status);
                Assert.Equal(42f, Get<TableLayoutPanel>(open.Form, "_body").ColumnStyles[0].Width);
            }
        }

        [Fact]
        public void MediaActionsNeedAReadyDeviceNotOnBluetooth()
        {
            WriteDevices(WifiLine);
            WriteEntities(BtIPhone);
            using (var open = new OpenForm())
            {
                Click(open.Form, "Extraire");
                // With no ready device, Extraire only reports it and starts a scan, so the busy
                // flag is 1 right after the click.
                Assert.StartsWith("Extraire : aucun appareil pret.", open.Status);
                Assert.Equal(1, Get<int>(open.Form, "_scanBusy"));
                // Waiting for that scan keeps the next click from overlapping it.
                PumpUntil(() => Get<int>(open.Form, "_scanBusy") == 0);

                Click(open.Form, "Bluetooth");
                PumpUntil(() => open.Current != null);
                Click(open.Form, "Classer");
                // On Bluetooth the device is found, but the media action points elsewhere for
                // photos.
                Assert.StartsWith("Classer : Bluetooth OK (iPhone de Marie). Pour photos", open.Status);

                WriteDevices(UsbLine);
                Click(open.Form, "USB");
                PumpUntil(() => open.Current != null);
                Click(open.Form, "Parcourir");
                // On USB with a current device the action goes ahead.
                Assert.StartsWith("Parcourir prepare sur iPhone de Marie", open.Status);
            }
        }

        [Fact]
        public void JournalKeepsTheNewest200LinesFirstAndWritesTheLogFile()
        {
            using (var open = new OpenForm())
            {
                for (int i = 1; i <= 205; i++) Call(open.Form, "SetStatus", "ligne " + i);
                Call(open.Form, "SetStatusQuiet", "ligne 205", false);

                ListBox log = Get<ListBox>(open.Form, "_lstLog");
                Assert.Equal(200, log.Items.Count);
                Assert.EndsWith("  ligne 205", log.Items[0].ToString());
                Assert.EndsWith("  ligne 6", log.Items[199].ToString());
                Assert.Equal("ligne 205", open.Status);
                // The last line of the log file is the last status, at INFO level.
                Assert.EndsWith("[INFO] ligne 205", File.ReadLines(AppLog.LogPath).Last());
            }
        }
    }
}
