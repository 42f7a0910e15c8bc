/*
 * Builds help documentation for a folder of C# sources. The constructor lists each .cs file whose
 * first line is a // description. ToXStr gathers one file's /// doc blocks and their public
 * declaration rows into an XML-like string, and ToTxt turns that string into Markdown while
 * appending one index line per member to SubTitle. Md2Html wraps Markdown into an HTML page.
 * MakeAll and MakeAllHtml drive the whole run: they write a main index page, then one page per
 * listed file, then a function table built from SubTitle, so ToTxt has to run on every file before
 * that table is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json; //需包含 Newtonsoft.json.dll; 下载地址: https://www.newtonsoft.com/json
using System.Reflection.Emit;
using System.ComponentModel.Design;
using System.Security.Cryptography;
using System.Net.Http;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Markdig;
namespace GardeTix
{
    /// <summary>
    /// An instance made without a path leaves CsFiles null, so GetFile and ToTxt only work on an
    /// instance built with a path; SubTitle grows with every ToTxt call on the same instance.
    /// </summary>
    public class EvnovexCSDoc {
        //保存程序集中各个 cs文件，及其功能描述
        public EvnovexKvs CsFiles; 
        //发布根目录; 某程序集文档都在此目录下;
        public string Path = "";
        //许多程序共的程序集文档标题，如: 领导工作计划
        public string Title = "";
        //函数表文本, 由 ToTxt() 累积生成
        public string SubTitle = "";
        //HTML 页面脚部; 这里配置的是统一外观, 如果有必要也可动态传参来设置
	    private string html_tail = @"
 </body> </html>
";
        //当没有HTML样式时, 应用此页面头配置
        private string html_head = @"
<!DOCTYPE html>
<html>
<head>
<title>___TITLE___</title>
<meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"" />
<style type=""text/css"">

/* RESET
=============================================================================*/

html, body, div, span, applet, object, iframe, h1, h2, h3, h4, h5, h6, p, blockquote, pre, a, abbr, acronym, address, big, cite, code, del, dfn, em, img, ins, kbd, q, s, samp, small, strike, strong, sub, sup, tt, var, b, u, i, center, dl, dt, dd, ol, ul, li, fieldset, form, label, legend, table, caption, tbody, tfoot, thead, tr, th, td, article, aside, canvas, details, embed, figure, figcaption, footer, header, hgroup, menu, nav, output, ruby, section, summary, time, mark, audio, video {
  margin: 0;
  padding: 0;
  border: 0;
}

/* BODY
=============================================================================*/

body {
  font-family: Helvetica, arial, freesans, clean, sans-serif;
  font-size: 14px;
  line-height: 1.6;
  color: #333;
  background-color: #fff;
  padding: 20px;
  max-width: 960px;
  margin: 0 auto;
}

body>*:first-child {
  margin-top: 0 !important;
}

body>*:last-child {
  margin-bottom: 0 !important;
}

/* BLOCKS
=============================================================================*/

p, blockquote, ul, ol, dl, table, pre {
  margin: 15px 0;
}

/* HEADERS
=============================================================================*/

h1, h2, h3, h4, h5, h6 {
  margin: 20px 0 10px;
  padding: 0;
  font-weight: bold;
  -webkit-font-smoothing: antialiased;
}

h1 tt, h1 code, h2 tt, h2 code, h3 tt, h3 code, h4 tt, h4 code, h5 tt, h5 code, h6 tt, h6 code {
  font-size: inherit;
}

h1 {
  font-size: 28px;
  color: #000;
}

h2 {
  font-size: 24px;
  border-bottom: 1px solid #ccc;
  color: #000;
}

h3 {
  font-size: 18px;
}

h4 {
  font-size: 16px;
}

h5 {
  font-size: 14px;
}

h6 {
  color: #777;
  font-size: 14px;
}

body>h2:first-child, body>h1:first-child, body>h1:first-child+h2, body>h3:first-child, body>h4:first-child, body>h5:first-child, body>h6:first-child {
  margin-top: 0;
  padding-top: 0;
}

a:first-child h1, a:first-child h2, a:first-child h3, a:first-child h4, a:first-child h5, a:first-child h6 {
  margin-top: 0;
  padding-top: 0;
}

