/*
 * Tests UpdateService against an HttpListener on the loopback address it falls back to when
 * App.config names no UpdateUrl. UpdateServer serves a version.json built from its arguments and,
 * when given, the installer bytes, answers 404 for every other path, and counts requests in Hits
 * so tests can wait until a request arrives. The tests cover the newer-version callback,
 * StartUpdate's answers, and how MainForm handles a failed download across two checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;
using static TelriDex.Tests.Support;

namespace TelriDex.Tests
{
    /// <summary>The update server on this machine, at the address that UpdateService falls back to.</summary>
    internal sealed class UpdateServer : IDisposable
    {
        public const string Root = "http://127.0.0.1:8765/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Counts every request, found or not; it is bumped with Interlocked on the serving thread
        /// and polled by the tests.
        /// </summary>
        public int Hits;

        public UpdateServer(string version, string installerPath, byte[] installer)
        {
            // The manifest's url is Root plus installerPath without its leading slash, so it names
            // exactly the path registered below.
            _files["/version.json"] = System.Text.Encoding.UTF8.GetBytes(
                "{\"version\":\"" + version + "\",\"url\":\"" + Root + installerPath.TrimStart('/') + "\"}");
            // A null installer leaves its path unregistered, so downloading it gets a 404.
            if (installer != null) _files[installerPath] = installer;
            _listener.Prefixes.Add(Root);
            _listener.Start();
            // A background thread, so a server left running cannot keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // GetContext blocks; after Dispose closes the listener it throws, and the
                    // empty catch below ends the loop, which is how the thread stops.
                    HttpListenerContext ctx = _listener.GetContext();
                    Interlocked.Increment(ref Hits);
                    // Matched on the path alone, so a query string makes no difference.
                    if (_files.TryGetValue(ctx.Request.Url.AbsolutePath, out byte[] body))
                    {
                        // Sending the length lets StartUpdate compute percentages and reach 100 %.
                        ctx.Response.ContentLength64 = body.Length;
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    public class UpdateTests
    {
        /// <summary>
        /// Returns null when no callback comes.
        /// </summary>
        private static (string version, string url)? Check(string served)
        {
            using (var server = new UpdateServer(served, "/TelriDex-Setup.exe", null))
            {
                var called = new ManualResetEventSlim();
                (string, string)? got = null;
                UpdateService.CheckAsync((v, u) => { got = (v, u); called.Set(); }, quiet: true);
                // A hit only shows the manifest was requested; the pool thread may still be
                // parsing and comparing.
                PumpUntil(() => server.Hits > 0);
                // Hence up to 1 s more for the callback before got is read.
                called.Wait(TimeSpan.FromSeconds(1));
                return got;
            }
        }

        [Fact]
        public void CheckCallsBackOnlyForANewerVersion()
        {
            // The served versions below are meant as one newer than and equal to this assembly
            // version.
            Assert.Equal("1.0.0", UpdateService.LocalVersion);
            Assert.Equal(("1.0.1", UpdateServer.Root + "TelriDex-Setup.exe"), Check("1.0.1"));
            // An equal version gives no callback.
            Assert.Null(Check("1.0.0"));
        }

        [Fact]
        public void StartUpdateDownloadsAndStartsTheInstallerOrAnswersOkFalse()
        {
            // The installer program beside the test assembly is served and, once downloaded,
            // compared byte for byte.
            byte[] installer = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelriDex-Setup.exe"));
            string downloaded = Path.Combine(Path.GetTempPath(), "TelriDex-Setup.exe");
            // Deleted first, so the comparison below reads this download and not an earlier one.
            File.Delete(downloaded);
            var progress = new List<string>();
            using (new UpdateServer("1.0.1", "/TelriDex-Setup.exe", installer))
            {
                Assert.Equal("{\"ok\":true}", UpdateService.StartUpdate(UpdateServer.Root + "TelriDex-Setup.exe", progress.Add));
                // This line appears only because the server sent ContentLength64.
                Assert.Contains("Telechargement mise a jour... 100 %", progress);
                Assert.Equal(installer, File.ReadAllBytes(downloaded));

                // The 404 becomes a WebException inside StartUpdate, answered with ok false.
                Assert.Contains("\"ok\":false", UpdateService.StartUpdate(UpdateServer.Root + "absent.exe", null));
            }
            // With the listener closed the connection fails; an error answer rather than busy also
            // shows the earlier calls cleared the busy flag.
            Assert.Contains("\"ok\":false,\"error\":", UpdateService.StartUpdate(UpdateServer.Root + "TelriDex-Setup.exe", null));
        }

        [Fact]
        public void MainFormReportsAFailedUpdateAndRetriesAtTheNextCheck()
        {
            using (var server = new UpdateServer("1.0.1", "/absent.exe", null))
            using (var open = new OpenForm())
            {
                // Two rounds prove a failed update does not stop the next check from trying again.
                for (int round = 1; round <= 2; round++)
                {
                    // BeginUpdateCheck is private, so it is called by reflection with true as its
                    // one argument.
                    Call(open.Form, "BeginUpdateCheck", true);
                    // Each round adds two hits, the manifest and the missing installer, before the
                    // form shows its failure status.
                    PumpUntil(() => server.Hits == 2 * round && open.Status == "Maj impossible. Voir les logs.");
                    // The title keeps the local version, since no update was installed.
                    Assert.Equal("TelriDex 1.0.0", open.Form.Text);
                }
            }
        }
    }
}
