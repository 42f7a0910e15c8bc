using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GardeTix.Tests
{
    // A small HTTP server on 127.0.0.1 for the client tests: it echoes what it was sent.
    public sealed class TestHttp : IDisposable
    {
        public readonly string Url;
        private readonly HttpListener listener = new HttpListener();

        public TestHttp()
        {
            // Port 0 lets the system pick a free port. The probe is stopped so HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The prefix needs a trailing slash; Url is kept without one.
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(async () =>
            {
                // Requests are served one at a time, in the order they come.
                while (listener.IsListening)
                {
                    var ctx = await listener.GetContextAsync();
                    var req = ctx.Request;
                    string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                    if (req.Url.AbsolutePath == "/file")
                        ctx.Response.AddHeader("Content-Disposition", "attachment; filename=\"r.txt\"");
                    // Every reply sets sid=abc, which the client tests expect to find in their
                    // cookie jar.
                    ctx.Response.AddHeader("Set-Cookie", "sid=abc; path=/");
                    // The first line echoes the method, path, Cookie, X-A and Content-Type as
                    // received, and the body follows after '\n'.
                    byte[] reply = Encoding.UTF8.GetBytes(req.HttpMethod + " " + req.Url.PathAndQuery + " cookie=" + req.Headers["Cookie"]
                        + " x-a=" + req.Headers["X-A"] + " type=" + req.ContentType + "\n" + body);
                    ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    public class NetTests
    {
        // job 16
        [Fact]
        public async Task TcpRequest()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            var serve = Task.Run(() =>
            {
                using (var client = server.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var buff = new byte[64];
                    int n = stream.Read(buff, 0, buff.Length);
                    byte[] reply = Encoding.ASCII.GetBytes("re:" + Encoding.ASCII.GetString(buff, 0, n));
                    stream.Write(reply, 0, reply.Length);
                }
            });
            Assert.Equal("re:ping", Encoding.ASCII.GetString(EvnovexIo.TcpGet("127.0.0.1", port, Encoding.ASCII.GetBytes("ping"), 5)));
            await serve;
            server.Stop();
        }

        // job 27
        [Fact]
        public async Task HttpClientPagesJsonAndFiles()
        {
            using (var http = new TestHttp())
            {
                var wget = new EvnovexWget(http.Url + "/");
                // The first request has no cookie yet. X-A is sent with it and recorded in
                // EvnovexToHead, yet the POST below goes out with an empty X-A.
                Assert.StartsWith("GET /p?q=1 cookie= x-a=1", wget.GetPage("/p?q=1", null, "X-A=1"));
                Assert.Equal("sid=abc", wget.CookieJarStr);
                Assert.Equal("1", wget.EvnovexToHead["X-A"]);
                // Data makes the request a POST. The comma-separated pairs are form-encoded: the
                // space becomes %20 and the comma becomes &.
                string post = wget.GetPage("/p", "a=1 2,b=2");
                Assert.StartsWith("POST /p cookie=sid=abc x-a= type=application/x-www-form-urlencoded; charset=UTF-8\na=1%202&b=2", post);
                // Data already joined with '&' is sent as it is.
                Assert.EndsWith("\nv=1&w=2", wget.GetPage("/p", "v=1&w=2"));
                // Data that starts with '{' goes out as JSON with a charset.
                Assert.Contains("type=application/json; charset=UTF-8\n{\"j\":1}", wget.GetPage("/p", "{\"j\":1}"));
                // GetJson sends application/json without a charset.
                Assert.EndsWith("type=application/json\n{\"x\":1}", wget.GetJson("/j", "{\"x\":1}"));
                Assert.StartsWith("GET /a", await wget.GetPageAsync("/a"));
                // A full URL is accepted as well as a path relative to the base.
                Assert.StartsWith("POST /j", await wget.GetJsonAsync(http.Url + "/j", "{}"));

                string dir = Setup.TempDir();
                // The returned name comes from Content-Disposition; a reply without that header
                // gives null.
                Assert.Equal("r.txt", wget.DownloadFile(dir + "/d.bin", "/file"));
                Assert.StartsWith("GET /file", File.ReadAllText(dir + "/d.bin"));
                Assert.Null(wget.DownloadFile(dir + "/e.bin", "/other"));
                Assert.StartsWith("GET /b", Encoding.UTF8.GetString(await wget.DownloadBuffAsync("/b")));

                // Multipart: the form field k=v, then the bytes under the field fk with the file
                // name c.bin.
                string up = wget.UploadBuff(new byte[] { 65, 66 }, "/up", "k=v", null, "fk", "c.bin");
                Assert.Contains("type=multipart/form-data; boundary=", up);
                Assert.Contains("Content-Disposition: form-data; name=\"k\"\r\n\r\nv\r\n", up);
                Assert.Contains("name=\"fk\"; filename=\"c.bin\"\r\nContent-Type: application/octet-stream\r\n\r\nAB\r\n", up);
                File.WriteAllText(dir + "/f.txt", "file text");
                // UploadFile uses the field name Filedata and the file's own name. A missing file
                // gives null.
                Assert.Contains("name=\"Filedata\"; filename=\"f.txt\"\r\nContent-Type: application/octet-stream\r\n\r\nfile text", wget.UploadFile(dir + "/f.txt", "/up"));
                Assert.Null(wget.UploadFile(dir + "/none.txt", "/up"));
                Assert.Contains("filename=\"clientFile\"\r\nContent-Type: application/octet-stream\r\n\r\nplain words", wget.UploadText("plain words", "/up"));
                Assert.Contains("AB", await wget.UploadBuffAsync(new byte[] { 65, 66 }, "/up"));
            }
        }

        [Fact]
        public void HttpClientCookiesDebugAndHelpers()
        {
            using (var http = new TestHttp())
            {
                // A cookie string here is sent as it is, while a file path is where the jar is
                // saved and loaded from.
                Assert.Contains("cookie=pre=1", new EvnovexWget(http.Url, "pre=1").GetPage("/c"));
                string file = Setup.TempDir() + "/ck.txt";
                var first = new EvnovexWget(http.Url, file);
                // With DEBUG on, each requested URL is written to the file named by GetLogFile.
                first.DEBUG = true;
                Assert.Contains("cookie= ", first.GetPage("/c1"));
                Assert.Equal("sid=abc", File.ReadAllText(file));
                Assert.Contains(http.Url + "/c1", File.ReadAllText(first.GetLogFile()));
                // A new client on the same file sends the cookie saved by the first one.
                Assert.Contains("cookie=sid=abc ", new EvnovexWget(http.Url, file).GetPage("/c2"));
                Assert.True(EvnovexSys.IsOnline(http.Url + "/"));
            }
            // Nothing listens on this port here, so the check fails.
            Assert.False(EvnovexSys.IsOnline("http://127.0.0.1:9/"));
            // Tags inside cells are stripped, and attributes on tr are ignored.
            var tab = EvnovexWget.GetTabData("<table><tr><td>a</td><td><b>b</b></td></tr><tr class=x><td>1</td></tr></table>");
            Assert.Equal(new[] { new[] { "a", "b" }, new[] { "1" } }, tab);
            Assert.Single(EvnovexWget.GetTabData("<tr><td>a</td><td>b</td></tr><tr><td>1</td></tr>", 2));
            Assert.Null(EvnovexWget.GetTabData("no table"));
            // Rows with no cells are dropped, and empty cells stay as "" so that later cells keep
            // their column.
            tab = EvnovexWget.GetTabData("<tr></tr><tr><td>a</td><td></td><td>c</td></tr><tr><td></td><td>b</td></tr>");
            Assert.Equal(new[] { new[] { "a", "", "c" }, new[] { "", "b" } }, tab);
            // '/' is escaped unless the second argument is false.
            Assert.Equal("a%20b%2Fc", EvnovexWget.url_encode("a b/c"));
            Assert.Equal("a%20b/c", EvnovexWget.url_encode("a b/c", false));
            // Values are encoded, while '=' and '&' are kept.
            Assert.Equal("a=1%202&b=x", EvnovexWget.url_fds_encode("a=1 2&b=x"));
            // Each arg gets its own element, in order, and refrm defaults to xml.
            Assert.Equal("<root><call>C.m</call><arg>1</arg><arg>2</arg><token>t</token><refrm>xml</refrm></root>",
                EvnovexWget.PhpRouterXmlBar("C.m", new[] { "1", "2" }, "t").ToStr());
            var bar = EvnovexWget.PhpRouterPostBar("C.m", new[] { "1" }, "t", "json");
            Assert.Equal("json", bar["refrm"]);
            Assert.Equal(new[] { "1" }, EvnovexPhp.JArrayToArray(EvnovexPhp.json_decode(bar["arg"])));
        }
    }
}
