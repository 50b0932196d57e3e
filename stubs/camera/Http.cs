// Part of the stand-in camera for tests (see StandInCamera.cs): a small HTTP/1.1 server on a
// TcpListener with Basic and Digest login, keep-alive, streamed answers, and a "reboot" that drops
// every open connection and listens again (possibly on a new address).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace StandInCamera
{
    public class Req
    {
        public string Method = "", Target = "", Path = "", Query = "", User = "", Remote = "";
        public bool Admin;
        public List<KeyValuePair<string, string>> Args = new List<KeyValuePair<string, string>>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        public Stream Out;
        public bool Has(string k) => Args.Any(a => a.Key == k);
        public string Arg(string k, string def = null) { foreach (var a in Args) if (a.Key == k) return a.Value; return def; }
        public int Int(string k, int def) => int.TryParse(Arg(k), out int v) ? v : def;
    }

    public class Resp
    {
        public int Status = 200;
        public string Type = "text/plain";
        public byte[] Body = new byte[0];
        public bool Streamed;                    // the handler wrote everything itself
        public Action After;                      // runs once the answer is sent (reboot)
        public static Resp Text(string s, int status = 200) => new Resp { Status = status, Body = Encoding.GetEncoding("ISO-8859-1").GetBytes(s) };
        public static Resp Html(string s) => new Resp { Type = "text/html", Body = Encoding.UTF8.GetBytes(s) };
        public static Resp Bytes(byte[] b, string type) => new Resp { Type = type, Body = b };
    }

    public static class Http
    {
        public const string Realm = "StandIn Camera";
        static TcpListener _listener;
        static readonly HashSet<TcpClient> _open = new HashSet<TcpClient>();
        static readonly HashSet<string> _nonces = new HashSet<string>();
        public static Func<Req, Resp> Handler;
        public static Func<string, string> PasswordOf;   // user -> password, null if no such user
        public static bool DigestOnly;

        public static void Listen(string ip, int port)
        {
            var l = new TcpListener(IPAddress.Parse(ip), port);
            l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            l.Start();
            _listener = l;
            new Thread(() => Accept(l)) { IsBackground = true, Name = "accept" }.Start();
            Console.Out.WriteLine("listening " + ip + ":" + port);
            Console.Out.Flush();
        }

        /// <summary>Stops listening and drops every open connection (the camera goes down).</summary>
        public static void Drop()
        {
            try { _listener?.Stop(); } catch { }
            lock (_open) { foreach (var c in _open) try { c.Client.Close(0); c.Close(); } catch { } _open.Clear(); }
        }

        static void Accept(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); } catch { return; }
                lock (_open) _open.Add(c);
                new Thread(() => Serve(c)) { IsBackground = true, Name = "conn" }.Start();
            }
        }

        static void Serve(TcpClient c)
        {
            string remote = "";
            try
            {
                c.NoDelay = true;
                remote = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString();
                var ns = c.GetStream();
                var inp = new BufferedStream(ns, 8192);
                while (true)
                {
                    var req = ReadHead(inp);
                    if (req == null) break;
                    req.Out = ns; req.Remote = remote;
                    bool close = req.Headers.TryGetValue("Connection", out var cn) && cn.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool expect = req.Headers.TryGetValue("Expect", out var ex) && ex.IndexOf("100", StringComparison.Ordinal) >= 0;
                    string challenge;
                    bool ok = Authorize(req, out challenge);
                    if (!ok || (req.Path.StartsWith("/admin") && !req.Admin))
                    {
                        var r401 = Resp.Text("401 Unauthorized - " + (ok ? "this needs an admin user" : "log in") + "\n", 401);
                        // The body (if any) is not read; with Expect: 100-continue it never comes.
                        bool hasBody = req.Headers.ContainsKey("Content-Length") && req.Headers["Content-Length"] != "0" || req.Headers.ContainsKey("Transfer-Encoding");
                        if (hasBody && !expect) ReadBody(inp, req);
                        Write(ns, r401, close || (hasBody && expect), challenge);
                        Camera.WebLog(remote, req, 401);
                        if (close || (hasBody && expect)) break;
                        continue;
                    }
                    if (expect) { var b = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"); ns.Write(b, 0, b.Length); }
                    ReadBody(inp, req);
                    Resp resp;
                    try { resp = Handler(req); }
                    catch (IOException) { throw; }
                    catch (Exception e) { resp = Resp.Text("ERR: internal error: " + e.Message + "\n", 500); }
                    if (resp.Streamed) break;
                    Camera.WebLog(remote, req, resp.Status);
                    Write(ns, resp, close, null);
                    resp.After?.Invoke();
                    if (close) break;
                }
            }
            catch { }
            finally
            {
                lock (_open) _open.Remove(c);
                try { c.Close(); } catch { }
            }
        }

        static string Line(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                if (b == '\n') return sb.ToString().TrimEnd('\r');
                sb.Append((char)b);
                if (sb.Length > 16384) throw new IOException("line too long");
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        static Req ReadHead(Stream s)
        {
            string first;
            do { first = Line(s); if (first == null) return null; } while (first.Length == 0);
            var parts = first.Split(' ');
            if (parts.Length < 2) return null;
            var r = new Req { Method = parts[0].ToUpperInvariant(), Target = parts[1] };
            string h;
            while (!string.IsNullOrEmpty(h = Line(s)))
            {
                int i = h.IndexOf(':');
                if (i > 0) r.Headers[h.Substring(0, i).Trim()] = h.Substring(i + 1).Trim();
            }
            string t = r.Target;
            if (t.StartsWith("http://")) { int p = t.IndexOf('/', 7); t = p < 0 ? "/" : t.Substring(p); }
            int q = t.IndexOf('?');
            r.Path = Uri.UnescapeDataString(q < 0 ? t : t.Substring(0, q));
            r.Query = q < 0 ? "" : t.Substring(q + 1);
            foreach (var a in r.Query.Split('&'))
            {
                if (a.Length == 0) continue;
                int e = a.IndexOf('=');
                string k = e < 0 ? a : a.Substring(0, e), v = e < 0 ? "" : a.Substring(e + 1);
                r.Args.Add(new KeyValuePair<string, string>(Unesc(k), Unesc(v)));
            }
            return r;
        }

        static string Unesc(string s) { try { return Uri.UnescapeDataString(s.Replace('+', ' ')); } catch { return s; } }

        static void ReadBody(Stream s, Req r)
        {
            if (r.Headers.TryGetValue("Transfer-Encoding", out var te) && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var ms = new MemoryStream();
                while (true)
                {
                    string l = Line(s); if (l == null) break;
                    int n = Convert.ToInt32(l.Split(';')[0].Trim(), 16);
                    // Trailer lines after the last chunk are read and dropped, not added to
                    // Headers.
                    if (n == 0) { while (!string.IsNullOrEmpty(Line(s))) { } break; }
                    var b = ReadN(s, n); ms.Write(b, 0, b.Length); Line(s);
                }
                r.Body = ms.ToArray();
            }
            else if (r.Headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out int len) && len > 0)
                r.Body = ReadN(s, len);
        }

        static byte[] ReadN(Stream s, int n)
        {
            var b = new byte[n]; int got = 0;
            while (got < n) { int k = s.Read(b, got, n - got); if (k <= 0) throw new IOException("short body"); got += k; }
            return b;
        }

        /// <summary>
        /// Only these five codes get a standard reason phrase; any other status goes out with the
        /// word Status.
        /// </summary>
        static string Reason(int s) => s == 200 ? "OK" : s == 401 ? "Unauthorized" : s == 404 ? "Not Found" : s == 400 ? "Bad Request" : s == 500 ? "Internal Server Error" : "Status";

        public static void Write(Stream ns, Resp r, bool close, string challenge)
        {
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(r.Status).Append(' ').Append(Reason(r.Status)).Append("\r\n");
            sb.Append("Server: StandInCamera\r\nCache-Control: no-cache\r\nContent-Type: ").Append(r.Type).Append("\r\n");
            sb.Append("Content-Length: ").Append(r.Body.Length).Append("\r\n");
            if (challenge != null) sb.Append(challenge);
            if (close) sb.Append("Connection: close\r\n");
            sb.Append("\r\n");
            var head = Encoding.ASCII.GetBytes(sb.ToString());
            ns.Write(head, 0, head.Length);
            ns.Write(r.Body, 0, r.Body.Length);
            ns.Flush();
        }

        /// <summary>Starts a streamed answer (no length; the connection closes when it ends).</summary>
        public static void StartStream(Stream ns, string type)
        {
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nServer: StandInCamera\r\nCache-Control: no-cache\r\nPragma: no-cache\r\nConnection: close\r\nContent-Type: " + type + "\r\n\r\n");
            ns.Write(head, 0, head.Length); ns.Flush();
        }

        // ---- login ----
        static string Md5(string s) { using (var m = MD5.Create()) return string.Concat(m.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2"))); }

        static string Challenge()
        {
            string nonce = Guid.NewGuid().ToString("N");
            lock (_nonces) { if (_nonces.Count > 5000) _nonces.Clear(); _nonces.Add(nonce); }
            if (DigestOnly)
                return "WWW-Authenticate: Digest realm=\"" + Realm + "\", qop=\"auth\", nonce=\"" + nonce + "\", opaque=\"" + Md5(Realm) + "\", algorithm=MD5\r\n";
            return "WWW-Authenticate: Basic realm=\"" + Realm + "\"\r\n";
        }

        static string G(Dictionary<string, string> p, string k) => p.TryGetValue(k, out var v) ? v : "";

        static bool Authorize(Req r, out string challenge)
        {
            challenge = Challenge();
            if (!r.Headers.TryGetValue("Authorization", out var a)) return false;
            if (a.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) && !DigestOnly)
            {
                string up;
                try { up = Encoding.UTF8.GetString(Convert.FromBase64String(a.Substring(6).Trim())); } catch { return false; }
                int i = up.IndexOf(':'); if (i < 0) return false;
                string user = up.Substring(0, i), pw = PasswordOf(user);
                if (pw == null || pw != up.Substring(i + 1)) return false;
                r.User = user; r.Admin = user == "admin"; return true;
            }
            if (a.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
            {
                var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(a.Substring(7), @"(\w+)\s*=\s*(""([^""]*)""|[^,\s]*)"))
                    p[m.Groups[1].Value] = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[2].Value;
                string user = p.TryGetValue("username", out var u) ? u : "", pw = PasswordOf(user);
                if (pw == null || !p.ContainsKey("nonce") || !p.ContainsKey("response")) return false;
                bool known; lock (_nonces) known = _nonces.Contains(p["nonce"]);
                if (!known) return false;
                string ha1 = Md5(user + ":" + Realm + ":" + pw), ha2 = Md5(r.Method + ":" + (p.TryGetValue("uri", out var uri) ? uri : r.Target));
                string want = p.TryGetValue("qop", out var qop) && qop.Length > 0
                    ? Md5(ha1 + ":" + p["nonce"] + ":" + G(p, "nc") + ":" + G(p, "cnonce") + ":" + qop + ":" + ha2)
                    : Md5(ha1 + ":" + p["nonce"] + ":" + ha2);
                if (!string.Equals(want, p["response"], StringComparison.OrdinalIgnoreCase)) return false;
                r.User = user; r.Admin = user == "admin"; return true;
            }
            return false;
        }
    }
}
