/*
 * Finds Apple mobile devices over USB, Wi‑Fi and Bluetooth by running command-line tools from a
 * native folder and querying Windows Plug and Play (PnP) entities through WMI. USB and Wi‑Fi scans
 * list UDIDs with idevice_id.exe, then Enrich fills in name, product type and version through
 * idevicename.exe and ideviceinfo.exe. Bluetooth and the USB fallback read WMI only. Every
 * external call goes through RunTool or a try/catch, so failures are logged and turned into empty
 * results instead of exceptions. ScanAll merges the three modes and drops duplicates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;

namespace TelriDex
{
    internal static class IosConnectionService
    {
        /// <summary>
        /// Cache for NativeDir. It stays null until first read and then holds the resolved path for
        /// the rest of the process.
        /// </summary>
        private static string _nativeDir;

        /// <summary>
        /// Returns the first candidate folder that contains idevice_id.exe. Example: a base
        /// directory of C:\App\bin\ gives C:\App\bin\native, then C:\App\native, since GetFullPath
        /// resolves the "..", then the fixed path. If none contains the tool, it falls back to the
        /// first candidate. That fallback is also cached, so tools copied in later are not picked
        /// up until restart.
        /// </summary>
        public static string NativeDir
        {
            get
            {
                if (_nativeDir != null)
                    return _nativeDir;

                string[] candidates = new[]
                {
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "native"),
                    @"D:\Exe\TelriDex\native"
                };

                foreach (string c in candidates)
                {
                    string full = Path.GetFullPath(c);
                    if (File.Exists(Path.Combine(full, "idevice_id.exe")))
                    {
                        _nativeDir = full;
                        return _nativeDir;
                    }
                }

                _nativeDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native");
                return _nativeDir;
            }
        }

        /// <summary>
        /// Every scan that uses the tools checks this first. It tests only idevice_id.exe, so
        /// another missing tool is caught later by RunTool.
        /// </summary>
        public static bool HasNativeTools()
        {
            return File.Exists(Path.Combine(NativeDir, "idevice_id.exe"));
        }

        /// <summary>
        /// Looks for RUNNING in the sc.exe query output, then falls back to checking the two
        /// support folders. A machine with the folders installed but the service stopped still
        /// returns true. ScanUsb uses the result only to log a warning, never to abort.
        /// </summary>
        public static bool IsAppleMobileServiceRunning()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = "query \"Apple Mobile Device Service\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return false;
                    // Output is read to the end before waiting, so the call also returns once
                    // sc.exe closes its output. The 5000 ms wait only bounds the exit after that.
                    string o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    if (o != null && o.IndexOf("RUNNING", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("IsAppleMobileServiceRunning: " + ex.Message);
            }

            // Installation iTunes present = pilotes probablement OK meme si le service n'apparait pas "RUNNING"
            if (Directory.Exists(@"C:\Program Files\Common Files\Apple\Mobile Device Support"))
                return true;
            if (Directory.Exists(@"C:\Program Files (x86)\Common Files\Apple\Mobile Device Support"))
                return true;
            return false;
        }

        /// <summary>
        /// Unknown modes yield an empty list rather than throwing.
        /// </summary>
        public static List<IosDeviceInfo> Scan(IosLinkMode mode)
        {
            AppLog.Info("Scan mode=" + mode);
            switch (mode)
            {
                case IosLinkMode.Usb:
                    return ScanUsb();
                case IosLinkMode.Wifi:
                    return ScanWifi();
                case IosLinkMode.Bluetooth:
                    return ScanBluetooth();
                default:
                    return new List<IosDeviceInfo>();
            }
        }

        /// <summary>Detect toutes les connexions iOS disponibles (USB, Wi-Fi, Bluetooth).</summary>
        public static List<IosDeviceInfo> ScanAll()
        {
            // The modes run in order USB, Wi‑Fi, Bluetooth, so on a duplicate key the entry from
            // the earlier mode is kept.
            var list = new List<IosDeviceInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            IosLinkMode[] modes = { IosLinkMode.Usb, IosLinkMode.Wifi, IosLinkMode.Bluetooth };
            foreach (IosLinkMode mode in modes)
            {
                List<IosDeviceInfo> part;
                try
                {
                    part = Scan(mode);
                }
                catch (Exception ex)
                {
                    // A failing mode is logged and skipped so the other modes still report their
                    // devices.
                    AppLog.Warn("ScanAll " + mode + ": " + ex.Message);
                    continue;
                }
                if (part == null) continue;
                for (int i = 0; i < part.Count; i++)
                {
                    IosDeviceInfo d = part[i];
                    if (d == null) continue;
                    // The key is lowercased mode|udid|name. For example, Usb|ABC|iPhone and
                    // Usb|abc|iphone collapse to one entry. The same UDID under Usb and Wifi stays
                    // twice because the mode differs.
                    string key = (d.Mode + "|" + (d.Udid ?? "") + "|" + (d.Name ?? "")).ToLowerInvariant();
                    if (seen.Add(key)) list.Add(d);
                }
            }
            AppLog.Info("ScanAll: " + list.Count + " appareil(s)");
            return list;
        }

        /// <summary>
        /// Changes the given object in place and returns it. PnP fallback entries with an empty
        /// UDID and Bluetooth entries come back untouched. For one device this can start up to four
        /// tool processes, each bounded by RunTool's 20 second timeout.
        /// </summary>
        public static IosDeviceInfo Enrich(IosDeviceInfo info)
        {
            if (info == null) return null;
            if (String.IsNullOrEmpty(info.Udid)) return info;
            if (info.Mode == IosLinkMode.Bluetooth) return info;

            // Wi‑Fi devices need -n so the tools reach them over the network instead of USB.
            string netArg = info.Mode == IosLinkMode.Wifi ? " -n" : "";
            string name = RunTool("idevicename.exe", "-u " + Quote(info.Udid) + netArg).Trim();
            // If idevicename gives nothing, the DeviceName key from ideviceinfo is tried. Empty
            // results never overwrite the existing Name, which scans preset to the UDID.
            if (String.IsNullOrEmpty(name))
                name = GetInfoField(info.Udid, "DeviceName", info.Mode == IosLinkMode.Wifi);
            if (!String.IsNullOrEmpty(name))
                info.Name = name;

            string product = GetInfoField(info.Udid, "ProductType", info.Mode == IosLinkMode.Wifi);
            if (!String.IsNullOrEmpty(product))
                info.ProductType = product;

            string version = GetInfoField(info.Udid, "ProductVersion", info.Mode == IosLinkMode.Wifi);
            if (!String.IsNullOrEmpty(version))
                info.ProductVersion = version;

            // Ready needs an answer from the tools: a listed device that answers no query (not
            // trusted yet) is not ready.
            info.Ready = !String.IsNullOrEmpty(name) || !String.IsNullOrEmpty(product);
            // A Detail already set by the caller is kept. Summarize runs only when Detail is
            // empty.
            if (String.IsNullOrEmpty(info.Detail))
                info.Detail = Summarize(info);
            return info;
        }

        private static List<IosDeviceInfo> ScanUsb()
        {
            var result = new List<IosDeviceInfo>();
            if (!HasNativeTools())
            {
                AppLog.Warn("ScanUsb: outils native absents");
                return result;
            }

            // A missing service is only logged, because the tools may still answer.
            if (!IsAppleMobileServiceRunning())
                AppLog.Warn("ScanUsb: Apple Mobile Device Service non detecte (USB peut echouer)");

            string output = RunTool("idevice_id.exe", "-l");
            foreach (string udid in ParseUdids(output))
            {
                // Ready starts true but is replaced by Enrich from the tool answers.
                var d = new IosDeviceInfo { Udid = udid, Mode = IosLinkMode.Usb, Name = udid, Ready = true, Detail = "USB" };
                Enrich(d);
                result.Add(d);
            }

            // Only when the tools list nothing, WMI names for the VID_05AC pattern are reported.
            // They get an empty UDID and Ready false, so Enrich and the tools skip them.
            if (result.Count == 0)
            {
                foreach (string pnpName in FindPnpAppleUsbNames())
                {
                    result.Add(new IosDeviceInfo
                    {
                        Udid = "",
                        Name = pnpName,
                        Mode = IosLinkMode.Usb,
                        Ready = false,
                        Detail = "USB detecte (PnP) - deverrouille le telephone et accepte \"Faire confiance\""
                    });
                }
            }

            return result;
        }

        private static List<IosDeviceInfo> ScanWifi()
        {
            var result = new List<IosDeviceInfo>();
            // Unlike USB, this scan has no service check and no PnP fallback.
            if (!HasNativeTools()) return result;

            string output = RunTool("idevice_id.exe", "-n");
            foreach (string udid in ParseUdids(output))
            {
                var d = new IosDeviceInfo { Udid = udid, Mode = IosLinkMode.Wifi, Name = udid, Ready = true, Detail = "Wi-Fi" };
                Enrich(d);
                result.Add(d);
            }
            return result;
        }

        private static List<IosDeviceInfo> ScanBluetooth()
        {
            var result = new List<IosDeviceInfo>();
            try
            {
                // Udid here holds the PnP DeviceID string, not an iOS UDID.
                string query = "SELECT Name, Status, PNPClass, DeviceID FROM Win32_PnPEntity WHERE PNPClass = 'Bluetooth'";
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject o in searcher.Get())
                    {
                        string name = (o["Name"] ?? "").ToString();
                        string status = (o["Status"] ?? "").ToString();
                        if (String.IsNullOrWhiteSpace(name)) continue;
                        if (!IsAppleBluetoothName(name)) continue;

                        // Ready is true only when WMI reports status OK. Any other status is shown
                        // in Detail.
                        bool ok = String.Equals(status, "OK", StringComparison.OrdinalIgnoreCase);
                        result.Add(new IosDeviceInfo
                        {
                            Udid = (o["DeviceID"] ?? "").ToString(),
                            Name = name,
                            Mode = IosLinkMode.Bluetooth,
                            Ready = ok,
                            Detail = ok ? "Bluetooth connecte" : "Bluetooth detecte (" + status + ") - appairer / connecter dans Windows"
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("ScanBluetooth: " + ex.Message);
            }

            // The second query runs when the first found nothing or threw. It matches iPhone or
            // iPad in any device class and keeps only entries whose DeviceID contains BTH or
            // BLUETOOTH.
            if (result.Count == 0)
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher(
                        "SELECT Name, Status, DeviceID FROM Win32_PnPEntity WHERE Name LIKE '%iPhone%' OR Name LIKE '%iPad%'"))
                    {
                        foreach (ManagementObject o in searcher.Get())
                        {
                            string name = (o["Name"] ?? "").ToString();
                            string status = (o["Status"] ?? "").ToString();
                            string id = (o["DeviceID"] ?? "").ToString();
                            if (id.IndexOf("BTH", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                id.IndexOf("BLUETOOTH", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                result.Add(new IosDeviceInfo
                                {
                                    Udid = id,
                                    Name = name,
                                    Mode = IosLinkMode.Bluetooth,
                                    Ready = String.Equals(status, "OK", StringComparison.OrdinalIgnoreCase),
                                    Detail = "Bluetooth"
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Warn("ScanBluetooth secours: " + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// The match ignores case. For example, "Apple Watch" and "iPad Pro" match, and so does any
        /// name with "apple" plus "phone" or "pad". "Apple Pencil" does not.
        /// </summary>
        private static bool IsAppleBluetoothName(string name)
        {
            string n = name.ToLowerInvariant();
            return n.Contains("iphone") || n.Contains("ipad") || n.Contains("ipod") || n.Contains("airpods") ||
                   n.Contains("apple watch") || (n.Contains("apple") && (n.Contains("phone") || n.Contains("pad")));
        }

        private static List<string> FindPnpAppleUsbNames()
        {
            var names = new List<string>();
            try
            {
                string query = "SELECT Name, DeviceID, Status FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_05AC%'";
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject o in searcher.Get())
                    {
                        string name = (o["Name"] ?? "").ToString();
                        string id = (o["DeviceID"] ?? "").ToString();
                        if (String.IsNullOrWhiteSpace(name)) continue;
                        // The WMI LIKE filter is checked again in code. List.Contains drops exact
                        // repeated names but keeps ones that differ only in case.
                        if (id.IndexOf("VID_05AC", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        if (!names.Contains(name)) names.Add(name);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("FindPnpAppleUsbNames: " + ex.Message);
            }
            return names;
        }

        /// <summary>
        /// Returns the trimmed output, or an empty string when the tool is missing, times out or
        /// fails. Callers cannot tell these cases from an empty value.
        /// </summary>
        private static string GetInfoField(string udid, string key, bool network)
        {
            string netArg = network ? " -n" : "";
            string output = RunTool("ideviceinfo.exe", "-u " + Quote(udid) + netArg + " -k " + key);
            return (output ?? "").Trim();
        }

        private static string Summarize(IosDeviceInfo d)
        {
            var sb = new StringBuilder();
            // Any mode other than Usb or Wifi is shown as Bluetooth. For example, Wi‑Fi with
            // ProductType X and version 16.5 gives "Wi-Fi · X · iOS 16.5".
            sb.Append(d.Mode == IosLinkMode.Usb ? "USB" : d.Mode == IosLinkMode.Wifi ? "Wi-Fi" : "Bluetooth");
            if (!String.IsNullOrEmpty(d.ProductType)) sb.Append(" · ").Append(d.ProductType);
            if (!String.IsNullOrEmpty(d.ProductVersion)) sb.Append(" · iOS ").Append(d.ProductVersion);
            return sb.ToString();
        }

        private static IEnumerable<string> ParseUdids(string output)
        {
            // Each trimmed line must consist only of hex digits and hyphens, with at least 16
            // characters. For example, 0123456789abcdef passes, while "0123456789abcdef (USB)" and
            // ERROR lines are dropped.
            if (String.IsNullOrWhiteSpace(output)) yield break;
            string[] parts = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in parts)
            {
                string s = raw.Trim();
                if (s.Length < 8) continue;
                if (s.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) continue;
                if (System.Text.RegularExpressions.Regex.IsMatch(s, "^[0-9a-fA-F\\-]{16,}$"))
                    yield return s;
            }
        }

        private static string Quote(string s)
        {
            // An empty value becomes a pair of quotes so the argument after -u is still present.
            if (String.IsNullOrEmpty(s)) return "\"\"";
            // Only values with spaces are wrapped, and quotes inside the value are passed through
            // as they are.
            if (s.IndexOf(' ') >= 0) return "\"" + s + "\"";
            return s;
        }

        /// <summary>
        /// Runs a tool from NativeDir and returns its stdout. Any problem returns an empty string:
        /// missing file, timeout, start failure or exception. A non-zero exit still returns stdout
        /// and only logs stderr.
        /// </summary>
        private static string RunTool(string exeName, string args)
        {
            string exe = Path.Combine(NativeDir, exeName);
            if (!File.Exists(exe))
            {
                AppLog.Warn("RunTool manquant: " + exe);
                return "";
            }

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = args ?? "",
                    WorkingDirectory = NativeDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return "";
                    // Both pipes are drained in the background, so neither a full pipe nor a tool
                    // that stalls with its output open can hold back the timeout below.
                    var stdoutRead = p.StandardOutput.ReadToEndAsync();
                    var stderrRead = p.StandardError.ReadToEndAsync();
                    // After 20 seconds the process is killed and its output discarded. Kill errors
                    // are ignored because the process may already have exited.
                    if (!p.WaitForExit(20000))
                    {
                        try { p.Kill(); } catch { }
                        AppLog.Warn("RunTool timeout: " + exeName);
                        return "";
                    }
                    // These reads finish once the process has exited and closed its pipes, so
                    // .Result waits only for the remaining buffered text.
                    string stdout = stdoutRead.Result;
                    string stderr = stderrRead.Result;
                    // Stderr is logged only on failure, cut to 180 characters to keep log lines
                    // short.
                    if (p.ExitCode != 0 && !String.IsNullOrWhiteSpace(stderr))
                        AppLog.Warn(exeName + " exit=" + p.ExitCode + " " + Trunc(stderr, 180));
                    return stdout ?? "";
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("RunTool " + exeName + ": " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// For example, 200 characters with max 180 give 180 characters plus "...", 183 in all.
        /// Null or short input comes back unchanged.
        /// </summary>
        private static string Trunc(string s, int max)
        {
            if (String.IsNullOrEmpty(s) || s.Length <= max) return s;
            return s.Substring(0, max) + "...";
        }

        /// <summary>
        /// Opens the Bluetooth page of Settings through the shell. If that fails, it tries the
        /// Control Panel Bluetooth applet, and a second failure is swallowed silently.
        /// </summary>
        public static void OpenBluetoothSettings()
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = "ms-settings:bluetooth", UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Warn("OpenBluetoothSettings: " + ex.Message);
                try { Process.Start("control", "bthprops.cpl"); } catch { }
            }
        }
    }
}
