/*
 * Gates program startup and runs a device-detection popup. AppGuard allows one running copy per
 * machine through a named mutex, and it only lets the program open from the Program Files\TelriDex
 * folder, which must hold TelriDex.exe and match any install path in the registry. AppLog appends
 * timestamped lines to a per-user log file and swallows every error so that logging never breaks a
 * caller. ConnectionDetectDialog runs IosConnectionService.ScanAll on a thread-pool thread when it
 * is shown or when Retry is pressed. It then marshals the result back to the UI thread to fill the
 * list and exposes the chosen device through SelectedDevice. Release frees the mutex that
 * TryAcquire took.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TelriDex
{
    /// <summary>
    /// The only state is _mutex, which TryAcquire fills and Release clears; the install checks read
    /// the file system and the registry each time they are called.
    /// </summary>
    internal static class AppGuard
    {
        /// <summary>
        /// Holds the mutex handle from TryAcquire until Release; it stays null if the constructor
        /// threw, and it is null again after Release.
        /// </summary>
        private static Mutex _mutex;
        private const string MutexName = @"Global\TelriDex_SingleInstance";
        private const string RegKey = @"Software\TelriDex";
        private const string RegValue = "InstallPath";
        private const string AppName = "TelriDex";

        public static string RequiredInstallDir
        {
            get
            {
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // With ProgramFiles at "C:\Program Files", this yields "C:\Program Files\TelriDex"
                // with no trailing backslash. A 32-bit process on 64-bit Windows gets the x86
                // Program Files folder here instead.
                return Path.GetFullPath(Path.Combine(pf, AppName)).TrimEnd('\\');
            }
        }

        /// <summary>Une seule fenetre / un seul exemplaire a la fois.</summary>
        public static bool TryAcquire()
        {
            bool createdNew;
            // The "Global\" prefix makes the mutex visible across all sessions on the machine, so
            // a second user logged in at the same time is refused too. The field keeps the mutex
            // alive until Release. Another session's copy can deny this one access to its mutex;
            // that too means a copy is already running.
            try { _mutex = new Mutex(true, MutexName, out createdNew); }
            catch (UnauthorizedAccessException) { createdNew = false; }
            // When the mutex already existed, the constructor does not grant ownership; the user
            // is warned and the caller gets false.
            if (!createdNew)
            {
                MessageBox.Show(
                    "TelriDex est deja en cours d'execution.\n" +
                    "Une seule instance est autorisee.",
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>Installation obligatoire : seul l'exe dans Program Files\TelriDex s'ouvre.</summary>
        public static bool EnsureInstalledNotPortable()
        {
            // BaseDirectory normally ends with a backslash, so it is trimmed to compare equal to
            // RequiredInstallDir; the comparison ignores case as Windows paths do.
            string baseDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
            string required = RequiredInstallDir;

            // For example, a copy started from "D:\Tools\TelriDex\" becomes "D:\Tools\TelriDex",
            // does not match "C:\Program Files\TelriDex", and is refused.
            if (!string.Equals(baseDir, required, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "TelriDex n'est PAS portable.\n\n" +
                    "Chemin actuel refuse :\n" + baseDir + "\n\n" +
                    "Installez avec Setup.exe puis lancez uniquement depuis Program Files\\TelriDex.",
                    AppName + " - installation requise",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // This checks that a file with this exact name exists in the folder, not which
            // executable is actually running.
            string exe = Path.Combine(baseDir, "TelriDex.exe");
            if (!File.Exists(exe))
            {
                MessageBox.Show(
                    "Installation introuvable dans Program Files\\TelriDex.\nLancez Setup.exe.",
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            try
            {
                string reg = ReadInstallPathFromRegistry();
                // A missing key or value passes the check; only a stored path that points
                // elsewhere fails it.
                if (string.IsNullOrEmpty(reg)) return true;
                // GetFullPath can throw on a malformed stored value; the catch below turns that
                // into a refusal that shows the exception message.
                reg = Path.GetFullPath(reg).TrimEnd('\\');
                if (!string.Equals(reg, required, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(
                        "Installation invalide.\nRelancez Setup.exe pour reparer dans Program Files\\TelriDex.",
                        AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Verification installation impossible :\n" + ex.Message,
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads InstallPath under HKLM\Software\TelriDex. It returns null when the key or value is
        /// absent, when the value is blank, or on any exception such as denied access, so a failed
        /// read counts as no value.
        /// </summary>
        private static string ReadInstallPathFromRegistry()
        {
            try
            {
                using (var hkShared = Registry.LocalMachine.OpenSubKey(RegKey))
                {
                    if (hkShared != null && hkShared.GetValue(RegValue) != null)
                    {
                        // ToString accepts whatever registry type the value was stored as.
                        string p = hkShared.GetValue(RegValue).ToString();
                        if (!string.IsNullOrWhiteSpace(p)) return p;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// After the first call _mutex is null, so further calls do nothing. ReleaseMutex throws
        /// when the calling thread does not own the mutex; the empty catch lets Dispose still run.
        /// </summary>
        public static void Release()
        {
            if (_mutex != null)
            {
                try { _mutex.ReleaseMutex(); } catch { }
                _mutex.Dispose();
                _mutex = null;
            }
        }
    }

    /// <summary>
    /// The path is resolved once and cached; Write never lets an exception escape.
    /// </summary>
    internal static class AppLog
    {
        private static readonly object Gate = new object();
        private static string _path;

        /// <summary>
        /// First use creates %LOCALAPPDATA%\TelriDex\logs and caches the file path inside it; if
        /// that fails, the log goes to telridex.log in the temp folder instead.
        /// </summary>
        public static string LogPath
        {
            get
            {
                if (_path != null) return _path;
                try
                {
                    string dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "TelriDex", "logs");
                    Directory.CreateDirectory(dir);
                    _path = Path.Combine(dir, "telridex.log");
                }
                catch { _path = Path.Combine(Path.GetTempPath(), "telridex.log"); }
                return _path;
            }
        }

        public static void Info(string message)  { Write("INFO", message); }
        public static void Warn(string message)  { Write("WARN", message); }
        public static void Error(string message) { Write("ERROR", message); }

        /// <summary>
        /// Produces lines such as "yyyy-MM-dd HH:mm:ss [WARN] text" in local time, and a null
        /// message becomes empty. Gate serializes appends from threads of this process, and I/O
        /// errors are dropped.
        /// </summary>
        private static void Write(string level, string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                              " [" + level + "] " + (message ?? "") + Environment.NewLine;
                lock (Gate) { File.AppendAllText(LogPath, line, System.Text.Encoding.UTF8); }
            }
            catch { }
        }
    }

    /// <summary>
    /// Popup : etat de detection USB / Wi-Fi / Bluetooth au lancement.
    /// </summary>
    internal sealed class ConnectionDetectDialog : Form
    {
        /// <summary>
        /// Dark palette with a gold accent, shared by the form, its labels, the list and the
        /// buttons from MakeBtn.
        /// </summary>
        private static readonly Color Noir     = Color.FromArgb(12, 12, 14);
        private static readonly Color Anthracite = Color.FromArgb(28, 28, 32);
        private static readonly Color Or       = Color.FromArgb(201, 162, 39);
        private static readonly Color Texte    = Color.FromArgb(245, 245, 245);
        private static readonly Color Mute     = Color.FromArgb(170, 170, 175);

        private readonly Label _lblState;
        private readonly Label _lblDetail;
        private readonly ListBox _lst;
        private readonly Button _btnRetry;
        private readonly Button _btnOk;
        private readonly Button _btnSkip;
        /// <summary>
        /// 0 when idle and 1 while a scan runs. It is changed only through Interlocked so that
        /// Shown and Retry cannot start overlapping scans.
        /// </summary>
        private int _busy;

        /// <summary>
        /// Set by list selection, by Continuer and by ApplyResult; cleared when a scan starts and
        /// by Plus tard.
        /// </summary>
        public IosDeviceInfo SelectedDevice { get; private set; }
        public bool HasDevice { get { return SelectedDevice != null; } }

        public ConnectionDetectDialog()
        {
            Text = "TelriDex - Detection";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Noir;
            ForeColor = Texte;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            ClientSize = new Size(480, 360);
            Padding = new Padding(16);

            var title = new Label
            {
                Text = "Detection de connexion",
                ForeColor = Or,
                Font = new Font("Segoe UI", 14f, FontStyle.Bold, GraphicsUnit.Point),
                AutoSize = true,
                Location = new Point(16, 14)
            };

            _lblState = new Label
            {
                Text = "Recherche USB, Wi-Fi et Bluetooth...",
                ForeColor = Texte,
                AutoSize = false,
                Location = new Point(16, 48),
                Size = new Size(448, 28)
            };
            _lblDetail = new Label
            {
                Text = "Patientez pendant le scan des trois modes.",
                ForeColor = Mute,
                AutoSize = false,
                Location = new Point(16, 76),
                Size = new Size(448, 40)
            };

            _lst = new ListBox
            {
                Location = new Point(16, 122),
                Size = new Size(448, 160),
                BackColor = Anthracite,
                ForeColor = Texte,
                BorderStyle = BorderStyle.FixedSingle,
                IntegralHeight = false
            };
            // Keeps SelectedDevice in step with clicks; a null selection leaves the previous value
            // in place.
            _lst.SelectedIndexChanged += (s, e) =>
            {
                var it = _lst.SelectedItem as DetectItem;
                if (it != null) SelectedDevice = it.Info;
            };

            _btnRetry = MakeBtn("Reessayer", 110);
            _btnOk    = MakeBtn("Continuer", 110);
            _btnSkip  = MakeBtn("Plus tard", 100);

            _btnRetry.Location = new Point(16, 300);
            _btnOk.Location    = new Point(250, 300);
            _btnSkip.Location  = new Point(364, 300);

            // Stays disabled until a scan returns at least one device.
            _btnOk.Enabled = false;
            _btnRetry.Click += (s, e) => BeginDetect();
            _btnOk.Click += (s, e) =>
            {
                var it = _lst.SelectedItem as DetectItem;
                if (it != null) SelectedDevice = it.Info;
                DialogResult = DialogResult.OK;
                Close();
            };
            // Plus tard clears the device, so HasDevice is false after a Cancel result.
            _btnSkip.Click += (s, e) =>
            {
                SelectedDevice = null;
                DialogResult = DialogResult.Cancel;
                Close();
            };

            Controls.Add(title);
            Controls.Add(_lblState);
            Controls.Add(_lblDetail);
            Controls.Add(_lst);
            Controls.Add(_btnRetry);
            Controls.Add(_btnOk);
            Controls.Add(_btnSkip);
            AcceptButton = _btnOk;
            CancelButton = _btnSkip;

            // Scanning starts on Shown, once the window handle exists, so the waiting text is
            // visible and BeginInvoke has a handle to post to.
            Shown += (s, e) => BeginDetect();
        }

        private void BeginDetect()
        {
            // Moves _busy from 0 to 1 only when idle; if a scan is already running, the call
            // returns without touching the UI.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
            _btnRetry.Enabled = false;
            _btnOk.Enabled = false;
            _lst.Items.Clear();
            SelectedDevice = null;
            _lblState.Text = "Recherche USB, Wi-Fi et Bluetooth...";
            _lblState.ForeColor = Texte;
            _lblDetail.Text = "Patientez pendant le scan des trois modes.";
            AppLog.Info("Popup detection: scan demarre");

            // ScanAll runs off the UI thread so the dialog keeps painting, and any exception is
            // reduced to its message in err.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                List<IosDeviceInfo> found = null;
                string err = null;
                try { found = IosConnectionService.ScanAll(); }
                catch (Exception ex)
                {
                    err = ex.Message;
                    AppLog.Error("Popup detection: " + ex.Message);
                }
                // If the form has already closed, nothing is posted to the UI; only the busy flag
                // is reset.
                if (IsDisposed) { Interlocked.Exchange(ref _busy, 0); return; }
                // Posts the result to the UI thread. The finally block resets the flag and
                // re-enables Retry even when ApplyResult throws.
                BeginInvoke(new Action(() =>
                {
                    try { ApplyResult(found, err); }
                    finally
                    {
                        Interlocked.Exchange(ref _busy, 0);
                        _btnRetry.Enabled = true;
                    }
                }));
            });
        }

        /// <summary>
        /// Leads to one of three states: an error, where Continuer stays disabled; no device; or a
        /// filled list with the first entry selected. With two devices found, both are listed and
        /// the status names the first one's mode.
        /// </summary>
        private void ApplyResult(List<IosDeviceInfo> found, string err)
        {
            _lst.Items.Clear();
            if (!string.IsNullOrEmpty(err))
            {
                _lblState.Text = "Detection interrompue";
                _lblState.ForeColor = Or;
                _lblDetail.Text = err + "\nConnectez l'appareil (USB, Wi-Fi ou Bluetooth) puis Reessayer.";
                _btnOk.Enabled = false;
                return;
            }

            // A null list without an error message is treated like an empty scan.
            if (found == null) found = new List<IosDeviceInfo>();
            if (found.Count == 0)
            {
                _lblState.Text = "Aucun appareil detecte";
                _lblState.ForeColor = Or;
                _lblDetail.Text =
                    "Connectez votre iPhone / iPad :\n" +
                    "USB (cable + Faire confiance), Wi-Fi (meme reseau) ou Bluetooth (appaire Windows).";
                _btnOk.Enabled = false;
                AppLog.Info("Popup detection: aucun appareil");
                return;
            }

            for (int i = 0; i < found.Count; i++)
                _lst.Items.Add(new DetectItem(found[i]));
            // Setting SelectedIndex raises SelectedIndexChanged, which already assigns the same
            // device that the next line sets.
            _lst.SelectedIndex = 0;
            SelectedDevice = found[0];

            string modeLabel = ModeLabel(found[0].Mode);
            _lblState.Text = "Appareil detecte via " + modeLabel;
            _lblState.ForeColor = Or;
            _lblDetail.Text =
                "Selectionnez l'appareil puis Continuer. Vous pourrez changer de mode dans l'app.";
            _btnOk.Enabled = true;
            AppLog.Info("Popup detection: " + found.Count + " via " + modeLabel);
        }

        /// <summary>
        /// Any value other than Usb or Wifi, Bluetooth included, is shown as "Bluetooth".
        /// </summary>
        private static string ModeLabel(IosLinkMode m)
        {
            switch (m)
            {
                case IosLinkMode.Usb: return "USB";
                case IosLinkMode.Wifi: return "Wi-Fi";
                default: return "Bluetooth";
            }
        }

        /// <summary>
        /// Wraps a device so that the ListBox shows ToString while the item keeps the original
        /// IosDeviceInfo.
        /// </summary>
        private sealed class DetectItem
        {
            public readonly IosDeviceInfo Info;
            public DetectItem(IosDeviceInfo info) { Info = info; }
            public override string ToString()
            {
                // Falls back to the Udid when there is no name. A Wi-Fi device named "Bureau" with
                // Detail "salon" shows as "[Wi-Fi] Bureau - salon"; with an empty Detail the
                // suffix is omitted.
                string name = string.IsNullOrEmpty(Info.Name) ? Info.Udid : Info.Name;
                string mode = ModeLabel(Info.Mode);
                string extra = string.IsNullOrEmpty(Info.Detail) ? "" : " - " + Info.Detail;
                return "[" + mode + "] " + name + extra;
            }
        }

        /// <summary>
        /// Builds a flat dark button 32 pixels high with a 1-pixel gold border; the caller sets its
        /// location. UseVisualStyleBackColor is false so that the custom BackColor is applied.
        /// </summary>
        private static Button MakeBtn(string text, int width)
        {
            var b = new Button
            {
                Text = text,
                Width = width,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 40, 46),
                ForeColor = Texte,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderColor = Or;
            b.FlatAppearance.BorderSize = 1;
            return b;
        }
    }
}
