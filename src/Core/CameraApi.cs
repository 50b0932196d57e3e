using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MxScout.Core
{
    /// <summary>
    /// Plain HTTP requests to a camera. Nothing here throws: a request that gets no HTTP answer
    /// comes back as Status 0 with the reason in Error.
    /// </summary>
    public static class CameraApi
    {
        static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        static CameraApi()
        {
            // Mono allows 2 connections per host; a tile's video and sound already hold both, so
            // every other request to that camera would queue behind the streams.
            if (ServicePointManager.DefaultConnectionLimit < 64) ServicePointManager.DefaultConnectionLimit = 64;
            // Cameras don't know "Expect: 100-continue"; without this a POST waits for a reply
            // that never comes before sending its body.
            ServicePointManager.Expect100Continue = false;
        }

        /// <summary>"http://host" for port 80, else "http://host:port" - no trailing slash.</summary>
        public static string BaseUrl(string host, int port)
        {
            return port == 80 || port <= 0 ? "http://" + host : "http://" + host + ":" + port;
        }

        /// <summary>An unsent request with the login set: Basic sent up front, or Digest (which
        /// needs the camera's challenge first) when asked.</summary>
        public static HttpWebRequest MakeRequest(string host, int port, string path, string user, string pass, int timeoutMs, bool digest)
        {
            var uri = new Uri(BaseUrl(host, port) + (path.StartsWith("/") ? path : "/" + path));
            var req = (HttpWebRequest)WebRequest.Create(uri);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Proxy = null;           // cameras are reached directly, never through a proxy
            req.ServicePoint.ConnectionLimit = Math.Max(req.ServicePoint.ConnectionLimit, 64);
            if (!string.IsNullOrEmpty(user))
            {
                if (digest)
                {
                    var cc = new CredentialCache();
                    cc.Add(uri, "Digest", new NetworkCredential(user, pass ?? ""));
                    req.Credentials = cc;
                }
                else
                    req.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + (pass ?? "")));
            }
            return req;
        }

        /// <summary>GET a camera page with the login: Basic first, again with Digest when the
        /// camera's 401 asks for it.</summary>
        public static HttpResult Get(string host, int port, string pathAndQuery, string user, string pass, int timeoutMs, int maxBytes)
        {
            return Send(host, port, pathAndQuery, user, pass, timeoutMs, maxBytes, null);
        }

        /// <summary>GET any address without a login (a soft button's URL).</summary>
        public static HttpResult GetUrl(string absoluteUrl, int timeoutMs)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(absoluteUrl);
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.ServicePoint.ConnectionLimit = Math.Max(req.ServicePoint.ConnectionLimit, 64);
                return Run(req, 4 * 1024 * 1024, null);
            }
            catch (Exception e) { return new HttpResult { Error = e is WebException we ? Friendly(we) : e.Message }; }
        }

        /// <summary>The camera's remote configuration: all command lines go in ONE request, as a
        /// text/plain body, and the camera answers them in order as text.</summary>
        public static HttpResult RemoteConfig(string host, int port, string user, string pass, IEnumerable<string> commands, int timeoutMs)
        {
            var body = Latin1.GetBytes(string.Join("\n", commands) + "\n");
            return Send(host, port, "/admin/remoteconfig", user, pass, timeoutMs, 64 * 1024 * 1024, body);
        }

        /// <summary>One still picture, or null. <paramref name="err"/> says why for a person
        /// (empty with a picture).</summary>
        public static byte[] TrySnapshot(string host, int port, string user, string pass, out int status, out string err)
        {
            var r = Get(host, port, "/cgi-bin/image.jpg", user, pass, 8000, 8 * 1024 * 1024);
            status = r.Status;
            err = "";
            // Only a body that starts with the JPEG start marker counts as a picture.
            if (r.Ok && r.Body.Length > 4 && r.Body[0] == 0xFF && r.Body[1] == 0xD8) return r.Body;
            if (r.Status == 0) err = r.Error;
            else if (r.Ok) err = "The camera didn't send a picture";
            else err = "The camera answered " + r.Status;
            return null;
        }

        /// <summary>The facts on the camera's /control/camerainfo page. Never null; what the page
        /// doesn't say stays "".</summary>
        public static CameraInfo ReadInfo(string host, int port, string user, string pass)
        {
            var info = new CameraInfo();
            var r = Get(host, port, "/control/camerainfo", user, pass, 8000, 1024 * 1024);
            if (!r.Ok) return info;
            foreach (string line in HtmlToText(r.Text).Split('\n'))
            {
                // "Key: value", "Key=value" or "Key<tab>value" - the page is a table of facts.
                var m = Regex.Match(line, @"^\s*([^:=\t]+?)\s*[:=\t]\s*(.+?)\s*$");
                if (!m.Success) continue;
                string k = m.Groups[1].Value.ToLowerInvariant(), v = m.Groups[2].Value.Trim();
                if (v.Length == 0) continue;
                if (k.Contains("mac") || k.Contains("ethernet") || k.Contains("hardware address")) { if (info.Mac.Length == 0) info.Mac = Net.NormalizeMac(v); }
                else if (k.Contains("factory")) info.FactoryIp = v;
                else if (k.Contains("model") || k.Contains("type")) info.Model = v;
                else if (k.Contains("firmware") || k.Contains("software") || k.Contains("version")) info.Firmware = v;
                else if (k.Contains("share") || k.Contains("file server") || k.Contains("fileserver") || k.Contains("recording")) info.RecordingShare = v;
                else if (k.Contains("name")) info.Name = v;
            }
            if (info.Mac.Length == 0)
            {
                // A MAC written anywhere on the page still counts.
                var m = Regex.Match(r.Text, @"\b[0-9A-Fa-f]{2}([:-])[0-9A-Fa-f]{2}(\1[0-9A-Fa-f]{2}){4}\b");
                if (m.Success) info.Mac = Net.NormalizeMac(m.Value);
            }
            return info;
        }

        /// <summary>A short text for a person about why a request failed.</summary>
        public static string Friendly(WebException e)
        {
            if (e.Response is HttpWebResponse hr)
            {
                int code = (int)hr.StatusCode;
                return code == 401 ? "Wrong user name or password (401)"
                     : code == 403 ? "Not allowed for this user (403)"
                     : code == 404 ? "The camera doesn't have this page (404)"
                     : "The camera answered " + code;
            }
            switch (e.Status)
            {
                case WebExceptionStatus.Timeout: return "No answer (timed out)";
                case WebExceptionStatus.ConnectFailure: return "Can't connect - camera off or unreachable";
                case WebExceptionStatus.NameResolutionFailure: return "Unknown camera name";
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.KeepAliveFailure: return "The camera closed the connection";
                case WebExceptionStatus.RequestCanceled: return "Cancelled";
                default: return e.Message;
            }
        }

        /// <summary>The text of a camera page, one line per line of the page. Plain text comes back
        /// as it is (tabs kept), apart from the line ends.</summary>
        public static string HtmlToText(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            string t = html.Replace("\r\n", "\n").Replace('\r', '\n');
            if (!Regex.IsMatch(t, @"<\s*(html|head|body|br|p|pre|div|table|tr|td|h\d|title|a|b|span|li|font)\b[^>]*>", RegexOptions.IgnoreCase))
                return t;
            t = Regex.Replace(t, @"<(script|style|head)\b.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            t = Regex.Replace(t, @"<!--.*?-->", "", RegexOptions.Singleline);
            // Outside <pre> the page's own line breaks are just spaces; the tags make the lines.
            var sb = new StringBuilder();
            int at = 0;
            foreach (Match m in Regex.Matches(t, @"<pre\b[^>]*>(.*?)</pre\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                sb.Append(Regex.Replace(t.Substring(at, m.Index - at), @"[ \t\n]+", " "));
                sb.Append('\n').Append(m.Groups[1].Value).Append('\n');
                at = m.Index + m.Length;
            }
            sb.Append(Regex.Replace(t.Substring(at), @"[ \t\n]+", " "));
            t = sb.ToString();
            t = Regex.Replace(t, @"<\s*br\s*/?\s*>", "\n", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"</?\s*(p|div|tr|li|h\d|table|title|ul|ol|dt|dd)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"</\s*t[dh]\s*>", "\t", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"<[^>]*>", "");
            t = WebUtility.HtmlDecode(t);
            // The tags leave empty lines between the page's items; only the text lines are kept.
            return string.Join("\n", t.Split('\n').Select(l => l.Trim(' ', '\t', '\u00a0')).Where(l => l.Length > 0));
        }

        // ---------------------------------------------------------------- the request itself

        static HttpResult Send(string host, int port, string path, string user, string pass, int timeoutMs, int maxBytes, byte[] body)
        {
            try
            {
                var r = Run(MakeRequest(host, port, path, user, pass, timeoutMs, false), maxBytes, body);
                // Basic goes first; a camera that only takes Digest says so in its challenge.
                if (r.Status == 401 && !string.IsNullOrEmpty(user) && r.Authenticate.IndexOf("digest", StringComparison.OrdinalIgnoreCase) >= 0)
                    r = Run(MakeRequest(host, port, path, user, pass, timeoutMs, true), maxBytes, body);
                return r;
            }
            catch (Exception e) { return new HttpResult { Error = e is WebException we ? Friendly(we) : e.Message }; }
        }

        static HttpResult Run(HttpWebRequest req, int maxBytes, byte[] body)
        {
            HttpWebResponse resp;
            try
            {
                if (body != null)
                {
                    req.Method = "POST";
                    req.ContentType = "text/plain";
                    req.ContentLength = body.Length;
                    using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                // An HTTP error status is an answer too: its status, body and challenge are kept.
                resp = (HttpWebResponse)e.Response;
            }
            catch (WebException e) { return new HttpResult { Error = Friendly(e) }; }
            catch (Exception e) { return new HttpResult { Error = e.Message }; }

            using (resp)
            {
                var r = new HttpResult
                {
                    Status = (int)resp.StatusCode,
                    ContentType = resp.ContentType ?? "",
                    Server = resp.Headers["Server"] ?? "",
                    Authenticate = resp.Headers["WWW-Authenticate"] ?? "",
                };
                try
                {
                    using (var s = resp.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        // Read at most maxBytes; a longer answer is cut off there.
                        var buf = new byte[65536];
                        int n;
                        while (ms.Length < maxBytes && (n = s.Read(buf, 0, (int)Math.Min(buf.Length, maxBytes - ms.Length))) > 0)
                            ms.Write(buf, 0, n);
                        r.Body = ms.ToArray();
                    }
                }
                catch (Exception e)
                {
                    // The status came but the body broke off: no usable answer.
                    return new HttpResult { Error = e is WebException we ? Friendly(we) : e.Message };
                }
                return r;
            }
        }
    }
}
