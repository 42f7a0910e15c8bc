using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GardeTix.Tests
{
    public class PhpTests
    {
        // job 1
        [Fact]
        public void TextAndRegexHelpers()
        {
            // A negative start counts from the end: -2 on "abcdef" starts at index 4, giving "ef".
            // A negative length drops that many characters from the end, so (1, -2) gives "bcd".
            Assert.Equal("ef", EvnovexPhp.substr("abcdef", -2));
            Assert.Equal("bcd", EvnovexPhp.substr("abcdef", 1, -2));
            Assert.Equal("de", EvnovexPhp.substr("abcdef", -3, -1));
            // The pattern carries its delimiters and flags, and the trailing "i" makes "AB" match
            // "ab".
            Assert.True(EvnovexPhp.preg_match("/AB/i", "xaby"));
            // With a leading "!" this must hold even though "z" does not occur in the subject.
            Assert.True(EvnovexPhp.preg_match("!/z/", "xaby"));
            // Index 1 holds the first capture group from every match, in order.
            Assert.Equal(new[] { "1", "22" }, EvnovexPhp.preg_match_all("/(\\d+)/", "a1b22")[1]);
            Assert.Equal("a-b-c", EvnovexPhp.preg_replace("/\\s+/", "-", "a b  c"));
            Assert.Equal(new[] { "a", "b", "c" }, EvnovexPhp.preg_split("/[,;]/", "a,b;c"));
            Assert.Equal("12", EvnovexPhp.str_match("/x(\\d+)/", "ax12"));
            Assert.Equal(new[] { "x12", "12" }, EvnovexPhp.arr_match("/x(\\d+)/", "ax12"));
            // idx_match gives offsets: the group "12" in "ax12" starts at 2.
            Assert.Equal(2, EvnovexPhp.idx_match("/x(\\d+)/", "ax12")[1][0]);
            Assert.Equal("a[1]b[22]", EvnovexPhp.evnovex_replace("/(\\d+)/", "a1b22", (s, i) => "[" + s + "]"));
            Assert.True(EvnovexPhp.is_numeric(" -3.5 "));
            Assert.True(EvnovexPhp.is_int("42"));
            Assert.False(EvnovexPhp.is_int("4.2"));
            Assert.True(EvnovexPhp.is_float("4.2"));
            // ToNumeric lifts the number out of the surrounding text, and ToInt truncates 3.9 to
            // 3.
            Assert.Equal("3.9", EvnovexPhp.ToNumeric("x3.9y"));
            Assert.Equal(3, EvnovexPhp.ToInt("x3.9y"));
            // With no encoding given, the count is 5 bytes: two ASCII bytes plus three for the CJK
            // character in UTF-8.
            Assert.Equal(5L, EvnovexPhp.strlen("ab中", null));
            Assert.Equal("ff", EvnovexPhp.dechex(255));
            Assert.Equal(255L, EvnovexPhp.hexdec("ff"));
        }

        [Fact]
        public void PregQuoteEscapesTheBackslashOnce()
        {
            // The colon, the dot and each backslash are escaped. Matching the quoted pattern
            // against the raw path fails if a backslash is doubled twice.
            string quoted = EvnovexPhp.preg_quote(@"C:\dir\file.txt");
            Assert.Equal(@"C\:\\dir\\file\.txt", quoted);
            Assert.True(EvnovexPhp.preg_match(quoted, @"C:\dir\file.txt"));
            // The second argument is the delimiter, and it is escaped like a metacharacter.
            Assert.Equal(@"a\#b\+", EvnovexPhp.preg_quote("a#b+", "#"));
        }

        // job 2
        [Fact]
        public void DateAndTimeAreUtcPlus8()
        {
            // Timestamp 1 renders as 08:00:01, so date and time use a fixed UTC+8 offset rather
            // than the machine's zone.
            Assert.Equal("1970-01-01 08:00:01", EvnovexPhp.date("Y-m-d H:i:s", 1));
            Assert.Equal(1L, EvnovexPhp.time(new DateTime(1970, 1, 1, 8, 0, 1)));
            Assert.Equal(DateTime.Now.ToString("yyyy"), EvnovexPhp.date("Y"));
        }

        // job 3
        [Fact]
        public void FileHelpers()
        {
            string dir = Setup.TempDir();
            string f1 = dir + "/a.txt";
            EvnovexPhp.file_put_contents(f1, "中文");
            // The third argument appends rather than overwrites.
            EvnovexPhp.file_put_contents(f1, "!", true);
            Assert.Equal("中文!", EvnovexPhp.file_get_contents(f1));
            string g = dir + "/g.txt";
            // With the fourth flag, two CJK characters take 4 bytes, so this is not UTF-8. Reading
            // it back needs the matching flag.
            EvnovexPhp.file_put_contents(g, "中文", false, true);
            Assert.Equal(4, File.ReadAllBytes(g).Length);
            Assert.Equal("中文", EvnovexPhp.file_get_contents(g, true));
            Assert.True(EvnovexPhp.file_exists(f1, true));
            Assert.True(EvnovexPhp.copy(f1, dir + "/b.txt"));
            Assert.True(EvnovexPhp.rename(dir + "/b.txt", dir + "/c.txt"));
            Assert.True(File.Exists(dir + "/c.txt"));
            // A single-argument rename removes the file.
            Assert.True(EvnovexPhp.rename(dir + "/c.txt"));
            Assert.False(EvnovexPhp.file_exists(dir + "/c.txt"));
            Assert.False(EvnovexPhp.rename("/tmp"));
            Assert.Equal("a.txt", EvnovexPhp.basename(f1));
            Assert.Equal(dir, EvnovexPhp.dirname(f1));
            Assert.Equal(Directory.GetCurrentDirectory(), EvnovexPhp.getcwd());
        }

        // job 4
        [Fact]
        public void JsonHelpers()
        {
            // Passing false gives compact JSON with no indentation.
            string json = EvnovexPhp.json_encode(new { a = 1, b = new[] { "x", "y" } }, false);
            Assert.Equal("{\"a\":1,\"b\":[\"x\",\"y\"]}", json);
            JObject jo = (JObject)EvnovexPhp.json_decode(json);
            Assert.Equal(new[] { "x", "y" }, EvnovexPhp.JArrayToArray(jo["b"]));
            // JArrayToArray gives null for any token that is not an array.
            Assert.Null(EvnovexPhp.JArrayToArray(jo));
        }

        // job 5
        [Fact]
        public void SerializeRoundTrip()
        {
            var data = new Dictionary<string, object> { { "n", 5 }, { "s", "hi" }, { "l", new List<string> { "a", "b" } }, { "z", null } };
            string ser = EvnovexPhp.serialize(data);
            // "a:4" counts the entries. Strings are s:length:"text". The list becomes a nested
            // array keyed 0 and 1, and null becomes N.
            Assert.Equal("a:4:{s:1:\"n\";i:5;s:1:\"s\";s:2:\"hi\";s:1:\"l\";a:2:{i:0;s:1:\"a\";i:1;s:1:\"b\";}s:1:\"z\";N;}", ser);
            var back = (Dictionary<string, object>)EvnovexPhp.unserialize(ser);
            Assert.Equal(5, back["n"]);
            Assert.Equal(new object[] { "a", "b" }, back["l"]);
            Assert.Null(back["z"]);
            Assert.True(EvnovexString.is_ser(ser));
            Assert.True(EvnovexString.is_json("[1]"));
            Assert.True(EvnovexString.is_xml("<a/>"));
            Assert.False(EvnovexString.is_ser("hello"));
            Assert.True(EvnovexString.is_ser("i:5;"));
            Assert.True(EvnovexString.is_ser("a:0:{}"));
            Assert.True(EvnovexString.is_ser(EvnovexPhp.serialize(new[] { "a\nb" })));
            // A value past the Int32 range must come back as a long.
            Assert.Equal(5000000000L, EvnovexPhp.unserialize(EvnovexPhp.serialize(5000000000L)));
            // Anonymous objects become stdClass objects keyed by property name.
            Assert.Equal("O:8:\"stdClass\":2:{s:2:\"id\";i:5;s:4:\"name\";s:1:\"x\";}", EvnovexPhp.serialize(new { id = 5, name = "x" }));
        }

        [Fact]
        public void UnserializeMultiByteTextAndNewlines()
        {
            // The length counts UTF-8 bytes: "café" is 4 characters but 5 bytes. The reader must
            // count bytes too, or multibyte and newline text is cut wrongly.
            Assert.Equal("s:5:\"café\";", EvnovexPhp.serialize("café"));
            Assert.Equal("café", EvnovexPhp.unserialize(EvnovexPhp.serialize("café")));
            Assert.Equal("中\n文", EvnovexPhp.unserialize(EvnovexPhp.serialize("中\n文")));
            var arr = (object[])EvnovexPhp.unserialize(EvnovexPhp.serialize(new[] { "é", "ok" }));
            Assert.Equal(new object[] { "é", "ok" }, arr);
        }

        [Fact]
        public void UnserializeKeysWithAGapGiveADictionary()
        {
            // Only keys 0..n-1 in order give object[]. A gap, a start at 1, or an object always
            // gives a string-keyed dictionary.
            var gap = Assert.IsType<Dictionary<string, object>>(EvnovexPhp.unserialize("a:2:{i:0;s:1:\"a\";i:2;s:1:\"b\";}"));
            Assert.Equal("b", gap["2"]);
            var obj = Assert.IsType<Dictionary<string, object>>(EvnovexPhp.unserialize("O:8:\"stdClass\":2:{i:0;s:1:\"a\";i:2;s:1:\"b\";}"));
            Assert.Equal("a", obj["0"]);
            Assert.IsType<object[]>(EvnovexPhp.unserialize("a:2:{i:0;s:1:\"a\";i:1;s:1:\"b\";}"));
            Assert.IsType<Dictionary<string, object>>(EvnovexPhp.unserialize("a:1:{i:1;s:1:\"a\";}"));
        }

        // job 6
        [Fact]
        public void PrintingValues()
        {
            // Output is captured here. The finally block restores Console.Out so a failing assert
            // cannot leave later tests writing into this StringWriter.
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try
            {
                EvnovexPhp.print_r(new List<string> { "a", null });
                EvnovexPhp.print_r(EvnovexPhp.unserialize("a:1:{i:0;N;}"));
                EvnovexPhp.var_dump(new Uri("http://h/p"));
                EvnovexPhp.var_dump(new List<int> { 4, 5 });
                // A negative width pads on the left: 5 at width 3 gives "  5".
                Assert.Equal("  5", EvnovexPhp.echo(5, -3));
            }
            finally
            {
                Console.SetOut(old);
            }
            string outText = sw.ToString();
            Assert.Contains("[0] => a", outText);
            Assert.Contains("[1] => \n", outText);
            Assert.Contains("[Host] => h", outText);
            Assert.Contains("[1] => 5", outText);
            // Only the list's elements are printed, not members such as Capacity.
            Assert.DoesNotContain("[Capacity]", outText);
            Assert.EndsWith("  5", outText);
            // A positive width pads on the right: "x" plus three spaces, then the newline.
            Assert.Equal("x   \n", EvnovexPhp.print("x", 4, true));
            Assert.Contains("[k] => v", EvnovexIo.EvnovexEcho(new Dictionary<string, string> { { "k", "v" } }));
            Assert.Contains("    7", EvnovexIo.EvnovexDump(7));
        }

        // job 7
        [Fact]
        public void SettingsFileLoadsAndTheSerialCheckStaysShut()
        {
            // These values must match data/config.xml as shipped.
            Assert.Equal("http://127.0.0.1:8099/", EvnovexPhp.ConfigE4x.GetXml("url"));
            Assert.Equal("PHP/Router.php", EvnovexPhp.ConfigE4x.GetXml("routePro"));
            Assert.EndsWith("data/config.xml", EvnovexPhp.ConfigXml);
            // The shipped settings carry no serial, so the check does not pass.
            Assert.Equal("", EvnovexPhp.snok);
            string url = EvnovexPhp.ConfigE4x.GetXml("url");
            Assert.NotEqual(url, EvnovexPhp.DecodeSn(EvnovexPhp.EncodeSn(url, "another-pass")));
            byte[] data = Encoding.UTF8.GetBytes("plain");
            // The data is cloned so the comparison keeps an untouched original even if CoreCrypt
            // writes into its argument. Applying it twice with the same key restores the input.
            byte[] twice = EvnovexPhp.CoreCrypt(EvnovexPhp.CoreCrypt((byte[])data.Clone(), new byte[] { 7, 9 }), new byte[] { 7, 9 });
            Assert.Equal(data, twice);
        }

        // job 8
        [Fact]
        public void EncodingsHashesIds()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", EvnovexTools.EvnovexMD5("abc"));
            Assert.Equal("5Lit", EvnovexTools.EncodeBase64("中"));
            Assert.Equal("中", EvnovexTools.DecodeBase64("5Lit"));
            // With true, "中" encodes to two bytes instead of the three UTF-8 bytes.
            Assert.Equal("1tA=", EvnovexTools.EncodeBase64("中", true));
            // Invalid input gives null rather than throwing.
            Assert.Null(EvnovexTools.DecodeBase64("no base64!"));
            Assert.Equal("AQI=", EvnovexTools.Base64(new byte[] { 1, 2 }));
            Assert.Equal("ab", EvnovexTools.Base64("YWI="));
            string enc = EvnovexTools.EvnovexEncode("秘密 text", "k1");
            Assert.Equal("秘密 text", EvnovexTools.EvnovexDecode(enc, "k1"));
            Assert.NotEqual("秘密 text", EvnovexTools.EvnovexDecode(enc, "k2"));
            Assert.Equal(EvnovexSys.Time33("hello world").ToString(), EvnovexTools.time33("hello world"));
            // The age is computed against the current year, so the expected value is built the
            // same way.
            Assert.Equal(new[] { "1949-12-31", "女", (DateTime.Now.Year - 1949).ToString(), "110105" },
                EvnovexTools.CardIDParse("11010519491231002X"));
            Assert.Null(EvnovexTools.CardIDParse("123"));
            Assert.Matches("^[0-9]{6}$", EvnovexTools.RandomString(6));
            Assert.True(EvnovexTools.HitsOn(1));
            // 32 characters without hyphens, 36 with them.
            Assert.Equal(32, EvnovexSys.GetGuid().Length);
            Assert.Equal(36, EvnovexSys.GetGuid(true).Length);
        }

        // job 9
        [Fact]
        public void ImageFileScrambling()
        {
            string dir = Setup.TempDir();
            byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 1, 2, 3 };
            File.WriteAllBytes(dir + "/a.png", png);
            EvnovexTools.EncodeImageFile(dir + "/a.png", dir + "/b.png");
            byte[] enc = File.ReadAllBytes(dir + "/b.png");
            // The output starts with one marker byte, and the bytes after it must differ from the
            // input.
            Assert.Equal(35, enc[0]);
            Assert.NotEqual(png, enc.Skip(1).ToArray());
            EvnovexTools.DecodeImageFile(dir + "/b.png", dir + "/c.png", "2016/07/02");
            Assert.Equal(png, File.ReadAllBytes(dir + "/c.png"));
            // A file without the marker is copied through unchanged.
            EvnovexTools.DecodeImageFile(dir + "/a.png", dir + "/b.png", "2016/07/02");
            Assert.Equal(png, File.ReadAllBytes(dir + "/b.png"));
        }

        // job 10
        [Fact]
        public void TimerStopsAfterMaxCalls()
        {
            int calls = 0;
            // Ticks every 100 ms for at most 3 calls. The extra 400 ms wait spans four more
            // intervals, so a fourth call would show.
            var timer = EvnovexTools.EvnovexTimer(() => { Interlocked.Increment(ref calls); return true; }, 100, 3);
            Assert.True(SpinWait.SpinUntil(() => calls >= 3, 5000));
            Thread.Sleep(400);
            timer.Dispose();
            Assert.Equal(3, calls);
        }

        // job 11
        [Fact]
        public void SystemHelpers()
        {
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, EvnovexSys.GetAppDir());
            Assert.True(Directory.Exists(EvnovexSys.GetCfgPath()));
            Assert.True(EvnovexSys.GetProTimes() >= 1);
            Assert.True(EvnovexSys.OsIsUnix());
            Assert.Equal("hi", EvnovexSys.Exec_shell("echo hi"));
            // 300000 bytes go to stderr. Unless stderr is drained, the child blocks on a full pipe
            // and the call never returns. The 20 s limit turns a hang into a failure.
            var flood = Task.Run(() => EvnovexSys.Exec_shell("head -c 300000 /dev/zero | tr '\\0' e >&2; echo done"));
            Assert.Equal("done", flood.WaitAsync(TimeSpan.FromSeconds(20)).Result);
            Assert.Equal("3", EvnovexPhp.system("echo $((1+2))"));
            var asm = typeof(EvnovexSys).Assembly;
            Assert.NotNull(EvnovexSys.EvnovexFindClass(asm, "IDisposable"));
            Assert.Null(EvnovexSys.EvnovexFindClass(asm, "IDoesNotExist"));
            Assert.Same(asm, EvnovexSys.EvnovexFindAssembly(new Uri(asm.Location).AbsoluteUri));
            Assert.Contains("127.0.0.1", EvnovexSys.GetIpAddress("^127"));
            // A leading "v" is ignored, and 1.4.1 ranks above 1.3.9.
            Assert.True(EvnovexSys.CompVersion3Point("v1.4.1", "1.3.9"));
            // "1.3" against "1.3.0" must not count as newer.
            Assert.False(EvnovexSys.CompVersion3Point("1.3", "1.3.0"));
            Assert.False(string.IsNullOrEmpty(EvnovexSys.GetAppName()));
            Assert.True(EvnovexSys.IsInteger(5L));
            Assert.True(EvnovexSys.IsFloat(1.5m));
            Assert.False(EvnovexSys.IsNumeric('c'));
            // Falsy values: the zero date, "0.00" and an empty array.
            Assert.False(EvnovexSys.EvnovexBool("0000-00-00"));
            Assert.False(EvnovexSys.EvnovexBool("0.00"));
            Assert.False(EvnovexSys.EvnovexBool(new int[0]));
            Assert.True(EvnovexSys.EvnovexBool("x"));
            Assert.IsType<JArray>(EvnovexSys.EvnovexObject('a'));
        }

        [Fact]
        public void MkdirApacheKeepsARelativePathRelative()
        {
            // A unique relative name, removed in finally whatever the outcome.
            string rel = "gtx" + Guid.NewGuid().ToString("N");
            try
            {
                Assert.True(EvnovexSys.MkdirApache(rel + "/sub"));
                Assert.True(Directory.Exists(Path.Combine(Directory.GetCurrentDirectory(), rel, "sub")));
                // The relative path must not be anchored at the filesystem root.
                Assert.False(Directory.Exists("/" + rel));
                string abs = Setup.TempDir() + "/x/y";
                Assert.True(EvnovexSys.MkdirApache(abs));
                Assert.True(Directory.Exists(abs));
            }
            finally
            {
                Directory.Delete(rel, true);
            }
        }

        // job 12
        [Fact]
        public void StandardXmlReply()
        {
            // Text is escaped into <data>. An empty first argument gives "err!", with the second
            // argument as data.
            Assert.Equal("<response><mess>ok!</mess><data>Tom &amp; Jerry</data></response>", EvnovexSys.retMess("Tom & Jerry").ToStr());
            Assert.Equal("<response><mess>err!</mess><data>a &lt; b</data></response>", EvnovexSys.retMess("", "a < b").ToStr());
            // The XML declaration is dropped and the element is inlined in place of <data>.
            Assert.Equal("<response><mess>ok!</mess><x a=\"1\" /></response>", EvnovexSys.retMess("<?xml version=\"1.0\"?><x a=\"1\"/>").ToStr());
            var kvs = new EvnovexKvs("k=a<b");
            Assert.Equal("<response><mess>ok!</mess><data><k>a&lt;b</k></data></response>", EvnovexSys.retMess(kvs).ToStr());
            Assert.Equal("<response><mess>ok!</mess><data><n>1</n><s>t</s></data></response>", EvnovexSys.retMess(new { n = 1, s = "t" }).ToStr());
        }
    }
}