h1+p, h2+p, h3+p, h4+p, h5+p, h6+p {
  margin-top: 10px;
}

/* LINKS
=============================================================================*/

a {
  color: #4183C4;
  text-decoration: none;
}

a:hover {
  text-decoration: underline;
}

/* LISTS
=============================================================================*/

ul, ol {
  padding-left: 30px;
}

ul li > :first-child, 
ol li > :first-child, 
ul li ul:first-of-type, 
ol li ol:first-of-type, 
ul li ol:first-of-type, 
ol li ul:first-of-type {
  margin-top: 0px;
}

ul ul, ul ol, ol ol, ol ul {
  margin-bottom: 0;
}

dl {
  padding: 0;
}

dl dt {
  font-size: 14px;
  font-weight: bold;
  font-style: italic;
  padding: 0;
  margin: 15px 0 5px;
}

dl dt:first-child {
  padding: 0;
}

dl dt>:first-child {
  margin-top: 0px;
}

dl dt>:last-child {
  margin-bottom: 0px;
}

dl dd {
  margin: 0 0 15px;
  padding: 0 15px;
}

dl dd>:first-child {
  margin-top: 0px;
}

dl dd>:last-child {
  margin-bottom: 0px;
}

/* CODE
=============================================================================*/

pre, code, tt {
  font-size: 12px;
  font-family: Consolas, ""Liberation Mono"", Courier, monospace;
}

code, tt {
  margin: 0 0px;
  padding: 0px 0px;
  white-space: nowrap;
  border: 1px solid #eaeaea;
  background-color: #f8f8f8;
  border-radius: 3px;
}

pre>code {
  margin: 0;
  padding: 0;
  white-space: pre;
  border: none;
  background: transparent;
}

pre {
  background-color: #f8f8f8;
  border: 1px solid #ddd;
  font-size: 13px;
  line-height: 19px;
  overflow: auto;
  padding: 6px 10px;
  border-radius: 3px;
}

pre code, pre tt {
  background-color: transparent;
  border: none;
}

