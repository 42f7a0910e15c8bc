/*
 * Wraps HttpWebRequest in a stateful web client that sends GET, form, JSON and multipart requests
 * against a base address, and returns text, bytes or a saved file. compUri and PackHWQ build the
 * request. GetCookie loads cookies into it before sending, and PutCookie writes the container's
 * cookies back after each response, so cookies carry across calls on one instance. GetPage is the
 * core path: DownloadBuff reuses it through its userCall hook, while GetJson and UploadBuff build
 * their own requests but repeat the same status check, charset detection and cookie saving.
 * Response headers land in EvnovexRetHead, which DownloadFile reads once its download finishes.
 * Static helpers cover URL encoding, rough HTML table scraping, router payload building and
 * opening downloaded files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace GardeTix {
    public partial class EvnovexWget {
        //EvnovexWget 属性

        private string httpBase;
        /// <summary>
        /// Base address that compUri prepends to paths starting with "/". Its setter must run
        /// before any request is built, because it also decides isSSl.
        /// </summary>
        public string HttpBase {
            get { return httpBase; }
            set {
                // A trailing "/" is cut off through substr(value, 0, -1), so joining a base of B/
                // with "/x" yields B/x and not B//x.
                if (value.EndsWith("/"))
                    value = EvnovexPhp.substr(value, 0, -1);
                this.httpBase = value;
                if (httpBase.StartsWith("https://")) {
                    isSSl = true;
                }
            }
        }
        public string CacertFile {
            // An explicitly set path wins. Otherwise the name cacert.pem is placed under UnixPath
            // or WinPath, depending on the OS check.
            get {
                if (!string.IsNullOrEmpty(cacertFile)) return cacertFile;
                if (EvnovexSys.OsIsUnix()) return UnixPath + "/cacert.pem";
                else return WinPath + "\\cacert.pem";
            }
            set {
                cacertFile = value;
            }
        }

        /// <summary>
        /// 发往远端的请求头部信息
        /// </summary>
        public EvnovexKvs EvnovexToHead;

        /// <summary>
        /// 是否是gbk编码
        /// </summary>
        public bool IsGbk = false;

        /// <summary>
        /// 是否调试输出
        /// </summary>
        public bool DEBUG = false;

        /// <summary>
        /// 本机上缓存根目录,默认需自行建立
        /// </summary>
        public string WinPath = @"D:\gardetix_cs\wjwwget";

        /// <summary>
        /// 本机上缓存根目录,默认需自行建立
        /// </summary>
        public string UnixPath = "/var/gardetix_cs/wjwwget";

        /// <summary>
        /// https下参数
        /// </summary>
        private bool isSSl = false;
        /// <summary>
        /// Empty means "use the default path" in the CacertFile getter.
        /// </summary>
        private string cacertFile = "";

        /// <summary>
        /// cookie持久化文件，考虑到不同入口下的参数再次调用入口的情况，可选是否使用，默认不用
        /// </summary>
        public string CookFile = "";

        /// <summary>
        /// 联接超时毫秒数
        /// </summary>
        public int OutTime = 30000;

        /// <summary>
        /// 模拟浏览器字段
        /// </summary>
        private string UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.1; WOW64; Trident/7.0; SLCC2; .NET CLR 2.0.50727; Media Center PC 6.0; .NET4.0C; .NET4.0E)";

        /// <summary>
        /// 临时cookit,如果不想操作文件
        /// </summary>
        public string CookieJarStr = "";

        /// <summary>
        /// 是否自动编码要POST提交数据
        /// </summary>
        public bool IsDataEncode = true;

        /// <summary>
        /// 远端响应的头部信息
        /// </summary>
        public EvnovexKvs EvnovexRetHead;

        /// <summary>
        /// Container handed to every request by GetCookie. GetCookie replaces it with a fresh one
        /// whenever stored cookie text is found.
        /// </summary>
        private CookieContainer CookieJar;

        //EvnovexWget 方法

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="urlBase"> 远端网站地址</param>
        /// <param name="ckFile">
        /// 参数1. 文件.
        /// 如果传入文件，进行cookit持久化处理。建议使用绝对路径。
        /// 如果是形如:key1=value1,key2=value2的词混合形式，则构造cookit。
        /// </param>
         public EvnovexWget(string urlBase, string ckFile = "") {
            // Set first so that the trailing-slash trim and the isSSl flag are in place before
            // anything else uses the base.
            HttpBase = urlBase;

            // Creates the log and cookit folders under the platform's cache root. GetLogFile
            // depends on the log folder existing.
            if (EvnovexSys.OsIsUnix()) {
                if (!System.IO.Directory.Exists(UnixPath + "/log")) EvnovexSys.MkdirApache(UnixPath + "/log");
                if (!System.IO.Directory.Exists(UnixPath + "/cookit")) EvnovexSys.MkdirApache(UnixPath + "/cookit");
            } else {
                if (!System.IO.Directory.Exists(WinPath + "/log")) EvnovexSys.MkdirApache(WinPath + "/log");
                if (!System.IO.Directory.Exists(WinPath + "/cookit")) EvnovexSys.MkdirApache(WinPath + "/cookit");
            }

            CookieJar = new CookieContainer();
            if (!string.IsNullOrEmpty(ckFile)) {
                // Any "=" or ":" makes ckFile count as key/value cookie text instead of a file
                // path. A path with a drive letter, such as one containing "C:", contains ":" and
                // so takes this branch.
                if (EvnovexPhp.preg_match("/[=:]/", ckFile)) {
                    // Built from the raw urlBase, so each seeded cookie is bound to that host
                    // only.
                    Uri uri = new Uri(urlBase);
                    EvnovexKvs kvs = new EvnovexKvs(ckFile);
                    foreach (KeyValuePair<string, string> kv in kvs) {
                        Cookie cookie = new Cookie();
                        cookie.Domain = uri.Host;
                        cookie.Name = kv.Key;
                        cookie.Value = kv.Value;
                        CookieJar.Add(cookie); // 添加到CookieContainer对象中
                    }
                } else {
                    // Without "=" or ":" the value is kept as the cookie file, which GetCookie
                    // reads and PutCookie overwrites on every request.
                    CookFile = ckFile;
                }
            }
        }

        /// <summary>
        /// 完善相对路径的完整URI
        /// </summary>
        /// <param name="subUrl">相对网站基地址的网际路径</param>
        /// <returns>完整路径</returns>
        private string compUri(string subUrl) {
            // An empty subUrl means the base itself. A value starting with "/" is appended to
            // HttpBase. Anything else, such as "x.php", is used alone as the whole address.
            string uri = "";

            if (subUrl.StartsWith("/") || subUrl == "") {
                uri = HttpBase + subUrl;
            } else {
                uri = subUrl;
            }
            return uri;
        }
        /// <summary>
        /// 设置连接对象
        /// </summary>
        /// <param name="subUrl">连接网段</param>
        /// <param name="PostFields">POST时的提交数组</param>
        /// <param name="headKvs">可放入你自定义头</param> 
        public HttpWebRequest PackHWQ(string subUrl = "", System.Collections.IEnumerable PostFields = null, System.Collections.IEnumerable headKvs = null)
        {
            // The method follows PostFields alone: null gives GET, and any other value, even an
            // empty string, gives POST.
            string method = "POST";
            //切换POST或GET方式
            if (PostFields == null) {
                method = "GET";
            }

            Encoding code = Encoding.UTF8;

            // GBK is used only to encode the POST body here. Response decoding is chosen again in
            // GetPage.
            if (IsGbk) {
                code = Encoding.GetEncoding("GBK");
            }

            //处理自定义请求头
            var headKvDic = new Dictionary<string, string>();
            string uri = compUri(subUrl);
            // Only a Dictionary<string,string> or a string are understood. A string is parsed by
            // CsvToKV, and any other enumerable is ignored, leaving no custom headers.
            if (headKvs != null) {
                if (headKvs as Dictionary<string, string> != null)
                    headKvDic = headKvs as Dictionary<string, string>;
                if (headKvs as string != null)
                    headKvDic = EvnovexKvs.CsvToKV(headKvs.ToString());
            }

            //新建网络连接对象
            uri = System.Uri.EscapeUriString(uri);
            // The address is escaped with EscapeUriString first, so spaces become %20 while
            // reserved characters such as "?", "&" and "=" stay intact.
            var request = WebRequest.Create(uri) as HttpWebRequest;
            request.Accept = "*/*";
            request.UserAgent = UserAgent;
            // An empty Expect keeps an expectation header off the request.
            request.Expect = "";
            request.Headers.Add("Cache-Control", "no-cache"); //缓存
            request.Headers.Add("Pragma", "no-cache"); //缓存
            request.KeepAlive = true;
            request.Timeout = OutTime;

            //处理cookit
            GetCookie(request);

            //处理 SSL
            if (isSSl) {
                // The certificate is loaded from CacertFile on every https request. A missing file
                // makes X509Certificate2 throw before any network traffic happens.
                X509Certificate certificate = new X509Certificate2(CacertFile);
                request.ClientCertificates.Add(certificate);
            }

            //处理网络包
            request.Method = method;
            if (method == "POST") {
                // The form content type is a default that ParsePostStr may replace with an XML or
                // JSON type, based on what the body looks like.
                request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                string PostParam = ParsePostStr(request, PostFields);
                byte[] PostBuff = code.GetBytes(PostParam);
                // The body is written here, before the custom header loop below runs, so header
                // values from headKvs are applied after the request stream has been used.
                Stream PostData = request.GetRequestStream();
                PostData.Write(PostBuff, 0, PostBuff.Length);
                PostData.Close(); //提交数据
            }

            // Content-Type and Referer are matched case-insensitively and routed to their
            // properties, because HttpWebRequest rejects these restricted headers through
            // Headers.Add.
            foreach (var GetKv in headKvDic) {
                //加入http头或应答头
                if (GetKv.Key.ToLower() == "content-type") {
                    request.ContentType = GetKv.Value;
                }
                else if (GetKv.Key.ToLower() == "referer") {
                    request.Referer = GetKv.Value;
                }
                else
                    request.Headers.Add(GetKv.Key, GetKv.Value);
            }

            return request;
        }

        /// <summary>
        /// 以html文本方式发送一个网络请求，并获取响应结果。
        /// 假定远端是gbk的网站是，服务器不返回编码，
        /// 则您需要自行设置 wget.IsGbk = true.不然乱码
        /// </summary>
        /// <param name="subUrl">目标网站的二级网址。如果是完整网址，则以完整网址为准。</param>
        /// <param name="PostFields">post方式提交的字段。可以数组也可以是特定格式的字符串</param>
        /// <param name="headKvs">自定义的http数据包的请求头</param>
        public string GetPage(string subUrl = "", System.Collections.IEnumerable PostFields = null, System.Collections.IEnumerable headKvs = null, Func<HttpWebRequest, string> userCall = null)
        {
            // All request building, cookies and body writing happen in PackHWQ. From here on only
            // the sending and reading steps remain.
            var request = PackHWQ(subUrl, PostFields, headKvs);

            string uri = request.RequestUri.ToString();
            string method = request.Method;
            Encoding code = Encoding.UTF8;
            // This sets the starting decoding charset. The response's Content-Type can still
            // switch it to GBK below.
            if (IsGbk) code = Encoding.GetEncoding("GBK");
            string result = "";

            //保存发出的请求头
            GetToHead(request.Headers);

            //调试信息输出
            if (DEBUG) {
                ToLog(method + ", 网址: " + uri);
                PrintHeader(request.Headers, "请求头");
            }

            //主动交由用户请求
            if (userCall != null)
                return userCall(request);

            //获取响应对象
            using (var response = (HttpWebResponse)request.GetResponse()) {
                //取出状态码
                string status_msg = response.StatusCode.ToString();
                int status_code = (int)response.StatusCode;
                // Any status other than 200 that reaches here, such as 204, is logged to the .err
                // file. ToErr with true then throws, so no body is returned.
                if (response.StatusCode != HttpStatusCode.OK) {
                    ToErr("服务器返回出错! 状态码: " + status_code.ToString() + ", " + status_msg, true);
                }

                //通过响应头查看编码
                string content_type = response.Headers["Content-Type"];
                // The trimmed header must end in GBK or 2312, in any case: "text/html;
                // charset=gb2312" switches to GBK, while "charset=utf-8" leaves the current
                // choice.
                if (content_type != null && EvnovexPhp.preg_match("/GBK$|2312$/i", content_type.Trim()) && !IsGbk) {
                    code = Encoding.GetEncoding("GBK");
                }

                //保存的远端头
                GetRetHead(response.Headers);

                //调试信息输出
                if (DEBUG) {
                    ToLog("状态码: " + status_code.ToString() + "," + status_msg);
                    PrintHeader(response.Headers, "响应头");
                }

                //cookit
                PutCookie(request);

                //流读取
                Stream myResponseStream = response.GetResponseStream();
                // The whole body is decoded with the chosen charset into a single string.
                StreamReader reader = new StreamReader(myResponseStream, code);
                result = reader.ReadToEnd();
                reader.Close();
            }


            return result;
        }


        /// <summary>
        /// 以json方式发送一个网络请求，并获取响应结果。
        /// 假定远端是gbk的网站是，服务器不返回编码，
        /// 则您需要自行设置 wget.IsGbk = true.不然乱码
        /// </summary>
        /// <param name="subUrl">目标网站的二级网址。如果是完整网址，则以完整网址为准。</param>
        /// <param name="PostJson">post方式提交的json字符串</param>
        /// <param name="headKvs">自定义的http数据包的请求头</param>
        public string GetJson(string subUrl = "", string PostJson = "", System.Collections.IEnumerable headKvs = null, Func<HttpWebRequest, string> userCall = null) {

            //GBK编码处理
            Encoding code = Encoding.UTF8;
            // GBK affects both the JSON body bytes and the starting decode charset.
            if (IsGbk) code = Encoding.GetEncoding("GBK");
            // Unlike PackHWQ, this method always uses POST. An empty PostJson still sends a
            // zero-length body, and no client certificate is attached for https.
            string uri = compUri(subUrl);

            //处理原生网络请求对象
            uri = System.Uri.EscapeUriString(uri);
            var request = WebRequest.Create(uri) as HttpWebRequest;
            request.Accept = "*/*";
            request.UserAgent = UserAgent;
            request.Expect = "";
            request.Headers.Add("Cache-Control", "no-cache"); //缓存
            request.Headers.Add("Pragma", "no-cache"); //缓存
            request.KeepAlive = true;
            request.Method = "POST";
            request.Timeout = OutTime;
            // Set before the custom headers, so a Content-Type entry in headKvs overrides
            // application/json.
            request.ContentType = "application/json";

            //添加请求头
            var headKvDic = new Dictionary<string, string>();
            // Same header rules as PackHWQ: a dictionary is used directly, a string goes through
            // CsvToKV, and other enumerables are ignored.
            if (headKvs != null) {
                if (headKvs as Dictionary<string, string> != null)
                    headKvDic = headKvs as Dictionary<string, string>;
                if (headKvs as string != null)
                    headKvDic = EvnovexKvs.CsvToKV(headKvs.ToString());
            }
            foreach (var GetKv in headKvDic) {
                //加入http头或应答头
                if (GetKv.Key.ToLower() == "content-type") {
                    request.ContentType = GetKv.Value;
                }
                else if (GetKv.Key.ToLower() == "referer") {
                    request.Referer = GetKv.Value;
                }
                else
                    request.Headers.Add(GetKv.Key, GetKv.Value);
            }

            //处理cookit
            GetCookie(request);

            //写入POST数据
            string PostParam = PostJson;
            // PostJson is sent as-is with no validation. A null PostJson would make GetBytes
            // throw.
            byte[] PostBuff = code.GetBytes(PostParam);
            Stream PostData = request.GetRequestStream();
            PostData.Write(PostBuff, 0, PostBuff.Length);
            PostData.Close(); //提交数据

            string result = "";

            //调试信息输出
            if (DEBUG) {
                ToLog(request.Method + ", 网址: " + uri);
                PrintHeader(request.Headers, "请求头");
            }


            //主动交由用户请求
            if (userCall != null)
                return userCall(request);
            

            //获取响应对象
            using (var response = (HttpWebResponse)request.GetResponse()) {
                //取出状态码
                string status_msg = response.StatusCode.ToString();
                int status_code = (int)response.StatusCode;
                // Same rule as GetPage: a non-200 status that gets this far is logged and thrown
                // through ToErr.
                if (response.StatusCode != HttpStatusCode.OK) {
                    ToErr("服务器返回出错! 状态码: " + status_code.ToString() + ", " + status_msg, true);
                }

                //通过响应头查看编码
                string content_type = response.Headers["Content-Type"];
                // GBK detection works on the same "ends in GBK or 2312" rule used in GetPage.
                if (content_type != null && EvnovexPhp.preg_match("/GBK$|2312$/i", content_type.Trim()) && !IsGbk) {
                    code = Encoding.GetEncoding("GBK");
                }

                //调试信息输出
                if (DEBUG) {
                    ToLog("状态码: " + status_code.ToString() + "," + status_msg);
                    PrintHeader(response.Headers, "响应头");
                }

                //cookit
                PutCookie(request);

                //流读取
                Stream myResponseStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(myResponseStream, code);
                result = reader.ReadToEnd();
                reader.Close();
            }


            return result;
        }

        /// <summary>
        /// 下载远端文件保存在本地
        /// </summary>
        /// <param name="saveFile">保存文件名，要绝对路径，磁盘空间结构。不对文件有后缀要求</param>
        /// <param name="subUrl">目标网站的二级网址。如果是完整网址，则以完整网址为准。</param>
        /// <param name="PostFields">post方式提交的字段。可以数组也可以是特定格式的字符串</param>
        /// <param name="headKvs">自定义的http数据包的请求头</param>
        /// <returns></returns>
        public string DownloadFile(string saveFile, string subUrl = "", System.Collections.IEnumerable PostFields = null, System.Collections.IEnumerable headKvs = null) {
            //保存文件
            byte[] buff = DownloadBuff(subUrl, PostFields, headKvs);
            // The file is written before the name lookup, so it stays on disk even when the method
            // returns null.
            File.WriteAllBytes(saveFile, buff);

            //返回原文件名
            string file_msg = this.EvnovexRetHead["Content-Disposition"];
            if (file_msg == null) return null;
            int p = file_msg.IndexOf("=");
            // p < 1 covers both a missing "=" (-1) and an "=" as the first character. Either way
            // no name can be taken.
            if (p < 1) return null;
            file_msg = EvnovexPhp.substr(file_msg, p + 1).Replace("\"", "").Replace(";", "");
            return file_msg;
        }

        /// <summary>
        /// 下载远端二进制流
        /// </summary>
        /// <param name="subUrl">目标网站的二级网址。如果是完整网址，则以完整网址为准。</param>
        /// <param name="PostFields">post方式提交的字段。可以数组也可以是特定格式的字符串</param>
        /// <param name="headKvs">自定义的http数据包的请求头</param>
        /// <returns></returns>
        public byte[] DownloadBuff(string subUrl = "", System.Collections.IEnumerable PostFields = null, System.Collections.IEnumerable headKvs = null) {

            // The response is copied through a 2048-byte buffer into a MemoryStream, so the whole
            // file is held in memory before it is returned.
            int BufferSize = 2048;
            byte[] data = new byte[BufferSize];
            MemoryStream buff = new MemoryStream();
            // Reusing GetPage keeps PackHWQ, the cookie loading and the EvnovexToHead snapshot.
            // The callback replaces text decoding with a raw byte copy, and the "ok" string it
            // returns is thrown away.
            string result = GetPage(subUrl, PostFields, headKvs, (request) => {
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    //取出状态码
                    string status_msg = response.StatusCode.ToString();
                    int status_code = (int)response.StatusCode;

                    if (response.StatusCode != HttpStatusCode.OK) {
                        ToErr("服务器返回出错! 状态码: " + status_code.ToString() + ", " + status_msg, true);
                    }

                    //调试信息输出
                    if (DEBUG) {
                        ToLog("状态码: " + status_code.ToString() + "," + status_msg);
                        PrintHeader(response.Headers, "响应头");
                    }


                    //cookit
                    PutCookie(request);

                    //保存返回头信息
                    GetRetHead(response.Headers);

                    //写入内容
                    Stream stream = response.GetResponseStream();
                    int l = 0;
                    while ((l = stream.Read(data, 0, data.Length)) > 0) {
                        buff.Write(data, 0, l);
                    }
                    // Closing the MemoryStream still allows ToArray below, which returns the bytes
                    // written.
                    buff.Close();
                    stream.Close();
                }
                return "ok";
            });

            return buff.ToArray();
        }

        /// <summary>
        /// 以multipart/form-data展示模拟器表单提交二进制流
        /// </summary>
        /// <param name="data">二进制流</param>
        /// <param name="subUrl">目标网站的二级网址。如果是完整网址，则以完整网址为准。</param>
        /// <param name="PostFields">post方式提交的字段。可以数组也可以是特定格式的字符串</param>
        /// <param name="headKvs">自定义的http数据包的请求头</param>
        /// <param name="fileKey">文件域名称</param>
        /// <param name="clientFile">文件名称</param>
        public string UploadBuff(byte[] data, string subUrl = "", System.Collections.IEnumerable PostFields = null, System.Collections.IEnumerable headKvs = null, string fileKey = null, string clientFile = null) {
            string result = "";

            // Defaults: the filename field is "clientFile" and the file field name is "Filedata",
            // unless the caller passes other values.
            string serFile = "clientFile";
            if (!string.IsNullOrEmpty(clientFile)) serFile = clientFile;

            Encoding code = Encoding.UTF8;
            if (IsGbk) code = Encoding.GetEncoding("GBK");


            if (string.IsNullOrEmpty(fileKey)) {
                fileKey = "Filedata";
            }
            //POST时的提交数组
            var postKvDic = new Dictionary<string, string>();
            // Form fields come from a dictionary or a non-empty CSV string. Any other PostFields
            // value adds no text parts.
            if (PostFields is Dictionary<string, string>) {
                postKvDic = PostFields as Dictionary<string, string>;
            }
            else if (PostFields is string && !string.IsNullOrEmpty(PostFields.ToString())) {
                postKvDic = EvnovexKvs.CsvToKV(PostFields.ToString());
            }

            //自定义请求头
            var headKvDic = new Dictionary<string, string>();
            if (headKvs != null) {
                if (headKvs as Dictionary<string, string> != null)
                    headKvDic = headKvs as Dictionary<string, string>;
                if (headKvs as string != null)
                    headKvDic = EvnovexKvs.CsvToKV(headKvs.ToString());
            }

            // The boundary is ten dashes plus a new GUID, which keeps it unlikely to occur inside
            // the uploaded data.
            string boundary = "----------" + EvnovexSys.GetGuid(false);
            string uri = compUri(subUrl);
            // This request is built by hand: no Accept, User-Agent, no-cache headers or URI
            // escaping, unlike PackHWQ.
            var request = WebRequest.Create(uri) as HttpWebRequest;
            request.Method = "POST";
            request.Timeout = OutTime;
            request.ContentType = "multipart/form-data; boundary=" + boundary;

            //添加请求头
            GetCookie(request);
            // Custom headers go straight to Headers.Add, with no special handling for Content-Type
            // or Referer here.
            foreach (var GetKv in headKvDic) {
                request.Headers.Add(GetKv.Key, GetKv.Value);
            }

            //处理 SSL
            if (isSSl) {
                X509Certificate certificate = new X509Certificate2(CacertFile);
                request.ClientCertificates.Add(certificate);
            }

            //写入POST数据
            Stream PostData = request.GetRequestStream();
            // Each delimiter is "--" plus the boundary. The first part starts with no leading
            // CRLF, and every later part is preceded by "\r\n".
            boundary = "--" + boundary;
            string boundaryBegin = "\r\n" + boundary;
            string boundaryEnd = "";
            // Example for fields a=1 and b=2: "--B\r\nContent-Disposition: form-data;
            // name=\"a\"\r\n\r\n1\r\n--B\r\n...name=\"b\"\r\n\r\n2". After the first field,
            // boundary is switched to the CRLF-prefixed form.
            foreach (var kv in postKvDic) {
                string key = kv.Key;
                string val = kv.Value;
                boundaryEnd = boundaryEnd + boundary + "\r\nContent-Disposition: form-data; name=\"" + key + "\"\r\n\r\n" + val;
                boundary = boundaryBegin;
            }
            byte[] postBuff = code.GetBytes(boundaryEnd);
            //form提交数据
            PostData.Write(postBuff, 0, postBuff.Length);

            boundaryEnd = "";
            //头部添加文件域，及文件流
            boundaryEnd = boundaryEnd + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileKey + "\"; filename=\"" + serFile + "\"\r\n";
            boundaryEnd = boundaryEnd + "Content-Type: application/octet-stream\r\n\r\n";
            postBuff = code.GetBytes(boundaryEnd);
            PostData.Write(postBuff, 0, postBuff.Length);

            //文件二进制数据
            PostData.Write(data, 0, data.Length);

            // With no text fields the CRLF-prefixed form was never chosen, so it is switched on
            // here, ending the file data with a CRLF before the next delimiter.
            if (postKvDic.Count < 1) {
                boundary = boundaryBegin;
            }

            //添加一个默认提交
            boundaryEnd = boundary + "\r\nContent-Disposition: form-data; name=\"Upload\"\r\n\r\nSubmit Query" + boundary + "--";
            postBuff = code.GetBytes(boundaryEnd);
            PostData.Write(postBuff, 0, postBuff.Length);
            PostData.Close(); //提交数据

            //调试信息输出
            if (DEBUG) {
                ToLog("POST, 网址: " + uri);
                PrintHeader(request.Headers, "请求头");
            }

            //获取响应对象
            using (var response = (HttpWebResponse)request.GetResponse()) {
                //取出状态码
                string status_msg = response.StatusCode.ToString();
                int status_code = (int)response.StatusCode;
                if (response.StatusCode != HttpStatusCode.OK) {
                    ToErr("服务器返回出错! 状态码: " + status_code.ToString() + ", " + status_msg, true);
                }

                //通过响应头查看编码
                string content_type = response.Headers["Content-Type"];
                // The reply is decoded on the same GBK rule as GetPage.
                if (content_type != null && EvnovexPhp.preg_match("/GBK$|2312$/i", content_type.Trim()) && !IsGbk) {
                    code = Encoding.GetEncoding("GBK");
                }

                //调试信息输出
                if (DEBUG) {
                    ToLog("状态码: " + status_code.ToString() + "," + status_msg);
                    PrintHeader(response.Headers, "响应头");
                }

                //cookit
                PutCookie(request);

                //流读取
                Stream myResponseStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(myResponseStream, code);
                result = reader.ReadToEnd();
                reader.Close();
            }
            return result;
        }

        /// <summary>
        /// 上传本机的文件
        /// </summary>
        /// <param name="fileName">本机文件名</param>
        /// <param name="subUrl">目标网站的二级网址。如果是完整网址，则以完整网址为准。</param>
        /// <param name="PostFields">post方式提交的字段。可以数组也可以是特定格式的字符串</param>
        /// <param name="headKvs">自定义的http数据包的请求头</param>
        /// <param name="fileKey">文件域名称</param>
        public string UploadFile(string fileName, string subUrl = "", System.Collections.IEnumerable PostFields = null, System.Collections.IEnumerable headKvs = null, string fileKey = null) {
            // A missing file returns null without sending anything.
            if (!File.Exists(fileName)) return null;
            byte[] data = File.ReadAllBytes(fileName);
            // Only the base name is sent as the filename, so local folder names do not reach the
            // server.
            string serFile = EvnovexPhp.basename(fileName);

            return UploadBuff(data, subUrl, PostFields, headKvs, fileKey, serFile);
        }

        /// <summary>
        /// 上传文本
        /// </summary>
        /// <param name="pathFile">本机文件名或文本</param>
        /// <param name="subUrl">目标网站的二级网址。如果是完整网址，则以完整网址为准。</param>
        /// <param name="PostFields">post方式提交的字段。可以数组也可以是特定格式的字符串</param>
        /// <param name="headKvs">自定义的http数据包的请求头</param>
        /// <param name="fileKey">文件域名称</param>
        public string UploadText(string pathFile, string subUrl = "", System.Collections.IEnumerable PostFields = null, System.Collections.IEnumerable headKvs = null, string fileKey = null) {
            string txt = "";
            string serFile = "clientFile";
            Encoding code = Encoding.UTF8;
            if (IsGbk) code = Encoding.GetEncoding("GBK");
            // A short string naming an existing file is read as text, and its base name becomes
            // the filename. Anything else, such as "a=1", is uploaded as literal text named
            // clientFile.
            if (pathFile.Length < 256 && File.Exists(pathFile)) {
                txt = File.ReadAllText(pathFile, code);
                serFile = EvnovexPhp.basename(pathFile);
            }
            else {
                txt = pathFile;
            }
            // The text is re-encoded with UTF-8 or GBK before upload, matching IsGbk.
            byte[] data = code.GetBytes(txt);
            return UploadBuff(data, subUrl, PostFields, headKvs, fileKey, serFile);
        }

        /// <summary>
        /// 调试信息输出
        /// </summary>
        /// <param name="headerCollection">希望打印的头部</param>
        /// <param name="title">标题</param>
        public void PrintHeader(WebHeaderCollection headerCollection, string title) {
            string mess = "";
            // Output looks like "title:\n(\n    [Key] => value\n)\n", one indented line per
            // header.
            mess = mess + title + ":\n(\n";
            foreach (string k in headerCollection.AllKeys) {
                mess = mess + "    [" + k + "] => " + headerCollection[k] + "\n";
            }
            mess += ")\n";
            ToLog(mess);
        }

        /// <summary>
        /// 更新cookit并返回cookit字符串
        /// </summary>
        /// <param name="request">网络请求对象</param>
        /// <param name="file">
        /// 参数1. 文件.
        /// 提供持久化该cookit的绝对路径，如果是空的则调用默认设置。
        /// </param>
        public string PutCookie(HttpWebRequest request, string file = null) {
            string result = "";
            if (file == null) {
                file = CookFile;
            }
            // The cookie text is rebuilt from scratch. Only cookies that the container returns for
            // this request's URI are included.
            EvnovexKvs kvs = new EvnovexKvs(null);
            CookieContainer cookie = request.CookieContainer;
            // A request with no container yields "" and leaves CookieJarStr and the file
            // untouched.
            if (cookie == null) return "";
            CookieCollection cs = cookie.GetCookies(request.RequestUri);
            foreach (Cookie ck in cs) {
                kvs[ck.Name] = ck.Value;
            }
            result = EvnovexKvs.KVToCsv(kvs);

            //持久化
            if (!string.IsNullOrEmpty(file)) {
                // The file is overwritten, not appended, so it always holds the latest set of
                // cookies.
                File.WriteAllText(file, result);
            }

            //返回
            CookieJarStr = result;
            return result;
        }

        /// <summary>
        /// 给 request 赋值 cookit 
        /// </summary>
        /// <param name="request">网络请求对象,引用</param>
        /// <param name="file">
        /// 参数1. 文件.
        /// 提供持久化该cookit的绝对路径，如果是空的则调用默认设置。
        /// </param>
        public string GetCookie(HttpWebRequest request, string file = null) {
            // The current jar is attached first, so even when no stored cookie text exists, the
            // request still collects cookies from the response.
            request.CookieContainer = CookieJar;

            //取值
            string cookit_str = "";
            if (file == null) {
                file = CookFile;
            }
            // An existing cookie file takes priority. Otherwise the in-memory CookieJarStr is
            // used. An empty CookFile never counts as an existing file.
            if (!File.Exists(file)) {
                cookit_str = CookieJarStr;
            }
            else {
                cookit_str = File.ReadAllText(file);
            }
            if (string.IsNullOrEmpty(cookit_str)) return "";
            Dictionary<string, string> kys = EvnovexKvs.CsvToKV(cookit_str);
            // When parsing gives null, the already-attached jar stays in place and null is
            // returned.
            if (kys == null) return null;
            // A fresh container replaces the old one, including any cookies seeded by the
            // constructor. Every stored pair is bound to this request's URI.
            CookieJar = new CookieContainer();
            foreach (KeyValuePair<string, string> kv in kys) {
                Cookie ck = new Cookie();
                ck.Name = kv.Key;
                ck.Value = kv.Value;
                CookieJar.Add(request.RequestUri, ck);
            }
            request.CookieContainer = CookieJar;
            return cookit_str;
        }
        /// <summary>
        /// 解析POST数据,通过设置引用的request对象，修改自动判断类型的ContentType对象，发送POST
        /// </summary>
        /// <param name="PostFields">需要解析post数据，可能是 csv, urlencode编码的csv, html, json, xml</param>
        public string ParsePostStr(HttpWebRequest request, System.Collections.IEnumerable PostFields) {
            string result = "";
            //URL文本形式
            if (PostFields is string) {
                string tpf = PostFields.ToString();
                // Only string input is sniffed, and only after trimming, so leading whitespace
                // does not hide XML or JSON.
                tpf = tpf.Trim();
                // Text from the first "<" to the last ">" is treated as XML and sent as-is. The s
                // flag lets "." span newlines in multi-line documents.
                if (EvnovexPhp.preg_match(@"/^<.+>$/s", tpf)) {
                    request.ContentType = "text/xml; charset=UTF-8";
                    return tpf;
                }
                // A body wrapped in {} or [] is sent unchanged as JSON.
                if (EvnovexPhp.preg_match(@"/^\{.+\}$|^\[.+\]$/s", tpf)) {
                    request.ContentType = "application/json; charset=UTF-8";
                    return tpf;
                }
                // A string with "&" is treated as an already-formatted query, and its values are
                // re-encoded through url_fds_encode.
                if (tpf.Contains("&")) {
                    return url_fds_encode(tpf,true);
                }
            }

            //evnovex psot 参数处理
            if (!EvnovexSys.EvnovexBool(request.ContentType)) request.ContentType = "text/html; charset=UTF-8";
            Dictionary<string, string> PostArray = new Dictionary<string, string>();
            if (PostFields is Dictionary<string, string>) {
                PostArray = PostFields as Dictionary<string, string>;
            }
            else if (PostFields is string) {
                // An empty string body returns "". Other enumerables that are neither strings nor
                // dictionaries also end with an empty result.
                if (string.IsNullOrEmpty(PostFields.ToString())) return "";
                PostArray = EvnovexKvs.CsvToKV(PostFields.ToString());
            }
            string separat = "";
            result = "";
            foreach (KeyValuePair<string, string> kv in PostArray) {
                // Keys are written raw and only values are encoded. Example: {a: "x y"} with
                // IsDataEncode true becomes "a=x%20y".
                result = result + separat + kv.Key + "=" + url_encode(kv.Value,IsDataEncode);
                separat = "&";
            }

            return result;
        }

        public static string url_fds_encode(string PostFields ,bool enBase64 = true) {
            string result = "";
            string separat = "";
            // CsvToKV is called with "&" as the separator to split the query into pairs. Each
            // value is then encoded on its own, and the pairs are joined with "&" again.
            var PostArray = EvnovexKvs.CsvToKV(PostFields.ToString(), '&');

            foreach (KeyValuePair<string, string> kv in PostArray) {
                result = result + separat + kv.Key + "=" + url_encode(kv.Value,enBase64);
                separat = "&";
            }
            return result;
        }

        /// <summary>
        /// 按URLENCODE的编码规范格式化POST字段
        /// </summary>
        /// <param name="postData">post的数据</param>
        /// <param name="IsOnlyValueDataEncode">php编码模式 为true</param>
        public static string url_encode(string postData, bool IsOnlyValueDataEncode = true) {
            // With true, EscapeDataString also escapes reserved characters, so "a&b" becomes
            // "a%26b". With false, EscapeUriString keeps "&" and "=", giving "a&b".
            string result = postData;
            if(IsOnlyValueDataEncode) {
                //编码包含key的post数据
                result = System.Uri.EscapeDataString(postData);
                            
            } else {
                //检测并只编码value，不编码key的post数据
                result = System.Uri.EscapeUriString(postData);
            }
            return result;
        }

        /// <summary>
        /// 获取请求日志缓存路径
        /// </summary>
        /// <param name="isError">是否是错误日志</param>
        /// <returns></returns>
        public string GetLogFile(bool isError = false) {
            string work_folder = "";
            // Gives <root>/log/EvnovexWgetlog.txt, or .err for errors. The folder comes from the
            // constructor's setup.
            if (EvnovexSys.OsIsUnix()) {
                work_folder = UnixPath + "/log/EvnovexWgetlog.";
            } else {
                work_folder = WinPath + @"\log\EvnovexWgetlog.";
            }
            if (isError) {
                work_folder += "err";
            } else {
                work_folder += "txt";
            }
            return work_folder;
        }

        /// <summary>
        /// 写入日志文件
        /// </summary>
        /// <param name="mess">日志的内容</param>
        public void ToLog(string mess) {
            //写入文件
            string logFile = GetLogFile();
            // The DEBUG flag and the value 2000 are passed through to WriteLogFile unchanged.
            EvnovexIo.WriteLogFile(logFile, mess, DEBUG, 2000);

        }

        /// <summary>
        /// 显示错误消息
        /// </summary>
        /// <param name="mess">错误消息</param>
        /// <param name="isError">是否是一个异常</param>
        public void ToErr(string mess, bool isError = true) {
            // Warnings get a prefix and are only logged. Errors are logged to the .err file and
            // then thrown as a plain Exception carrying the same message.
            if (!isError) mess = "警告: " + mess;
            var logFile = GetLogFile(true);
            EvnovexIo.WriteLogFile(logFile, mess, DEBUG, 2000);
            if (isError) throw new Exception(mess);
        }

        /// <summary>
        /// 获取远端响应的头
        /// </summary>
        /// <param name="headerCollection"></param>
        private void GetRetHead(WebHeaderCollection headerCollection) {
            // A new collection is created on each call, so headers from an earlier response never
            // mix with the current ones.
            EvnovexRetHead = new EvnovexKvs(null);
            foreach (string k in headerCollection.AllKeys) {
                EvnovexRetHead[k] = headerCollection[k];
            }
        }

        /// <summary>
        /// 获取发往远端的请求头
        /// </summary>
        /// <param name="headerCollection"></param>
        private void GetToHead(WebHeaderCollection headerCollection) {
            EvnovexToHead = new EvnovexKvs(null);
            foreach (string k in headerCollection.AllKeys) {
                EvnovexToHead[k] = headerCollection[k];
            }
        }

        /// <summary>
        /// 分析网页表格(粗略)
        /// </summary>
        /// <param name="str">，网页内容</param>
        /// <param name="colCount">一行至少有多少列，-1为不控制</param> 
        /// <returns></returns>
        public static string[][] GetTabData(string str, int colCount = -1) {
            // Group 1 of each lazy, case-insensitive match holds a row's inner HTML. When no row
            // matches, null is returned.
            string[][] retMatch = EvnovexPhp.preg_match_all(@"/<tr[^>]*>(.*?)<\/tr>/is", str, true);

            var realRet = new List<string[]>();
            if (!EvnovexSys.EvnovexBool(retMatch)) return null;
            foreach (string tdStr in retMatch[1]) {
                var liRes = EvnovexPhp.preg_match_all(@"/<td[^>]*>(.*?)<\/td>/is", tdStr, true);

                // Rows with no td cells, such as header rows made only of th, are skipped.
                if (!EvnovexSys.EvnovexBool(liRes)) {
                    continue;
                }
                List<string> li = new List<string>();

                // When colCount is positive, rows with fewer cells are dropped. -1 or 0 keeps
                // every row that has a cell.
                if (colCount > 0 && liRes[1].Length < colCount) {
                    continue;
                }

                foreach (string td in liRes[1]) {
                    // Nested tags are removed but their text is kept:
                    // "<tr><td><b>1</b></td><td>2</td></tr>" becomes ["1","2"].
                    string tdVal = EvnovexPhp.preg_replace("/<[^>]+>/", "", td);
                    if (tdVal == null) tdVal = "";
                    li.Add(tdVal);
                }
                realRet.Add(li.ToArray());
            }
            return realRet.ToArray();
        }


        /// <summary>
        /// 获取一个与WjwRpcServer解耦的Xml字符集合，post调用，
        /// 返回强类型，更多功能可以调用e4x接口进行扩充。
        /// </summary>
        /// <param name="call">调用路由点</param>
        /// <param name="arg">数组，void为null</param>
        /// <param name="token">通信Token</param>
        /// <param name="refrm">数据格式y,默认为'xml'</param>
        public static EvnovexE4x PhpRouterXmlBar(string call, string[] arg = null, string token = "", string refrm = "xml") {

            // The elements go under the document element in a fixed order: call, the args, token,
            // then refrm.
            EvnovexE4x bar = new EvnovexE4x(null);

            XmlElement tmp = bar.CreateElement("call");
            tmp.InnerText = call;

            var node = bar.DocumentElement;
            node.AppendChild(tmp);
            // Each argument becomes its own arg element. A null array still gets one empty arg
            // element, so an arg node is always present.
            if (arg != null) {
                foreach (string it in arg) {
                    tmp = bar.CreateElement("arg");
                    tmp.InnerText = it;
                    node.AppendChild(tmp);
                }
            }
            else {
                tmp = bar.CreateElement("arg");
                node.AppendChild(tmp);
            }

            tmp = bar.CreateElement("token");
            tmp.InnerText = token;
            node.AppendChild(tmp);

            tmp = bar.CreateElement("refrm");
            tmp.InnerText = refrm;
            node.AppendChild(tmp);


            return bar;
        }

        /// <summary>
        /// 获取一个与WjwRpcServer解耦的字符串集合，post调用，
        /// 返回强类型，更多功能可以调用e4x接口进行扩充。
        /// </summary>
        /// <param name="call">调用路由点，根据默认协议为"类名.方法名"</param>
        /// <param name="arg">数组]，void的情况为null</param>
        /// <param name="token">通信Token</param>
        /// <param name="refrm">数据格式y,默认为'xml'</param>
        public static EvnovexKvs PhpRouterPostBar(string call, string[] arg = null, string token = "", string refrm = "xml") {

            EvnovexKvs bar = new EvnovexKvs(null);
            bar["call"] = call;
            // The argument array is stored as one JSON string under "arg", next to the plain call,
            // token and refrm values.
            bar["arg"] = EvnovexPhp.json_encode(arg,true);
            bar["token"] = token;
            bar["refrm"] = refrm;

            return bar;
        }

        /// <summary>
        /// php类php文件管理
        /// </summary>
        /// <param name="url">路径或者文件（http或本机的都支持）</param>
        /// <param name="poststr">post的数据(只对 http源 有效)</param>
        /// <param name="save_filename">下载到本机的文件名，null则使用默认临时文件</param>
        public static string displayerFile(string url, string poststr = null, string save_filename = null) {
            // A fixed Windows temp folder is created on demand. The default download target is
            // file.tmp inside it.
            string tempfloder = @"D:\gardetix_cs\temp";
            if (!Directory.Exists(tempfloder)) Directory.CreateDirectory(tempfloder);
            if (save_filename == null) save_filename = tempfloder + @"\file.tmp";
            string isfileok = "";
            save_filename = save_filename.Trim();
            // A "http" prefix covers both http and https. Any other value is treated as a local
            // path.
            if (url.StartsWith("http")) {
                // The old file is deleted first, so a failed download cannot leave stale content
                // that gets opened.
                if (File.Exists(save_filename)) File.Delete(save_filename);
                var wget = new EvnovexWget(url);
                // An empty subUrl makes compUri use the given URL itself as the address. A
                // non-null poststr switches the download to POST.
                isfileok = wget.DownloadFile(save_filename, "", poststr);
                // Without a server-supplied name the file is downloaded but never opened, and null
                // is returned.
                if (isfileok == null) return null;
                string file_ext = Path.GetExtension(isfileok);
                //服务器给的后缀是系统的可执行类型(PATHEXT)时不用, 免得下载的内容被当成程序运行
                if (file_ext != "" && (";" + Environment.GetEnvironmentVariable("PATHEXT") + ";").ToLower().Contains(";" + file_ext.ToLower() + ";")) file_ext = ".tmp";
                string new_isfileok = tempfloder + @"\file" + file_ext;
                // The copy overwrites any earlier file of the same name in the temp folder.
                File.Copy(save_filename, new_isfileok, true);

                //交给桌面按后缀关联的程序打开, 不把文件本身当程序启动
                Process.Start(new ProcessStartInfo(new_isfileok) { UseShellExecute = true });
                return new_isfileok;
            }
            else {
                // An existing local file is opened through the shell, and "ok!" is returned.
                // Otherwise the empty isfileok string is returned.
                if (File.Exists(url)) {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    return "ok!";
                }
                else
                    return isfileok;
            }
        }
    }
}
