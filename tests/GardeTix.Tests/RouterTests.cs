using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace GardeTix.Tests
{
    // jobs 29-31, against the Router.php stand-in on the address that src/data/config.xml names.
    public class RouterTests
    {
        private const string Call = "WJWmysql_class.mysql_mxml";
        private const string Select = "select id, name from gt_router order by id";
        /// <summary>
        /// Every test reads Stub first, so the table and the listener exist before the first
        /// request.
        /// </summary>
        private static readonly RouterStub Stub = StartStub();

        private static RouterStub StartStub()
        {
            using (var db = new EvnovexMysql(Setup.MysqlConn))
            {
                // Dropped and recreated so the rows and the column comment are known.
                db.SqlExe("drop table if exists gt_router");
                db.SqlExe("create table gt_router (id int primary key, name varchar(20) comment '名称')");
                db.SqlExe("insert into gt_router values (1, 'one'), (2, '二')");
            }
            // Port 8099 must match the url in data/config.xml.
            var stub = new RouterStub(8099, Setup.MysqlConn);
            stub.Start();
            return stub;
        }

        private static void AssertRows(string mxml)
        {
            var e4x = new EvnovexE4xMxml(mxml);
            Assert.Equal("二", e4x.FindMxml_FieldValue("id", "2", "name"));
            // The note attribute carries the column comment.
            Assert.Equal("名称", e4x.FindMxml_headAttr("name", "note"));
        }

        [Fact]
        public void JsonRouterPlainAndEncoded()
        {
            Assert.NotNull(Stub);
            Assert.Equal("http://127.0.0.1:8099/PHP/Router.php", EvnovexRouterPhp.SetPhpProUrl());
            // evnovexIsEncode is static. Tests set it back to false at the end so later tests see
            // the default.
            EvnovexRouterPhp.evnovexIsEncode = false;
            AssertRows(EvnovexRouterPhp.JsonRouterPhp(Call, new[] { Select }));
            AssertRows(EvnovexRouterPhp.JsonRouterPhp(Call, new[] { Select }, "tk", "PHP/Other.php", null));
            EvnovexRouterPhp.evnovexIsEncode = true;
            AssertRows(EvnovexRouterPhp.JsonRouterPhp(Call, new[] { Select }));
            // An unknown call answers "err!" and names the call in data.
            var err = new EvnovexE4x(EvnovexRouterPhp.JsonRouterPhp("Nobody.call"));
            Assert.Equal("err!", err.GetXml("mess"));
            Assert.Contains("Nobody.call", err.GetXml("data"));
            Assert.Equal("err!", new EvnovexE4x(EvnovexRouterPhp.JsonRouterPhp(Call, new[] { "select * from no_table" })).GetXml("mess"));
            EvnovexRouterPhp.evnovexIsEncode = false;
        }

        [Fact]
        public void AbsoluteRouteInTheSettingsKeepsItsAddress()
        {
            // This node is added to the shared settings. The finally block removes it and resets
            // the route so other tests do not inherit it.
            XmlElement abs = EvnovexPhp.ConfigE4x.AddXml("<routeAbs>http://127.0.0.1:8099/abs.php</routeAbs>");
            try
            {
                // An absolute address is used as it stands, not joined to the base url.
                Assert.Equal("http://127.0.0.1:8099/abs.php", EvnovexRouterPhp.SetPhpProUrl("routeAbs"));
            }
            finally
            {
                abs.ParentNode.RemoveChild(abs);
                EvnovexRouterPhp.SetPhpProUrl();
            }
        }

        [Fact]
        public async Task JsonRouterAsyncAndStream()
        {
            Assert.NotNull(Stub);
            EvnovexRouterPhp.evnovexIsEncode = true;
            AssertRows(await EvnovexRouterPhp.JsonRouterPhpAsync(Call, new[] { Select }));
            EvnovexRouterPhp.evnovexIsEncode = false;
            using (var stream = await EvnovexRouterPhp.JsonStremRouterPhpAsync(Call, new[] { Select }))
            {
                AssertRows(new StreamReader(stream).ReadToEnd());
            }
            // The same shared client comes back whatever the flag.
            Assert.Same(EvnovexRouterPhp.MkHttpClien(), EvnovexRouterPhp.MkHttpClien(true));
            Assert.True(EvnovexRouterPhp.NetPorLimit(0) > 0);
        }

        [Fact]
        public async Task JwRequestWithItsDefaultsTwice()
        {
            Assert.NotNull(Stub);
            // The same request is sent three times, so sending must not use up its state.
            var jw = new JwRequest { Jw_uri = new Uri("http://127.0.0.1:8099/PHP/Router.php"), Jw_call = Call, Jw_arg = new[] { Select }, Jw_token = "tk" };
            AssertRows(await jw.Jw_PhpAsync());
            AssertRows(await jw.Jw_PhpAsync());
            AssertRows(await jw.Jw_PhpAsync(false, true));
            Assert.Equal("POST", jw.Jw_GetRequest().Method);
            // Jw_GetJson is indented (space after the colon), while the body on the wire is
            // compact, as the echo below shows.
            Assert.Contains("\"call\": \"" + Call + "\"", jw.Jw_GetJson());
            using (var http = new TestHttp())
            {
                jw.Jw_uri = new Uri(http.Url + "/jw");
                string echo = await jw.Jw_PhpAsync(false);
                Assert.StartsWith("POST /jw ", echo);
                Assert.Contains("\"call\":\"" + Call + "\"", echo);
            }
        }

        [Fact]
        public async Task WebClientGetString()
        {
            Assert.NotNull(Stub);
            var jw = new JwRequest { Jw_uri = new Uri("http://127.0.0.1:8099/PHP/Router.php"), Jw_call = Call, Jw_arg = new[] { Select } };
            using (var wc = new EvnovexWebClient(jw))
            {
                AssertRows(wc.Jw_GetString());
            }
            using (var wc = new EvnovexWebClient(jw))
            {
                AssertRows(await wc.Jw_GetStringAsync(false));
            }
        }

        [Fact]
        public async Task FormRouterCalls()
        {
            Assert.NotNull(Stub);
            string arg = EvnovexPhp.json_encode(Select, false);
            using (var http = new EvnovexHttp("http://127.0.0.1:8099"))
            {
                AssertRows(await http.EVNOVEX_GetRoutePhpAsync(Call, arg));
                var done = new TaskCompletionSource<string>();
                http.EVNOVEX_GetRoutePhpAsync((s, e) => done.SetResult(e.data), Call, arg);
                AssertRows(await done.Task);
            }
            // Nothing listens on port 9. The callback must still fire, with null data, and the
            // timeout keeps a missing callback from hanging.
            using (var down = new EvnovexHttp("http://127.0.0.1:9"))
            {
                var failed = new TaskCompletionSource<string>();
                down.EVNOVEX_GetRoutePhpAsync((s, e) => failed.SetResult(e.data), Call, arg);
                Assert.Null(await failed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            }
            using (var web = new EvnovexWeb("http://127.0.0.1:8099"))
            {
                AssertRows(web.EVNOVEX_GetRoutePhp(Call, arg));
            }
            // "C.m" splits into obj=C and fuc=m. Each argument is wrapped in brackets and joined
            // by a comma, giving [1],["x"], which is then URL-encoded.
            Assert.Equal("opx=backCall&fuc=m&args=%5B1%5D%2C%5B%22x%22%5D&obj=C",
                await EvnovexNet.ToRoutePhp_Post("C.m", new[] { "1", "\"x\"" }).ReadAsStringAsync());
            Assert.Equal("opx=backCall&fuc=m&args=%5B1%5D%2C%5B%22x%22%5D&obj=C",
                System.Text.Encoding.UTF8.GetString(EvnovexNet.ToRoutePhp_PostWeb("C.m", new[] { "1", "\"x\"" })));
            // "a:1" is read like "a=1".
            Assert.Equal("a=1&b=2", await EvnovexNet.MkPost("a:1", "b=2").ReadAsStringAsync());
            // With true, a space encodes as "+" and "&" as %26.
            Assert.Equal("k+1=a%26b", EvnovexNet.ToUrlString(new Dictionary<string, string> { { "k 1", "a&b" } }, true));
        }

        [Fact]
        public async Task SqlThroughTheRouterAsMxml()
        {
            Assert.NotNull(Stub);
            var sync = EvnovexE4xMxml.SQL_EvnovexE4xMxml(Select);
            Assert.Equal("one", sync.FindMxml_FieldValue("id", "1", "name"));
            var data = await EvnovexE4xMxml.SQL_EvnovexE4xMxmlAsync(Select, false);
            Assert.Equal(new[] { "id", "name" }, data.FindMxml_headFieldNames());
            Assert.Equal("二", data.FindMxml_FieldValue("id", "2", "name"));
            // A statement returning no rows gives null.
            Assert.Null(EvnovexE4xMxml.SQL_EvnovexE4xMxml("delete from gt_router"));
            EvnovexRouterPhp.SetPhpProUrl();
            EvnovexRouterPhp.evnovexIsEncode = false;
        }
    }
}
