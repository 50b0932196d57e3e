using System;
using System.IO;
using MxScout.Core;
using Xunit;

namespace MxScout.Tests
{
    /// <summary>CameraApi against the stand-in camera: Camera Properties' login test (J26), the
    /// logged-in relay (J27), the MAC a camera reports, and the failures a request can meet.</summary>
    public class CameraApiTests
    {
        public CameraApiTests()
        {
            // settings and the password store (Secrets) live under a temporary HOME
            TempHome.Fresh("capi");
        }

        static Camera Cam(StandIn s, string user = "admin", string pw = "meinsm")
            => new Camera { Name = "Cam", Host = s.Ip, Port = s.Port, User = user, PasswordProtected = Secrets.Protect(pw) };

        [Fact]  // J26: "Test Login" in Camera Properties
        public void TrySnapshot_RightAndWrongPassword()
        {
            using (var s = StandIn.Start("198.18.0.11"))
            {
                var jpg = CameraApi.TrySnapshot(s.Ip, s.Port, "admin", "meinsm", out int status, out string err);
                Assert.True(jpg != null && jpg[0] == 0xFF && jpg[1] == 0xD8, err);
                Assert.Equal((200, ""), (status, err));
                Assert.Null(CameraApi.TrySnapshot(s.Ip, s.Port, "admin", "wrong", out status, out err));
                Assert.Equal(401, status);
            }
        }

        [Fact]  // Basic first, Digest when the 401 asks for it - for GET and for the remote-config POST
        public void Get_DigestOnlyCamera_RefusedLogin_NoAnswer()
        {
            using (var s = StandIn.Start("198.18.0.12", digest: true))
            {
                var r = CameraApi.Get(s.Ip, s.Port, "/control/rcontrol?action=gettemp", "admin", "meinsm", 5000, 65536);
                Assert.True(r.Ok, r.Status + " " + r.Error);
                Assert.Contains("temperature", r.Text);
                var rc = CameraApi.RemoteConfig(s.Ip, s.Port, "admin", "meinsm", new[] { "help" }, 5000);
                Assert.True(rc.Ok, rc.Status + " " + rc.Error);
                Assert.Contains("#exec: help", rc.Text);

                // a refused login is an answer: status, challenge and body are kept
                r = CameraApi.Get(s.Ip, s.Port, "/control/camerainfo", "admin", "wrong", 5000, 65536);
                Assert.Equal(401, r.Status);
                Assert.Contains("Digest", r.Authenticate);
                Assert.NotEmpty(r.Body);
                // maxBytes cuts a longer answer
                Assert.Equal(100, CameraApi.Get(s.Ip, s.Port, "/cgi-bin/image.jpg", "admin", "meinsm", 5000, 100).Body.Length);
            }
            // nothing listens at .19: no HTTP answer, no exception
            var none = CameraApi.Get("198.18.0.19", 80, "/", "admin", "x", 3000, 1000);
            Assert.Equal(0, none.Status);
            Assert.NotEqual("", none.Error);
        }

        [Fact]  // CameraWatcher learns a camera's MAC through ReadInfo
        public void ReadInfo_MacAndFacts_EmptyWhenRefused()
        {
            using (var s = StandIn.Start("198.18.0.11", name: "Hall", mac: "00:03:C5:0A:0B:0C"))
            {
                var i = CameraApi.ReadInfo(s.Ip, s.Port, "admin", "meinsm");
                Assert.Equal(("00:03:C5:0A:0B:0C", "Hall", "10.10.11.12"), (i.Mac, i.Name, i.FactoryIp));
                Assert.NotEqual("", i.Model);
                Assert.Equal("", CameraApi.ReadInfo(s.Ip, s.Port, "admin", "wrong").Mac);
            }
        }

        [Fact]  // J27: the camera's page through the local relay, logged in, its own links pointing back at the relay
        public void Proxy_AddsLoginAndRewritesLinks()
        {
            using (var s = StandIn.Start("198.18.0.11"))
            {
                var before = Cam(s);
                before.Port = 8080;                            // a relay started before the port was changed in settings
                CameraProxy.UrlFor(before);
                var cam = Cam(s);
                cam.Id = before.Id;
                string url = CameraProxy.UrlFor(cam, "/admin/index.html");
                var r = CameraApi.GetUrl(url, 10000);         // no login of its own
                Assert.True(r.Ok, r.Status + " " + r.Error);
                string relay = url.Substring(0, url.IndexOf("/admin/"));
                Assert.Contains("href=\"" + relay + "/control/camerainfo\"", r.Text);
                Assert.DoesNotContain("http://" + s.Ip, r.Text);

                // Another web page (a foreign Origin) or another host name is refused; the relay's own page is served.
                int port = new Uri(url).Port;
                Func<string, string> statusOf = headers =>
                {
                    using (var c = new System.Net.Sockets.TcpClient("127.0.0.1", port))
                    {
                        var req = System.Text.Encoding.ASCII.GetBytes("GET /control/camerainfo HTTP/1.1\r\n" + headers + "\r\n\r\n");
                        c.GetStream().Write(req, 0, req.Length);
                        return new StreamReader(c.GetStream()).ReadLine();
                    }
                };
                Assert.Equal("HTTP/1.1 403 Forbidden", statusOf("Host: 127.0.0.1:" + port + "\r\nOrigin: http://example.test"));
                Assert.Equal("HTTP/1.1 403 Forbidden", statusOf("Host: example.test:" + port));
                Assert.Equal("HTTP/1.1 200 OK", statusOf("Host: 127.0.0.1:" + port + "\r\nOrigin: " + relay));
            }
        }
    }
}