kbd {
    -moz-border-bottom-colors: none;
    -moz-border-left-colors: none;
    -moz-border-right-colors: none;
    -moz-border-top-colors: none;
    background-color: #DDDDDD;
    background-image: linear-gradient(#F1F1F1, #DDDDDD);
    background-repeat: repeat-x;
    border-color: #DDDDDD #CCCCCC #CCCCCC #DDDDDD;
    border-image: none;
    border-radius: 2px 2px 2px 2px;
    border-style: solid;
    border-width: 1px;
    font-family: ""Helvetica Neue"",Helvetica,Arial,sans-serif;
    line-height: 10px;
    padding: 1px 4px;
}

/* QUOTES
=============================================================================*/

blockquote {
  border-left: 1px dashed #DDD;
  padding: 0 0 0 15px ; 
  color: #777;
}

blockquote>:first-child {
  margin-top: 0px;
}

blockquote>:last-child {
  margin-bottom: 0px;
}

/* HORIZONTAL RULES
=============================================================================*/

hr {
  clear: both;
  margin: 15px 0;
  height: 0px;
  overflow: hidden;
  border: none;
  background: transparent;
  border-bottom: 4px solid #ddd;
  padding: 0;
}

/* TABLES
=============================================================================*/
table{
    border-collapse: collapse;
    font-size: 12px;
}

table th {
  font-weight: bold;
  background-color: #dcdcdc;
}

table th, table td {
  border: 1px solid #ccc;
  padding: 2px 8px;
}

table tr {
  border-top: 1px solid #ccc;
  background-color: #fff;
}

table tr:nth-child(2n) {
  background-color: #f8f8f8;
}

/* IMAGES
=============================================================================*/

img {
  max-width: 100%
}
</style>
</head>
<body>

";
        //  GardeTix.EvnovexCSDoc.MakeAllHtml() 是一个生成 GardeTix程序集文档的示例;
        public static void MakeAllHtml(string sPath, string dPath, string title, string nuGetUrl = null) {
            // The source folder is checked first, then the output folder; if either check fails,
            // only a message is printed and nothing is written.
            if (!EvnovexPhp.file_exists(sPath)) { EvnovexPhp.print("发布失败! 无程序集路径"); }
            else if (!EvnovexPhp.file_exists(dPath)) { EvnovexPhp.print("发布失败! 无发布目录路径"); }
            else {
                // The main page is named after the source folder (a folder src gives src.html),
                // and the same content is also saved as index.html.
                string FileName = EvnovexPhp.basename(sPath);  //src的文件夹名
                FileName += ".html";
                EvnovexPhp.print(FileName);
                string FilePath = dPath + "/" + FileName;
                //建一个程序集主页 
                string mainPagePath = dPath + "/index.html";
                //根目录页面头 .md 页面头
                string Md = "\n##" + title + "\n\n\n*****\n";
                Md += "\n     程序集文档目录及路径 (本帮助文档网页由 GardeTix.EvnovexCSDoc.MakeAll() 方法自动生成):\n\n";
                EvnovexCSDoc DbCs = new EvnovexCSDoc(sPath, title);
                // Each listed file becomes a numbered quote-list link to its own page, named by
                // swapping .cs for .html; the description is padded with dots to 100 characters,
                // so a 12-character description gets 88 dots, and the full source path follows the
                // link.
                foreach (KeyValuePair<string, string> kv in DbCs.CsFiles) {
                    string k = kv.Key;
                    string FileMd = "./" + EvnovexPhp.basename(k).Replace(".cs", ".html");
                    string v = kv.Value;
                    string splitStr = v.PadRight(100, '.');
                    Md += "> 1. [" + splitStr + "](" + FileMd + " \"" + v + "\") " + k + "\n";
                }
                string nuGetLine = "";
                // The NuGet link is added beside the function-table link only when a URL is
                // passed.
                if (nuGetUrl != null) {
                    nuGetLine = " ▕▏ [NuGet库](" + nuGetUrl + "  \"NuGet库\")";
                }
                Md += "\n*****\n*   [附录: 函数表](./" + "SubTitle.html \"函数表\")  " + nuGetLine + " \n";
                Md += "\n*****\n      编译日期: " + EvnovexPhp.date("Y-m-d") + " ▕▏ Email: author@mail.example \n";
                // A readme.md in the source folder, if present, is appended below the index so it
                // shows on the main page.
                string readmePath = sPath + "/readme.md";
                if (File.Exists(readmePath))
                    Md += "\n" + EvnovexPhp.file_get_contents(readmePath);

              //  主页生成
                Md = DbCs.Md2Html(Md, title);
                EvnovexPhp.file_put_contents(FilePath, Md);
                EvnovexPhp.file_put_contents(mainPagePath, Md);
              //  每个文档生成一个页面
                string[] files = DbCs.GetFile();
                // Pages are built in CsFiles key order; each page links back to the main page by
                // bare file name, so all pages must sit in the same output folder.
                foreach (string k in files) {
                    string FileMd = dPath + "/" + EvnovexPhp.basename(k).Replace(".cs", ".html");
                    Md = "  [<返主目录](" + FileName + " \"返主目录\")  ▕▏";
                    string nav = title + " : " + DbCs.CsFiles[k];
                    Md += nav + "  ▕▏  编译日期: " + EvnovexPhp.date("Y-m-d") + "▕▏  Email: author@mail.example \n";
                    // ToTxt also appends this file's entries to SubTitle, which the function table
                    // below is built from.
                    Md += DbCs.ToTxt(k);
                    Md = DbCs.Md2Html(Md, DbCs.CsFiles[k]);
                    EvnovexPhp.file_put_contents(FileMd, Md);
                }
                // 生成函数表
                Md = "  [<返主目录](" + FileName + " \"返主目录\")  ▕▏  编译日期: " + EvnovexPhp.date("Y-m-d") + "▕▏  Email: author@mail.example \n";
                // SubTitle is split into rows, property rows (those carrying 属性名称:) are dropped
                // and backticks removed, so the table lists classes, interfaces and methods only.
                string[] A = EvnovexIo.Txt2Rows(DbCs.SubTitle);
                string txt2 = "";
                foreach (string Row in A) {
                    if (EvnovexPhp.preg_match("/属性名称:/", Row)) continue;
                    string txt1 = Row.Replace("`", "");
                    txt2 += txt1 + "\n";
                }
                Md += "\n##附录: 函数表\n" + txt2;
                Md = DbCs.Md2Html(Md, "函数表");
                // The page is written as SubTitle.html, the fixed name the main page links to.
                EvnovexPhp.file_put_contents(dPath + "/SubTitle.html", Md);
            }
        }
        // 往下: 生成程序集的 md 帮助文档; 以上: 生成程序集的 html 帮助文档 ;  
        // GardeTix.EvnovexCSDoc.MakeAll() 是一个生成 GardeTix程序集文档的示例;
        public static void MakeAll(string sPath, string dPath, string title, string nuGetUrl = null) {
            // Same flow as MakeAllHtml, but the pages stay Markdown: links point to .md files, no
            // index.html is written, and the function table is also saved as 函数表.txt inside the
            // source folder.
            if (!EvnovexPhp.file_exists(sPath)) { EvnovexPhp.print("发布失败! 无程序集路径"); }
            else if (!EvnovexPhp.file_exists(dPath)) { EvnovexPhp.print("发布失败! 无发布目录路径"); }
            else {
                string FileName = EvnovexPhp.basename(sPath);  //src的文件夹名
                FileName += ".md";
                EvnovexPhp.print(FileName);
                string FilePath = dPath + "/" + FileName;
              //根目录页面头
                string Md = "\n##" + title + "\n\n\n*****\n";
                Md += "\n     程序集文档目录及路径 (本帮助文档网页由 GardeTix.EvnovexCSDoc.MakeAll() 方法自动生成):\n\n";
                EvnovexCSDoc DbCs = new EvnovexCSDoc(sPath, title);
                foreach (KeyValuePair<string, string> kv in DbCs.CsFiles) {
                    string k = kv.Key;
                    // Links are relative to the main .md file, so the per-file pages must be
                    // written next to it in dPath.
                    string FileMd = "./" + EvnovexPhp.basename(k).Replace(".cs", ".md");
                    string v = kv.Value;
                    string splitStr = v.PadRight(100, '.');
                    Md += "> 1. [" + splitStr + "](" + FileMd + " \"" + v + "\") " + k + "\n";
                }
                string nuGetLine = "";
                if (nuGetUrl != null) {
                    nuGetLine = " ▕▏ [NuGet库](" + nuGetUrl + "  \"NuGet库\")";
                }
                Md += "\n*****\n*   [附录: 函数表](./" + "SubTitle.md \"函数表\")  " + nuGetLine + " \n";
                Md += "\n*****\n      编译日期: " + EvnovexPhp.date("Y-m-d") + " ▕▏ Email: author@mail.example \n";
                string readmePath = sPath + "/readme.md";
                if (File.Exists(readmePath))
                    Md += "\n" + EvnovexPhp.file_get_contents(readmePath);
                // The Markdown is written unconverted; only the file name differs from the HTML
                // flow.
                EvnovexPhp.file_put_contents(FilePath, Md);
              //每个文档生成一个头 
                string[] files = DbCs.GetFile();
                foreach (string k in files) {
                    string FileMd = dPath + "/" + EvnovexPhp.basename(k).Replace(".cs", ".md");
                    Md = " [<返主目录](" + FileName + " \"返主目录\")  ▕▏";
                    string nav = title + " : " + DbCs.CsFiles[k];
                    Md += nav + "  ▕▏  编译日期: " + EvnovexPhp.date("Y-m-d") + "▕▏  Email: author@mail.example \n";
                    Md += DbCs.ToTxt(k);
                    EvnovexPhp.file_put_contents(FileMd, Md);
                }
                // 生成函数表
                Md = " [<返主目录](" + FileName + " \"返主目录\")  ▕▏  编译日期: " + EvnovexPhp.date("Y-m-d") + "▕▏  Email: author@mail.example \n";
                string[] A = EvnovexIo.Txt2Rows(DbCs.SubTitle);
                string txt2 = "";
                foreach (string Row in A) {
                    if (EvnovexPhp.preg_match("/属性名称:/", Row)) continue;
                    string txt1 = Row.Replace("`", "");
                    txt2 += txt1 + "\n";
                }
                // The same filtered rows go both to SubTitle.md and to the text file below.
                EvnovexPhp.file_put_contents(dPath + "/SubTitle.md", Md + "\n##附录: 函数表\n" + txt2);
                EvnovexPhp.file_put_contents(sPath + "/函数表.txt", "函数表▕▏编译日期: " + EvnovexPhp.date("Y-m-d") + "▕▏  Email: author@mail.example " + "\n\n" + txt2);
            }
        }
        public EvnovexCSDoc(string path = null, string title = "") {  //path==null 为不传参
            // With no path, every field keeps its initial value and CsFiles stays null.
            if (path == null) return;
            Title = title;
            CsFiles = new EvnovexKvs(null);
            // Every .cs file found under path is a candidate; which files get listed is decided by
            // the description check below.
            string[] files = EvnovexFiles.Find(path, "*.cs", false, true, true);
			// Reversing makes CsFiles, and so the index and page order, run opposite to the order
			// Find returns.
			Array.Reverse( files ); //实测文件遍历是正序的; 可使用 DFS  BFS等算法达到自定义文件遍历顺序
            foreach (string file in files) {
                string str = EvnovexFiles.Head(file);
                string v = "";
                List<string> m = new List<string>();
                // The head text, once trimmed, must be a single // comment line; its text after
                // the slashes becomes the description, so "// 数据库工具 " gives "数据库工具".
                if (EvnovexPhp.preg_match(@"^\s*//(.+)$", str.Trim(), m)) {
                    v = m[1].Trim();
                }
                //过滤掉本文件第一行不包含简短说明的
                if (v.StartsWith("<") || v.StartsWith("--") || v == "") continue;
                // The key is the full file path, which pages show and which ToTxt uses to look up
                // the description.
                CsFiles[file] = v;
            }
        }
        public string[] GetFile() {
            // Returns paths in CsFiles insertion order, the same order as the main index.
            return CsFiles.Array_keys().ToArray();
        }
        //为某文件解析生成 xml 字符串内容;
        public string ToXStr(string fileCs) {
            // The root element records which file the groups came from.
            string xmlStr = "<root path=\"" + fileCs + "\">\n";
            //只取含如下字样的行; 
            EvnovexReadRows rr = new EvnovexReadRows(fileCs, "/^\\s*///|^\\s*public|^\\s*namespace|^\\s*class/");
            // namespaceStr and className persist across rows until the next namespace or class
            // row, so each member is labelled with the most recent ones seen.
            string namespaceStr = "";   //当前命名空间
            string className = "";      //当前类名
            string[] m;
            string group = "";          //一个函数的所有信息
            string progItemType = "";   //项目类型
            string progItemName = "";   //项目名称
            // Doc-comment rows build up in group; the next declaration row closes the group, gives
            // it a type and a name, and writes it out as one group element.
            foreach (string row in rr) {    //成组
                string trow = row.Trim();
                if (EvnovexPhp.preg_match("/<summary>/i", trow)) group = "";     //丢弃无结束标记的文本; 是违法的写法
                // A trailing "{" and the blanks before it are cut from public declarations and
                // namespace lines so the name patterns below end at the name.
                if ((m = EvnovexPhp.arr_match(@"^(.+?)\s*\{$", trow)) != null && EvnovexPhp.preg_match("/public|^namespace/i", trow)) {
                    trow = m[1];
                }
                if ((m = EvnovexPhp.arr_match(@"^\s*namespace\s+(.+)", trow)) != null) {
                    namespaceStr = m[1];
                } else {
                    // The row shape decides the type: it defaults to property, a row ending in ")"
                    // is a method, and a class or interface keyword overrides both, e.g. "public
                    // string Name(int a)" is a method.
                    progItemType = "###属性";
                    if (EvnovexPhp.preg_match(@"\)$", trow)) progItemType = "###方法";
                    if ((m = EvnovexPhp.arr_match(@"class\s+([^\s:{]+)", trow)) != null) {
                        className = m[1];
                        progItemType = "##类";
                    }
                    if ((m = EvnovexPhp.arr_match(@"interface\s+([^\s:{]+)", trow)) != null) {
                        className = m[1];
                        progItemType = "##接口";
                    }
                    if (EvnovexPhp.arr_match(@"/^\s*////", trow) == null || progItemType == "") {
                        // A declaration with no doc block before it is skipped, so undocumented
                        // members are left out.
                        if (group == "") continue;
                        // Names are taken from the first word followed by the right delimiter:
                        // "public static string FormatCreateTabSql(string sql)" gives
                        // FormatCreateTabSql, "public string Path = \"\";" gives Path, and "public
                        // class EvnovexCSDoc" gives EvnovexCSDoc.
                        if ((m = EvnovexPhp.arr_match(@"([\S]+?)\s*(?:\=|$)", trow)) != null) {
                            progItemName = m[1];
                        }
                        if (progItemType == "###属性" && (m = EvnovexPhp.arr_match(@"([\S]+?|[\S]+?\[.+\])\s*(?:\=|;|{|$)", trow)) != null) {
                            progItemName = m[1];
                        }
                        if (progItemType == "###方法" && (m = EvnovexPhp.arr_match(@"([\S]+?)\s*\(", trow)) != null) {
                            progItemName = m[1];
                        }
                        if ((progItemType == "##类" || progItemType == "##接口") && (m = EvnovexPhp.arr_match(@"([\S]+?)\s*(?:\:|{|$)", trow)) != null) {
                            progItemName = m[1];
                        }
                        group += "\n        <item>" + trow + "</item>\n";
                        if (EvnovexPhp.preg_match(@"!/<summary>[\n\s]*--(.*?)<\/summary>/is", group)) {
                            // ToTxt reads these attributes back with patterns that need a space
                            // before each name and whitespace after each closing quote, so this
                            // spacing must be kept.
                            xmlStr += "\n    <group namespace=\"" + namespaceStr + "\" funcname=\"" + progItemName + "\" type=\"" + progItemType + "\" classPath=\"" + namespaceStr + "." + className + "\" >\n" + group + "\n    </group>\n";
                        }
                        // Cleared whether or not the group was written, so doc text never carries
                        // over to the next declaration.
                        group = "";
                    } else {
                        // Removing /// and then one four-space indent keeps nested layout: "///
                        // two" becomes five spaces plus "two", then a single space plus "two".
                        trow = trow.Replace("///", "");
                        if (trow.StartsWith("    ")) trow = trow.Substring(4);
                        group += "\n  " + trow;
                    }
                }
            }
            xmlStr += "</root>\n";
            return xmlStr;
        }
        public string ToTxt(string fileCs) {
            string type = "";
            string[] m;
            string[][] xm;
            //  .md 页面头
            string Md = "## 〖" + CsFiles[fileCs] + "〗 " + fileCs + "\n\n\n";
            string[][] xml = EvnovexPhp.preg_match_all(@"/<group\s(.+?)<\/group>/s", ToXStr(fileCs));
            // A file with no groups returns an empty string, not even its heading.
            if (xml == null) return "";
            int iOrder = 0;
            foreach (string sGroup in xml[0]) {
                string txt = "";
                m = EvnovexPhp.arr_match(@"/\stype=""(.+?)""\s/s", sGroup); type = m[1];
                string star = ""; string iOrderStr = "";
                // Members (###) are indented as quotes and left unnumbered; classes and interfaces
                // get a running number, so the second class reads "##类-2.名称: ...".
                if (type.Substring(0, 3) == "###") { star = ">  "; } else {
                    iOrder++;
                    iOrderStr = "-" + iOrder.ToString() + ".";
                }
                // Only the first line of the summary is used as the short intro after the arrow.
                string[] m1 = EvnovexPhp.arr_match(@"/<summary>(.*?)<\/summary>/s", sGroup); string parseShortIntroTxt = "";
                if (m1 != null) {
                    string[] arr = EvnovexIo.Txt2Rows(m1[1].Trim());
                    parseShortIntroTxt = " ▕→ " + arr[0].Trim();
                }
                m = EvnovexPhp.arr_match(@"/\sfuncname=""(.+?)""\s/s", sGroup);
                string name = type + iOrderStr + "名称: " + m[1] + parseShortIntroTxt;
                // Member names are put in backticks; the function table later strips them again.
                if (type.StartsWith("###")) name = type + iOrderStr + "名称: " + "`" + m[1] + "`" + parseShortIntroTxt;
                txt = txt + "\n*****\n" + name + "\n";
                m = EvnovexPhp.arr_match(@"/\snamespace=""(.+?)""\s/s", sGroup);
                txt = txt + star + "    命名空间: " + m[1] + "\n";
                m = EvnovexPhp.arr_match(@"/\sclassPath=""(.+?)""\s/s", sGroup);
                txt = txt + star + "    所属类: " + m[1] + "\n";
                // The index line is the class path plus the heading without #. Class and interface
                // lines get a separator and blank lines, and the arrow becomes a tab, so
                // "GardeTix.EvnovexDb ▕→ 类-1.名称: EvnovexDb" becomes "GardeTix.EvnovexDb\t类-1.名称:
                // EvnovexDb".
                string str2 = "     " + m[1] + " ▕→ " + name.Replace("#", "") + "\n";
                if (iOrderStr!="") str2 = "\n*****\n" + str2.Trim() + "\n\n";
                this.SubTitle += str2.Replace("▕→", "\t");
                m = EvnovexPhp.arr_match(@"/<summary>(.*?)<\/summary>/s", sGroup);
                if (m != null) {
                    txt = txt + star + "    说明: \n";
                    // Blank summary lines are dropped; member lines get the ">   " prefix so they
                    // stay inside the quote block.
                    string[] arr = EvnovexIo.Txt2Rows(m[1]);
                    foreach (string m3 in arr) {
                        string left = " ";
                        if (star == ">  ") left = ">   ";
                        if (m3.Trim() != "") txt = txt + left + "    " + m3 + "\n";
                    }            }
                if (EvnovexPhp.preg_match(@"/<param\s+name=""(.+?)"">(.+?)<\/param>/s", sGroup)) {
                    xm = EvnovexPhp.preg_match_all(@"/<param\s+name=""(.+?)"">(.*?)<\/param>/s", sGroup, false);
                    txt = txt + star + "    参数: \n";
                    // Each parameter's name is followed by its first text line; later lines are
                    // indented further so they align under it.
                    foreach (string[] m2 in xm) {                        txt = txt + star + "        " + m2[1] + " : ";
                        string[] arr = EvnovexIo.Txt2Rows(m2[2].Trim());
                        string T = "";
                        foreach (string row in arr) {
                            txt = txt + T + row.Trim() + "\n";
                            T = star + "            ";
                        }
                    }
                }
                m = EvnovexPhp.arr_match(@"/<returns>(.*?)<\/returns>/s", sGroup);
                if (m != null) {
                    txt = txt + star + "    返回: \n";
                    // Return text is folded onto one line by turning newlines into semicolons.
                    if (m[1].Trim() != "") txt = txt + star + "        " + m[1].Trim().Replace('\n', ';') + "\n";
                }
                // The first item in the group, the declaration row, is shown as the definition.
                m = EvnovexPhp.arr_match(@"/<item>(.+?)<\/item>/s", sGroup); txt = txt + star + "    定义: \n";
                txt = txt + star + "        " + m[1].TrimStart() + "\n";
                txt += "\n\n";
                Md += txt;
            }
            return Md;
        }
        public string Md2Html(string mdTxt, string title = null, string css_url = null) {
            // Markdig with its advanced extensions does the conversion, which gives tables and
            // similar syntax in the pages.
            string html = "";
            var pipeline = new Markdig.MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
            string result = Markdig.Markdown.ToHtml(mdTxt, pipeline);
            // Without a title, only the HTML fragment is returned, with no page wrapper.
            if (title == null) return result;
            else if (css_url != null) {
                html = @"<!DOCTYPE html><html><head><title>" + title + @"</title><meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"" /><link rel=""stylesheet"" type=""text/css"" href=""" + css_url + @""" /></head><body>
" + result + @"
</body></html>";
                return html;
            } else {
                // With no stylesheet URL, the built-in head is used and its ___TITLE___
                // placeholder is replaced by the title.
                html = html_head.Replace("___TITLE___", title) + result + html_tail;
                return html;
            }
        }
    }
}
