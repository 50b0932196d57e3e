using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace MxScout.Tests
{
    /// <summary>Starts one stand-in camera (stubs/camera, built beforehand) for a test and kills it on
    /// Dispose. Run tests inside the test LAN (stubs/testlan.sh).</summary>
    public sealed class StandIn : IDisposable
    {
        public string Ip;
        public int Port;
        public string Mac;
        private Process _proc;
        private readonly StringBuilder _err = new StringBuilder();

        public static StandIn Start(string ip, string name = "Cam", string mac = null, string password = "meinsm",
                                    int port = 80, bool digest = false, string record = null)
        {
            if (mac == null)
            {
                // the address's last byte under 00:03:C5, as the camera itself does (198.18.0.11 -> 00:03:C5:00:00:11)
                int last = int.Parse(ip.Substring(ip.LastIndexOf('.') + 1));
                mac = "00:03:C5:00:00:" + (last < 100 ? last.ToString("D2") : last.ToString("X2"));
            }
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (root != null && !Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            if (root == null) throw new InvalidOperationException("stubs/ not found above " + AppDomain.CurrentDomain.BaseDirectory);
            string exe = Path.Combine(root, "stubs", "camera", "bin", "StandInCamera.exe");
            string args = Q(exe) + " --ip " + ip + " --port " + port + " --name " + Q(name) + " --mac " + mac + " --password " + Q(password)
                        + (digest ? " --digest" : "") + (record != null ? " --record " + Q(record) : "");
            var s = new StandIn { Ip = ip, Port = port, Mac = mac };
            var psi = new ProcessStartInfo("mono", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, CreateNoWindow = true };
            var ready = new ManualResetEventSlim();
            s._proc = new Process { StartInfo = psi };
            s._proc.OutputDataReceived += (o, e) => { if (e.Data != null && e.Data.StartsWith("listening")) ready.Set(); };
            // The handler runs on another thread, and the text is read at the failure path below,
            // so both sides take the lock.
            s._proc.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (s._err) s._err.AppendLine(e.Data); };
            s._proc.Start();
            s._proc.BeginOutputReadLine(); s._proc.BeginErrorReadLine();
            var sw = Stopwatch.StartNew();
            // Polls every 100 ms and gives up once the process has exited or 15 seconds have
            // passed.
            while (!ready.Wait(100))
                if (s._proc.HasExited || sw.Elapsed.TotalSeconds > 15)
                {
                    // The process is killed before throwing, so a camera that hangs is not left
                    // running.
                    s.Dispose();
                    string err; lock (s._err) err = s._err.ToString();
                    throw new InvalidOperationException("The stand-in camera at " + ip + ":" + port + " didn't start: " + err);
                }
            return s;
        }

        /// <summary>
        /// Wraps the argument in double quotes and escapes any inner quote with a backslash: a"b
        /// becomes "a\"b".
        /// </summary>
        private static string Q(string a) => "\"" + a.Replace("\"", "\\\"") + "\"";

        public void Dispose()
        {
            // Errors are swallowed; for example, the process may exit between the HasExited check
            // and Kill.
            try { if (_proc != null && !_proc.HasExited) { _proc.Kill(); _proc.WaitForExit(5000); } } catch { }
            try { _proc?.Dispose(); } catch { }
            // Setting the field to null makes a second Dispose do nothing.
            _proc = null;
        }
    }

    /// <summary>A temporary HOME (settings, password store, Desktop) for this test process from now on.</summary>
    public static class TempHome
    {
        public static string Fresh(string tag)
        {
            string home = Path.Combine(Path.GetTempPath(), "mxscout-" + tag + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Use(home);
            return home;
        }

        public static void Use(string home)
        {
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        }
    }
}
