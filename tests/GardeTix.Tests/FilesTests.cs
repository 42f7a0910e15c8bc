using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace GardeTix.Tests
{
    /// <summary>
    /// Each test builds its paths under the folder from Setup.TempDir by joining parts with '/',
    /// and compares them with the exact strings the helpers return.
    /// </summary>
    public class FilesTests
    {
        // job 21
        [Fact]
        public void ZipAFolderWithAnEmptyFileAndUnzipItWhole()
        {
            string dir = Setup.TempDir();
            Directory.CreateDirectory(dir + "/src/sub");
            File.WriteAllText(dir + "/src/a.txt", "A");
            // The zero-length file still counts as an entry: the handler sees 1, 2, 3 and the
            // archive holds 3 files, so an empty file must not be skipped.
            File.WriteAllText(dir + "/src/e.txt", "");
            File.WriteAllText(dir + "/src/sub/z.txt", "Z");
            var seen = new List<int>();
            // The handler is static, so it is cleared in finally; left set, it would keep
            // collecting from any later zip call.
            EvnovexFiles.EvnovexZipEventHandler = (s, n) => seen.Add(n);
            try
            {
                Assert.Equal("ok!", EvnovexFiles.EvnovexZip(dir + "/src", dir + "/out.zip"));
            }
            finally
            {
                EvnovexFiles.EvnovexZipEventHandler = null;
            }
            // One call per file, with a running count that starts at 1.
            Assert.Equal(new[] { 1, 2, 3 }, seen);
            Assert.Equal(3, EvnovexFiles.ZipBarFilesCount(dir + "/out.zip"));
            Directory.CreateDirectory(dir + "/un");
            // The target folder is created first, because unzipping into a folder that does not
            // exist returns "err!..." (checked below) rather than creating it.
            Assert.Equal("ok!", EvnovexFiles.EvnovexUnZip(dir + "/out.zip", dir + "/un"));
            Assert.Equal("A", File.ReadAllText(dir + "/un/a.txt"));
            Assert.Equal("Z", File.ReadAllText(dir + "/un/sub/z.txt"));
            Assert.StartsWith("err!", EvnovexFiles.EvnovexUnZip(dir + "/out.zip", dir + "/none"));

            File.WriteAllText(dir + "/one.txt", "single");
            // When the destination is a folder, the archive is named after the source: one.txt
            // becomes one.zip in that folder. The same password is needed to unzip.
            Assert.Equal("ok!", EvnovexFiles.EvnovexZip(dir + "/one.txt", dir, "pw"));
            Directory.CreateDirectory(dir + "/un1");
            Assert.Equal("ok!", EvnovexFiles.EvnovexUnZip(dir + "/one.zip", dir + "/un1", "pw"));
            Assert.Equal("single", File.ReadAllText(dir + "/un1/one.txt"));
            // Failures come back as a string starting with "err!", not as an exception.
            Assert.StartsWith("err!", EvnovexFiles.EvnovexZipFile(dir + "/missing.txt"));
            // a bare zip name is the current folder
            string bare = "gtx" + Guid.NewGuid().ToString("N") + ".zip";
            // A zip name with no folder part is written relative to the current directory, so it
            // is deleted afterwards.
            Assert.Equal("ok!", EvnovexFiles.EvnovexZip(dir + "/src", bare));
            Assert.Equal(3, EvnovexFiles.ZipBarFilesCount(bare));
            File.Delete(bare);
        }

        [Fact]
        public void CompressMultiAndDecompression()
        {
            string dir = Setup.TempDir();
            Directory.CreateDirectory(dir + "/data");
            File.WriteAllText(dir + "/data/d.txt", "D");
            // With true, the folder name stays in the entry path, so the file unpacks to
            // out/data/d.txt.
            Assert.True(EvnovexFiles.CompressMulti(new List<string> { dir + "/data" }, dir + "/m.zip", true));
            Assert.True(EvnovexFiles.Decompression(dir + "/m.zip", dir + "/out", true));
            Assert.Equal("D", File.ReadAllText(dir + "/out/data/d.txt"));
            Assert.True(EvnovexFiles.CompressMulti(new List<string> { dir + "/data/d.txt" }, dir + "/f.zip", false));
            Assert.True(EvnovexFiles.Decompression(dir + "/f.zip", dir + "/flat", true));
            // A single file added with false lands alone at the root of the target, with no folder
            // around it.
            Assert.Equal(new[] { "d.txt" }, Directory.GetFileSystemEntries(dir + "/flat").Select(Path.GetFileName));
            // A missing output folder gives false instead of an exception.
            Assert.False(EvnovexFiles.CompressMulti(new List<string> { dir + "/data" }, dir + "/no/m.zip", true));
        }

        [Fact]
        public void ZipAddFileAndReadAnEntry()
        {
            string dir = Setup.TempDir();
            File.WriteAllText(dir + "/a.txt", "first");
            EvnovexFiles.EvnovexZipFile(dir + "/a.txt", dir + "/z.zip");
            File.WriteAllText(dir + "/b.txt", "中文 second");
            // The entry is added with "in/dir" and read back below with backslashes, and the
            // non-ASCII text must survive the round trip.
            Assert.Equal("ok!", EvnovexFiles.EvnovexZipAddFile(dir + "/z.zip", dir + "/b.txt", "in/dir"));
            Assert.Equal("first", EvnovexFiles.EvnovexUnZipFile2String(dir + "/z.zip", "a.txt"));
            Assert.Equal("中文 second", EvnovexFiles.EvnovexUnZipFile2String(dir + "/z.zip", "in\\dir\\b.txt"));
            // Leading and trailing slashes of the folder are dropped, so "/aa/bb/" gives the entry
            // aa/bb/b.txt.
            Assert.Equal("ok!", EvnovexFiles.EvnovexZipAddFile(dir + "/z.zip", dir + "/b.txt", "/aa/bb/"));
            File.WriteAllText(dir + "/b.txt", "again");
            // Adding the same name again replaces that entry: it reads back as "again".
            Assert.Equal("ok!", EvnovexFiles.EvnovexZipAddFile(dir + "/z.zip", dir + "/b.txt", "/aa/bb/"));
            Assert.Equal("again", EvnovexFiles.EvnovexUnZipFile2String(dir + "/z.zip", "aa/bb/b.txt"));
            // A missing entry gives "", while a missing archive gives "err!...", so callers have
            // to tell these two apart.
            Assert.Equal("", EvnovexFiles.EvnovexUnZipFile2String(dir + "/z.zip", "none.txt"));
            Assert.StartsWith("err!", EvnovexFiles.EvnovexUnZipFile2String(dir + "/none.zip", "a.txt"));
        }

        // job 22
        [Fact]
        public void FindingAndReadingFiles()
        {
            string dir = Setup.TempDir();
            Directory.CreateDirectory(dir + "/a/b");
            File.WriteAllText(dir + "/top.cfg", "x");
            File.WriteAllText(dir + "/a/b/one.log", "l1\nl2\nl3\n");
            File.WriteAllText(dir + "/a/two.log", "");
            // Five parts: base name, folder, file name, extension with its dot, and extension
            // without it.
            Assert.Equal(new[] { "one", dir + "/a/b", "one.log", ".log", "log" }, EvnovexFiles.FileName4(dir + "/a/b/one.log"));
            Assert.Equal(new[] { dir + "/a/b/one.log", dir + "/a/two.log" }, EvnovexFiles.Find(dir, "*.log"));
            // The dot is escaped, so only two.log matches this pattern.
            Assert.Equal(new[] { dir + "/a/two.log" }, EvnovexFiles.Find(dir, "/two\\.log$"));
            // With these flags only the folder a comes back, and neither file does.
            Assert.Equal(new[] { dir + "/a" }, EvnovexFiles.Find(dir, "a", true, false));
            // A missing root gives null, not an empty array.
            Assert.Null(EvnovexFiles.Find(dir + "/none"));
            // Line endings are kept. A positive count takes lines from the start and a negative
            // one from the end: -2 on three lines gives l2 and l3. A count past the end returns
            // the whole file.
            Assert.Equal("l1\nl2\n", EvnovexFiles.Head(dir + "/a/b/one.log", 2));
            Assert.Equal("l2\nl3\n", EvnovexFiles.Head(dir + "/a/b/one.log", -2));
            Assert.Equal("l1\nl2\nl3\n", EvnovexFiles.Head(dir + "/a/b/one.log", 5));
            // The search walks up from a/b: top.cfg is found two levels above, and one.log is
            // found in the start folder itself.
            Assert.Equal(dir + "/top.cfg", EvnovexFiles.FindTopFile(dir + "/a/b", "top.cfg"));
            Assert.Equal(dir + "/a/b/one.log", EvnovexFiles.FindTopFile(dir + "/a/b", "one.log"));
            // With false, the search goes down from dir, and the name may include a subfolder.
            Assert.Equal(dir + "/a/b/one.log", EvnovexFiles.FindTopFile(dir, "b/one.log", false));
            Assert.Null(EvnovexFiles.FindTopFile(dir + "/a", "none.cfg"));
        }

        [Fact]
        public void ReadCsvRowsAndCat()
        {
            string dir = Setup.TempDir();
            File.WriteAllText(dir + "/1.csv", "id,name\n1,\"a,b\"\n\n2,c\n");
            File.WriteAllText(dir + "/2.csv", "id,name\n3,d\n");
            // Every raw line must match the regex, so the header and the blank line are left out
            // and 2 rows remain.
            using (var csv = new EvnovexReadCsv(dir + "/1.csv", "^\\d"))
            {
                var rows = Setup.Rows(csv.GetEnumerator);
                // The quotes are removed and the comma inside them stays in one field.
                Assert.Equal(new List<string> { "1", "a,b" }, rows[0]);
                Assert.Equal(2, rows.Count);
            }
            using (var rr = new EvnovexReadRows(dir + "/1.csv"))
            {
                // Raw lines come back with their quotes kept, and the blank line is skipped.
                Assert.Equal(new[] { "id,name", "1,\"a,b\"", "2,c" }, Setup.Rows(rr.GetEnumerator));
            }
            // GetEncoding(true) is the encoding the "gbk" writer produces (see the other test),
            // and the third argument reads the file back with it.
            File.WriteAllBytes(dir + "/g.txt", EvnovexIo.GetEncoding(true).GetBytes("中文\n"));
            using (var rr = new EvnovexReadRows(dir + "/g.txt", "", true))
            {
                Assert.Equal(new[] { "中文" }, Setup.Rows(rr.GetEnumerator));
            }
            // a pass left early, then a whole one, over a file with a BOM
            var w = new EvnovexWriteLines(dir + "/bom.txt", false, "bom");
            foreach (string r in new[] { "a,1", "b,2", "c,3" }) w.PutRow(r);
            w.Close();
            using (var csv = new EvnovexReadCsv(dir + "/bom.txt"))
            using (var rr = new EvnovexReadRows(dir + "/bom.txt"))
            {
                foreach (var row in csv) break;
                foreach (var row in rr) break;
                Assert.Equal(new[] { "a", "b", "c" }, Setup.Rows(csv.GetEnumerator).Select(r => r[0]));
                Assert.Equal(new[] { "a,1", "b,2", "c,3" }, Setup.Rows(rr.GetEnumerator));
            }
            // The header of each file is not given out as a row. The first header is kept in
            // Row1_Content and used as the keys for RowToKvs.
            var cat = new EvnovexCat(dir, "*.csv", "", true);
            var names = new List<string>();
            foreach (string row in cat)
            {
                // Unlike EvnovexReadRows, Cat passes blank lines through as "", so they are
                // skipped before mapping.
                if (row == "") continue;
                names.Add(cat.RowToKvs(null)["name"]);
            }
            Assert.Equal(new[] { "a,b", "c", "d" }, names);
            Assert.Equal("id,name", cat.Row1_Content);
            // A comma-separated list of paths works too. The missing file in it is passed over,
            // and "^3" keeps only 3,d.
            var list = new EvnovexCat(dir + "/2.csv," + dir + "/none.csv", "*", "^3");
            Assert.Equal(new[] { "3,d" }, Setup.Rows(list.GetEnumerator));
        }

        // job 23
        [Fact]
        public void WritingLinesPlainGbkAndBom()
        {
            string dir = Setup.TempDir();
            // The default writer puts out UTF-8 with no BOM and '\n' line ends.
            using (var w = new EvnovexWriteLines(dir + "/p.csv"))
            {
                w.PutRow("中");
                // PutCol writes the trimmed value with no line end, so it joins the next output:
                // "ax,...".
                w.PutCol("  a ");
                // A field that holds the separator is wrapped in quotes.
                w.PutCsv(new[] { "x", "y,z" });
            }
            Assert.Equal(Encoding.UTF8.GetBytes("中\nax,\"y,z\"\n"), File.ReadAllBytes(dir + "/p.csv"));
            // The last two arguments set the separator to ';' and the quote to '\'', so "a;b"
            // becomes 'a;b'.
            var g = new EvnovexWriteLines(dir + "/g.csv", false, "gbk", ';', '\'');
            g.PutCsv(new[] { "中", "a;b" });
            g.Close();
            Assert.Equal(EvnovexIo.GetEncoding(true).GetBytes("中;'a;b'\n"), File.ReadAllBytes(dir + "/g.csv"));
            var b = new EvnovexWriteLines(dir + "/b.csv", false, "bom");
            b.PutRow("h");
            b.Close();
            // "bom" writes the UTF-8 byte order mark EF BB BF before the text.
            Assert.Equal(new byte[] { 239, 187, 191, (byte)'h', (byte)'\n' }, File.ReadAllBytes(dir + "/b.csv"));
            // Appending in "bom" mode to a file that already starts with the mark must not write a
            // second one.
            var a = new EvnovexWriteLines(dir + "/b.csv", true, "bom");
            a.PutRow("i");
            a.Close(true);
            Assert.Equal(new byte[] { 239, 187, 191, (byte)'h', (byte)'\n', (byte)'i', (byte)'\n' }, File.ReadAllBytes(dir + "/b.csv"));
        }

        // job 24
        [Fact]
        public void ShellOutputRows()
        {
            // Empty lines in the output are dropped.
            var rows = Setup.Rows(new EvnovexReadShell("printf 'a1\\n\\nb2\\na3\\n'").GetEnumerator);
            Assert.Equal(new[] { "a1", "b2", "a3" }, rows);
            Assert.Equal(new[] { "a1", "a3" }, Setup.Rows(new EvnovexReadShell("printf 'a1\\nb2\\na3\\n'", "^a").GetEnumerator));
            // The command writes 300000 bytes to stderr, more than a pipe buffer usually holds. If
            // stderr were not drained, the child would block and "done" would never arrive, so the
            // read is bounded by a 20-second wait.
            var flood = Task.Run(() => Setup.Rows(new EvnovexReadShell("head -c 300000 /dev/zero | tr '\\0' e >&2; echo done").GetEnumerator));
            Assert.Equal(new[] { "done" }, flood.WaitAsync(TimeSpan.FromSeconds(20)).Result);
        }

        // job 32
        [Fact]
        public void ExcelWorkbook()
        {
            string dir = Setup.TempDir();
            using (var ex = new EvnovexExcel())
            {
                Assert.Equal(0, ex.GetRowCount());
                ex.SetValue("head", 1, 1);
                // The second argument is the start row, so a and b go to row 2. The next call
                // appends after it, in rows 3 and 4.
                ex.ImpotData(new[] { "a", "b" }, 2);
                ex.ImpotData(new List<object[]> { new object[] { 1, 2.5 }, new object[] { "x", new DateTime(2024, 3, 5) } });
                ex.SetNote("dept", "me", "title", "note");
                ex.SetPageStyle(12, 18, true);
                ex.SetHeadRow();
                ex.SetTextCol(1);
                ex.SetNumericCol(2);
                ex.SetYmdCol(2);
                // Rows and columns are 1-based. SetYmdCol turns the date cell into a yyyy-MM-dd
                // string.
                Assert.Equal("2024-03-05", ex.GetValue(4, 2));
                // SetTextCol turns the number 1 into "1".
                Assert.Equal("1", ex.GetValue(3, 1));
                // The number in the same column is left as decimal 2.5 by SetYmdCol; only the date
                // cell changes.
                Assert.Equal(2.5m, ex.GetValue(3, 2));
                Assert.Null(ex.GetValue(9, 9));
                // AddPage returns the new page's index and makes it the current page.
                Assert.Equal(1, ex.AddPage("csv"));
                ex.ImportCsvs("q,w\n5,6");
                ex.ImpotData(new[] { "7", "8" });
                Assert.Equal(new[] { "q,w", "5,6", "7,8" }, ex.ToCsvs());
                // A CSV value that looks numeric comes back as a double: "6" becomes 6d.
                Assert.Equal(6d, ex.GetValue(2, 2));
                // An index out of range gives -1.
                Assert.Equal(-1, ex.SetPageNow(5));
                ex.SetPageNow(0);
                // Rows are padded to the sheet width: row 1 holds only "head", but column 2 is in
                // use, so "" fills it.
                Assert.Equal(new[] { "head", "" }, ex.ToArray()[0]);
                ex.SaveFile(dir + "/book.xlsx");
            }
            using (var ex = new EvnovexExcel(dir + "/book.xlsx"))
            {
                Assert.Equal(2, ex.Pages.Count);
                Assert.Equal("title", ex.Book.Properties.Title);
                // Each row is prefixed with its page name, here Page0.
                Assert.Contains("Page0,a,b\nPage0,1,2.5\n", ex.PagesToCsvs());
                // After this the page at index 1 is named "renamed", and SaveFile() with no path
                // writes back to the file that was opened.
                ex.AddPage("renamed", 1);
                ex.SetValue("new", 1, 3);
                ex.SaveFile();
            }
            using (var ex = new EvnovexExcel(File.ReadAllBytes(dir + "/book.xlsx")))
            {
                ex.SetPageNow(1);
                Assert.Equal("renamed", ex.Page.Name);
                Assert.Equal("new", ex.GetValue(1, 3));
            }
            using (var rd = new EvnovexExcelRead(dir + "/book.xlsx"))
            {
                var rows = Setup.Rows(rd.GetEnumerator);
                // These rows come from the first page: head, a/b and the two data rows.
                Assert.Equal(4, rows.Count);
                Assert.Equal(new object[] { "a", "b" }, rows[1]);
            }
            // A Cell with no Data child still yields its own text.
            Assert.Equal(new[] { new[] { "1", "x" } }, EvnovexExcel.GetXmlXls("<Row><Cell><Data>1</Data></Cell><Cell>x</Cell></Row>"));
        }

        // job 33
        [Fact]
        public void ImageBytesRoundTrip()
        {
            using (var bmp = new Bitmap(3, 2))
            {
                bmp.SetPixel(1, 1, Color.FromArgb(255, 10, 20, 30));
                // PNG is lossless, so the exact pixel colour survives the round trip.
                byte[] png = EvnovexImage.ImageToBytes(bmp, ImageFormat.Png);
                using (var back = EvnovexImage.BytesToBitmap(png))
                {
                    Assert.Equal(3, back.Width);
                    Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), back.GetPixel(1, 1).ToArgb());
                    byte[] again = EvnovexImage.BitmapToBytes(back);
                    using (var img = EvnovexImage.byteArrayToImage(again))
                    {
                        Assert.Equal(2, img.Height);
                    }
                }
            }
            // A null input gives null rather than an exception.
            Assert.Null(EvnovexImage.ImageToBytes(null, ImageFormat.Png));
            Assert.Null(EvnovexImage.byteArrayToImage(null));
        }

        // job 34
        [Fact]
        public void CsDocToMarkdownAndHtml()
        {
            string dir = Setup.TempDir();
            Directory.CreateDirectory(dir + "/Lib");
            Directory.CreateDirectory(dir + "/md");
            Directory.CreateDirectory(dir + "/html");
            // The three sources cover a brace on its own line, a brace on the same line, and an
            // interface with a class that implements it.
            File.WriteAllText(dir + "/Lib/Own.cs", "// 自己行的括号\nnamespace Demo.Own\n{\n    /// <summary>\n    /// 工具类\n    /// </summary>\n    public class Tool\n    {\n"
                + "        /// <summary>\n        /// 求和\n        /// </summary>\n        /// <param name=\"a\">甲</param>\n        /// <returns>和</returns>\n        public int Add(int a)\n        {\n            return a;\n        }\n    }\n}\n");
            File.WriteAllText(dir + "/Lib/Same.cs", "// 同一行的括号\nnamespace Demo.Text {\n    /// <summary>\n    /// 问候\n    /// </summary>\n    public class Hello {\n"
                + "        /// <summary>\n        /// 打招呼\n        /// </summary>\n        public string Greet(string name) {\n            return name;\n        }\n    }\n}\n");
            File.WriteAllText(dir + "/Lib/Shape.cs", "// 接口与派生类\nnamespace Demo.Shape\n{\n    /// <summary>\n    /// 形状\n    /// </summary>\n    public interface IShape\n    {\n    }\n"
                + "    /// <summary>\n    /// 方块\n    /// </summary>\n    public class Box : IShape\n    {\n        /// <summary>\n        /// 面积\n        /// </summary>\n        public int Area()\n        {\n            return 1;\n        }\n    }\n}\n");
            // This writes one .md per source file, plus SubTitle.md and Lib.md (named after the
            // source folder), and 函数表.txt inside the source folder.
            EvnovexCSDoc.MakeAll(dir + "/Lib", dir + "/md", "演示");
            string same = File.ReadAllText(dir + "/md/Same.md");
            Assert.Contains("###方法名称: `Greet` ▕→ 打招呼", same);
            Assert.Contains("命名空间: Demo.Text\n", same);
            Assert.Contains("public string Greet(string name)\n", same);
            string table = File.ReadAllText(dir + "/md/SubTitle.md");
            Assert.Contains("Demo.Text.Hello \t 方法名称: Greet", table);
            Assert.Contains("Demo.Own.Tool \t 方法名称: Add", table);
            // An interface is listed even when it has no members.
            Assert.Contains("Demo.Shape.IShape \t 接口-1.名称: IShape", table);
            Assert.Contains("Demo.Shape.Box \t 方法名称: Area", table);
            Assert.Contains("a : 甲", File.ReadAllText(dir + "/md/Own.md"));
            // The index uses each file's first comment line as the link text.
            Assert.Contains("[同一行的括号", File.ReadAllText(dir + "/md/Lib.md"));
            Assert.True(File.Exists(dir + "/Lib/函数表.txt"));

            EvnovexCSDoc.MakeAllHtml(dir + "/Lib", dir + "/html", "演示");
            Assert.Contains("<title>演示</title>", File.ReadAllText(dir + "/html/index.html"));
            Assert.Contains("<code>Greet</code>", File.ReadAllText(dir + "/html/Same.html"));
            Assert.Contains("Greet", File.ReadAllText(dir + "/html/SubTitle.html"));
            Assert.Equal("<p><em>x</em></p>\n", new EvnovexCSDoc().Md2Html("*x*"));
        }
    }
}
