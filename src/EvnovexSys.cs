/*
 * Static helpers for the host environment: OS detection from the first word of the OS version
 * string, directory creation with an ownership change on Unix, shell command execution, process
 * and network queries, reflection lookups, version comparison and a PHP-style truthiness test.
 * OsIsUnix steers GetCfgPath, MkdirApache and the output cleanup in Exec_shell. EvnovexBool is
 * reused by GetIpAddress and CompVersion3Point. retMess wraps any result in one uniform response
 * XML document.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Xml;

namespace GardeTix
{
    public class EvnovexSys
    {
        /// <summary>
        /// 获取应用程序的路径
        /// </summary>
        public static string GetAppDir(bool isMain = true)
        {
            string ret = "";
            // isMain picks the domain base directory, which normally ends with a separator;
            // otherwise it picks the folder of the assembly holding this code, returned without a
            // trailing separator.
            if (isMain)
            {
                ret = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                ret = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            return ret;
        }
        /// <summary>
        /// 获取标准的配置目录
        /// </summary>
        public static string GetCfgPath()
        {
            string ret = "";
            // The folder is fixed per OS and created on first use, so callers can write into it
            // straight away.
            if (OsIsUnix())
            {
                ret = @"/var/gardetix_cs";
            }
            else
            {
                ret = @"D:\gardetix_cs";
            }

            if (!Directory.Exists(ret))
            {
                MkdirApache(ret);
            }
            return ret;
        }

        //获取当前进程开始的个数，等于1就是首次开始
        public static int GetProTimes()
        {
            // Counts every process sharing this process's name, the current one included, so a
            // lone instance sees 1 and a second concurrent instance sees 2.
            Process currentProcess = Process.GetCurrentProcess();
            String name = currentProcess.ProcessName;
            var ps = from proc in Process.GetProcesses(".")
                     select proc;
            int ret = 0;
            foreach (var i in ps)
            {
                if (i.ProcessName == name) ret++;
            }
            return ret;
        }

        /// <summary>
        /// The directory separator as a string and the platform newline, read once per process.
        /// </summary>
        public static string PathSplit = Path.DirectorySeparatorChar.ToString();
        public static string SysNewLine = Environment.NewLine;
        public static string Exec_shell(string cmd)
        {
            string shell = "";
            // The shell is chosen from the first word of the OS version string; any word other
            // than Unix, Linux, Windows or Microsoft throws below.
            string os = Environment.OSVersion.VersionString;
            int pos = os.IndexOf(" ");
            string sys = os.Substring(0, pos);
            if ("Unix" == sys || "Linux" == sys)
            {
                shell = "bash";
            }
            if ("Windows" == sys || "Microsoft" == sys)
            {
                shell = "cmd.exe";
            }
            if (shell == "") throw new Exception("未知的操作系统(" + os + ")!");
            #region 调用系统命令
            Process p = new Process();
            p.StartInfo.FileName = shell;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.BeginErrorReadLine();//错误输出要读走, 否则写满管道后命令卡住
            // The command and then exit go to the shell's standard input, so ReadToEnd below
            // returns once the shell quits.
            p.StandardInput.WriteLine(cmd);//命令都输入到标准输入流里
            p.StandardInput.WriteLine("exit");//命令都输入到标准输入流里
            // Only standard output is collected; error text is drained and dropped, so a failing
            // command returns just whatever it printed to stdout.
            string result = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Close();
            if (!OsIsUnix())
            {//windows系统
                // On Windows cmd.exe echoes a banner and its prompts: the first pattern drops the
                // four leading lines that start with "Mic", the second drops the echoed exit line
                // and everything after it.
                result = EvnovexPhp.preg_replace("/^Mic[^\\n]+\\n[^\\n]+\\n[^\\n]+\\n[^\\n]+\\n/", "", result);
                result = EvnovexPhp.preg_replace("/\\n[^\\n]+>exit.*\\n/s", "", result);
            }
            // Trimmed so the trailing newlines left by the shell do not reach the caller.
            return result.Trim();
            #endregion
        }


        public static bool OsIsUnix()
        {
            // Same first-word test as Exec_shell; every other system, Windows included, counts as
            // non-Unix.
            string os = Environment.OSVersion.VersionString;
            int pos = os.IndexOf(" ");
            string sys = os.Substring(0, pos);
            if ("Unix" == sys || "Linux" == sys)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// 回去 dynamic
        /// </summary>
        /// <returns></returns>
        public static dynamic EvnovexObject(char sour_oda = 'o')
        {
            // 'o' and any unrecognised code give an ExpandoObject, 'd' gives a JObject and 'a'
            // gives a JArray.
            dynamic ret = new ExpandoObject();
            if (sour_oda == 'o') return ret;
            if (sour_oda == 'd')
            {
                ret = new JObject();
            }
            else if (sour_oda == 'a')
            {
                ret = new JArray();
            }
            return ret;
        }
        public static bool EvnovexBool(object obj)
        {
            try
            {
                // PHP-like truthiness: null, empty arrays or collections, false, empty text and a
                // set of sentinel strings are false, and any exception during the checks also
                // yields false.
                if (obj == null) return false;
                Array array = obj as Array;
                if (array != null)
                {
                    if (array.Length > 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                ICollection coll = obj as ICollection;
                if (coll != null)
                {
                    if (coll.Count > 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                if (obj is bool) return (bool)obj;
                string str = obj.ToString();
                // A zero-valued decimal string such as "0.00" is blanked so it counts as false
                // below, while "0.5" stays true.
                if (EvnovexPhp.is_numeric(str) && str.StartsWith("0."))
                {
                    double dou = double.Parse(str);
                    if (dou == 0) str = "";

                }
                // The date and digit tests are exact and only the words ignore case, so "00" or "
                // 0 " with spaces is still true.
                if (string.IsNullOrEmpty(str) ||
                    str == @"0" ||
                    str == @"0000-00-00" ||
                    str == @"0000-00-00 00:00:00" ||
                    str.ToLower() == @"false" ||
                    str.ToLower() == @"null" ||
                    str.ToLower() == @"none" ||
                    str.ToLower() == @"err!"
                    ) return false;
                return true;
            }
            catch
            {
                return false;
            }


        }


        public static bool MkdirApache(string path)
        {
            if (!OsIsUnix())
            {//windows系统
                // Windows creates the whole chain in one call; success is judged by a later
                // existence check, not by the call itself.
                Directory.CreateDirectory(path);
                return EvnovexPhp.file_exists(path, false);
            }
            else
            {//linux系统
                String split = Path.DirectorySeparatorChar.ToString();
                // On Unix the path is rebuilt one segment at a time from the root, or from "." for
                // a relative path, so each missing intermediate folder is created and gets its own
                // chown.
                string[] ary = EvnovexPhp.preg_split("/", path);
                string spath = path.StartsWith("/") ? "" : ".";
                foreach (string pp in ary)
                {
                    spath = spath + split + pp;
                    if (!EvnovexPhp.file_exists(spath, false))
                    {
                        Directory.CreateDirectory(spath);
                        // Single quotes in the path are rewritten as '\'' so the name stays one
                        // quoted shell argument.
                        EvnovexPhp.system("chown apache:apache '" + spath.Replace("'", "'\\''") + "'");//脚本新建的目录，修改为指定的用户，linux下有必在root用户下才有权限修改文件
                    }
                }
                return EvnovexPhp.file_exists(path, false);
            }
        }

        public static string GetGuid(bool addLine = false)
        {
            // "D" gives the 36-character hyphenated form, "N" gives the 32 hex digits alone.
            if (addLine == true) return Guid.NewGuid().ToString("D");
            else return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 查找指定程序集中的某个结构
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="Iname"></param>
        /// <returns></returns>
        public static Type EvnovexFindClass(System.Reflection.Assembly assembly, string Iname)
        {
            Type[] types = assembly.GetTypes();
            foreach (Type type in types)
            {
                // Returns the first class from GetTypes that implements an interface with the
                // given name; interfaces and structs are skipped, and null means no match.
                if (type.IsClass && type.GetInterface(Iname) != null)
                {
                    //已经找到对应的类,获取该类的一个实例,这里不进行讨论
                    return type;
                }
            }
            return null;
        }
        /// <summary>
        /// 查找指定的程序集
        /// </summary>
        /// <param name="urlName"></param>
        /// <returns></returns>
        public static System.Reflection.Assembly EvnovexFindAssembly(string urlName)
        {
            string end = urlName;
            if (!urlName.StartsWith("http://") &&
                !urlName.StartsWith("file:///"))
            {
                end = "file:///" + urlName.Replace("\\", "/");
            }
            AppDomain currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                if (assembly.GetName().CodeBase == end) return assembly;
            }
            return null;
        }


        /// <summary>
        /// js的time33算法
        /// </summary>
        public static long Time33(string str, bool IsMd5 = false)
        {
            // With IsMd5 the hash runs over the 32-character hex digest instead of the raw text.
            if (IsMd5) str = EvnovexTools.EvnovexMD5(str);
            // Times-33 hash: starting at 5381, each UTF-16 code unit turns hash into hash*32 +
            // hash + c, i.e. hash*33 + c; for "a" (97) that is 5381*33 + 97 = 177670. The long can
            // wrap on long input, and the final mask keeps the low 31 bits so the result is never
            // negative.
            long hash = 5381;
            for (int i = 0, len = str.Length; i < len; i++)
            {
                char[] chars = str.ToCharArray(i, 1);
                hash += (hash << 5) + chars[0];//js 的 charCodeAt, 即 UTF-16 码元
            }
            hash = hash & 0x7fffffff;
            return hash;
        }

        /// <summary>
        /// 获取本地计算机的IP地址
        /// </summary>
        /// <param name="match">返回值正则匹配(string.NullOrEmpty：不匹配)</param>
        public static string[] GetIpAddress(string match = @"")
        {
            // A bare pattern gets slashes added, e.g. 192\.168 becomes /192\.168/; an empty or
            // falsy pattern turns filtering off.
            if (EvnovexBool(match) && !match.StartsWith("/")) match = "/" + match + "/";
            List<string> retAry = new List<string>();
            var network = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            foreach (var adapter in network)
            {
                foreach (var ip in adapter.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses are collected, from every interface, with no check on
                    // the interface's status.
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        string mip = ip.Address.ToString();
                        if (!EvnovexBool(match))
                        {
                            retAry.Add(mip);
                        }
                        else if (EvnovexBool(EvnovexPhp.str_match(match, mip)))
                        {
                            retAry.Add(mip);
                        }
                    }
                }
            }
            return retAry.ToArray();
        }

        /// <summary>
        /// 测试IP是否在线
        /// </summary>
        /// <param name="Ip"></param>
        public static bool IsOnline(string Ip)
        {
            bool status = false;
            try
            {
                //首先测试网站是否存在
                if (Ip.StartsWith("http"))
                {
                    // A URL is fetched first: a 200 answer returns at once, and any other status
                    // that does not throw falls through to pinging the URL's host.
                    WebRequest req = WebRequest.Create(Ip);
                    using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                        if (res.StatusCode == HttpStatusCode.OK) return true;//存在返回
                    Uri uri = new Uri(Ip);
                    Ip = uri.Host;
                }
                //Ping测试IP是否可用
                System.Net.NetworkInformation.Ping p = new System.Net.NetworkInformation.Ping();
                System.Net.NetworkInformation.PingReply reply = p.Send(Ip);
                // Any ping status other than Success gives false.
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    status = true;
                }
                else
                {
                    status = false;
                }
            }
            catch (Exception ex)
            {
                if (EvnovexPhp.preg_match("/404/", ex.Message)) return true;//存在但是返回404的状态，也就是连接对方站点的PHP已经到位了
                // Every other failure, such as a name lookup error, a ping exception or a non-404
                // HTTP error, reads as offline.
                return false;
            }
            return status;
        }

        /// <summary>
        /// 版本号的比较(x.x.x)
        /// </summary>
        /// <param name="ver1">1版本号</param>
        /// <param name="ver2">2版本号</param>
        public static bool CompVersion3Point(string ver1, string ver2)
        {
            // Returns true only when ver1 is strictly greater than ver2: a falsy ver1 is never
            // greater, and a truthy ver1 always beats a falsy ver2.
            if (!EvnovexBool(ver1)) return false;
            if (!EvnovexBool(ver2)) return true;
            //去除多余的，例如：v1.4.1.ff，这个加ff的显然是要去掉的
            ver1 = EvnovexPhp.preg_replace("/[^0-9\\.]/", "", ver1);
            ver2 = EvnovexPhp.preg_replace("/[^0-9\\.]/", "", ver2);

            string[] vary1 = { "0", "0", "0" };
            int pos1 = 0;
            foreach (var i in EvnovexIo.Csv2List(ver1, '.', '"'))
            {
                if (pos1 > 2) break;
                if (EvnovexBool(i)) vary1[pos1] = i;
                pos1++;
            }
            string[] vary2 = { "0", "0", "0" };
            int pos2 = 0;
            foreach (var i in EvnovexIo.Csv2List(ver2, '.', '"'))
            {
                if (pos2 > 2) break;
                if (EvnovexBool(i)) vary2[pos2] = i;
                pos2++;
            }

            try
            {//为了防止转出int出错，加入这个
                // Parts are compared numerically from left to right and the first difference
                // decides: 1.4.1 against 1.3.9 is true at the second part, as is 1.10.0 against
                // 1.9.0. Equal versions, or a part too large for int, fall through to false.
                for (int i = 0; i < 3; i++)
                {
                    int iv1 = int.Parse(vary1[i]);
                    int iv2 = int.Parse(vary2[i]);
                    if (iv1 == iv2) continue;
                    else return iv1 > iv2;
                }
            }
            catch (Exception)
            { }
            return false;
        }


        /// <summary>
        /// 获取当前运行的程序名称(带扩展名)
        /// </summary>
        /// <returns></returns>
        public static string GetAppName()
        {
            // File name of the running process's main module, extension included.
            return Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
        }

        /// <summary>
        /// dataXml最好就是一个例如“<xml />”的节点，或者普通结果，返回统一的“response”节点
        /// </summary>
        /// <param name="dataXml">[普通结果] 或者[parm[0]]只是一个子节点</param>
        /// <param name="errMess">错误提示信息</param>
        public static EvnovexE4x retMess(object dataXml = null, string errMess = "")
        {
            EvnovexE4x ret = null;
            //首先是状态stat
            string stat = "ok!";
            string xml = "";
            string data = "";
            // Null is treated as empty text, which the string branch turns into an error response.
            if (dataXml == null) dataXml = "";

            if (dataXml is string)
            {//普通string的返回
                data = (dataXml as string).Trim();

                // Empty text or the literal err! marks failure: mess becomes err! and errMess
                // replaces the data.
                if (data == "err!" || string.IsNullOrEmpty(data))
                {
                    stat = "err!";
                    data = errMess;
                }
                // Text that starts with < and ends with > is embedded unescaped as markup, with
                // any leading <?xml ...?> declaration removed so it can sit inside <response>.
                if (data.StartsWith("<") && data.EndsWith(">"))
                {//data是一个xml格式的字符串
                    if (data.StartsWith("<?xml"))
                    {//例如<?xml?>格式的，去掉最前面的然后，添加新的
                        data = EvnovexPhp.preg_replace("/^<\\?xml[^>]+>/", "", data);
                    }
                    xml = data;
                }
                else
                {
                    // Any other text is passed through ToXmlValue and wrapped in a <data> element.
                    xml = "<data>" + EvnovexE4x.ToXmlValue(data, false) + "</data>";
                }


            }
            else if (dataXml is EvnovexKvs)
            {//evnovex 的数组结构
                // Each EvnovexKvs entry becomes a child element named by its key inside <data>, so
                // every key has to be a valid XML element name.
                xml = "<data>";
                EvnovexKvs kvs = dataXml as EvnovexKvs;
                foreach (var i in kvs)
                {
                    string key = i.Key;
                    string val = EvnovexE4x.ToXmlValue(i.Value, false);
                    xml += "<" + key + ">" + val + "</" + key + ">";
                }
                xml += "</data>";

            }
            else
            {//object结构或者e4x元素对象,转xml的
                // Other objects go through JSON and then Newtonsoft's XML conversion with data as
                // the root, so an object {a:1} ends up as <data><a>1</a></data>.
                string json = JsonConvert.SerializeObject(dataXml);
                XmlDocument dox = JsonConvert.DeserializeXmlNode(json, "data");
                EvnovexE4x xml1 = new EvnovexE4x(dox);
                xml += xml1.ToStr();
            }


            //然后就是拼接一个xml格式了
            string all = "<response>";
            // Final shape is <response><mess>ok! or err!</mess> followed by the data markup;
            // retMess("", "bad") gives mess err! and a data element holding bad.
            all += "<mess>" + stat + "</mess>";
            all += xml;
            all += "</response>";
            //最后就是返回doc了……
            ret = new EvnovexE4x(all);

            return ret;
        }

        /// <summary>
        /// 数字是否为整形
        /// </summary>
        /// <param name="value">要判断类型的数值或者参数</param>
        /// <returns>如果类型为整形，则返回true，否则返回false</returns>
        public static bool IsInteger(System.ValueType value)
        {
            // The boxed runtime type decides, so a double 3.0 is not an integer even though its
            // value is whole.
            if (value is sbyte || value is short || value is int || value is long ||
                value is byte || value is ushort || value is uint || value is ulong)
            {
                return true;
            }
            else if (value is BigInteger)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// 数字是否为小数
        /// </summary>
        /// <param name="value">要判断类型的数值或者参数</param>
        /// <returns>如果类型为小数，则返回true，否则返回false</returns>
        public static bool IsFloat(ValueType value)
        {
            // Only float, double and decimal count as fractional.
            return ((value is float) || (value is double) || (value is decimal));
        }
        /// <summary>
        /// 数字是否为数值型
        /// </summary>
        /// <param name="value">要判断类型的数值或者参数</param>
        /// <returns>如果类型为数值型，则返回true，否则返回false</returns>
        public static bool IsNumeric(ValueType value)
        {
            // The union of the integer and fractional types above; char and bool are not treated
            // as numeric.
            return ((value is byte) || (value is short) || (value is int) || (value is long) ||
                (value is sbyte) || (value is ushort) || (value is uint) || (value is ulong) ||
                (value is BigInteger) || (value is decimal) || (value is double) || (value is float));
        }




    }
}
