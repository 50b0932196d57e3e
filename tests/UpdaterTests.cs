using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using System.Threading;
using MxScout.Core;
using Xunit;

namespace MxScout.Tests
{
    /// <summary>J29: the update check and install against the feed stand-in (stubs/updatefeed.sh: a copy of
    /// the program built as 1.18.0 - stubs/test.sh builds it - served here on 127.0.0.1:8770).</summary>
    public class UpdaterTests
    {
        static readonly string Stubs = FindStubs();
        static string FindStubs()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (root != null && !Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            return Path.Combine(root, "stubs");
        }
        static readonly string FeedExe = Path.Combine(Stubs, "feed", "MxScout.exe");

        /// <summary>Serves a copy of the built feed, with latest.json changed by edit, to the body, which
        /// gets the path for the exe to update (in a new temporary folder).</summary>
        static void WithFeed(Func<string, string> edit, Action<string> body)
        {
            Assert.True(File.Exists(FeedExe), "no update feed: run stubs/updatefeed.sh --build-only first");
            string root = Path.Combine(Path.GetTempPath(), "mxscout-update-" + Guid.NewGuid().ToString("N")), dir = Path.Combine(root, "feed");
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(Path.Combine(root, "app"));
            File.Copy(FeedExe, Path.Combine(dir, "MxScout.exe"));
            File.WriteAllText(Path.Combine(dir, "latest.json"), edit(File.ReadAllText(Path.Combine(Stubs, "feed", "latest.json"))));
            var psi = new ProcessStartInfo("bash", "\"" + Path.Combine(Stubs, "updatefeed.sh") + "\" --serve-only") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["MXSCOUT_FEED_DIR"] = dir;
            using (var p = Process.Start(psi))   // the script execs the server, so this is the server
                try
                {
                    for (var sw = Stopwatch.StartNew(); ; Thread.Sleep(100))
                    {
                        try { using (new TcpClient("127.0.0.1", 8770)) break; }
                        catch (SocketException) { Assert.True(!p.HasExited && sw.Elapsed.TotalSeconds < 10, "the feed didn't start: " + (p.HasExited ? p.StandardError.ReadToEnd() : "")); }
                    }
                    Environment.SetEnvironmentVariable("MXSCOUT_UPDATE_URL", "http://127.0.0.1:8770/latest.json");
                    body(Path.Combine(root, "app", "MxScout.exe"));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("MXSCOUT_UPDATE_URL", null);
                    try { p.Kill(); p.WaitForExit(5000); } catch { }
                    try { Directory.Delete(root, true); } catch { }
                }
        }

        /// <summary>
        /// Updater installs over ExePath, the entry assembly's path. Under the test runner there is none (xunit
        /// runs the tests in its own AppDomain), so ExePath falls back to the process's main module: the mono
        /// binary itself. So the check and the install run in a fresh AppDomain whose entry assembly is an
        /// empty program saved as the given MxScout.exe in a temporary folder: the update can only replace
        /// that copy. Returns what was offered and what DownloadAndInstall answered.
        /// </summary>
        static (string Offered, string Result) UpdateCopyIn(string exe)
        {
            var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("UpdateHost"), AssemblyBuilderAccess.Save, Path.GetDirectoryName(exe));
            var tb = ab.DefineDynamicModule("UpdateHost", Path.GetFileName(exe)).DefineType("Host", TypeAttributes.Public);
            var main = tb.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
            main.GetILGenerator().Emit(OpCodes.Ret);
            tb.CreateType();
            ab.SetEntryPoint(main);
            ab.Save(Path.GetFileName(exe));
            var dom = AppDomain.CreateDomain("update", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                dom.ExecuteAssembly(exe);   // this makes it the domain's entry assembly
                dom.SetData("exe", exe);
                dom.DoCallBack(CheckAndInstall);
                return ((string)dom.GetData("offered"), (string)dom.GetData("result"));
            }
            finally { AppDomain.Unload(dom); }
        }

        // runs in the update domain
        static void CheckAndInstall()
        {
            var d = AppDomain.CurrentDomain;
            UpdateInfo found = null;
            using (var done = new ManualResetEventSlim())
            {
                Updater.Checked += (info, asked) => { found = info; done.Set(); };
                Updater.CheckAsync(true);
                if (!done.Wait(20000)) return;
            }
            d.SetData("offered", found == null ? "nothing (" + Updater.LastError + ")" : found.Version);
            if (found == null) return;
            // never install over anything but the copy
            if (Updater.ExePath != (string)d.GetData("exe")) { d.SetData("result", "ExePath is " + Updater.ExePath); return; }
            // Cancelled once the whole file is in: a good download is past the last cancellation point
            // then, and a refused one stops instead of waiting 20 s to retry.
            var cts = new CancellationTokenSource();
            d.SetData("result", Updater.DownloadAndInstall(found, p => { if (p >= 1) cts.Cancel(); }, cts.Token));
        }

        [Fact]  // J29: Check for Updates offers the feed's 1.18.0; Install swaps it in and keeps the old exe as .old
        public void Check_OffersNewerVersion_InstallSwapsExeKeepingOld()
        {
            WithFeed(json => json, exe =>
            {
                var r = UpdateCopyIn(exe);
                Assert.Equal(("1.18.0", ""), r);
                Assert.Equal(File.ReadAllBytes(FeedExe), File.ReadAllBytes(exe));
                Assert.Equal("1.18.0", FileVersionInfo.GetVersionInfo(exe).ProductVersion);
                Assert.Equal("UpdateHost", AssemblyName.GetAssemblyName(exe + ".old").Name);
                Assert.False(File.Exists(exe + ".new"));
            });
        }

        [Fact]  // J29: a download that doesn't match the feed (checksum, version inside) never replaces the exe
        public void Check_And_Install_RefuseWhatDoesntMatchTheFeed()
        {
            var cases = new (string Pattern, string Value, string Offered, string Result)[]
            {
                ("\"sha256\": \"[^\"]*\"", "\"sha256\": \"" + new string('0', 64) + "\"", "1.18.0", "Cancelled."),   // the checksum's RETRY, then cancelled
                ("\"version\": \"[^\"]*\"", "\"version\": \"1.19.0\"", "1.19.0", "The downloaded file says it's version 1.18.0, not 1.19.0."),
            };
            foreach (var c in cases)
                WithFeed(json => Regex.Replace(json, c.Pattern, c.Value), exe =>
                {
                    Assert.Equal((c.Offered, c.Result), UpdateCopyIn(exe));
                    Assert.Equal("UpdateHost", AssemblyName.GetAssemblyName(exe).Name);
                    Assert.False(File.Exists(exe + ".old") || File.Exists(exe + ".new"));
                });
        }

        [Fact]  // the version rule: numbers compare as numbers, a leading v is allowed, a suffixed version is never newer
        public void IsNewer_ComparesNumbers()
        {
            Assert.True(Updater.IsNewer("1.10.0", "1.9.0"));
            Assert.True(Updater.IsNewer("v2", "1.17.0"));
            Assert.False(Updater.IsNewer("1.18.0-beta", "1.17.0"));
            Assert.False(Updater.IsNewer("1.17.0", "1.17.0"));
        }
    }
}
