/*
 * Builds the main window: a header, a footer and a two-by-two grid of cards for connection, device
 * content, log and scope. Choosing a link mode clears the current device and starts a scan; a 2.5
 * s UI timer repeats scans on the thread pool, and each result is applied on the UI thread only if
 * the mode has not changed since the scan began. When a device becomes current, the connection and
 * log cards are hidden and the right column takes the whole body; losing the device restores them.
 * Status messages go to a label, a capped in-window log and AppLog. A separate 3 s timer polls for
 * updates and, for a remote version not yet seen, runs the update in the background and exits the
 * application if it reports success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace TelriDex
{
    /// <summary>
    /// Background work shares state with the UI thread through _scanBusy and _updateAutoStarted
    /// (changed with Interlocked) and _updateShownVersion (changed under _updateLock); the other
    /// fields are used from UI-thread code.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Palette: Or is the accent for titles, card borders and button borders; Mute is for
        /// secondary text.
        /// </summary>
        static readonly Color Noir = Color.FromArgb(12, 12, 14);
        static readonly Color Anthracite = Color.FromArgb(28, 28, 32);
        static readonly Color Or = Color.FromArgb(201, 162, 39);
        static readonly Color Texte = Color.FromArgb(245, 245, 245);
        static readonly Color Mute = Color.FromArgb(170, 170, 175);
        static readonly Color LogBg = Color.FromArgb(22, 22, 26);
        /// <summary>
        /// Background of the highlighted mode button; unselected mode buttons go back to the plain
        /// button colour.
        /// </summary>
        static readonly Color ModeOn = Color.FromArgb(70, 60, 30);

        private readonly Label _lblStatus;
        private readonly Label _lblHeaderSous;
        private readonly ListBox _lstLog;
        private readonly ListBox _lstDevices;
        private readonly Label _lblConnHint;
        /// <summary>
        /// Mode buttons; StyleModeBtn marks the one matching _mode.
        /// </summary>
        private readonly Button _btnUsb, _btnWifi, _btnBt;
        /// <summary>
        /// WinForms timer, so Tick runs on the UI thread; it only triggers scans, and the scan work
        /// itself runs on the thread pool.
        /// </summary>
        private readonly System.Windows.Forms.Timer _scanTimer;
        private readonly TableLayoutPanel _body;
        /// <summary>
        /// _pnlConn and _pnlStatus are the left-column cards hidden while a device is connected;
        /// _pnlMedia and _pnlInfo stay visible.
        /// </summary>
        private readonly Panel _pnlConn, _pnlStatus, _pnlMedia, _pnlInfo;
        /// <summary>
        /// Mode that scans run for; scan results captured for another mode are dropped in
        /// ApplyScanResult.
        /// </summary>
        private IosLinkMode _mode = IosLinkMode.Usb;
        /// <summary>
        /// Null when no device is selected; set by scan results, list clicks or the startup popup,
        /// and cleared by SelectMode.
        /// </summary>
        private IosDeviceInfo _current;
        /// <summary>
        /// 0 or 1; set by CompareExchange in BeginScan and cleared once the result is applied or
        /// the form is disposed, so at most one scan runs at a time.
        /// </summary>
        private int _scanBusy;
        /// <summary>
        /// Last line written to the log, used to keep repeated timer messages from flooding it.
        /// </summary>
        private string _lastStatusLogged;
        /// <summary>
        /// Remote version last acted on; compared case-insensitively so each new version starts at
        /// most one update, and reset to null after a failed update so the same version is tried
        /// again.
        /// </summary>
        private string _updateShownVersion;
        private readonly object _updateLock = new object();
        /// <summary>
        /// 0 or 1 gate so only one update run is active; reset after an exception or a failed
        /// update.
        /// </summary>
        private int _updateAutoStarted;
        private const int UpdateLiveIntervalMs = 3000;
        /// <summary>
        /// True while the left column is collapsed; it mirrors the last value UpdateConnectedLayout
        /// applied, so repeated calls with the same state skip relayout.
        /// </summary>
        private bool _leftHidden;

        public MainForm()
        {
            // The title carries the local version and is restored to this text when an update
            // fails.
            Text = "TelriDex " + UpdateService.LocalVersion;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(920, 640);
            Size = new Size(1100, 720);
            BackColor = Noir;
            ForeColor = Texte;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            DoubleBuffered = true;

            // Startup log line records the native tools folder and whether the tools and the
            // device service are available.
            AppLog.Info("Demarrage TelriDex v" + UpdateService.LocalVersion
                + " native=" + IosConnectionService.NativeDir
                + " tools=" + IosConnectionService.HasNativeTools()
                + " amds=" + IosConnectionService.IsAppleMobileServiceRunning());

            var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Anthracite };
            var lblTitre = new Label
            {
                Text = "TelriDex",
                ForeColor = Or,
                Font = new Font("Segoe UI", 20f, FontStyle.Bold, GraphicsUnit.Point),
                AutoSize = true,
                Location = new Point(18, 10)
            };
            _lblHeaderSous = new Label
            {
                Text = "iPhone / iPad  ·  USB · Wi-Fi · Bluetooth",
                ForeColor = Mute,
                AutoSize = true,
                Location = new Point(20, 42)
            };
            header.Controls.Add(lblTitre);
            header.Controls.Add(_lblHeaderSous);

            var footer = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 32,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Mute,
                BackColor = Anthracite,
                Padding = new Padding(4),
                Text = "© TelriDex by Kestrel v" + UpdateService.LocalVersion + " - 2026 - Tous droits réservés"
            };

            // Body grid: 42/58 columns and 55/45 rows; UpdateConnectedLayout(false) restores the
            // same 42/58 widths, so both places must change together.
            _body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = Noir,
                Padding = new Padding(16)
            };
            _body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            _body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
            _body.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
            _body.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));

            // The connection card swaps MakeCard's two default host rows for three: hint 48 px,
            // mode buttons 44 px, device list taking the rest.
            _pnlConn = MakeCard("Connexion", out var connHost);
            connHost.RowStyles.Clear();
            connHost.RowCount = 3;
            connHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            connHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            connHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            _lblConnHint = MakeHint("Choisis un mode puis branche / appairage l'appareil.\n"
                + "USB : cable + Faire confiance. Wi-Fi : sync reseau active. Bluetooth : appareil appairé Windows.");
            connHost.Controls.Add(_lblConnHint, 0, 0);

            var modes = MakeButtonRow();
            _btnUsb = MakeBtn("USB", 90);
            _btnWifi = MakeBtn("Wi-Fi", 90);
            _btnBt = MakeBtn("Bluetooth", 110);
            // Button clicks use the one-argument SelectMode, so only the Bluetooth button also
            // opens the Windows Bluetooth settings.
            _btnUsb.Click += (s, e) => SelectMode(IosLinkMode.Usb);
            _btnWifi.Click += (s, e) => SelectMode(IosLinkMode.Wifi);
            _btnBt.Click += (s, e) => SelectMode(IosLinkMode.Bluetooth);
            modes.Controls.Add(_btnUsb);
            modes.Controls.Add(_btnWifi);
            modes.Controls.Add(_btnBt);
            connHost.Controls.Add(modes, 0, 1);

            // IntegralHeight is off so the list fills its docked cell exactly instead of snapping
            // to whole item heights.
            _lstDevices = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = LogBg,
                ForeColor = Texte,
                BorderStyle = BorderStyle.FixedSingle,
                IntegralHeight = false
            };
            _lstDevices.SelectedIndexChanged += (s, e) =>
            {
                // Item clicks switch the current device without a new scan; a scan's own selection
                // of the current device is skipped.
                if (_lstDevices.SelectedItem is DeviceItem d && d.Info != _current)
                {
                    _current = d.Info;
                    SetStatus("Appareil : " + DisplayName(_current) + " (" + _current.Detail + ")");
                    UpdateConnectedLayout(true);
                }
            };
            connHost.Controls.Add(_lstDevices, 0, 2);

            // The media card keeps MakeCard's default rows: the hint fills the top and the button
            // row gets the 48 px bottom row.
            _pnlMedia = MakeCard("Contenu appareil", out var mediaHost);
            mediaHost.Controls.Add(MakeHint(
                "Photos, videos, fichiers : extraction PC et classement sur l'appareil\n"
                + "des qu'un iPhone / iPad est connecte (USB ou Wi-Fi recommande pour les medias)."), 0, 0);
            var row = MakeButtonRow();
            var btnExtract = MakeBtn("Extraire", 100);
            var btnSort = MakeBtn("Classer", 100);
            var btnBrowse = MakeBtn("Parcourir", 100);
            // These actions only check for a ready device and report status through RequireDevice.
            btnExtract.Click += (s, e) => RequireDevice("Extraire");
            btnSort.Click += (s, e) => RequireDevice("Classer");
            btnBrowse.Click += (s, e) => RequireDevice("Parcourir");
            row.Controls.Add(btnExtract);
            row.Controls.Add(btnSort);
            row.Controls.Add(btnBrowse);
            mediaHost.Controls.Add(row, 0, 1);

            // Log card: a 32 px status line on top, the scrolling log below.
            _pnlStatus = MakeCard("Journal", out var statusHost);
            statusHost.RowStyles.Clear();
            statusHost.RowCount = 2;
            statusHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            statusHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Or,
                Text = "Pret.",
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Padding = new Padding(2, 0, 2, 0)
            };
            var logHost = new Panel { Dock = DockStyle.Fill, BackColor = LogBg, Padding = new Padding(10, 8, 10, 8) };
            // Newest entries are inserted at index 0; SetStatusQuiet caps the list at 200 lines.
            _lstLog = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = LogBg,
                ForeColor = Texte,
                BorderStyle = BorderStyle.None,
                IntegralHeight = false,
                Font = new Font("Consolas", 9f, FontStyle.Regular, GraphicsUnit.Point),
                HorizontalScrollbar = true
            };
            logHost.Controls.Add(_lstLog);
            statusHost.Controls.Add(_lblStatus, 0, 0);
            statusHost.Controls.Add(logHost, 0, 1);

            _pnlInfo = MakeCard("Perimetre", out var infoHost);
            infoHost.RowStyles.Clear();
            infoHost.RowCount = 1;
            infoHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            infoHost.Controls.Add(MakeHint(
                "Cible : tous les iOS (iPhone / iPad).\n"
                + "Liens : USB + Wi-Fi + Bluetooth.\n"
                + "Actions : extraction PC + classement sur l'appareil."), 0, 0);

            // Grid cells: connection top-left, content top-right, log bottom-left, scope
            // bottom-right.
            _body.Controls.Add(_pnlConn, 0, 0);
            _body.Controls.Add(_pnlMedia, 1, 0);
            _body.Controls.Add(_pnlStatus, 0, 1);
            _body.Controls.Add(_pnlInfo, 1, 1);

            // The Fill body is added before the docked header and footer; WinForms docks controls
            // in reverse order of addition, so the header and footer take the edges first and the
            // body fills what is left.
            Controls.Add(_body);
            Controls.Add(header);
            Controls.Add(footer);

            // Not started here; SelectMode starts it, so periodic scanning begins once the startup
            // popup has been handled.
            _scanTimer = new System.Windows.Forms.Timer { Interval = 2500 };
            _scanTimer.Tick += (s, e) => BeginScan(forceLog: false);
            // Runs once the window is visible; the missing-tools check wins over the service
            // check, and because the popup is modal the update watch starts only after it closes.
            Shown += (s, e) =>
            {
                SetStatus("TelriDex v" + UpdateService.LocalVersion + " demarre.");
                if (!IosConnectionService.HasNativeTools())
                    SetStatus("Outils iOS absents (dossier native/). Recompile / reinstalle.");
                else if (!IosConnectionService.IsAppleMobileServiceRunning())
                    SetStatus("Apple Mobile Device Service manquant ou arrete - USB/Wi-Fi limites.");
                ShowStartupConnectionPopup();
                BeginUpdateWatch();
            };
        }

        // ---------- connexion au demarrage via popup ----------
        private void ShowStartupConnectionPopup()
        {
            // Any exception from the dialog is logged as a warning and falls through to the
            // no-device path below.
            try
            {
                using (ConnectionDetectDialog dlg = new ConnectionDetectDialog())
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK && dlg.SelectedDevice != null)
                    {
                        IosDeviceInfo dev = dlg.SelectedDevice;
                        // SelectMode clears _current and starts a scan, so the chosen device is
                        // assigned after it. A scan that finishes later keeps it while it still
                        // finds it, else takes the first device found in that mode.
                        SelectMode(dev.Mode, openBtSettings: false);
                        _current = dev;
                        SetStatus("Connecte (" + ModeLabel(dev.Mode) + ") : "
                            + DisplayName(dev) + (string.IsNullOrEmpty(dev.Detail) ? "" : " - " + dev.Detail));
                        UpdateConnectedLayout(true);
                        AppLog.Info("Popup demarrage: appareil " + DisplayName(dev) + " via " + ModeLabel(dev.Mode));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("Popup demarrage: " + ex.Message);
            }
            // Reached when the dialog is cancelled, returns no device, or throws; it falls back to
            // USB mode with the left panels shown.
            SetStatus("Aucun appareil au demarrage - connectez en USB, Wi-Fi ou Bluetooth.");
            SelectMode(IosLinkMode.Usb, openBtSettings: false);
            UpdateConnectedLayout(false);
        }

        // ---------- modes ----------
        private void SelectMode(IosLinkMode mode)
        {
            SelectMode(mode, mode == IosLinkMode.Bluetooth);
        }

        /// <summary>
        /// Switches mode, resets device state and UI, then restarts scanning; the startup popup
        /// passes openBtSettings false so no settings window opens on launch.
        /// </summary>
        private void SelectMode(IosLinkMode mode, bool openBtSettings)
        {
            _mode = mode;
            HighlightMode(mode);
            // Clearing the device and list before scanning keeps a device from the previous mode
            // from being matched or shown under the new one.
            _current = null;
            _lstDevices.Items.Clear();
            UpdateConnectedLayout(false);
            if (mode == IosLinkMode.Usb)
                _lblConnHint.Text = "USB : branche le cable, deverrouille, accepte \"Faire confiance\" sur l'iPhone / iPad.";
            else if (mode == IosLinkMode.Wifi)
                _lblConnHint.Text = "Wi-Fi : meme reseau, synchronisation Wi-Fi / appairage deja fait (souvent apres un USB).";
            else
            {
                _lblConnHint.Text = "Bluetooth : appareil Apple appairé et connecte dans Windows. Bouton = scan + reglages BT si vide.";
                if (openBtSettings) IosConnectionService.OpenBluetoothSettings();
            }
            SetStatus("Mode " + ModeLabel(mode) + " - recherche...");
            // Stop then Start restarts the 2500 ms interval, so the next tick comes a full
            // interval after the immediate scan below.
            _scanTimer.Stop();
            _scanTimer.Start();
            // forceLog makes the first result of the new mode reach the log even if its text
            // equals the last one. If an older scan is still running this call returns at once;
            // its result is dropped by the mode check and the next tick scans the new mode.
            BeginScan(forceLog: true);
        }

        private void HighlightMode(IosLinkMode mode)
        {
            StyleModeBtn(_btnUsb, mode == IosLinkMode.Usb);
            StyleModeBtn(_btnWifi, mode == IosLinkMode.Wifi);
            StyleModeBtn(_btnBt, mode == IosLinkMode.Bluetooth);
        }

        private void StyleModeBtn(Button b, bool on)
        {
            b.BackColor = on ? ModeOn : Color.FromArgb(40, 40, 46);
            b.FlatAppearance.BorderSize = on ? 2 : 1;
        }

        // ---------- scan async (ne bloque pas l'UI) ----------
        private void BeginScan(bool forceLog)
        {
            // A call made while a scan is running is dropped, not queued; the timer's next tick
            // tries again.
            if (Interlocked.CompareExchange(ref _scanBusy, 1, 0) != 0) return;
            // The mode is captured on the UI thread so the result can be checked against _mode
            // when it comes back.
            var mode = _mode;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                List<IosDeviceInfo> found = null;
                string err = null;
                try
                {
                    found = IosConnectionService.Scan(mode);
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                    AppLog.Error("Scan: " + ex.Message);
                }
                // When the form is disposed, the flag is released and no BeginInvoke is attempted.
                if (IsDisposed) { Interlocked.Exchange(ref _scanBusy, 0); return; }
                // BeginInvoke moves the result to the UI thread; the finally clears the busy flag
                // even if ApplyScanResult throws, so scanning cannot stall.
                BeginInvoke(new Action(() =>
                {
                    try { ApplyScanResult(mode, found, err, forceLog); }
                    finally { Interlocked.Exchange(ref _scanBusy, 0); }
                }));
            });
        }

        /// <summary>
        /// Rebuilds the device list from one scan result and picks the current device, with err
        /// taking priority over found.
        /// </summary>
        private void ApplyScanResult(IosLinkMode mode, List<IosDeviceInfo> found, string err, bool forceLog)
        {
            // A result for a mode the user has since left is ignored, leaving the newer mode's
            // list untouched.
            if (mode != _mode) return;
            _lstDevices.Items.Clear();
            // On error the list is emptied but _current and the layout stay as they were.
            if (!string.IsNullOrEmpty(err))
            {
                SetStatus("Erreur scan " + ModeLabel(mode) + " : " + err);
                return;
            }
            if (found == null) found = new List<IosDeviceInfo>();
            foreach (var dev in found)
                _lstDevices.Items.Add(new DeviceItem(dev));
            if (found.Count == 0)
            {
                _current = null;
                SetStatusQuiet("Aucun appareil en " + ModeLabel(mode) + ".", forceLog);
                UpdateConnectedLayout(false);
            }
            else
            {
                // The current device stays selected while the scan still finds it (same UDID and
                // name), else the first device found is. _current is set first, so the
                // SelectedIndexChanged that SelectedIndex fires sees no change and logs nothing.
                int keep = _current == null ? -1 : found.FindIndex(d => d.Udid == _current.Udid && d.Name == _current.Name);
                // Example: a current device found at index 2 keeps index 2; one no longer found
                // gives -1, which becomes 0, the first device.
                if (keep < 0) keep = 0;
                _current = found[keep];
                _lstDevices.SelectedIndex = keep;
                string msg = "Connecte (" + ModeLabel(mode) + ") : " + DisplayName(_current)
                    + (string.IsNullOrEmpty(_current.Detail) ? "" : " - " + _current.Detail);
                // Timer scans pass forceLog false, so an unchanged connection message refreshes
                // the label without adding a log line.
                SetStatusQuiet(msg, forceLog);
                UpdateConnectedLayout(true);
            }
        }

        /// <summary>
        /// Collapses the left column when connected and restores it when not; the header subtitle
        /// shows the device and mode while connected.
        /// </summary>
        private void UpdateConnectedLayout(bool connected)
        {
            if (IsDisposed || _body == null) return;
            // Same state as already applied: the layout is skipped, but the subtitle is still
            // refreshed because the current device may have changed without a layout change.
            if (_leftHidden == connected)
            {
                if (connected && _current != null && _lblHeaderSous != null)
                {
                    _lblHeaderSous.Text = "Connecte · " + DisplayName(_current) + " · " + ModeLabel(_current.Mode);
                    _lblHeaderSous.ForeColor = Or;
                }
                return;
            }
            _leftHidden = connected;
            // SuspendLayout batches the visibility and column changes into one relayout; the
            // finally resumes layout even if a step throws.
            _body.SuspendLayout();
            try
            {
                if (connected)
                {
                    _pnlConn.Visible = false;
                    _pnlStatus.Visible = false;
                    // Column 0 at an absolute 0 px and column 1 at 100% let the right-hand cards
                    // span the whole body.
                    _body.ColumnStyles[0].SizeType = SizeType.Absolute;
                    _body.ColumnStyles[0].Width = 0f;
                    _body.ColumnStyles[1].SizeType = SizeType.Percent;
                    _body.ColumnStyles[1].Width = 100f;
                    if (_current != null && _lblHeaderSous != null)
                    {
                        _lblHeaderSous.Text = "Connecte · " + DisplayName(_current) + " · " + ModeLabel(_current.Mode);
                        _lblHeaderSous.ForeColor = Or;
                    }
                    AppLog.Info("UI: panneaux gauche retires (connecte)");
                }
                else
                {
                    _pnlConn.Visible = true;
                    _pnlStatus.Visible = true;
                    _body.ColumnStyles[0].SizeType = SizeType.Percent;
                    _body.ColumnStyles[0].Width = 42f;
                    _body.ColumnStyles[1].SizeType = SizeType.Percent;
                    _body.ColumnStyles[1].Width = 58f;
                    if (_lblHeaderSous != null)
                    {
                        _lblHeaderSous.Text = "iPhone / iPad  ·  USB · Wi-Fi · Bluetooth";
                        _lblHeaderSous.ForeColor = Mute;
                    }
                    AppLog.Info("UI: panneaux gauche restaures (deconnecte)");
                }
            }
            finally { _body.ResumeLayout(true); }
        }

        /// <summary>
        /// Only reports status for the three media buttons: no ready device starts a logged scan, a
        /// Bluetooth link is told to switch mode, and USB or Wi-Fi get a prepared message.
        /// </summary>
        private void RequireDevice(string action)
        {
            // A device listed but not Ready counts as no device here.
            if (_current == null || !_current.Ready)
            {
                SetStatus(action + " : aucun appareil pret. Choisis USB / Wi-Fi / Bluetooth et connecte l'iPhone.");
                BeginScan(forceLog: true);
                return;
            }
            if (_current.Mode == IosLinkMode.Bluetooth)
            {
                SetStatus(action + " : Bluetooth OK (" + DisplayName(_current)
                    + "). Pour photos / fichiers, bascule en USB ou Wi-Fi (protocole medias Apple).");
                return;
            }
            SetStatus(action + " prepare sur " + DisplayName(_current) + " - parcours medias a brancher ensuite.");
        }

        /// <summary>
        /// Picks a short label: a Name that is set and differs from the UDID; otherwise a UDID over
        /// 12 characters shortened to its first 8 plus "...".
        /// </summary>
        private static string DisplayName(IosDeviceInfo d)
        {
            if (d == null) return "?";
            if (!string.IsNullOrEmpty(d.Name) && d.Name != d.Udid) return d.Name;
            if (!string.IsNullOrEmpty(d.Udid) && d.Udid.Length > 12)
                return d.Udid.Substring(0, 8) + "...";
            // Reached with a short or empty UDID; an empty, non-null Name is returned as is, and
            // "?" only when both are null.
            return d.Name ?? d.Udid ?? "?";
        }

        /// <summary>
        /// Any value other than Usb or Wifi is labelled Bluetooth.
        /// </summary>
        private static string ModeLabel(IosLinkMode m)
        {
            if (m == IosLinkMode.Usb) return "USB";
            if (m == IosLinkMode.Wifi) return "Wi-Fi";
            return "Bluetooth";
        }

        // ---------- UI helpers ----------
        private Panel MakeCard(string title, out TableLayoutPanel host)
        {
            var outer = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(8),
                BackColor = Or,
                Padding = new Padding(1)
            };
            var inner = new Panel { Dock = DockStyle.Fill, BackColor = Anthracite, Padding = new Padding(14, 12, 14, 12) };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Anthracite };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            var lbl = new Label
            {
                Text = title,
                ForeColor = Or,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold, GraphicsUnit.Point),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            // host is returned through the out parameter so callers place their controls in it by
            // cell.
            host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Anthracite };
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            layout.Controls.Add(lbl, 0, 0);
            layout.Controls.Add(host, 0, 1);
            inner.Controls.Add(layout);
            outer.Controls.Add(inner);
            return outer;
        }

        /// <summary>
        /// WrapContents is off so the buttons stay on one line, left to right.
        /// </summary>
        private static FlowLayoutPanel MakeButtonRow()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 4, 0, 0),
                Margin = new Padding(0)
            };
        }

        /// <summary>
        /// AutoSize off with Fill docking makes long hint text wrap inside its cell.
        /// </summary>
        private static Label MakeHint(string text)
        {
            return new Label
            {
                Text = text,
                ForeColor = Mute,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                Padding = new Padding(0, 2, 0, 4),
                AutoSize = false
            };
        }

        /// <summary>
        /// UseVisualStyleBackColor is off so BackColor takes effect; StyleModeBtn later changes the
        /// colour and border width of the mode buttons.
        /// </summary>
        private Button MakeBtn(string text, int width)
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
                Margin = new Padding(0, 0, 8, 0),
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderColor = Or;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(55, 50, 35);
            return b;
        }

        /// <summary>
        /// Always logs, even when the text equals the last logged line.
        /// </summary>
        private void SetStatus(string message)
        {
            SetStatusQuiet(message, forceLog: true);
        }

        /// <summary>
        /// Always updates the label; a log line is added only when forceLog is set or the text
        /// differs from the last logged one. Example: the timer reporting the same "no device" text
        /// every 2.5 s with forceLog false logs it once. Calls from other threads are re-posted to
        /// the UI thread.
        /// </summary>
        private void SetStatusQuiet(string message, bool forceLog)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetStatusQuiet(message, forceLog)));
                return;
            }
            var line = message ?? "";
            _lblStatus.Text = line;
            bool changed = !string.Equals(_lastStatusLogged, line, StringComparison.Ordinal);
            if (!forceLog && !changed) return;
            _lastStatusLogged = line;
            _lstLog.Items.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + line);
            // Oldest entries sit at the bottom, so trimming from the end keeps the 200 newest.
            while (_lstLog.Items.Count > 200)
                _lstLog.Items.RemoveAt(_lstLog.Items.Count - 1);
            AppLog.Info(line);
        }

        // ---------- mise a jour (boucle live) ----------
        private void BeginUpdateWatch()
        {
            var t = new System.Windows.Forms.Timer { Interval = UpdateLiveIntervalMs };
            t.Tick += (s, e) => BeginUpdateCheck(quiet: true);
            t.Start();
            AppLog.Info("Verif maj live: toutes les " + UpdateLiveIntervalMs / 1000 + " s");
            BeginUpdateCheck(quiet: true);
        }

        /// <summary>
        /// The callback receives the remote version and its URL; it starts at most one update per
        /// remote version and only while no other update is running.
        /// </summary>
        private void BeginUpdateCheck(bool quiet)
        {
            UpdateService.CheckAsync((remote, url) =>
            {
                try
                {
                    if (IsDisposed) return;
                    bool newVersion = false;
                    // Under the lock only the first callback reporting a given version sets
                    // newVersion; later ones with the same version return.
                    lock (_updateLock)
                    {
                        if (!string.Equals(_updateShownVersion, remote, StringComparison.OrdinalIgnoreCase))
                        {
                            _updateShownVersion = remote;
                            newVersion = true;
                        }
                    }
                    if (IsDisposed || !newVersion) return;
                    // Second gate: even for a new version, a run already in progress blocks
                    // another.
                    if (Interlocked.CompareExchange(ref _updateAutoStarted, 1, 0) != 0) return;
                    AppLog.Info("Maj auto declenchee: " + remote);
                    if (!IsDisposed)
                        BeginInvoke(new Action(() =>
                        {
                            if (IsDisposed) return;
                            SetStatus("Mise a jour automatique v" + remote + "...");
                            Text = "TelriDex - Mise a jour...";
                        }));
                    RunUpdateCore(url, remote);
                }
                catch (Exception ex)
                {
                    AppLog.Error("BeginUpdateCheck: " + ex.Message);
                    // Resetting the gate lets a later check start an update again.
                    Interlocked.Exchange(ref _updateAutoStarted, 0);
                }
            }, quiet);
        }

        /// <summary>
        /// Runs the update on the thread pool, posting each progress status to the UI, then exits
        /// on success or resets the gates on failure.
        /// </summary>
        private void RunUpdateCore(string url, string remote)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string res = UpdateService.StartUpdate(url, status =>
                {
                    if (IsDisposed) return;
                    BeginInvoke(new Action(() =>
                    {
                        if (IsDisposed) return;
                        SetStatus(status ?? "Mise a jour...");
                    }));
                });
                // The result is searched as text: "busy" true overrides "ok", so a result
                // containing both counts as a failure, and a null result is a failure.
                bool busy = res != null && res.IndexOf("\"busy\":true", StringComparison.OrdinalIgnoreCase) >= 0;
                bool ok = res != null && res.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0 && !busy;
                if (IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed) return;
                    // On success the application exits; if Exit throws, the form is closed
                    // instead, and any error there is ignored.
                    if (ok)
                    {
                        SetStatus("Installation... redemarrage");
                        try { Application.Exit(); }
                        catch { try { Close(); } catch { } }
                    }
                    else
                    {
                        // Failure clears both gates, so the next timer tick reporting the same
                        // remote version retries, and the original title comes back.
                        Interlocked.Exchange(ref _updateAutoStarted, 0);
                        lock (_updateLock) _updateShownVersion = null;
                        SetStatus("Maj impossible. Voir les logs.");
                        Text = "TelriDex " + UpdateService.LocalVersion;
                    }
                }));
            });
        }

        /// <summary>
        /// List entry for one device; ToString gives the shown text: the name or else the UDID, the
        /// iOS version when known, and a trust marker when not Ready. Example: empty Name, UDID U,
        /// ProductVersion v, Ready false shows "U · iOS v [attente confiance]".
        /// </summary>
        private sealed class DeviceItem
        {
            public readonly IosDeviceInfo Info;
            public DeviceItem(IosDeviceInfo info) { Info = info; }
            public override string ToString()
            {
                string nm = string.IsNullOrEmpty(Info.Name) ? Info.Udid : Info.Name;
                string os = string.IsNullOrEmpty(Info.ProductVersion) ? "" : " · iOS " + Info.ProductVersion;
                string ready = Info.Ready ? "" : " [attente confiance]";
                return nm + os + ready;
            }
        }
    }
}
