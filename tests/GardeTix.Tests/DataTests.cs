using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GardeTix.Tests
{
    public class DataTests
    {
        // job 13
        [Fact]
        public void CsvAndTextRows()
        {
            var row = new List<string> { "bob", "30", "New York, NY", "say \"hi\"" };
            string csv = EvnovexIo.List2Csv(row);
            // Only fields with a comma or quote are quoted, and inner quotes are doubled.
            Assert.Equal("bob,30,\"New York, NY\",\"say \"\"hi\"\"\"", csv);
            Assert.Equal(row, EvnovexIo.Csv2List(csv));
            // A trailing comma gives a final empty item; empty input gives null, not an empty
            // list.
            Assert.Equal(new List<string> { "a", "b", "" }, EvnovexIo.Csv2List("a,b,"));
            Assert.Null(EvnovexIo.Csv2List(""));
            Assert.Equal("'a','it\\'s'", EvnovexIo.CsvAddQuote("a,it's"));
            Assert.Equal("", EvnovexIo.CsvAddQuote(""));
            Assert.Equal("x", EvnovexIo.TrimYH("'x`"));
            Assert.Equal("x", EvnovexIo.TrimYH("[x]", "[]"));
            Assert.Equal("a\nb", EvnovexIo.LtrimRows("  a\n\n   b"));
            Assert.Equal(new[] { "x1", "x2" }, EvnovexIo.Txt2Rows("x1\ny\nx2", "/^x/"));
            Assert.Equal("a\nb\n", EvnovexIo.Rows2Txt(new[] { "a", "b" }));
            Assert.Equal(new[] { "a", "b" }, (string[])EvnovexIo.ListArr("a,b"));
            Assert.Equal("a,b", (string)EvnovexIo.ListArr(new[] { "a", "b" }));
            Assert.Equal(new[] { "1", "" }, EvnovexIo.ToStringArray(new object[] { 1, null }));
            // KeyValuePair has Key and Value only as properties and yields nothing, while Field's
            // public fields are read; a null field reads as "".
            var kvs = EvnovexIo.FDKvs(new KeyValuePair<string, int>("k", 2));
            Assert.Empty(kvs);
            var fd = EvnovexIo.FDKvs(new Field { A = "x" });
            Assert.Equal("x", fd["A"]);
            Assert.Equal("", fd["B"]);
        }

        public class Field
        {
            public string A;
            public string B;
        }

        [Fact]
        public void QuotedLastFieldEndsAtTheLineEnd()
        {
            Assert.Equal(new List<string> { "bob", "30", "New York, NY" }, EvnovexIo.Csv2List("bob,30,\"New York, NY\""));
            Assert.Equal(new List<string> { "x" }, EvnovexIo.Csv2List("\"x\""));
            Assert.Equal(new List<string> { "a\"", "b" }, EvnovexIo.Csv2List("\"a\"\"\",b"));
            Assert.Equal(new List<string> { "1", "x;y" }, EvnovexIo.Csv2List("1;'x;y'", ';', '\''));
        }

        // job 14
        [Fact]
        public void BytesStreamsGbk()
        {
            Assert.Equal("中文", EvnovexIo.ToUtf8(EvnovexIo.ToGbk("中文")));
            Assert.Equal(2, EvnovexIo.GetEncoding(true).GetBytes("中").Length);
            Assert.Equal(40, EvnovexIo.GetStrWidth("ab中"));
            Assert.Equal("0AFF", EvnovexIo.Bytes2Str16(new byte[] { 10, 255 }));
            Assert.Equal(new byte[] { 10, 255 }, EvnovexIo.Str16ToBytes("0aff"));
            Assert.Null(EvnovexIo.Str16ToBytes("abc"));
            var ms = new MemoryStream(Encoding.UTF8.GetBytes("流 text"));
            // Position 3 is past the three UTF-8 bytes of 流, yet both calls return the whole text.
            ms.Position = 3;
            Assert.Equal(Encoding.UTF8.GetBytes("流 text"), EvnovexIo.GetSBytes(ms));
            Assert.Equal("流 text", EvnovexIo.Stream2String(ms));
            var gz = new MemoryStream();
            // leaveOpen keeps gz usable, and disposing the compressor writes the gzip trailer
            // before the read.
            using (var zip = new GZipStream(gz, CompressionMode.Compress, true)) zip.Write(Encoding.UTF8.GetBytes("流 text"));
            gz.Position = 0;
            Assert.Equal("流 text", EvnovexIo.Stream2String(new GZipStream(gz, CompressionMode.Decompress)));
            Assert.Equal(new byte[] { 1, 2, 3 }, EvnovexIo.CatBytes(new byte[] { 1 }, new byte[] { 2, 3 }));
            int[] ten = Enumerable.Range(0, 10).ToArray();
            // A negative length ends that many items before the end: from 2 up to 10-3=7 gives
            // 2..6.
            Assert.Equal(new[] { 2, 3, 4, 5, 6 }, EvnovexIo.SubList(ten, 2, -3));
            // A negative start counts from the end: -3 is index 7.
            Assert.Equal(new[] { 7, 8 }, EvnovexIo.SubList(ten, -3, 2));
            // -4 is index 6, and length -1 ends before index 9, giving 6, 7, 8.
            Assert.Equal(new[] { 6, 7, 8 }, EvnovexIo.SubList(ten, -4, -1));
            Assert.Null(EvnovexIo.SubList(ten, 1, 0));
            Assert.Equal(new byte[] { 3, 4 }, EvnovexIo.SubBytes(new byte[] { 1, 2, 3, 4 }, -2));
        }

        // job 15
        [Fact]
        public void LogFiles()
        {
            string rel = "gtx" + Guid.NewGuid().ToString("N");
            try
            {
                EvnovexIo.WriteLogFile(rel + "/x.log", "one");
                EvnovexIo.WriteLogFile(rel + "/x.log", "two", false, 2);
                // After this third line the whole file, timestamps included, moves to x.log.old.
                EvnovexIo.WriteLogFile(rel + "/x.log", "three", false, 2);
                string[] old = File.ReadAllLines(rel + "/x.log.old");
                Assert.Equal(3, old.Length);
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d three$", old[2]);
                // The 20 spaces match the width of the "yyyy-MM-dd HH:mm:ss " prefix on timed
                // lines.
                Assert.Equal(1, EvnovexWriteLines.PutLog(rel + "/x.log", "more", "-"));
                Assert.Equal(new string(' ', 20) + "more", File.ReadAllLines(rel + "/x.log")[0]);
                // each later move replaces the .old file
                foreach (string m in new[] { "4", "5", "6", "7", "8" }) EvnovexIo.WriteLogFile(rel + "/x.log", m, false, 2);
                // x.log holds more, so 4 and 5 make three lines and move it; 6, 7 and 8 then
                // replace x.log.old.
                Assert.EndsWith(" 8", File.ReadAllLines(rel + "/x.log.old")[2]);
            }
            finally
            {
                Directory.Delete(rel, true);
            }
        }

        // job 17
        [Fact]
        public void KeyValueStore()
        {
            // A quoted pair keeps its comma, and ':' works like '='.
            var kvs = new EvnovexKvs("b=2,\"a=x,y\",c:3");
            Assert.Equal("x,y", kvs["a"]);
            Assert.Null(kvs["none"]);
            Assert.Equal("b=2,\"a=x,y\",c=3", kvs.ToString());
            Assert.Equal(kvs.To(), EvnovexKvs.CsvToKV(EvnovexKvs.KVToCsv(kvs)));
            Assert.Equal("a,b,c", string.Join(",", EvnovexKvs.Sort(kvs).Keys));
            // "nN" compares values as numbers: 9 < 9.5 < 10 gives b, c, a, where text order would
            // put 10 first.
            Assert.Equal("b,c,a", string.Join(",", EvnovexKvs.Sort(new Dictionary<string, string> { { "a", "10" }, { "b", "9" }, { "c", "9.5" } }, "nN").Keys));
            var kv = EvnovexKvs.ToKV("k:1", "m=2", "n#3", "#");
            Assert.Equal(new[] { "1", "2", "3" }, kv.Values.ToArray());
            Assert.Equal("2", EvnovexKvs.JsonToKV("{\"a\":2}")["a"]);
            Assert.Null(EvnovexKvs.JsonToKV("[1]"));
            Assert.Equal(new[] { "filename", "./t.txt" }, EvnovexKvs.Kv2Array2("filename:./t.txt"));
            Assert.Equal(new[] { "solo", "" }, EvnovexKvs.Kv2Array2("solo"));
            Assert.Equal("<root><b>2</b><a>x,y</a><c>3</c></root>", kvs.ToE4x().ToStr());
            Assert.Equal("<i s=\"1\"><b>2</b><a>x,y</a><c>3</c></i>", kvs.ToE4x("<i s=\"1\"/>").ToStr());
            var list = new ArrayList { 3, 1, 2 };
            list.Sort(EvnovexComp.Exe((x, y) => (int)y - (int)x));
            Assert.Equal(new ArrayList { 3, 2, 1 }, list);
        }

        // job 18
        [Fact]
        public void JsonTreeObject()
        {
            var o = new EvnovexObject("{\"a\":{\"b\":[1,2]}}");
            Assert.Equal(2, (int)o["a", "b", 1]);
            Assert.Null(o["a", "x"]);
            // Setting a missing path creates object c and its array slot 0.
            o["a", "c", 0] = "new";
            Assert.Equal("new", (string)o.JData["a"]["c"][0]);
            // With one top-level key, that key is the root, and array items repeat the element
            // name.
            Assert.Equal("<a><b>1</b><b>2</b><c>new</c></a>", o.ToXml().ToStr());
            Assert.Equal("<r><a>1</a><b>2</b></r>", new EvnovexObject("{\"a\":1,\"b\":2}").ToXml("r").ToStr());
            Assert.Equal("<a>1</a>", new EvnovexObject("{\"a\":1}").ToXml().ToStr());
            // Xml input drops the root element, so its children are the top-level keys.
            Assert.Equal("1", (string)new EvnovexObject("<r><a>1</a></r>")["a"]);
            Assert.Equal("中文", (string)new EvnovexObject("<?xml version=\"1.0\" encoding=\"utf-8\"?><root><name>中文</name></root>")["name"]);
            Assert.Equal("PHP/Router.php", (string)new EvnovexObject(EvnovexPhp.ConfigE4x)["routePro"]);
            Assert.Equal("x", (string)new EvnovexObject("a:1:{s:1:\"k\";s:1:\"x\";}")["k"]);
            Assert.Equal(3, new EvnovexObject(new[] { 1, 2, 3 }).JData.Count());
            Assert.Equal("v", (string)new EvnovexObject(new { k = "v" })["k"]);
            Assert.Equal("plain", (string)new EvnovexObject("plain")["string"]);

            string ser = new EvnovexObject("{\"k\":[\"x\"]}").ToPhp_Serialize();
            // Objects serialize as stdClass and arrays as PHP arrays with integer keys.
            Assert.Equal("O:8:\"stdClass\":1:{s:1:\"k\";a:1:{i:0;s:1:\"x\";}}", ser);
            var back = new EvnovexObject();
            back.FromPhp_Serialize(ser);
            Assert.Equal("x", (string)back["k", 0]);
            ser = new EvnovexObject("{\"ok\":true,\"no\":false,\"n\":null,\"zip\":\"007\",\"tel\":\"13800138000\"}").ToPhp_Serialize();
            // Numeric-looking strings stay s: strings, so 007 keeps its zeros; booleans become
            // b:1/b:0 and null becomes N.
            Assert.Equal("O:8:\"stdClass\":5:{s:2:\"ok\";b:1;s:2:\"no\";b:0;s:1:\"n\";N;s:3:\"zip\";s:3:\"007\";s:3:\"tel\";s:11:\"13800138000\";}", ser);
            var typed = new EvnovexObject();
            typed.FromPhp_Serialize(ser);
            Assert.Equal("007", (string)typed["zip"]);
            Assert.True((bool)typed["ok"]);
            back.FormPhpArray();
            Assert.Equal("x", (string)back["k", 0]);
            var nested = new EvnovexObject("{\"k\":[\"x\",\"y\"]}");
            Assert.Equal("{\"k\":{\"0\":\"x\",\"1\":\"y\"}}", ((JObject)nested.ToPhpArray()).ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(new JArray("s"), EvnovexObject.ToJArray("s"));
            Assert.Equal(new JArray(1, "b"), EvnovexObject.ToJArray((1, "b")));
            Assert.Equal(new JArray(1, 2), EvnovexObject.JObject2JArray(EvnovexObject.JArray2JObject(new JArray(1, 2))));
            // Reading stops at the first missing index, so "2" after the gap is dropped.
            Assert.Equal(new JArray("a"), EvnovexObject.JObject2JArray(JObject.Parse("{\"0\":\"a\",\"2\":\"b\"}")));
            var levels = new List<int>();
            Assert.True(EvnovexObject.EachCB(JToken.Parse("{\"a\":[{\"b\":1}]}"), (n, l) => { levels.Add(l); return true; }));
            Assert.Equal(new[] { 1, 2, 3 }, levels);
            // A false return stops the walk and makes EachCB return false.
            Assert.False(EvnovexObject.EachCB(JToken.Parse("{\"a\":[1]}"), (n, l) => l < 2));
        }

        [Fact]
        public void AssignMergesArraysByIndex()
        {
            // Arrays merge by index into an object: [9] over [1,2,3] gives 9, 2, 3 under keys "0"
            // to "2".
            Assert.Equal("{\"0\":9,\"1\":2,\"2\":3}", EvnovexObject.Assign("[1,2,3]", "[9]").JData.ToString(Newtonsoft.Json.Formatting.None));
            var merged = EvnovexObject.Assign("{\"a\":1,\"l\":[1,2]}", new EvnovexObject("{\"b\":2,\"l\":[5]}"));
            Assert.Equal("{\"a\":1,\"l\":{\"0\":5,\"1\":2},\"b\":2}", merged.JData.ToString(Newtonsoft.Json.Formatting.None));
        }

        // job 19
        [Fact]
        public void E4xSettingsFile()
        {
            string file = Setup.TempDir() + "/cfg.xml";
            File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><root><db><name>shop</name><port>3306</port></db><url>u</url></root>");
            var e4x = new EvnovexE4x(file);
            Assert.Equal("shop", e4x.GetXml("..name"));
            Assert.Equal("3306", e4x.GetXml("db.port"));
            Assert.Equal("root", e4x.GetXPath(".").Name);
            Assert.Null(e4x.GetXPath("db.none"));
            Assert.Throws<Exception>(() => e4x.GetXml("..none"));
            Assert.Equal("", e4x.GetXml("..none", false));
            e4x.SetXml("url", "v2", true);
            Assert.Equal("v2", new EvnovexE4x(file).GetXml("url"));
            e4x.AddXml("<first/>", ".", null, false);
            e4x.AddXml("<mid>m</mid>", ".", "url");
            e4x.AddXml("<host/>", "db").InnerText = "h";
            Assert.Equal("<root><first /><db><name>shop</name><port>3306</port><host>h</host></db><mid>m</mid><url>v2</url></root>", e4x.ToStr());
            // Whitespace is not preserved on load, so the indented text reads back to the same
            // single line.
            Assert.Equal(e4x.ToStr(), new EvnovexE4x(e4x.ToString()).ToStr());
            Assert.Contains("\n  <db>", e4x.ToString());
            var copy = new EvnovexE4x((XmlDocument)e4x);
            Assert.Equal(e4x.ToStr(), copy.ToStr());
            Assert.Equal("<root />", new EvnovexE4x().ToStr());
            Assert.Equal("<root />", new EvnovexE4x("").ToStr());
            Assert.Equal("<root />", new EvnovexE4x(null).ToStr());
            Assert.Equal("", EvnovexE4x.ToXmlValue(null));
            Assert.Equal("ab", EvnovexE4x.ToXmlValue("ab"));
            Assert.Equal("<![CDATA[a<b]]>", EvnovexE4x.ToXmlValue("a<b"));
            // Without CDATA, the > of "]]>" becomes &gt; and & becomes &amp;.
            Assert.Equal("x]]&gt;&amp;", EvnovexE4x.ToXmlValue("x]]>&", false));
            Assert.Equal("x]]>", new EvnovexE4x("<r>" + EvnovexE4x.ToXmlValue("x]]>") + "</r>").GetXml("."));
        }

        // job 20
        [Fact]
        public void MxmlTableReading()
        {
            string mxml = "<root><tabinfo tcode=\"t\"><t><tabName>T</tabName></t></tabinfo><thead><col>"
                + "<id note=\"编号\" type=\"int\" tsql=\"int(11)\" /><name note=\"名称\" type=\"varchar\" tsql=\"varchar(50)\" /></col></thead>"
                + "<tbody><row><id>1</id><name>a</name></row><row><id>2</id><name>b</name></row></tbody></root>";
            var m = new EvnovexE4xMxml(mxml);
            Assert.Equal("b", m.FindMxml_FieldValue("id", "2", "name"));
            Assert.Equal("", m.FindMxml_FieldValue("id", "9", "name"));
            Assert.Equal("varchar(50)", m.FindMxml_headAttr("name", "tsql"));
            Assert.Equal("", m.FindMxml_headAttr("name", "none"));
            Assert.Equal(new[] { "id", "name" }, m.FindMxml_headFieldNames());
            Assert.Equal("名称", m.FindMxml_headFieldNamesKvs()["name"]);
            // 50 lies in 40–59 and gives 160; 25 gives 100; 10 is under 20 and keeps the default
            // 80.
            Assert.Equal(160, EvnovexE4xMxml.EvnovexGetTsqlWidth("varchar(50)"));
            Assert.Equal(100, EvnovexE4xMxml.EvnovexGetTsqlWidth("char(25)"));
            Assert.Equal(80, EvnovexE4xMxml.EvnovexGetTsqlWidth("varchar(10)"));
            Assert.Equal(200, EvnovexE4xMxml.EvnovexGetTsqlWidth("text"));
            Assert.Equal(80, EvnovexE4xMxml.EvnovexGetTsqlWidth("int(11)"));
        }
    }
}
