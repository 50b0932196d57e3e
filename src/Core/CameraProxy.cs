using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MxScout.Core
{
    /// <summary>
    /// A small local web proxy for one camera. The camera's device web pages are full of absolute
    /// links to the camera's own address which would open from this PC's real network and hit some
    /// other device. This proxy serves on 127.0.0.1, fetches from the camera with the camera's saved
    /// login already attached, and rewrites the camera's own addresses in text pages so they come
    /// back through the proxy. Plain HTTP only.
    /// </summary>
    public class CameraProxy : IDisposable
    {
        private static readonly ConcurrentDictionary<string, CameraProxy> _byCamera = new ConcurrentDictionary<string, CameraProxy>();

        /// <summary>Local web address of this camera's proxy - starts it if it isn't running.</summary>
        public static string UrlFor(Camera cam, string path = "/")
        {
            // AddOrUpdate may run either factory more than once when two callers race, so a proxy
            // can be built and never stored. An existing proxy is reused only while it is running
            // and still matches the camera's host, port and login.
            var proxy = _byCamera.AddOrUpdate(cam.Id, id => new CameraProxy(cam), (id, old) =>
                (old._stopped || old._auth != MakeAuth(cam) || old._cam.Host != cam.Host || old._cam.Port != cam.Port) ? Replace(old, cam) : old);
            // Every handed-out URL counts as use, so the idle timer does not stop a proxy the user
            // is about to open.
            proxy._lastUse = DateTime.Now;
            return proxy.BaseUrl + (path.StartsWith("/") ? path : "/" + path);
        }

        /// <summary>This proxy follows current settings: replace it when address/port/login changed (otherwise
        /// requests keep going to the old address and fail).</summary>
        private static CameraProxy Replace(CameraProxy old, Camera cam)
        {
            old.Dispose();
            return new CameraProxy(cam);
        }

        /// <summary>Stop every camera's local web proxy.</summary>
        public static void StopAll()
        {
            foreach (var p in _byCamera.Values) p.Dispose();
            _byCamera.Clear();
        }

        private readonly Camera _cam;
        private readonly TcpListener _listener;
        public int Port { get; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }
        private DateTime _lastUse = DateTime.Now;

        /// <summary>The login attached to the camera's requests, as an "Authorization" header value ("" when the camera has no login).</summary>
        private static string MakeAuth(Camera cam)
        {
            return string.IsNullOrEmpty(cam.User) ? "" : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(
                cam.User + ":" + Secrets.Unprotect(cam.PasswordProtected)));
        }
        private readonly string _auth;
        private volatile bool _stopped;
        private readonly Timer _idle;

        private CameraProxy(Camera cam)
        {
            _cam = cam;
            _auth = MakeAuth(cam);
            // Port 0 lets the OS choose a free port. Binding to Loopback keeps the relay reachable
            // only from this PC.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // Each proxy has its own background accept thread, so it never keeps the process alive
            // at exit.
            new Thread(() => AcceptLoop(_listener)) { IsBackground = true, Name = "Camera relay " + cam.Display }.Start();
            // shut down proxies that haven't been used for a while - there can be a LOT of cameras and
            // each one keeps a thread waiting around forever otherwise.
            _idle = new Timer(_ => { if ((DateTime.Now - _lastUse).TotalMinutes > 30) Dispose(); }, null, 60000, 60000);
        }

        public void Dispose()
        {
            // This can be reached from the idle timer, from Replace and from StopAll. The _stopped
            // flag makes repeat calls do nothing.
            if (_stopped) return;
            _stopped = true;
            try { _listener.Stop(); } catch { }
            try { _idle.Dispose(); } catch { }
        }
        private void AcceptLoop(TcpListener listener)
        {
            while (!_stopped)
            {
                TcpClient client;
                // Stopping the listener makes AcceptTcpClient throw, which is the only way this
                // loop leaves a blocking wait.
                try { client = listener.AcceptTcpClient(); } catch { break; }
                _lastUse = DateTime.Now;
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>One browsing connection: forwards request, then readhead, then stream with camera addresses rewritten (text only).</summary>
        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 30000;
                    var browser = client.GetStream();
                    byte[] extra;
                    // read request head (may be larger than one read)
                    string head = ReadHead(browser, out extra);
                    // Null means the browser closed the connection or sent a head over 64 KiB
                    // before the blank line. Nothing is forwarded.
                    if (head == null) return;
                    var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var req = new StringBuilder();
                    req.Append(lines[0]).Append("\r\n");
                    long contentLen = 0;
                    string host = null, origin = null;
                    for (int i = 1; i < lines.Length; i++)
                    {
                        var line = lines[i];
                        if (line.Length == 0) continue;
                        int c = line.IndexOf(':');
                        var name = c > 0 ? line.Substring(0, c).Trim().ToLowerInvariant() : "";
                        if (name == "host") host = line.Substring(c + 1).Trim();
                        if (name == "origin") origin = line.Substring(c + 1).Trim();
                        if (name == "host" || name == "authorization" || name == "connection" || name == "proxy-connection"
                            || name == "keep-alive" || name == "accept-encoding" || name == "origin" || name == "referer")
                            continue;   // rewrite host/login; keep it simple (no compression); drop things that aren't the camera's
                        // If the value fails to parse, contentLen becomes 0 and no body is
                        // forwarded beyond bytes already read.
                        if (name == "content-length") long.TryParse(line.Substring(c + 1).Trim(), out contentLen);
                        req.Append(line).Append("\r\n");
                    }
                    // The relay attaches the saved login, so it serves only requests addressed to
                    // itself (Host is its own 127.0.0.1:port, not some name that resolves here) and,
                    // when they carry an Origin, only those from its own pages. Any other web page
                    // is refused.
                    if (!string.Equals(host, "127.0.0.1:" + Port, StringComparison.OrdinalIgnoreCase)
                        || (origin != null && !string.Equals(origin, BaseUrl, StringComparison.OrdinalIgnoreCase)))
                    {
                        var refused = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        browser.Write(refused, 0, refused.Length);
                        return;
                    }
                    // The port is left out of Host for 80 or unset, matching what a browser sends
                    // to the camera directly.
                    string hostPort = _cam.Port == 80 || _cam.Port <= 0 ? _cam.Host : _cam.Host + ":" + _cam.Port;
                    req.Append("Host: ").Append(hostPort).Append("\r\n");
                    if (_auth.Length > 0) req.Append("Authorization: ").Append(_auth).Append("\r\n");
                    // Connection: close lets the camera end the response by closing, so each
                    // browser connection carries exactly one request.
                    req.Append("Connection: close\r\n\r\n");

                    using (var cam = new TcpClient())
                    {
                        cam.Connect(_cam.Host, _cam.Port <= 0 ? 80 : _cam.Port);
                        // A camera that stops answering mid-request ends the read instead of
                        // holding this thread and both sockets forever.
                        cam.ReceiveTimeout = 30000;
                        var camStream = cam.GetStream();
                        // Latin-1 maps every byte 0-255 to one char and back, so header bytes pass
                        // through unchanged.
                        var reqBytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(req.ToString());
                        camStream.Write(reqBytes, 0, reqBytes.Length);
                        // Body bytes read together with the head are already sent, so they come
                        // off the remaining Content-Length.
                        if (extra.Length > 0) { camStream.Write(extra, 0, extra.Length); contentLen -= extra.Length; }
                        // request body (POSTs) - exactly Content-Length bytes, then the camera starts answering
                        var body = new byte[64 * 1024];
                        while (contentLen > 0)
                        {
                            // Reading at most the remaining length stops this from waiting for
                            // bytes the browser will never send.
                            int n = browser.Read(body, 0, (int)Math.Min(body.Length, contentLen));
                            if (n <= 0) break;
                            camStream.Write(body, 0, n);
                            contentLen -= n;
                        }

                        string respHead = ReadHead(camStream, out extra);
                        if (respHead == null) return;
                        var ctype = HeaderValue(respHead, "content-type").ToLowerInvariant();
                        bool textual = ctype.Contains("html") || ctype.Contains("javascript") || ctype.Contains("css") || ctype.Contains("text/plain");
                        respHead = RewriteHead(respHead);
                        long clen = -1; long.TryParse(HeaderValue(respHead, "content-length"), out clen);
                        bool chunkedOut = respHead.ToLowerInvariant().Contains("transfer-encoding: chunked");
                        // Only uncompressed, non-chunked text up to 8 MiB is buffered. A missing
                        // Content-Length (clen -1) counts as small and is read until the camera
                        // closes.
                        if (textual && !chunkedOut && (clen < 0 || clen < 8 * 1024 * 1024) && HeaderValue(respHead, "content-encoding").Length == 0)
                        {
                            // small text page: rewrite the whole thing, honest Content-Length
                            var page = new MemoryStream();
                            page.Write(extra, 0, extra.Length);
                            int m;
                            // Buffering stops once 8 MiB is held. Anything the camera sends after
                            // that is not forwarded.
                            while (page.Length < 8 * 1024 * 1024 && (m = camStream.Read(body, 0, body.Length)) > 0)
                                page.Write(body, 0, m);
                            var enc = Encoding.GetEncoding("ISO-8859-1");
                            // Latin-1 again, so non-ASCII bytes (UTF-8 text included) survive the
                            // string round trip while only ASCII addresses change.
                            var text = RewriteText(enc.GetString(page.ToArray()));
                            var rewritten = enc.GetBytes(text);
                            respHead = SetHeader(respHead, "Content-Length", rewritten.Length.ToString());
                            var hb = enc.GetBytes(respHead + "\r\n\r\n");
                            browser.Write(hb, 0, hb.Length);
                            browser.Write(rewritten, 0, rewritten.Length);
                            _lastUse = DateTime.Now;
                            return;
                        }
                        // pass through as-is (large files, anything chunked or compressed)
                        var headBytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(respHead + "\r\n\r\n");
                        browser.Write(headBytes, 0, headBytes.Length);
                        if (extra.Length > 0) browser.Write(extra, 0, extra.Length);
                        int n2;
                        // Streams until the camera closes (it was asked to close) or the proxy is
                        // stopped.
                        while (!_stopped && (n2 = camStream.Read(body, 0, body.Length)) > 0)
                        { browser.Write(body, 0, n2); _lastUse = DateTime.Now; }
                    }
                }
                catch { }
            }
        }

        // ----------------------------------------------------------- rewriting

        /// <summary>Every way this camera's own address can be written in its pages (http/https or scheme-relative,
        /// with the port and, on default ports, without it) - these must come back through this proxy.</summary>
        public string[] CameraOrigins()
        {
            string host = _cam.Host;
            int port = _cam.Port <= 0 ? 80 : _cam.Port;
            var origins = new System.Collections.Generic.List<string>();
            foreach (string scheme in new[] { "http://", "https://" })
            {
                origins.Add(scheme + host + ":" + port);
                // On default ports pages often omit the port, so both forms must be matched.
                if (port == 80 || port == 443) origins.Add(scheme + host);
            }
            // Scheme-relative links ("//host") are matched too.
            origins.Add("//" + host + ":" + port);
            if (port == 80) origins.Add("//" + host);
            return origins.ToArray();
        }
        /// <summary>Replace the camera's own addresses (host, with or without port, any scheme) with the local proxy address.
        /// The word-boundary guard stops "http://camera10" matching inside "http://camera101".</summary>
        public string RewriteText(string t)
        {
            var baseUrl = BaseUrl.TrimEnd('/');
            foreach (var origin in CameraOrigins())
            {
                var replacement = origin.StartsWith("//") ? baseUrl.Substring(baseUrl.IndexOf("//")) : baseUrl;
                // The lookahead stops "cam:8080" matching when only "cam:80" is the origin, and
                // "cam1" matching inside "cam10". The "$" in the replacement is doubled so Regex
                // does not read it as a group reference.
                t = System.Text.RegularExpressions.Regex.Replace(t, System.Text.RegularExpressions.Regex.Escape(origin) + "(?![\\w\\.:-])",
                    replacement.Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            return t;
        }
        /// <summary>Keep-alive out (Connection: close), Location/refresh headers rewritten so redirects stay in the proxy.</summary>
        private string RewriteHead(string head)
        {
            var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var sb = new StringBuilder(lines[0]);
            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                int c = line.IndexOf(':');
                var name = c > 0 ? line.Substring(0, c).Trim().ToLowerInvariant() : "";
                if (name == "connection" || name == "keep-alive") continue;
                // Only redirect-style headers are rewritten. Other headers, such as Set-Cookie
                // domains, pass through unchanged.
                if (name == "location" || name == "content-location" || name == "refresh") line = RewriteText(line);
                sb.Append("\r\n").Append(line);
            }
            // This matches the one-request-per-connection handling in Serve. Keep-alive headers
            // from the camera were removed above.
            sb.Append("\r\nConnection: close");
            return sb.ToString();
        }

        private static string HeaderValue(string head, string name)
        {
            foreach (var line in head.Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                int c = line.IndexOf(':');
                if (c > 0 && line.Substring(0, c).Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) return line.Substring(c + 1).Trim();
            }
            return "";
        }
        private static string SetHeader(string head, string name, string value)
        {
            // Index 0 is the status line and is always kept, even if it contains a colon.
            var kept = head.Split(new[] { "\r\n" }, StringSplitOptions.None)
                .Where((l, i) => i == 0 || !(l.IndexOf(':') > 0 && l.Substring(0, l.IndexOf(':')).Trim().Equals(name, StringComparison.OrdinalIgnoreCase)));
            // The header is appended at the end. The result has no trailing CRLF; callers add
            // "\r\n\r\n".
            return string.Join("\r\n", kept) + "\r\n" + name + ": " + value;
        }
        /// <summary>Read until "\r\n\r\n". Returns the head in Latin-1; any body bytes already read are returned as <paramref name="extra"/>.</summary>
        private static string ReadHead(Stream s, out byte[] extra)
        {
            extra = new byte[0];
            var ms = new MemoryStream();
            var buf = new byte[8192];
            // A head of 64 KiB or more is given up on (null) rather than buffered without bound.
            while (ms.Length < 64 * 1024)
            {
                int n = s.Read(buf, 0, buf.Length);
                if (n <= 0) return null;
                ms.Write(buf, 0, n);
                var total = ms.GetBuffer();
                // The scan restarts from the start after each read, so a terminator split across
                // two reads is still found.
                for (int i = 3; i < ms.Length; i++)
                    if (total[i - 3] == 13 && total[i - 2] == 10 && total[i - 1] == 13 && total[i] == 10)
                    {
                        extra = new byte[ms.Length - (i + 1)];
                        Array.Copy(total, i + 1, extra, 0, extra.Length);
                        // i-3 is where the terminator's first CR sits, so the returned head
                        // excludes the blank line.
                        return Encoding.GetEncoding("ISO-8859-1").GetString(total, 0, i - 3);
                    }
            }
            return null;
        }
    }
}
