/*
 * Checks for and installs updates over HTTP. CheckAsync fetches a small JSON manifest on a pool
 * thread and passes a newer version, with its installer URL, to the caller's callback. StartUpdate
 * takes such a URL, downloads the file into the temp folder and starts it. StartUpdate answers its
 * caller with a JSON string rather than an exception, and a static flag makes a call made while
 * another runs answer busy at once. Both methods report through AppLog.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;

namespace TelriDex
{
    /// <summary>
    /// Mise a jour : lit le manifeste {"version","url"} a l'adresse UpdateUrl de App.config,
    /// telecharge l'installeur d'une version plus recente et le lance.
    /// </summary>
    internal static class UpdateService
    {
        /// <summary>
        /// Used when App.config has no UpdateUrl or an empty one; the tests' UpdateServer listens
        /// at this address.
        /// </summary>
        private const string DefaultUpdateUrl = "http://127.0.0.1:8765/version.json";
        /// <summary>1 while StartUpdate runs; changed only through Interlocked.</summary>
        private static int _busy;

        /// <summary>
        /// Only DataMember properties are read. A key missing from the manifest leaves its property
        /// null, which CheckAsync rejects as an incomplete manifest.
        /// </summary>
        [DataContract]
        private sealed class Manifest
        {
            [DataMember(Name = "version")] public string Version { get; set; }
            [DataMember(Name = "url")] public string Url { get; set; }
        }

        public static string LocalVersion
        {
            get { return typeof(UpdateService).Assembly.GetName().Version.ToString(3); }
        }

        /// <summary>
        /// Returns at once. Off the UI thread, calls onNewVersion(version, url) only when the
        /// manifest names a version newer than LocalVersion. quiet keeps routine results out of the log.
        /// </summary>
        public static void CheckAsync(Action<string, string> onNewVersion, bool quiet)
        {
            // The catch-all inside matters because an unhandled exception on a pool thread ends
            // the process. onNewVersion runs on this pool thread, so a caller touching controls
            // must marshal back itself.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string manifestUrl = ConfigurationManager.AppSettings["UpdateUrl"];
                if (String.IsNullOrEmpty(manifestUrl)) manifestUrl = DefaultUpdateUrl;
                try
                {
                    Manifest m;
                    using (var wc = new WebClient())
                    using (var ms = new MemoryStream(wc.DownloadData(manifestUrl)))
                        m = (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(ms);
                    if (m == null || String.IsNullOrEmpty(m.Version) || String.IsNullOrEmpty(m.Url))
                    {
                        AppLog.Warn("Maj: manifeste incomplet " + manifestUrl);
                        return;
                    }
                    // Example: manifest "1.0.1" against local "1.0.0" calls back; "1.0.0" against
                    // "1.0.0" does not. A version string that Version cannot parse throws and is
                    // logged as an error below, even when quiet.
                    if (new Version(m.Version) > new Version(LocalVersion))
                    {
                        AppLog.Info("Maj: version " + m.Version + " disponible (locale " + LocalVersion + ")");
                        onNewVersion(m.Version, m.Url);
                    }
                    else if (!quiet)
                        AppLog.Info("Maj: a jour (v" + LocalVersion + ")");
                }
                catch (WebException ex)
                {
                    // WebException covers an unreachable server and HTTP errors such as 404; quiet
                    // silences it. Bad JSON or a bad version string falls to the next catch and is
                    // always logged.
                    if (!quiet) AppLog.Warn("Maj: serveur injoignable " + manifestUrl + " : " + ex.Message);
                }
                catch (Exception ex)
                {
                    AppLog.Error("Maj: verification impossible : " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Blocks: downloads the installer at url into the temp folder, reporting progress, then
        /// starts it. Answers {"ok":true}, {"ok":false,"error":"..."} or {"ok":false,"busy":true}.
        /// </summary>
        public static string StartUpdate(string url, Action<string> progress)
        {
            // Only the caller that changes the flag from 0 to 1 goes on. The busy answer is
            // returned before the try so the finally below cannot clear a flag owned by the call
            // still running.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                return "{\"ok\":false,\"busy\":true}";
            try
            {
                // LocalPath drops any query string: a URL ending in /TelriDex-Setup.exe gives that
                // name, while one ending in "/" gives an empty name and the default below.
                // File.Create later overwrites a temp file of the same name.
                string name = Path.GetFileName(new Uri(url).LocalPath);
                if (String.IsNullOrEmpty(name)) name = "TelriDex-Setup.exe";
                string file = Path.Combine(Path.GetTempPath(), name);
                AppLog.Info("Maj: telechargement " + url + " -> " + file);

                // GetResponse throws WebException on a 404 or a refused connection; the catch
                // below turns that into an ok:false answer.
                var request = WebRequest.Create(url);
                using (var response = request.GetResponse())
                using (var input = response.GetResponseStream())
                using (var output = File.Create(file))
                {
                    // ContentLength is -1 when the server sends no length; the percent then stays
                    // at 0 for the whole download.
                    long total = response.ContentLength;
                    long done = 0;
                    int lastPercent = -1;
                    var buffer = new byte[81920];
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, n);
                        done += n;
                        // done is a long so done * 100 cannot overflow on large files. Example
                        // with total 200000 and full reads: 81920 gives 40, 163840 gives 81, and
                        // the last 36160 bytes give 100.
                        int percent = total > 0 ? (int)(done * 100 / total) : 0;
                        // Progress goes out only when the whole percent changes, so at most 101
                        // download messages, not one per read.
                        if (percent != lastPercent && progress != null)
                            progress("Telechargement mise a jour... " + percent + " %");
                        lastPercent = percent;
                    }
                }

                if (progress != null) progress("Lancement de l'installation...");
                // The using disposes only the Process handle; the installer keeps running and
                // StartUpdate does not wait for it.
                using (Process.Start(new ProcessStartInfo { FileName = file, UseShellExecute = false })) { }
                AppLog.Info("Maj: installeur lance " + file);
                return "{\"ok\":true}";
            }
            catch (Exception ex)
            {
                AppLog.Error("Maj: echec " + url + " : " + ex.Message);
                // The message is escaped so the answer stays valid JSON.
                return "{\"ok\":false,\"error\":\"" + JsonEscape(ex.Message) + "\"}";
            }
            finally
            {
                // Cleared on success and failure alike, so a later call, such as a retry after a
                // failed download, can run.
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        /// <summary>
        /// Backslash-escapes quotes and backslashes and turns control characters into spaces rather
        /// than \n-style escapes; null gives "". Example: a"b, a newline, then c becomes a\"b c.
        /// </summary>
        private static string JsonEscape(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append(' ');
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
