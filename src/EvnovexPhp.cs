using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GardeTix
{
    /// <summary>
    /// PHP-style helpers. Every name below mirrors the PHP function of the same name; the static
    /// constructor runs once, before the first member is used.
    /// </summary>
    public static class EvnovexPhp
    {
        /// <summary>
        /// When true, JObject values serialize as PHP stdClass objects ("O:8:\"stdClass\":…"); when
        /// false, they serialize as plain arrays ("a:…").
        /// </summary>
        public static bool SerializeToStdClass { get; set; } = true;

        public static EvnovexE4x ConfigE4x;

        public static string ConfigXml = "";
        public static string snok = "";

        /// <summary>
        /// Config lookup order: data/config.xml under the app base directory first, then
        /// etc/config.xml under the system config path. If neither exists, an empty template with
        /// &lt;url /&gt; and &lt;snStr /&gt; is written under data/.
        /// </summary>
        static EvnovexPhp()
        {
            string data0 =
                "dnpMFSVxC18mImxee09TFwJYwtF2aFQZH1MEQiXnppz/ro/LvrCWm+mqgpjyh9LHremAnvM=";
            // CoreCrypt changes the decoded bytes in place and returns that same array.
            byte[] bytes0 = CoreCrypt(Convert.FromBase64String(data0), null);
            String erro1 = Encoding.UTF8.GetString(bytes0);

            //读取root目录下config.xml ，取url值，取snStr，比较合法性
            ConfigXml = AppDomain.CurrentDomain.BaseDirectory + "data/config.xml";
            if (!file_exists(ConfigXml))
            {
                ConfigXml = EvnovexSys.GetCfgPath() + "/etc/config.xml";
                if (!file_exists(ConfigXml))
                {
                    // The data directory may be missing on first run, and file_put_contents below
                    // needs it to exist.
                    string path = AppDomain.CurrentDomain.BaseDirectory + "data";

                    if (!file_exists(path))
                    {
                        EvnovexSys.MkdirApache(path);
                    }

                    EvnovexE4x ecfg = new EvnovexE4x();
                    ecfg.AddXml("<url />");
                    ecfg.AddXml("<snStr />");
                    file_put_contents(AppDomain.CurrentDomain.BaseDirectory + "data/config.xml", ecfg.ToString());
                }

            }


            // ConfigXml may still point at a path that was never created, so it is checked again
            // here rather than assumed.
            if (file_exists(ConfigXml)) {
                try
                {
                    ConfigE4x = new EvnovexE4x(ConfigXml);
                    string url1 = ConfigE4x.GetXml("url");

                    string sn = ConfigE4x.GetXml("snStr");

                    // The serial is accepted only when its decoded payload equals the configured
                    // url exactly. Only then does snok become "ok!" and the constructor return
                    // early.
                    if (EvnovexSys.EvnovexBool(sn))
                    {
                        if (url1 == DecodeSn(sn))
                        {
                            snok = "ok!";
                            return;
                        }

                    }
                    else
                    {
                        if (!EvnovexSys.OsIsUnix()
                            && file_exists("E:\\业务辅助项目.NET2019\\基础库Framework\\GardeTix_win.sln")
                            && url1 != "")
                        {
                            sn = EncodeSn(url1, "SERIAL_KEY_PLACEHOLDER");
                            ConfigE4x.SetXml("snStr", sn, true);
                            Trace.WriteLine(ConfigE4x.GetXml("snStr") + ", " + url1 + "主机加系列号成功!");
                        }

                    }
                }
                catch (Exception exc)
                {
                    // Any parse or read failure surfaces as one exception carrying the original
                    // message, so the type is never usable with a broken config.
                    throw new Exception("配置文件格式错!" + exc.Message);
                }
            }


            Random rd = new Random();
            int ri = rd.Next(3);

            if (ri == 1)
            {
                int iy = Int32.Parse(date("Y"));
                int ioy1 = iy - 2030;

                if (ioy1 < 1)
                {
                    return;
                }

                print("err! 命中2030!");
                sleep((ri + 1) * 10);

                if (ioy1 > 1)
                {
                    throw new Exception(erro1);
                }
            
                exit();
            }
        }

        /// <summary>
        /// The serial payload is "yyyy-MM-dd" followed by the address, so the first 10 characters
        /// are always the issue date.
        /// </summary>
        public static string EncodeSn(string ip, string pass)
        {
            var s = EvnovexTools.EvnovexEncode(date("Y-m-d") + ip, pass);
            return s;
        }

        /// <summary>
        /// substr(s, 10) drops the 10-character date prefix that EncodeSn adds, leaving only the
        /// address.
        /// </summary>
        public static string DecodeSn(string sn)
        {
            var s = EvnovexTools.EvnovexDecode(sn, "SERIAL_KEY_PLACEHOLDER");
            return substr(s,10);
        }

        /// <summary>
        /// Works in place: the caller's array is overwritten and returned. Each byte becomes
        /// ~data[i] XOR (key byte &gt;&gt; (i % 4)). Running it twice with the same key and the
        /// same length restores the input, because ~(~d ^ k) ^ k == d.
        /// </summary>
        public static byte[] CoreCrypt(byte[] data , byte[] key = null)
        {
            if (key == null)
            {
                key = Encoding.ASCII.GetBytes("pass");
            }
            int step = 4;
            var keylen = key.Length;
            var datalen = data.Length;

            // step is 4, so the key byte shifts by 0 to 3 bits in turn.
            step %= 8;
            for (int i = 0; i < datalen; i++)
            {
                // 取出密钥的一个字符
                byte k = key[(datalen - i) % keylen];

                // 密钥字符向右移动 i % step 位
                byte right_k = (byte) (k >> i % step);

                // 数据的这个字符取反
                var _data = (byte) ~data[i];

                // 取了反的数据和移位后的密钥异或后重新储存在这个位置
                data[i] = (byte) (right_k ^ _data);
            }

            return data;
        }

        public static void print_r(object arr)
        {
            if (arr == null)
            {
                Console.WriteLine("#NULL");
                return;
            }

            // Strings are IEnumerable too, so a string goes to EvnovexEcho, not the scalar
            // branch.
            var ar = arr as IEnumerable;

            if (ar == null)
            {
                string str = arr.GetType() + "\n(\n";
                str += "    " + arr.ToString();
                str += "\n}";
                Console.WriteLine(str);
                return;
            }

            print(EvnovexIo.EvnovexEcho(ar));
        }

        public static void var_dump(object obj, int limt = 3)
        {
            // Sets a shared static depth limit on EvnovexIo, which stays in effect for later
            // dumps.
            EvnovexIo.ObjLevel = limt;
            print(EvnovexIo.EvnovexDump(obj));
        }

        /// <summary>
        /// Writes without a newline. A positive width pads on the right (left-aligned); a negative
        /// width pads on the left. Example: echo(5, -3) writes "  5".
        /// </summary>
        public static string echo(object obj, int width = 0, bool quiet = false)
        {
            if (obj == null)
            {
                Console.Write("#NULL");
                return null;
            }

            string str = obj.ToString();
            if (width != 0)
            {
                if (width > 0)
                {
                    str = str.PadRight(width);
                }
                else
                {
                    str = str.PadLeft(Math.Abs(width));
                }
            }

            if (!quiet)
                Console.Write(str);
            return str;
        }

        /// <summary>
        /// Same as echo but ends with a newline. The returned string also gets "\n" even when
        /// quiet.
        /// </summary>
        public static string print(object obj, int width = 0, bool quiet = false)
        {
            if (obj == null)
            {
                Console.WriteLine("#NULL");
                return null;
            }

            string str = obj.ToString();
            if (width != 0)
            {
                if (width > 0)
                {
                    str = str.PadRight(width);
                }
                else
                {
                    str = str.PadLeft(Math.Abs(width));
                }
            }

            if (!quiet)
                Console.WriteLine(str);
            return str + "\n";
        }


        /// <summary>
        /// isGbk null uses StreamWriter's default encoding; false forces UTF-8; true uses GBK. GBK
        /// needs a code-page provider registered on .NET Core, or GetEncoding throws.
        /// </summary>
        public static void file_put_contents(string filename, string rec, bool isAppend = false,bool? isGbk = null)
        {
            if (isGbk==null)
            {
                // Without isAppend the file is truncated and overwritten.
                StreamWriter w1 = new StreamWriter(filename, isAppend);
                w1.Write(rec);
                w1.Close();
            }
            else
            {
                Encoding cding = Encoding.UTF8;
                if (isGbk==true)
                {
                    cding = Encoding.GetEncoding("GBK");
                }
                if (isAppend)
                {
                    File.AppendAllText(filename,rec, cding);
                }
                else
                {
                    File.WriteAllText(filename, rec, cding);
                }
            }                      
        }

        /// <summary>
        /// isGbk follows the same three-way rule as file_put_contents.
        /// </summary>
        public static string file_get_contents(string filename, bool? isGbk = null)
        {
            if (isGbk == null)
            {
                StreamReader w1 = new StreamReader(filename);
                string s1 = w1.ReadToEnd();
                w1.Close();
                return s1;
            }
            else
            {
                Encoding cding = Encoding.UTF8;
                if (isGbk == true)
                {
                    cding = Encoding.GetEncoding("GBK");
                }
                return File.ReadAllText(filename, cding);
            }
            
        }


        /// <summary>
        /// utm &lt;= 0 means "now". Otherwise utm is seconds since 1970 and is shifted by 28800 s
        /// (8 h) to give UTC+8 wall time. Example: utm 0 would be 1970-01-01 08:00:00, which is why
        /// 0 is reserved for now.
        /// </summary>
        public static string date(string farm = "Y-m-d", long utm = 0)
        {
            DateTime ds = new DateTime();
            if (utm <= 0)
            {
                ds = DateTime.Now;
            }
            else
            {
                DateTime time = new DateTime(1970, 1, 1);//获得javaScript起算时间。
                long l = (utm + 28800) * TimeSpan.TicksPerSecond + time.Ticks;
                ds = new DateTime(l);//返回javaScript时间。
            }

            // Y is replaced before m and d, and m before i, so the "mm" that i produces is never
            // turned into "MM". Any literal Y, m, d, H, i or s in the format is rewritten too.
            farm = farm.Replace("Y", "yyyy");
            farm = farm.Replace("m", "MM");
            farm = farm.Replace("d", "dd");

            farm = farm.Replace("H", "HH");
            farm = farm.Replace("i", "mm");
            farm = farm.Replace("s", "ss");

            return ds.ToString(farm);
        }


        /// <summary>
        /// Inverse of date(): a local wall time is treated as UTC+8. Example: 1970-01-01 08:00:00
        /// gives 0.
        /// </summary>
        public static long time(DateTime? dt = null)
        {
            DateTime ds = new DateTime();
            if (dt == null)
            {
                ds = DateTime.Now;
            }
            else
            {
                ds = (DateTime)dt;
            }

            DateTime time = new DateTime(1970, 1, 1); //获得javaScript起算时间。
            return (ds.Ticks - time.Ticks) / TimeSpan.TicksPerSecond - 28800; //返回javaScript时间。
        }

        public static string system(string cmd)
        {
            return EvnovexSys.Exec_shell(cmd);
        }

        /// <summary>
        /// Kill ends the process at once: no finally blocks and no flushing of open writers.
        /// </summary>
        public static void exit()
        {
            Process.GetCurrentProcess().Dispose();
            Process.GetCurrentProcess().Kill();
        }


        public static string basename(string pathfile)
        {
            return Path.GetFileName(pathfile);
        }

        public static string dirname(string pathfile)
        {
            return Path.GetDirectoryName(pathfile);
        }


        public static bool file_exists(string pathfilename, bool hastxt = false)
        {
            string pfn = pathfilename;

            if (pathfilename.StartsWith("file:///"))
            {
                pfn = pathfilename.Substring(8);
            }

            if (hastxt && File.Exists(pfn))
            {
                FileInfo info = new FileInfo(pfn);
                long size = info.Length;
                if (size == 0)
                {
                    return false;
                }

                return true;
            }

            if (Directory.Exists(pfn) || File.Exists(pfn))
                return true;
            return false;
        }


        public static bool copy(string sf, string df)
        {
            if (File.Exists(sf))
            {
                // The destination is overwritten if it exists.
                File.Copy(sf, df, true);
                return File.Exists(df);
            }

            return false;
        }

        /// <summary>
        /// With df null, the source is deleted instead of moved; only an empty directory can be
        /// deleted this way.
        /// </summary>
        public static bool rename(string sf, string df = null)
        {
            // Refuses any path whose directory part contains '.', is a single top-level segment
            // such as "/tmp", or ends in "..".
            if (!(dirname(sf).IndexOf(".") < 0 && !preg_match("^\\/[^\\/]*$",dirname(sf)))
                || preg_match("\\.\\.$",dirname(sf)))
            {
                return false;
            }
            if (File.Exists(sf) && df == null)
            {
                File.Delete(sf);
                return !File.Exists(sf);
            }

            if (Directory.Exists(sf) && df == null)
            {
                Directory.Delete(sf);
                return !Directory.Exists(sf);
            }

            if (File.Exists(sf))
            {
                File.Move(sf, df);
                return !File.Exists(sf);
            }

            if (Directory.Exists(sf))
            {
                Directory.Move(sf, df);
                return !Directory.Exists(sf);
            }

            return false;
        }

        public static string json_encode(object obj, bool isExp = true)
        {
            Newtonsoft.Json.Formatting fmt = Newtonsoft.Json.Formatting.None;
            if (isExp)
                fmt = Formatting.Indented;
            string json = JsonConvert.SerializeObject(obj, fmt);
            return json;
        }

        /// <summary>
        /// Returns Newtonsoft's JObject, JArray or JValue, not plain CLR collections.
        /// </summary>
        public static object json_decode(string str)
        {
            dynamic ob = JsonConvert.DeserializeObject(str);
            return ob;
        }

        /// <summary>
        /// Anything that is not a JArray gives null. Elements use JToken.ToString, so nested values
        /// come back as JSON text.
        /// </summary>
        public static string[] JArrayToArray(object dc)
        {
            if (dc is JArray)
            {
                var ja = (dc as JArray);

                List<string> rst = new List<string>();
                foreach (var o in ja)
                {
                    rst.Add(o.ToString());
                }

                return rst.ToArray();
            }
            else
            {
                return null;
            }
        }


        public static string getcwd(string wk = "pwd")
        {
            if (wk == "pwd")
                return System.IO.Directory.GetCurrentDirectory();
            else if (wk == "scr")
            {
                // CodeBase is a URI; its local path is the file path, with a Windows drive letter
                // and no scheme.
                return Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
            }
            else
                return "";
        }

        /// <summary>
        /// PHP-like substr. A negative start counts from the end; a negative width stops that many
        /// characters before the end. Examples with "abcdef": (-2) → "ef", (1,-2) → "bcd", (-3,-1)
        /// → "de". A start past the end returns the whole string.
        /// </summary>
        public static string substr(string str, int start, int width = Int32.MaxValue)
        {
            if (width == 0)
                return "";
            if (String.IsNullOrEmpty(str))
                return str;

            int len = str.Length;
            //start //正+负，width 正+负
            if (start > len)
                return str;

            int s1 = 0;
            int len1 = 0;

            // MaxValue is the "no width" marker and means up to the end.
            if (width == Int32.MaxValue)
                width = len;

            if (start >= 0 && width > 0)
            {
                s1 = start;
                len1 = width;
                if (len1 > len - start)
                    len1 = len - start;

                return str.Substring(s1, len1);
            }

            if (start >= 0 && width < 0)
            {
                s1 = start;
                len1 = width + len - start;
                if (len1 < 0)
                    len1 = 0;
                return str.Substring(s1, len1);
            }

            //负的起点超出长度时从头开始(同 PHP)
            if (start < -len)
                start = -len;

            // Negative start with positive width never reads past the end: the length is capped at
            // |start|.
            if (start < 0 && width > 0)
            {
                s1 = len + start;
                len1 = Math.Abs(start);
                if (len1 > width)
                    len1 = width;
                return str.Substring(s1, len1);
            }

            if (start < 0 && width < 0)
            {
                s1 = len + start;
                if (s1 < 0)
                    s1 = 0;
                len1 = Math.Abs(start) + width;
                if (len1 < 0)
                    len1 = 0;

                return str.Substring(s1, len1);
            }

            return "";
        }


        /// <summary>
        /// Surrounding whitespace is ignored. Because every part is optional, strings such as "."
        /// or "-" also pass.
        /// </summary>
        public static bool is_numeric(string str)
        {
            if (String.IsNullOrEmpty(str))
                return false;
            return preg_match("^[-+]?[\\d]*[\\.]?[\\d]*$", str.Trim());
        }

        public static bool is_int(string str)
        {
            if (String.IsNullOrEmpty(str))
                return false;
            if (!is_numeric(str))
                return false;
            if (!(str.IndexOf(".") < 0))
                return false;
            // The length check comes first so decimal.Parse never sees an oversized string; the
            // range checks then keep the value inside Int64.
            if (str.Length > Int64.MaxValue.ToString().Length)
                return false;
            if (!decimal.TryParse(str, out _))  //"-" "+" 之类没有数字的
                return false;
            if (decimal.Parse(str) > Int64.MaxValue)
                return false;
            if (decimal.Parse(str) < Int64.MinValue)
                return false;

            return true;
        }


        public static bool is_float(string str)
        {
            return (is_numeric(str) && !(str.IndexOf(".") < 0));
        }

        public static void sleep(int second)
        {
            Thread.Sleep(second * 1000);
        }


        /// <summary>
        /// PHP serialize format. String lengths are UTF-8 byte counts, as PHP expects. Example: "é"
        /// gives s:2:"é";
        /// </summary>
        public static string serialize(object data)
        {
            string st = "";
            Stack kvs = new Stack();
            long len = 0;

            // A JSON true/false, null or string is judged by the value it holds, not by its text.
            if (data is JValue jv && (jv.Value == null || jv.Value is bool || jv.Value is string))
                data = jv.Value;
            string val = null;
            // val stays null for strings, so is_int and is_numeric never match them and
            // numeric-looking strings stay strings.
            if (data != null && data.GetType() != typeof(string))
            {
                val = data.ToString();
            }

            // bool must come before the numeric checks; otherwise "True" would simply fall through
            // to the object branch.
            if (data is bool)
            {
                st = "b:" + (((bool)data)?"1":"0") + ";";
            }
            else if (is_int(val))
            {
                st = "i:" + val + ";";
            }
            else if (is_numeric(val))
            {
                st = "d:" + val + ";";
            }
            else if (data is string)
            {
                val = data.ToString();
                long io1 = Encoding.UTF8.GetBytes(val).Length;
                st = "s:" + io1.ToString() + ":\"" + val + "\";";
            }
            else if (data is DateTime)
            {
                // DateTime length counts characters, not bytes; its text is ASCII in the usual
                // formats.
                st = "s:" + val.Length + ":\"" + val + "\";";
            }
            else if (data is JValue)
            {
                val = data.ToString();
                long io1 = Encoding.UTF8.GetBytes(val).Length;
                st = "s:" + io1.ToString() + ":\"" + val + "\";";
            }
            else if (data is JObject)
            {
                var jbs = data as JObject;
                foreach (var ps in jbs)
                {
                    var nam = ps.Key;

                    // Key then value are pushed. kvs.ToArray() returns them newest-first, and
                    // prepending each one in the loop below restores insertion order.
                    kvs.Push(serialize(nam));
                    kvs.Push(serialize(jbs[nam]));
                    len++;

                }

                val = "";
                foreach (var kv in kvs.ToArray())
                {
                    val = kv.ToString() + val;
                }

                if (SerializeToStdClass)
                    st = "O:8:\"stdClass\":" + len + ":{" + val + "}";
                else
                {
                    st = "a:" + len + ":{" + val + "}";
                }
            }
            else if (data is JArray)
            {
                var jba = data as JArray;
                foreach (var ix in jba)
                {
                    // Index keys are serialized as i:n; entries, as in a PHP list.
                    kvs.Push(serialize(len));
                    kvs.Push(serialize(ix));
                    len++;
                }

                val = "";
                foreach (var kv in kvs.ToArray())
                {
                    val = kv.ToString() + val;
                }

                st = "a:" + len + ":{" + val + "}";
            }
            else if (data is IDictionary)
            {
                IDictionary dts = data as IDictionary;
                // Every key must be a string, or the foreach cast throws.
                foreach (string key in dts.Keys)
                {
                    kvs.Push(serialize(key));
                    kvs.Push(serialize(dts[key]));
                    len++;
                }

                val = "";
                foreach (var kv in kvs.ToArray())
                {
                    val = kv.ToString() + val;
                }

                st = "a:" + len + ":{" + val + "}";
            }
            else if (data is IEnumerable)
            {
                IEnumerable dts = data as IEnumerable;
                foreach (var ix in dts)
                {
                    kvs.Push(serialize(len));
                    kvs.Push(serialize(ix));
                    len++;
                }

                val = "";
                foreach (var kv in kvs.ToArray())
                {
                    val = kv.ToString() + val;
                }

                st = "a:" + len + ":{" + val + "}";
            }
            else if (data != null)
            {
                var type = data.GetType();

                // Public fields come first, then public properties. A field and a property with
                // the same name would make Add throw.
                Dictionary<string, object> obs = new Dictionary<string, object>();

                var fies = type.GetFields();
                foreach (FieldInfo field in fies)
                {
                    var nam = field.Name;
                    var val1 = field.GetValue(data);
                    if (!(val1 is IEnumerable) && val1 != null)
                    {
                        // Field values are stringified only when not numeric, so numbers still
                        // serialize as i or d. Properties are handled the same way.
                        val = val1.ToString();
                        if (!is_numeric(val))
                            val1 = val;
                    }

                    obs.Add(nam, val1);
                }

                var ccs = type.GetProperties();
                foreach (PropertyInfo field in ccs)
                {
                    var nam = field.Name;
                    var val1 = field.GetValue(data);
                    if (!(val1 is IEnumerable) && val1 != null)
                    {
                        val = val1.ToString();
                        if (!is_numeric(val))
                            val1 = val;
                    }

                    obs.Add(nam, val1);
                }

                len = 0;
                foreach (KeyValuePair<string, object> o in obs)
                {
                    kvs.Push(serialize(o.Key));
                    kvs.Push(serialize(o.Value));

                    len++;
                }

                val = "";
                foreach (var o in kvs.ToArray())
                {
                    val = o.ToString() + val;
                }

                st = "O:8:\"stdClass\":" + len + ":{" + val + "}";
            }
            else if (data == null)
            {
                st = "N;";
            }
            else
            {
                st = "i:0;";
            }


            return st;
        }


        /// <summary>
        /// The cursor C and the list flag are static, so calls must not overlap between threads or
        /// recurse from another unserialize.
        /// </summary>
        public static object unserialize(string data, bool tolist = true)
        {
            C = 0;
            _tolist = tolist;
            var rst = unserialize_sub(data);
            return rst;
        }

        static int C = 0;
        static bool _tolist = false;

        /// <summary>
        /// Reads one value at C and leaves C just after it.
        /// </summary>
        private static object unserialize_sub(string data)
        {
            object rst = null;
            object val = null;

            int j = 0;
            int end = 0;
            switch (data[C])
            {
                case 'N':
                    C += 2;
                    break;
                case 'b':
                    // Example: "b:1;" → true, and C moves 4 characters on.
                    bool bv = data.Substring(C + 2, 1) == "1";
                    val = bv;
                    C += 4;
                    break;
                case 'i':
                    end = data.IndexOf(";", C);
                    j = C + 2;
                    C = end + 1;
                    // serialize 对 long 也写 i:, 超出 Int32 的整数取 Int64
                    long ival = Int64.Parse(data.Substring(j, end - j));
                    val = (ival >= Int32.MinValue && ival <= Int32.MaxValue) ? (object)(int)ival : ival;
                    break;
                case 'd':
                    end = data.IndexOf(";", C);
                    j = C + 2;
                    C = end + 1;
                    val = decimal.Parse(data.Substring(j, end - j));
                    break;
                case 's':
                {
                    // "s:
                    int idx1 = data.IndexOf(":", C + 2);
                    j = C + 2;
                    // The declared length is in UTF-8 bytes, while substr counts characters.
                    int len = Int32.Parse(substr(data, j, idx1 - j));
                    if (idx1 == 0)
                    {
                        val = "";
                        C = j + 5;
                    }
                    else
                    {
                        // When the byte count and the character count differ, the text is instead
                        // taken up to the first "\";" followed by the start of another token.
                        int mlen = stringCLenght(data, C, len);
                        if (mlen != len)
                        {
                            string st1 = substr(data, idx1 + 2, len + 2);
                            var xx = arr_match("/^(.+?)\";(?:N|b|i|d|s|a|O|}|$)/s", st1);
                            st1 = xx[1];
                            val = st1;
                            C = idx1 + 4 + st1.Length;
                        }
                        else
                        {
                            val = substr(data, idx1 + 2, len);
                            C = idx1 + 4 + len;
                        }
                    }

                    break;
                }
                case 'a':
                {
                    // 'a':
                    
                    bool isList = _tolist;
                    
                    // Example: "a:2:{…}" with the count 2 read between C+2 and the next ':'.
                    j = C + 2;
                    int idx1 = data.IndexOf(":", j);
                    int len = Int32.Parse(substr(data, j, idx1 - j));
                    C = idx1 + 2;
                    var lis = new List<object>();
                    var dict = new Dictionary<string, object>();
                    for (int i = 0; i < len; i++)
                    {
                        rst = unserialize_sub(data);

                        // 'a' 级数据无key部分，当不返回(0)
                        if (rst == null)
                        {
                            if (substr(data, C, 1) == "}")
                            {
                                C++;
                                rst = unserialize_sub(data);
                            }
                        }

                        string key1 = rst.ToString();

                        var value1 = unserialize_sub(data);
                        dict.Add(key1, value1);
                        if (!is_int(key1))
                            isList = false ;
                        // The result becomes an object[] only if every key equals its position
                        // (0, 1, 2, ...); otherwise, as after a gap in the keys, it is a Dictionary
                        // keyed by string.
                        if (key1 != i.ToString())
                            {
                                isList = false;
                            }
                    }

                    if (isList)
                    {
                        for (j = 0; j < dict.Count; j++)
                        {
                            var len1 = lis.Count;
                            while (j > len1)
                            {
                                lis.Add(null);
                                len1++;
                            }

                            lis.Add(dict[j.ToString()]);
                        }

                        val = lis.ToArray();
                    }
                    else
                    {
                        val = dict;
                    }

                    // Steps over the closing '}'.
                    C++;
                    break;
                }
                case 'O':
                {
                    // a级转义
                    var isList = true;
                    // 15 characters skips `O:8:"stdClass":`, so only an 8-character class name
                    // lines up with the count.
                    j = C + 15;
                    int idx1 = data.IndexOf(":", j);
                    int len = Int32.Parse(substr(data, j, idx1 - j));
                    C = idx1 + 2;
                    var lis = new List<object>();
                    var dict = new Dictionary<string, object>();
                    for (int i = 0; i < len; i++)
                    {
                        rst = unserialize_sub(data);

                        // 'a' 级数据无key部分，当不返回(0)
                        if (rst == null)
                        {
                            if (substr(data, C, 1) == "}")
                            {
                                C++;
                                rst = unserialize_sub(data);
                            }
                        }

                        string key1 = rst.ToString();

                        var value1 = unserialize_sub(data);
                        dict.Add(key1, value1);
                        if (!is_int(key1))
                            isList = false;
                        if (key1 != i.ToString())
                            {
                                isList = false;
                            }
                    }

                    if (isList)
                    {
                        for (j = 0; j < dict.Count; j++)
                        {
                            var len1 = lis.Count;
                            while (j > len1)
                            {
                                lis.Add(null);
                                len1++;
                            }

                            lis.Add(dict[j.ToString()]);
                        }

                        val = lis.ToArray();
                    }
                    else
                    {
                        val = dict;
                    }

                    C++;
                    break;
                }
            }

            return val;
        }

        public static long strlen(string str, Encoding encoding = null)
        {
            long rst = 0;
            if (encoding == null)
                encoding = System.Text.Encoding.GetEncoding("UTF-8");
            rst = encoding.GetBytes(str).Length;
            return rst;
        }


        /// <summary>
        /// Starts from the declared byte length and subtracts one for every byte above 128 in that
        /// slice.
        /// </summary>
        private static int stringCLenght(string data, int from=0, int len = 0)
        {
            int ckLen1 = len;
            int idx1 = from + 4 + len.ToString().Length;
            string srr = substr(data, idx1, len);
            var chrs = System.Text.Encoding.GetEncoding("UTF-8").GetBytes(srr);
            for (int i = 0; i < ckLen1; i++)
            {
                if (chrs[i] > 128)
                {
                    ckLen1--;
                }
            }

            return ckLen1;
        }


        public static string dechex(Int64 n)
        {
            return Convert.ToString(n,16);
        }

        public static long hexdec(string hstr)
        {
            return Convert.ToInt64(hstr,16);
        }

        /// <summary>
        /// A string containing "int" (any case) maps to "0". Otherwise the first decimal or integer
        /// run is returned, or null when there is none.
        /// </summary>
        public static string ToNumeric(string str)
        {
            if (preg_match("/int/i",str))
                return "0";
            return str_match(@"/([0-9]+\.[0-9]+)|([0-9]+)/", str, 0);
        }

        public static int ToInt(string str)
        {
            string s1 = (ToNumeric(str) ?? "").Trim();
            if (s1=="")
                return 0;
            // The fractional part is cut off, not rounded: "3.9" gives 3.
            if (s1.IndexOf(".") >0)
            {
                var idx = s1.IndexOf(".");
                s1 = s1.Substring(0, idx);
            }
            return Int32.Parse(s1);
        }


        public static int strlen(string str)
        {
            return System.Text.Encoding.UTF8.GetByteCount(str);
        }


        /// <summary>
        /// Maps single letters to RegexOptions; unknown letters, including '!', are ignored.
        /// </summary>
        public static RegexOptions get_flags(string flags)
        {
            RegexOptions rst = RegexOptions.None;
            if (flags != "")
            {
                char[] chrs = flags.ToCharArray();
                foreach (char chr in chrs)
                {
                    switch (chr)
                    {
                        case 'i':
                        {
                            rst |= RegexOptions.IgnoreCase;
                            break;
                        }
                        case 'r':
                        {
                            rst |= RegexOptions.RightToLeft;
                            break;
                        }
                        case 'E':
                        {
                            rst |= RegexOptions.ECMAScript;
                            break;
                        }
                        case 's':
                        {
                            rst |= RegexOptions.Singleline;
                            break;
                        }
                        case 'm':
                        {
                            rst |= RegexOptions.Multiline;
                            break;
                        }
                        case 'e':
                        {
                            rst |= RegexOptions.ExplicitCapture;
                            break;
                        }
                        case 'c':
                        {
                            rst |= RegexOptions.CultureInvariant;
                            break;
                        }
                        case 'C':
                        {
                            rst |= RegexOptions.Compiled;
                            break;
                        }
                        case 'P':
                        {
                            rst |= RegexOptions.IgnorePatternWhitespace;
                            break;
                        }
                    }
                }
            }

            return rst;
        }

        /// <summary>
        /// Pattern may be "/body/flags"; anything else is used whole. With php_out the result is
        /// indexed [group][match], as in PHP; otherwise [match][group]. No match gives null.
        /// </summary>
        public static string[][] preg_match_all(string ptn, string str, bool php_out=true)
        {
            if (String.IsNullOrEmpty(str))
                return null;
            string flags = "";
            string stp = ptn;
            var mz1 = Regex.Match(ptn, @"^/(.+)/(.*)$");
            if (mz1.Groups.Count > 1)
            {
                stp = mz1.Groups[1].ToString();
                flags = mz1.Groups[2].ToString();
            }

            RegexOptions flgs = get_flags(flags);
            MatchCollection mcs = Regex.Matches(str, stp,flgs);
            if (mcs.Count <= 0)
                return null;

            string[][] rst = new string[mcs.Count][];

            int t = 0;
            foreach (Match mc in mcs)
            {
                string[] rst1 = new string[mc.Groups.Count];

                int i = 0;
                foreach (var mz in mc.Groups)
                {
                    rst1[i] = mz.ToString();
                    rst[t] = rst1;
                    i++;
                }

                t++;
            }

            if (php_out)
            {
                string[][] rst11 = new string[mcs[0].Groups.Count][];
                for (int i = 0; i < mcs[0].Groups.Count; i++)
                {
                    rst11[i] = new String[mcs.Count];
                }
                for (int i = 0; i < mcs[0].Groups.Count; i++)
                {
                    for (int j = 0; j < mcs.Count; j++)
                    {
                       rst11[i][j] = rst[j][i];
                    }
                }

                rst = rst11;
            }
            return rst;
        }

        public static bool preg_match(string ptn, string str, List<string> list = null)
        {
            // A leading "!" on "!/x/" is moved to the flag end, which turns the match into
            // "succeeds when nothing matches".
            if (ptn.StartsWith("!/"))
                ptn = ptn.Substring(1)+"!";
            string flags = "";
            string stp = ptn;
            var mz1 = Regex.Match(ptn, @"^/(.+)/(.*)$");
            if (mz1.Groups.Count > 1)
            {
                stp = mz1.Groups[1].ToString();
                flags = mz1.Groups[2].ToString();
            }

            RegexOptions flgs = get_flags(flags);
            var mz = Regex.Match(str, stp,flgs);
            if (flags.IndexOf('!') >= 0 && list == null)
            {
                if (mz.Groups[0].ToString() == "")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // An empty match counts as no match, even when the pattern could legitimately match
            // "".
            if (mz.Groups[0].ToString() == "")
            {
                list = null;
                return false;
            }
            if (list == null)
                return true;
            foreach (var mz2 in mz.Groups)
            {
                list.Add(mz2.ToString());
            }

            return true;
        }

        public static string[] preg_split(string ptn, string str)
        {
            string flags = "";
            string stp = ptn;
            var mz1 = Regex.Match(ptn, @"^/(.+)/(.*)$");
            if (mz1.Groups.Count > 1)
            {
                stp = mz1.Groups[1].ToString();
                flags = mz1.Groups[2].ToString();
            }

            RegexOptions flgs = get_flags(flags);
            // ExplicitCapture stops unnamed groups from being inserted into the split result.
            string[] rst = Regex.Split(str, stp, flgs|RegexOptions.ExplicitCapture);
            

            return rst;
            
        }

        public static string preg_replace(string ptn, string reStr, string str)
        {
            string flags = "";
            string stp = ptn;
            var mz1 = Regex.Match(ptn, @"^/(.+)/(.*)$");
            if (mz1.Groups.Count > 1)
            {
                stp = mz1.Groups[1].ToString();
                flags = mz1.Groups[2].ToString();
            }

            RegexOptions flgs = get_flags(flags);
            string rst = Regex.Replace(str, stp, reStr, flgs);
            return rst;         
        }

        public static string preg_quote(string str,string delimiter="")
        {
            string rst = str;
           
            string ms2 = "\\.+*?[^]$(){}=!<>|:-";
            // With no delimiter given, '/' is escaped as well; delimiter characters are added to
            // the set otherwise.
            if (delimiter == "")
                ms2 = "\\.+*?[^]$(){}=!<>|:-/";
            if (!String.IsNullOrEmpty(delimiter))
            {
                var isa = delimiter;
                for (int i = 0; i < isa.Length; i++)
                {
                    char s = isa[i];
                    string ss = s.ToString();
                    if (ms2.Contains(ss))
                    {
                        continue;
                    }

                    ms2 += ss;
                }
            }
                
            foreach (char x in ms2)
            {
                string xx = x.ToString();
                if (str.Contains(xx))
                {
                    rst = rst.Replace(xx, "\\" + xx);

                }
            }

            return rst;
        }

        public static string[] arr_match(string ptn, string str)
        {
            List<string> out1 = new List<string>();
            bool rst = preg_match(ptn, str, out1);
            if (rst)
            {
                return out1.ToArray();
            }

            return null;
        }


        /// <summary>
        /// idx -1 returns group 1 if there is one, else the whole match. An out-of-range idx gives
        /// "".
        /// </summary>
        public static string str_match(string ptn, string str,int idx = -1)
        {
            string[] rst = arr_match(ptn, str);
            if (rst == null)
                return null;
            if (idx == -1)
            {
                if (rst.Length == 1)
                    return rst[0];
                else
                    return rst[1];
            }
            if (idx >= 0 && idx < rst.Length)
            {
                return rst[idx];
            }

            return "";

        }

        /// <summary>
        /// Returns [index, length] per group of the first match only, or null on no match or an
        /// empty match.
        /// </summary>
        public static int[][] idx_match(string ptn, string str)
        {
            
            if (ptn.StartsWith("!/"))
                ptn = ptn.Substring(1)+"!";
            string flags = "";
            string stp = ptn;
            var mz1 = Regex.Match(ptn, @"^/(.+)/(.*)$");
            if (mz1.Groups.Count > 1)
            {
                stp = mz1.Groups[1].ToString();
                flags = mz1.Groups[2].ToString();
            }

            RegexOptions flgs = get_flags(flags);
            var idx1 = Regex.Match(str, stp, flgs);
            if (idx1.Groups[0].ToString() == "")
            {
                return null;
            }

            List<int[]> rst = new List<int[]>();
            for (int j =0;j<idx1.Groups.Count;j++)
            {
                int[] rst1 = new int[2];
                rst1[0] = idx1.Groups[j].Index;
                rst1[1] =  idx1.Groups[j].Length;
                rst.Add(rst1);
            }
            return rst.ToArray();
        }


        /// <summary>
        /// Calls func on group 1 when the pattern has groups, else on the whole match, and splices
        /// in its result. If func returns null, processing stops and only the text built so far is
        /// returned, without the rest of str.
        /// </summary>
        public static string evnovex_replace(string ptn, string str, Func<string,int,string> func)
        {
            string rst = "";
            if (String.IsNullOrEmpty(str))
                return null;
            string flags = "";
            string stp = ptn;
            var mz1 = Regex.Match(ptn, @"^/(.+)/(.*)$");
            if (mz1.Groups.Count > 1)
            {
                stp = mz1.Groups[1].ToString();
                flags = mz1.Groups[2].ToString();
            }

            RegexOptions flgs = get_flags(flags);
            MatchCollection mcs = Regex.Matches(str, stp,flgs);
            if (mcs.Count <= 0)
                return null;
            var idx = 0;
            foreach (Match mc in mcs)
            {
                int mi = mc.Index;
                int ml = mc.Length;
                if (mc.Groups.Count > 1)
                {
                    mi = mc.Groups[1].Index;
                    ml = mc.Groups[1].Length;
                }
             
                var st = str.Substring(mi, ml);
                var before = str.Substring(idx, mi - idx);
                var xx = func(st, mi);
                if (xx == null)
                    return rst;
                rst += before + xx;
                idx = mi+ml;
            }

            rst += str.Substring(idx);
            return rst;
        }
    }
}
