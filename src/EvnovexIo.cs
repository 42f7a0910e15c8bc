/*
 * Static helpers for text, bytes and streams. They quote and split CSV-style strings, convert
 * between UTF-8 and GBK, and print objects and collections in a print_r-like layout. They also
 * slice lists and byte arrays with negative offsets, convert bytes to and from hex, read whole
 * streams, append to a row-limited log and make one-shot TCP requests. Csv2List and List2Csv are
 * the core pair: CsvAddQuote, ListArr and EvnovexKvs build on them. EvnovexDump hands collections
 * to EvnovexEcho, which recurses into nested collections. GetSBytes is shared by Stream2String and
 * TcpGet. The only shared mutable state is ObjLevel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Sockets;

using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace GardeTix
{
    public static class EvnovexIo
    {
        /// <summary>
        /// 打印对象的深度层次
        /// </summary>
        public static int ObjLevel = 3;
        /// <summary>
        /// 取字符编码,UTF-8 or ANSI
        /// </summary>
        /// <param name="isGbk"></param>
        /// <returns></returns>
        public static Encoding GetEncoding(Boolean isGbk = false)
        {
            Encoding uencode = Encoding.UTF8;
            if (isGbk)
            {
                // This succeeds only where a provider supplying GBK is registered, since .NET Core
                // and later do not include that code page by default.
                uencode = Encoding.GetEncoding("GBK");
            }
            return uencode;
        }
        /// <summary>
        /// 去除字符串两边的引号
        /// </summary>
        /// <param name="value"></param>
        /// <param name="qoute"></param>
        /// <returns></returns>
        public static string TrimYH(string value, string qoute = null)
        {
            // The value is trimmed before matching, so whitespace outside the quotes never blocks
            // a match and is dropped even when no quotes are found.
            value = value.Trim();
            if (value == "") return "";
            else
            {
                Match mat = null;
                if (qoute == null)
                {
                    // With no qoute given, any of backtick, single or double quote counts at
                    // either end, and the two ends need not be the same mark: `abc' gives abc.
                    mat = Regex.Match(value, @"^[`'""](.*)[`'""]$");
                }
                else
                {
                    // The first character of qoute is the opening mark and the second, if present,
                    // the closing one. A one-character qoute uses the same mark at both ends, and
                    // characters after the second are ignored.
                    var st = qoute.Substring(0, 1);
                    var ed = st;
                    if (qoute.Length > 1)
                        ed = qoute.Substring(1, 1);
                    // These marks are escaped so they stay literal inside the character class. For
                    // "[]" the pattern becomes ^[\[](.*)[\]]$, and an unescaped ] would end the
                    // class early.
                    if (qoute == "[]" || qoute == "{}" || qoute == "()" || qoute == @"\")
                    {
                        st = @"\" + st;
                        ed = @"\" + ed;
                    }
                    // A bare pair such as '' gives "".
                    mat = Regex.Match(value, $"^[{st}](.*)[{ed}]$");
                }
                if (mat.Groups.Count > 1)
                {
                    // Only the outermost pair is removed, because .* is greedy: ''x'' gives 'x'.
                    return mat.Groups[1].ToString();
                }
                else return value;
            }
        }

        /// <summary>
        /// 制作添加引号的Csv字符串
        /// </summary>
        /// <param name="csv"></param>
        /// <param name="qoute"></param>
        /// <returns></returns>
        public static string CsvAddQuote(IEnumerable csv, string qoute = "'")
        {
            // The opening and closing marks come from qoute in the same way as in TrimYH.
            string st = qoute.Substring(0, 1);
            string ed = st;
            if (qoute.Length > 1)
                ed = qoute.Substring(1, 1);
            // A string argument is split by Csv2List first, so "a,b" is quoted item by item.
            // Csv2List returns null for "", and the ?? turns that into an empty list, giving "".
            if (csv is string)
                csv = Csv2List((string)csv) ?? new List<string>();
            var newlist = new List<string>();
            foreach (var item in csv)
            {
                var val = item.ToString();
                // Only with the default single quote are inner single quotes backslash-escaped:
                // O'Neil becomes 'O\'Neil'.
                if (qoute == "'" && val.Contains("'")) val = val.Replace("'", "\\'");
                var line = st + val + ed;
                newlist.Add(line);
            }
            // List2Csv wraps an item again in double quotes if it holds a comma or a double quote.
            // So items a and b give 'a','b', but an item x,y gives "'x,y'".
            var rs = List2Csv(newlist);
            return rs;
        }

        #region 用于主对话界面打印变量
        /// <summary>
        /// 打印对象的内容,类似php的 print_r
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="dim"></param>
        /// <returns></returns>
        public static string EvnovexDump(Object obj, int dim = 0)
        {
            // A null argument is dumped as the string "#Null", so its header reads System.String.
            if (obj == null) obj = "#Null";
            // dim is the nesting level: the first call turns 0 into 1 with no indent, and each
            // deeper level indents four more spaces.
            dim++;
            int index = 4 * (dim - 1);
            var tag = "".PadRight(index);
            string rs = tag;
            rs += obj.GetType()?.ToString() + "\n" + tag + "(\n";
            Boolean isIenum = obj is IEnumerable;
            // Value types and strings print their ToString on one indented line between the
            // parentheses.
            if (obj.GetType().IsValueType || obj is string)
            {
                rs += tag + "    " + obj.ToString() + "\n";
            }
            else
            {
                // Collections are printed by EvnovexEcho, their items as print_r does, at the top
                // level too.
                if (isIenum)
                {
                    //如是数组
                    return EvnovexEcho((IEnumerable)obj, dim - 1);
                }
                Type t = obj.GetType();
                //字段 .net3.1+ 对于匿名类中及某些类 会报错,显示指针地址
                var fields = t.GetFields();
                foreach (var field in fields)
                {
                    // Type.IsPublic is false for nested and non-public types, anonymous types
                    // included. Such objects print only the type name and empty parentheses.
                    if (!t.IsPublic) continue;
                    var key = field.Name;
                    object val;
                    try
                    {
                        val = field.GetValue(obj);
                    }
                    catch (Exception)
                    {
                        // A field whose value cannot be read prints its FieldInfo text, type and
                        // name, instead. A null value does the same through the next line.
                        val = field.ToString();
                    }
                    if (val == null) val = field.ToString();
                    var vIenum = val as IEnumerable;
                    // Past ObjLevel, nested objects print through ToString, which bounds how deep
                    // the recursion over object members can go.
                    if (val.GetType().IsValueType || val is string || dim > ObjLevel)
                    {
                        //如是值类型/字符串
                        rs += tag + "    [" + key + "] => " + val.ToString() + "\n";
                    }
                    else
                    {
                        //对象或数组
                        rs += tag + "    [" + key + "] => " + EvnovexDump(val, dim).TrimStart();
                    }
                }
                //属性
                var props = t.GetProperties();
                foreach (var prop in props)
                {
                    if (!t.IsPublic) continue;
                    var key = prop.Name;
                    object val;
                    try
                    {
                        // GetProperties includes indexers. Calling GetValue on one without index
                        // arguments throws, so it prints its PropertyInfo text through the catch.
                        val = prop.GetValue(obj);
                    }
                    catch (Exception)
                    {
                        val = prop.ToString();
                    }
                    if (val == null) val = prop.ToString();
                    if (val.GetType().IsValueType || val is string || dim > ObjLevel)
                    {
                        //如是值类型/字符串
                        rs += tag + "    [" + key + "] => " + val.ToString() + "\n";
                    }
                    else
                    {
                        //对象或数组
                        rs += tag + "    [" + key + "] => " + EvnovexDump(val, dim).TrimStart();
                    }
                }
            }
            rs += tag + ")\n";
            return rs;
        }
        /// <summary>
        /// 类似php的print_r(),打印数组内容
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="dim"></param>
        /// <returns></returns>
        public static string EvnovexEcho(IEnumerable arr, int dim = 0)
        {
            dim++;
            int index = 4 * (dim - 1);
            var tag = "".PadRight(index);
            string rs = tag;
            // A string passed in directly reaches this method, since a string is IEnumerable, and
            // takes the single-line branch below.
            rs += arr.GetType()?.ToString() + "\n" + tag + "(\n";
            if (arr.GetType().IsValueType || arr is string)
            {
                rs += tag + "    " + arr.ToString() + "\n";
                rs += tag + ")\n";
                return rs;
            }
            else if (arr is JValue)
            {
                // A JValue prints just its text with no header and no closing parenthesis, because
                // rs is reassigned rather than appended to. When it is a value inside a
                // collection, the caller's TrimStart then leaves only the bare text after "[key]
                // => ".
                rs = tag + "    " + arr.ToString() + "\n";
                return rs;
            }
            else
            {
                if (arr is JObject)
                {
                    // JObject implements only the generic IDictionary, so without this copy it
                    // would take the numbered branch. Copied into a Dictionary, it prints property
                    // names as keys. The values stay JTokens, so nested objects and arrays recurse
                    // and JValues come back as bare text.
                    var types = arr as JObject;
                    var newhst = new Dictionary<object, object>();
                    foreach (KeyValuePair<string, JToken> wj in types)
                    {
                        newhst.Add(wj.Key, wj.Value);
                    }
                    arr = newhst;
                }
                if (arr is IDictionary)
                {
                    #region
                    // Keys print with their ToString in the dictionary's enumeration order.
                    foreach (var dkey in (arr as IDictionary).Keys)
                    {
                        var aval = (arr as IDictionary)[dkey];
                        // Strings are excluded because they are IEnumerable and would otherwise
                        // print one character per line.
                        if (aval is IEnumerable && !(aval is string))
                        {
                            //如值又为数组,则递推打印
                            rs += tag + string.Format("    [{0}] => ", dkey) + EvnovexEcho(aval as IEnumerable, dim).TrimStart();
                        }
                        else
                            rs += tag + string.Format("    [{0}] => {1}\n", dkey, aval);
                    }
                    #endregion
                }
                else
                {
                    // Other collections are numbered from 0 in enumeration order, whatever their
                    // own indexes are.
                    int ii = 0;
                    foreach (var aval in arr)
                    {
                        if (aval is IEnumerable && !(aval is string))
                        {
                            //如值又为数组,则递推打印
                            rs += tag + string.Format("    [{0}] => ", ii) + EvnovexEcho(aval as IEnumerable, dim).TrimStart();
                            ii++;
                        }
                        else
                        {
                            rs += tag + string.Format("    [{0}] => {1}\n", ii, aval);
                            ii++;
                        }
                    }
                }
                rs += tag + ")\n";
                return rs;
            }
        }
        #endregion

        /// <summary>
        /// 从对象中提取keys的键值对;将字段名作为名称=>取字段的值
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>

        public static EvnovexKvs FDKvs(object obj)
        {
            // Only public fields are read, since GetFields is called without binding flags, and
            // properties are skipped. An object that has only auto-properties therefore gives an
            // empty result. A null field value is stored as "".
            EvnovexKvs newkvs = new EvnovexKvs();
            Type t = obj.GetType();
            var fields = t.GetFields();
            foreach (var item in fields)
            {
                // key => value
                string key = item.Name;
                object okey = item.GetValue(obj);
                string val = "";
                if (okey != null) val = okey.ToString();
                // add   
                newkvs[key] = val;
            }
            return newkvs;
        }

        /// <summary>
        ///  Csv csvStr 转为 List
        ///  双引号里的逗号将被忽略
        ///  双引号里的双引号,将被识别为一个
        ///  part 分隔符
        ///  quote 引号
        /// </summary>
        /// <param name="csvStr"></param>
        /// <param name="part"></param>
        /// <param name="quote"></param>
        /// <returns></returns>
        public static List<string> Csv2List(string csvStr, char part = ',', char quote = '"')
        {

            string yh = quote.ToString();
            string yyh = yh + yh; // 如是csv文本,双引号代表双引号内容串的结束,两个双引号代表一个实际的双引号内容  
                                  // 截取第一个非引号的,分隔符之前的字符串,分隔符可以有多个,但不包含引号 ，返回当前截取的结果、要截取的内容，剩余的字符串
            Func<string, string[]> subYhOne = delegate (string str)
            {
                // subYhOne parses one quoted field whose opening quote is str[0]. It counts runs
                // of quotes from index 1 and returns {str, text between the quotes with doubled
                // quotes still doubled, rest after the separator}. For "a""b",c\r the loop stops
                // at the comma (i = 6), giving a""b and c\r.
                string[] rs = new string[3];
                int index = 0;
                char[] chars = str.ToCharArray();
                int i = 0;
                for (i = 1; i < chars.Length; i++)
                {
                    char c = chars[i];
                    // A separator, or the \r appended below, ends the field only after an odd run
                    // of quotes, so a doubled quote ("") inside the field never closes it.
                    if ((c == part || c == '\r') && index % 2 == 1)
                    {
                        break;  //只有如引号成对时才会退出
                    }
                    else if (c == quote)
                    {
                        index++;
                    }
                    else
                    {
                        index = 0;
                    }
                }
                rs[0] = str;
                // Length i - 2 drops the opening quote at 0 and the closing quote at i - 1.
                rs[1] = str.Substring(1, i - 2);
                // When the scan ran to the end without reaching a separator, i + 1 is past the end
                // and the rest is empty, which ends the outer loop.
                if (i + 1 < chars.Length)
                {
                    rs[2] = str.Substring(i + 1);
                }
                else
                {
                    rs[2] = "";
                }
                return rs;
            };
            // An empty string gives null, not an empty list.
            if (csvStr == "") return null;
            List<string> allRow = new List<string>();
            // The appended \r lets a quoted last field close like any other. An unquoted last
            // field carries it until the final Replace.
            csvStr += "\r"; //完结符
            while (csvStr != "")
            {
                string Columns = "";
                // An unquoted field is taken raw up to the next separator: quotes inside it are
                // kept and not undoubled, so a"b,c gives a"b and c.
                if (csvStr.Substring(0, 1) != yh)
                {//如果内容不为   "  后引号标记,则直接截取到下一个  分隔符
                    int xb = csvStr.IndexOf(part);// 分隔符
                    if (xb == -1)
                    {//如无,提取剩余字符串,csvstr变为""
                        Columns = csvStr;
                        csvStr = "";
                    }
                    else
                    {
                        //如有,则提取分隔符左边的
                        Columns = csvStr.Substring(0, xb);
                        //剩余字符串csvstr为分隔符右侧字符
                        csvStr = csvStr.Substring(xb + 1);
                        if (csvStr == "") csvStr = " ";
                    }

                }
                else
                {//变长内容 ,双引号包裹时
                    var arr = subYhOne(csvStr);//arr[0]=str;arr[1]=str.Substring(1,i-2);arr[2]=str.Substring(i+1);
                    // Doubled quotes are collapsed only here: a""b becomes a"b.
                    Columns = arr[1].Replace(yyh, yh);//内容直接不包含双引号
                    csvStr = arr[2];//截取剩余字符串csvstr,剩下的可能有[分隔符]或[双引号开头的文本]
                }
                allRow.Add(Columns);
            }
            // The terminator is removed from the last field. "a,b" gives [a, b], and a trailing
            // separator gives an empty last field: "a," gives [a, ""].
            allRow[allRow.Count - 1] = allRow[allRow.Count - 1].Replace("\r", "");
            return allRow;
        }

        /// <summary>
        /// 列表转为csv
        /// </summary>
        /// <param name="list"></param>
        /// <param name="part"></param>
        /// <param name="quote"></param>
        /// <returns></returns>
        public static string List2Csv(IEnumerable list, char part = ',', char quote = '"')
        {
            // An empty list gives "". Items are converted with ToString.
            var csvStr = "";
            var delim = "";
            foreach (var item in list)
            {
                string txt = item.ToString();
                // 含分隔符或引号时,引号加倍并用引号包裹
                if (txt.IndexOf(part) >= 0 || txt.IndexOf(quote) >= 0)
                {
                    // Quotes inside are doubled before wrapping, so b"c becomes "b""c" and a,b
                    // becomes "a,b". Items with neither character are written bare.
                    txt = txt.Replace(quote.ToString(), quote.ToString() + quote.ToString());
                    txt = quote.ToString() + txt + quote.ToString();
                }
                csvStr += delim + txt;
                delim = part.ToString();  //第2项起前面都有一个分隔符
            }
            return csvStr;
        }

        /// <summary>
        /// 将 Utf8 字符转为GBk
        /// </summary>
        /// <param name="strUtf8"></param>
        /// <returns></returns>
        public static String ToGbk(String strUtf8)
        {
            // .NET strings are UTF-16, so this round trip returns the same text, except that
            // characters GBK cannot encode are replaced by the encoder's fallback character.
            var bts = Encoding.GetEncoding("UTF-8").GetBytes(strUtf8);
            bts = Encoding.Convert(Encoding.GetEncoding("UTF-8"), Encoding.GetEncoding("GBK"), bts);
            return Encoding.GetEncoding("GBK").GetString(bts);
        }
        /// <summary>
        /// 将 Gbk 转为 Utf8
        /// </summary>
        /// <param name="strGbk"></param>
        /// <returns></returns>
        public static String ToUtf8(String strGbk)
        {
            // The first GetBytes already encodes as GBK, so the result equals the input, except
            // for characters GBK cannot encode, which come back replaced.
            var bts = Encoding.GetEncoding("GBK").GetBytes(strGbk);
            bts = Encoding.Convert(Encoding.GetEncoding("GBK"), Encoding.GetEncoding("UTF-8"), bts);
            return Encoding.GetEncoding("UTF-8").GetString(bts);
        }

        #region 引数法 //如果写入内容开始带有一些空格,将导致csv读取时出错  //用于tsv ,csv 读取 

        /// <summary>
        /// 行首删除
        /// </summary>
        /// <param name="txt"></param>
        /// <param name="single"></param>
        /// <returns></returns>
        public static String LtrimRows(String txt, bool single = false)
        {
            var rs = EvnovexPhp.preg_replace(@"/^\s+/m", "", txt);
            // With single set, every \n is removed afterwards, joining the rows into one line.
            if (single) rs = rs.Replace("\n", "");
            return rs;
        }
        #endregion

        /// <summary>
        /// 转文本为行数组
        /// </summary>
        /// <param name="txt"></param>
        /// <param name="ptn"></param>
        /// <returns></returns>
        public static String[] Txt2Rows(String txt, String ptn = null)
        {
            // Splits on \n only, so text with \r\n keeps \r at each row end, and a trailing \n
            // gives a last empty row. With ptn given, only rows for which EvnovexPhp.preg_match
            // returns true are kept.
            String[] txts = txt.Split('\n');
            if (ptn != null)
            {
                var temp = new List<string>();
                foreach (var itm in txts)
                {
                    if (!EvnovexPhp.preg_match(ptn, itm, null)) continue;
                    temp.Add(itm);
                }
                txts = temp.ToArray();
            }
            return txts;
        }
        /// <summary>
        /// 将行数还原位文本
        /// </summary>
        /// <param name="arr"></param>
        /// <returns></returns>
        public static String Rows2Txt(String[] arr)
        {
            // Every row, the last included, gets a \n, so Rows2Txt(Txt2Rows("a\nb")) gives
            // "a\nb\n" rather than the original.
            StringBuilder sb = new StringBuilder();
            foreach (var itm in arr)
            {
                sb.Append(itm); sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// 数组与Csv串互转
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static dynamic ListArr(Object obj)
        {
            // The direction is chosen by type: a string is parsed to string[], any other
            // IEnumerable is joined to a CSV string, and anything else gives null. The string test
            // comes first because a string is itself IEnumerable.
            if (obj.GetType() == typeof(string))
            {
                return Csv2List(obj.ToString()).ToArray();
            }
            else if (obj is IEnumerable ieobj)
            {
                return List2Csv(ieobj);
            }
            return null;
        }
        
        /// <summary>
        /// 向标准日志文本文件中写入行(可包含日期,关联)
        /// </summary>
        /// <param name="fname"></param>
        /// <param name="mess"></param>
        /// <param name="echo"></param>
        /// <param name="maxRow"></param>
        public static void WriteLogFile(String fname, String mess, Boolean echo = false, int maxRow = 2000)
        {
            // The log's directory is created before writing when it does not exist.
            String filepath = EvnovexPhp.dirname(fname);
            if (!EvnovexPhp.file_exists(filepath, false))
            {
                EvnovexSys.MkdirApache(filepath);
            }
            // The file is renamed to .old once its row count passes maxRow, so the next write
            // starts a new file; the newest move replaces an older .old file.
            int rc = EvnovexWriteLines.PutLog(fname, mess, "");
            if (rc > maxRow)
            {
                File.Move(fname, fname + ".old", true);
            }
            if (echo) EvnovexPhp.print(mess + "\n", 0, false);
        }

        
        /// <summary>
        /// 转为字符串Array
        /// </summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static string[] ToStringArray(IEnumerable collection)
        {
            var rs = new List<string>();
            foreach (var item in collection)
            {
                string val = "";
                // Null items become "" so the result keeps one entry per input item, in the same
                // order.
                if (item != null)
                    val = item.ToString();
                rs.Add(val);
            }
            return rs.ToArray();
        }

        /// <summary>
        /// 取字符的宽度
        /// </summary>
        /// <param name="str"></param>
        /// <param name="size"></param>
        /// <param name="isGbk"></param>
        /// <returns></returns>
        public static int GetStrWidth(string str, int size = 10, Boolean isGbk = false)
        {
            // The width is the GBK byte count times size. A CJK character takes two GBK bytes and
            // ASCII one, so "a中" with size 10 gives 30. UTF-8 bytes are converted to GBK first, so
            // both encodings measure the same.
            var enc = GetEncoding(isGbk);
            var bbs = enc.GetBytes(str);
            if (!isGbk) bbs = Encoding.Convert(Encoding.GetEncoding("UTF-8"), Encoding.GetEncoding("GBK"), bbs);
            return bbs.Length * size;
        }
        /// <summary>
        /// 字节串转16进制
        /// </summary>
        /// <param name="bbs"></param>
        /// <returns></returns>
        public static string Bytes2Str16(byte[] bbs)
        {
            // Two uppercase hex digits per byte with no separator: {0x0A, 0xFF} gives "0AFF".
            // Str16ToBytes reverses this.
            StringBuilder sb = new StringBuilder();
            foreach (var itm in bbs)
            {
                sb.AppendFormat("{0:X2}", itm);
            }
            return sb.ToString();
        }
        /// <summary>
        /// 取  MemoryStream字节串
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static byte[] GetSBytes(Stream stream)
        {
            // A seekable stream is rewound, so bytes already read are included. An unseekable one
            // is read from its current position.
            if (stream.CanSeek) stream.Seek(0, SeekOrigin.Begin);//将流的位置重设为起始位置。
            byte[] bs;
            using (MemoryStream buffer = new MemoryStream())
            {
                int chunkSize = 512;
                var bytes = new byte[chunkSize];
                int r = 0;
                // This reads 512-byte chunks until Read returns 0, so it blocks until the stream
                // ends. For a socket, that is when the other side closes.
                while ((r = stream.Read(bytes, 0, chunkSize)) > 0)
                {
                    buffer.Write(bytes, 0, r);
                }
                bs = buffer.ToArray();

            }
            // The source stream is not closed here and stays owned by the caller.
            return bs;
        }

        /// <summary>
        /// Stream 转为String
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="isUtf8"></param>
        /// <returns></returns>
        public static String Stream2String(Stream stream, bool isUtf8 = true)
        {
            // StreamReader(stream, encoding) also detects byte order marks, so a BOM at the start
            // overrides the chosen encoding and is left out of the text.
            Encoding ucode = new UTF8Encoding(false);
            if (!isUtf8)
                ucode = Encoding.GetEncoding("GBK");

            #region 区分utf8,gbk
            var bs = EvnovexIo.GetSBytes(stream);
            // The reader below reads the bytes taken above, so an unseekable stream (network,
            // gzip) that has already been read to its end works too.
            stream = new MemoryStream(bs);//读出的字节

            #endregion              
            string str = "";

            // Disposing the reader closes only the in-memory copy; the caller's stream stays open.
            using (StreamReader sr = new StreamReader(stream, ucode))
            {
                str = sr.ReadToEnd();
            }
            return str;
        }
        /// <summary>
        /// 将两个字节数知拼接起来  CatBytes()
        /// </summary>
        /// <param name="b1"></param>
        /// <param name="b2"></param>
        /// <returns></returns>
        public static byte[] CatBytes(byte[] b1, byte[] b2)
        {

            // Builds a new array of b1's bytes followed by b2's. AddRange throws
            // ArgumentNullException if either is null.
            var atmp = new List<byte>();
            atmp.AddRange(b1);
            atmp.AddRange(b2);
            return atmp.ToArray();
        }
        /// <summary>
        /// 分截取子集
        /// </summary>
        /// <param name="enums"></param>
        /// <param name="start"></param>
        /// <param name="width"></param>
        /// <returns></returns>
        public static IEnumerable<T> SubList<T>(IEnumerable<T> enums, int start, int width = Int32.MaxValue)
        {
            // The input is copied first, so a lazy sequence is enumerated only once, and the
            // result is a new list in every case.
            List<T> A = new List<T>(enums);
            List<T> alist = new List<T>();
            if (width == 0) return null;
            if (A == null) return null;
            var alen1 = A.Count;
            //开始点如大于总长度,则返回死数组
            if (start > alen1)
            {
                alist = new List<T>(A);
                return alist;
            }
            int alen = 0, ablen = 0; // A数组起始点和组截取长度
            if (width == Int32.MaxValue) width = alen1;
            // Trace on five items 0..4: (1, 2) gives 1,2, and width is cut at the end, so (3, 10)
            // gives 3,4. With width left at its default, the rest of the list from start is taken.
            if (start >= 0 && width > 0)
            {
                alen = start;
                ablen = width;
                if (ablen > alen1 - start)
                    ablen = alen1 - start;
            }
            else if (start >= 0 && width < 0)
            {
                // A negative width drops that many items from the end: (1, -1) takes 5 - 1 - 1 = 3
                // items, 1,2,3.
                alen = start;
                ablen = width + alen1 - start;//分割宽度,如果为负数,则加上数组的长度就是实际的宽度
                if (ablen < 0) ablen = 0;
            }
            else if (start < 0 && width > 0)
            {
                // A negative start counts back from the end and takes at most |start| items: (-2)
                // gives 3,4 and (-3, 1) gives 2.
                alen = alen1 + start;
                ablen = Math.Abs(start);

                if (ablen > width) ablen = width;
            }
            else if (start < 0 && width < 0)
            {
                // Trace of (-3, -1): start 5 - 3 = 2 and length 3 - 1 = 2, giving 2,3.
                alen = alen1 + start;
                if (alen < 0) alen = 0;//整体退回也不够
                ablen = Math.Abs(start) + width; // (width为负数,可能出现正数)
                if (ablen < 0) ablen = 0;
            }
            for (int i = alen; i < alen + ablen; i++)
            {
                alist.Add(A[i]);
            }
            return alist;
        }

        /// <summary>
        /// 自定义函数split
        /// </summary>
        /// <param name="bbs"></param>
        /// <param name="start">如为-1位倒数第1个,-3为倒数第3个,为方便bys[-1,3]操作</param>
        /// <param name="width">如width为3,则只从起头字节取3个字节为截取范围</param>
        /// <returns></returns>
        public static byte[] SubBytes(byte[] bbs, int start, int width = Int32.MaxValue)
        {
            // The slicing rules and examples are the same as in SubList, so SubBytes(b, -1) gives
            // the last byte. Here a null array gives null.
            List<byte> A = new List<byte>();
            // A width of 0 returns null rather than an empty array.
            if (width == 0) return null;
            if (bbs == null) return null;
            var alen1 = bbs.Length;
            //开始点如大于总长度,则返回死数组
            if (start > alen1)
            {
                A = new List<byte>(bbs);
                return A.ToArray();
            }
            int alen = 0, ablen = 0; // A数组起始点和组截取长度
            if (width == Int32.MaxValue) width = alen1;
            if (start >= 0 && width > 0)
            {
                alen = start;
                ablen = width;
                if (ablen > alen1 - start)
                    ablen = alen1 - start;
            }
            else if (start >= 0 && width < 0)
            {
                alen = start;
                ablen = width + alen1 - start;//分割宽度,如果为负数,则加上数组的长度就是实际的宽度
                if (ablen < 0) ablen = 0;
            }
            else if (start < 0 && width > 0)
            {
                alen = alen1 + start;
                ablen = Math.Abs(start);

                if (ablen > width) ablen = width;
            }
            else if (start < 0 && width < 0)
            {
                alen = alen1 + start;
                if (alen < 0) alen = 0;//整体退回也不够
                ablen = Math.Abs(start) + width; // (width为负数,可能出现正数)
                if (ablen < 0) ablen = 0;
            }
            for (int i = alen; i < alen + ablen; i++)
            {
                A.Add(bbs[i]);
            }
            return A.ToArray();
        }

        #region ip 交互
        /// <summary>
        /// tcp 发送数据并读取返回的字节
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="data"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static byte[] TcpGet(string ip, int port, byte[] data, int timeout = -1)
        {
            byte[] rbss;
            //建立连接
            using TcpClient client = new TcpClient();//实例化tcpclient, 出错时也释放
            // timeout is in seconds and converted to the milliseconds the socket uses. Zero or a
            // negative value leaves the defaults, with no timeout.
            if (timeout > 0)
            {
                client.ReceiveTimeout = timeout * 1000;
                client.SendTimeout = timeout * 1000;
            }
            client.Connect(ip, port);
            using NetworkStream stream = client.GetStream();//取得流
            stream.Write(data, 0, data.Length);
            stream.Flush();
            // GetSBytes reads until the server closes its side, so the server must close after
            // replying. Otherwise the call waits, or with a timeout the read throws. A
            // NetworkStream cannot seek, so the rewind there is skipped.
            rbss = EvnovexIo.GetSBytes(stream);
            stream.Close();
            client.Close();
            return rbss;
        }

        #endregion

        /// <summary>
        /// 将16进制字符串转字节数组
        /// </summary>
        /// <param name="str16"></param>
        /// <returns></returns>
        public static byte[] Str16ToBytes(string str16)
        {
            var s16s = str16.ToCharArray();
            // An odd number of characters gives null.
            if (str16.Length % 2 != 0) return null;
            if (!EvnovexPhp.preg_match("/[0-9a-f]/i", str16, null)) return null;

            byte[] rbytes = new byte[str16.Length / 2];
            int ri = 0;
            for (int i = 0; i < str16.Length; i++)
            {
                // 每两个字符组成一个字节
                var c0 = s16s[i];
                // i is also advanced inside the loop, so each pass takes two characters. The even
                // length checked above keeps s16s[i] in range.
                i++;
                var c1 = s16s[i];
                var cs = c0.ToString() + c1.ToString();
                // Base-16 conversion accepts upper- and lower-case digits, so "0aFF" gives {0x0A,
                // 0xFF}.
                rbytes[ri] = Convert.ToByte(cs, 16);
                ri++;
            }
            return rbytes;
        }
    }
}
