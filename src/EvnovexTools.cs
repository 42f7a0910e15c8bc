/*
 * Miscellaneous utilities: an MD5 hex digest and a time33-style hash, Base64 helpers, a keyed
 * reversible text encoding built on CoreCrypt, a parser for 18-character identity numbers, random
 * helpers, scrambling of image file headers and a counted timer. EvnovexEncode and EvnovexDecode
 * must be called with the same key and isGbk flag. EncodeImageFile marks its output with a leading
 * # byte, which DecodeImageFile checks before undoing the change. time33 here supplies the
 * per-request key used by EvnovexWebClient.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Timers;

namespace GardeTix
{
    /// <summary>
    /// EventArgs carrying one read-only value that is set when the object is constructed.
    /// </summary>
    public class EvnovexEventArgs1<T> : EventArgs
    {
        public EvnovexEventArgs1(T t)
        {
            data = t;
        }
        public T data { get; }
    }

    public class EvnovexTools
    {


        /// <summary>
        /// MD5加密
        /// </summary>
        /// <param name="strPwd"></param>
        /// <returns></returns>
        public static string EvnovexMD5(string strPwd)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            // Text is hashed as Encoding.Default bytes, so non-ASCII input can hash differently
            // from platform to platform.
            byte[] result = Encoding.Default.GetBytes(strPwd);
            byte[] output = md5.ComputeHash(result);
            md5.Clear();
            string value = "";

            for (int i = 0; i < output.Length; i++)
            {
                // Each byte becomes two lowercase hex digits, e.g. 0x0a becomes "0a", giving 32
                // characters in all.
                value = value + output[i].ToString("x").PadLeft(2, '0');
            }
            return value;
        }


        public static string EncodeBase64(string source, bool isGbk = false)
        {
            string encode = "";
            // The bytes come from whatever EvnovexIo.GetEncoding returns for isGbk, so
            // DecodeBase64 must be given the same flag.
            Encoding dObj = EvnovexIo.GetEncoding(isGbk);
            byte[] bytes = dObj.GetBytes(source);
            try
            {
                encode = Convert.ToBase64String(bytes);
            }
            catch
            {
                encode = source;
            }
            return encode;
        }
        public static string DecodeBase64(string result, bool isGbk = false)
        {
            // Input whose trimmed form contains characters outside the Base64 alphabet returns
            // null before decoding is tried; bad padding or length also ends in null through the
            // catch.
            if (!EvnovexPhp.preg_match("/^[0-9a-zA-Z+\\/=]+$/", result.Trim())) return null;
            string decode = "";
            Encoding dObj = EvnovexIo.GetEncoding(isGbk);
            try
            {
                byte[] bytes = Convert.FromBase64String(result);
                decode = dObj.GetString(bytes);
            }
            catch
            {
                decode = null;
            }
            return decode;
        }

        /// <summary>
        /// 用C#的Convert.ToBase64String编码的字符串或字节数组，转换成base64对象
        /// 参数可以是base64编码的字符串，或etc/C#的字节数组来进行实例化。
        /// 注意，这里所说的base64字符串是C#的Convert.ToBase64String编码的字符串样式，并非说一般的20多个字母的字符串
        /// 例如：php的实例化就不能使用php的base64_encode编码的字符串，即使可以使用base64_encode编码也是不可以的
        /// </summary>
        /// <param name="data">字符串、字节数组或base64字符串实例化，也可以就是一个byte[](数组和字符串用来初始化，array是指来接收实例化的)</param>
        public static dynamic Base64(dynamic data)
        {

            // The direction depends on the runtime type: a string is decoded from Base64 into
            // Encoding.Default text, a byte array is encoded into a Base64 string, and anything
            // else returns null.
            if (data is string)
            {
                string data1 = data.ToString();
                //注意：不是任意base64字符串都可以进行(base64编码的字符串，在C#下是这个样子的)
                if (!EvnovexPhp.preg_match(@"/^[0-9a-zA-Z+\/=]+$/", data1.Trim())) return null;

                //转换base64的字符串或者编码是对应的
                try
                {
                    byte[] jg1 = Convert.FromBase64String(data1);
                    return Encoding.Default.GetString(jg1);
                }
                catch
                {//结果转换错误
                    return null;
                }
            }
            else if (data is byte[])
            {//是数组
                byte[] ary1 = (data as byte[]);
                return Convert.ToBase64String(ary1);
            }
            else return null;


        }
        /// <summary>
        /// 使用WjwE字符串编码
        /// </summary>
        /// <param name="str">需要编码的字符串</param>
        /// <param name="key">编码密钥</param>
        /// <param name="isGbk">是默认的UTF-8对字符串进行编码还是使用GBK的</param>
        public static string EvnovexEncode(string str, string key = null, bool isGbk = false)
        {
            // A null key falls back to a built-in default, so encode and decode still agree when
            // both calls omit it.
            if (key == null) key = "pass";
            var dObj = EvnovexIo.GetEncoding(isGbk);
            // Text and key become bytes in the same encoding and are mixed by CoreCrypt; the
            // result is Base64-encoded so it travels as plain ASCII.
            byte[] c = EvnovexPhp.CoreCrypt(dObj.GetBytes(str), dObj.GetBytes(key));
            return Convert.ToBase64String(c);
        }


        /// <summary>
        /// 使用WjwE字符串解码
        /// </summary>
        /// <param name="str">需要解码的字符串</param>
        /// <param name="key">解码密钥</param>
        /// <param name="isGbk">默认UTF-8是解码还是使用GBK</param>
        public static string EvnovexDecode(string str, string key = null, bool isGbk = false)
        {
            //注意：必须通过php_encode编码的str才能进行php_decode编码，否则php_decode编码失败的
            if (!EvnovexPhp.preg_match(@"/^[0-9a-zA-Z+\/=]+$/", str.Trim())) return null;

            if (key == null) key = "pass";
            var dObj = EvnovexIo.GetEncoding(isGbk);
            try
            {
                // Reverses the steps of EvnovexEncode: Base64 back to bytes, the same CoreCrypt
                // call with the key, then decoding as text; a Base64 format error returns null.
                byte[] c = System.Convert.FromBase64String(str);
                byte[] retB = EvnovexPhp.CoreCrypt(c, dObj.GetBytes(key));
                return dObj.GetString(retB);
            }
            catch
            {//Base64解码出错
                return null;
            }
        }


        /// <summary>
        /// 解析身份证
        /// </summary>
        /// <param name="cardid">身份证值</param>
        /// <returns>array 索引：0生日，1性别,2年纪,3地址（省市编码）</returns>
        public static string[] CardIDParse(string cardid)
        {
            string[] retAry = new string[4];//存储返回的数据
            // Only 18-character values of 17 digits followed by a final digit or X pass; anything
            // else returns null.
            if (!EvnovexPhp.preg_match(@"/^[0-9]{17}[0-9xX]$/", cardid)) return null;
            //先处理生日
            retAry[0] = EvnovexPhp.substr(cardid, 6, 4) + "-" +
                EvnovexPhp.substr(cardid, 10, 2) + "-" +
                EvnovexPhp.substr(cardid, 12, 2);
            //性别处理[我也不知道，linux，windows的和php的整除都是不一样的，只有这样才好一点，必须以php为准]
            string sex1 = EvnovexPhp.substr(cardid, 16, 1);
            // Sex comes from the digit at index 16: odd gives 男 and even gives 女, e.g. 7 gives 男
            // and 4 gives 女.
            int a1 = int.Parse(sex1) % 2;
            if (a1 == 1) retAry[1] = "男"; else retAry[1] = "女";//性别
            //年龄
            string byNian = EvnovexPhp.substr(cardid, 6, 4);
            string now = EvnovexPhp.date("Y", 0);
            // Age is the year from EvnovexPhp.date minus the birth year, a plain difference of
            // years that ignores month and day.
            a1 = int.Parse(now) - int.Parse(byNian);
            retAry[2] = a1.ToString();
            //地址
            retAry[3] = EvnovexPhp.substr(cardid, 0, 6);
            return retAry;
        }

        /// <summary>
        /// 几率开关
        /// </summary>
        public static bool HitsOn(int n)
        {
            Random random = new Random();
            int ret = random.Next(n);
            // True when Next(n) lands on 0, a 1-in-n chance: n=4 fires about a quarter of the
            // time, while n=1 and n=0 always fire.
            return !EvnovexSys.EvnovexBool(ret);
        }
        /// <summary>
        /// 返回随机的伪字符串，如果想要加密的字符串可以使用：RandomString()
        /// </summary>
        /// <param name="n">取多少位[n=0:返回空;n<10:指定长度字符串;n>10:最大长度为10位的字符串,超过10时后面补0]</param>
        public static string RandomString(int n)
        {
            if (n < 1) return "";
            Random ran = new Random();
            //----------------------
            int maxValue = int.MaxValue;//int的最大值为十位所以最多返回10位的随机数
            // The output is digits only. Below 10 digits each draw is capped under 10^n - 1, so
            // n=3 draws from 0 to 998; from 10 digits up the cap is int.MaxValue.
            if (n < 10)
            {
                maxValue = (int)Math.Pow(10, n);
                maxValue--;
            }
            int ran1 = 0;
            string ret = "";
            // Draws are appended until there are at least n characters and then the last n are
            // kept: 42 followed by 517 gives "42517", which returns "517".
            while (ret.Length < n)
            {
                ran1 = ran.Next(maxValue);
                ret += ran1.ToString();//把生成到的数存一下
            }

            ret = EvnovexPhp.substr(ret, n * -1);
            return ret;

        }

        /// <summary>
        /// 加密原始的图像文件，图片文件的加密就是预先对文件的前几个字节进行编码修改了，使图片无法简单读取)
        /// </summary>
        /// <param name="sFile">文件名,对文件进行加密</param>
        /// <param name="oFile">输入文件名,如果多文件仅修改sFile</param>
        /// <param name="pass">秘钥"2016/07/02"是默认的</param>
        public static void EncodeImageFile(string sFile, string oFile = null, string pass = null)
        {
            // A null pass uses a fixed built-in default.
            if (pass == null) pass = "2016/07/02";
            FileStream fs1 = File.Open(sFile, FileMode.Open, FileAccess.Read);
            byte[] fileSByte = EvnovexIo.GetSBytes(fs1);
            fs1.Close();//关掉句柄
            // A first byte of 35 (#) marks a file that is already encoded; it is then only copied
            // when oFile is given, so encoding twice never scrambles a file twice.
            if (fileSByte[0] == 35)
            {//已经编码过了的
                if (oFile != null) File.Copy(sFile, oFile, true);
            }
            else
            {
                // With no oFile the source is overwritten, which works because the whole file is
                // already held in memory.
                if (oFile == null) oFile = sFile;
                if (File.Exists(oFile)) File.Delete(oFile);
                fs1 = File.Open(oFile, FileMode.Create, FileAccess.Write);
                //-------
                fs1.WriteByte(35);//首字节写入#符号，标识文件已加密

                // The output is # followed by the first nine bytes passed through CoreCrypt with
                // the pass and then the untouched rest, one byte longer than the input.
                byte[] bytes1 = EvnovexIo.SubBytes(fileSByte, 0, 9);  //取出前9个字符
                byte[] bytes2 = EvnovexPhp.CoreCrypt(bytes1, Encoding.UTF8.GetBytes(pass));   //对小块的取出的进行加密
                fs1.Write(bytes2, 0, 9);                  //
                fs1.Write(fileSByte, 9, (fileSByte.Length - 9));
                //-----
                fs1.Close();
            }
        }

        /// <summary>
        /// 解码文件,如果文件本身没有编码，就直接复制过去了
        /// </summary>
        /// <param name="sFile">原始文件 </param>
        /// <param name="oFile">解码文件</param>
        /// <param name="pass">密码</param>
        public static void DecodeImageFile(string sFile, string oFile, string pass)
        {
            FileStream fs1 = File.Open(sFile, FileMode.Open, FileAccess.Read);
            byte[] fileSByte = EvnovexIo.GetSBytes(fs1);
            fs1.Close();//关掉句柄
            // Files without the # marker are copied unchanged, and only when oFile is given.
            if (fileSByte[0] != 35)
            {//没有编码的
                if (oFile != null) File.Copy(sFile, oFile, true);
            }
            else
            {
                if (oFile == null) oFile = sFile;
                if (File.Exists(oFile)) File.Delete(oFile);//CreateFile()方法会报错
                fs1 = File.Open(oFile, FileMode.Create, FileAccess.Write);
                // The nine bytes after the marker go back through CoreCrypt with the pass used to
                // encode, and the tail from byte 10 on is written as is, which restores the
                // original length.
                byte[] bytes1 = EvnovexIo.SubBytes(fileSByte, 1, 9);  //取出前9个字符(注意：第一个字节#是表示文件已被编码的)
                byte[] bytes2 = EvnovexPhp.CoreCrypt(bytes1, Encoding.UTF8.GetBytes(pass));   //对小块的取出的进行解码

                fs1.Write(bytes2, 0, 9);                  //
                fs1.Write(fileSByte, 10, (fileSByte.Length - 10));
                fs1.Close();
            }
        }

        /// <summary>
        /// 定义Timer事件,返回WjwTimer对象实例
        /// </summary>
        /// <param name="func">结果的匿名函数(返回false时，就清除定时器)</param>
        /// <param name="interval">间隔时间</param>
        /// <param name="max">最大执行次数,默认不限</param>
        public static Timer EvnovexTimer(Func<bool> func, int interval, int max = -1)
        {
            int count = 0;
            Timer timer = new Timer();
            timer.Interval = interval;
            // A max of 1 turns AutoReset off so the timer fires once; any other value keeps it
            // repeating until it is stopped.
            if (max == 1)
            {
                timer.AutoReset = false;
            }
            else
            {
                timer.AutoReset = true;
            }
            timer.Elapsed += (s, e) =>
            {
                // count grows on each tick before the check, so with max=3 func runs on ticks 1 to
                // 3 and tick 4 stops the timer without calling it; a max of 0 or less never stops
                // on count.
                count++;
                if (max > 0 && count > max) { timer.Stop(); return; }
                if (!func()) timer.Stop();//返回false时就停止执行
            };
            // The timer is already running when it is returned; the caller can Stop or Dispose it
            // to cancel.
            timer.Start();
            return timer;
        }


        /// <summary>
        /// JS 的time33算法
        /// </summary>
        public static string time33(string str)
        {
            // Hashes UTF-8 bytes read as signed values (bytes over 127 minus 256) in a wrapping
            // 32-bit int masked to 31 bits. For ASCII text it equals EvnovexSys.Time33, since both
            // keep only the low 31 bits, e.g. "a" gives "177670"; non-ASCII text differs.
            byte[] strByte = Encoding.UTF8.GetBytes(str);
            int hash = 5381;
            for (int i = 0; i < strByte.Length; i++)
            {//c#的字符串是UTF8编码的
                int num1 = strByte[i];
                if (num1 > 127) num1 = strByte[i] - 256;
                hash += (hash << 5) + num1;
            }
            hash = hash & 0x7fffffff;
            return hash.ToString();
        }
    }
}
