// 这是 PHP Router.php 服务器的替身(stand-in), 不是真的 Router.php: 那个服务器这里无法得到.
// 它在 http://127.0.0.1:端口/ 的任何路径上应答 GardeTix 路由客户端的两种请求:
//   JSON: POST {"call":"Class.method","arg":[...],"token":..,"refrm":..}, 查询串带 encodeCall=K 时正文由 EvnovexTools.EvnovexEncode 编码;
//   表单: POST opx=backCall&fuc=method&obj=Class&args=[a],[b], 每项为方括号里的 JSON 值.
// 只提供库里点名的调用 WJWmysql_class.mysql_mxml: 在命令行给出的 MySQL/MariaDB 上运行 select, 返回 EvnovexMysql.SqlMxml 的 xml;
// 其他调用或出错时返回 EvnovexSys.retMess 的 err! 与原因.
// 启动: dotnet run --project stubs/RouterStub -- 8099 "<连接字符串>"
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace GardeTix
{
    public class RouterStub : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string connStr;

        public RouterStub(int port, string connStr)
        {
            this.connStr = connStr;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Answer(ctx));
                }
            });
        }

        private void Answer(HttpListenerContext ctx)
        {
            string reply;
            try
            {
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string call;
                string[] args;
                if ((ctx.Request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
                {
                    var form = HttpUtility.ParseQueryString(body);
                    call = form["obj"] + "." + form["fuc"];
                    args = JArray.Parse("[" + form["args"] + "]").Select(a => a[0].ToString()).ToArray();
                }
                else
                {
                    string key = ctx.Request.QueryString["encodeCall"];
                    if (key != null) body = EvnovexTools.EvnovexDecode(body, key);
                    JObject json = JObject.Parse(body);
                    call = (string)json["call"];
                    args = (json["arg"] ?? new JArray()).Select(a => a.ToString()).ToArray();
                }
                reply = Call(call, args);
            }
            catch (Exception e)
            {
                reply = EvnovexSys.retMess("err!", e.Message).ToStr();
            }
            byte[] buff = Encoding.UTF8.GetBytes(reply);
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            ctx.Response.OutputStream.Write(buff, 0, buff.Length);
            ctx.Response.Close();
        }

        private string Call(string call, string[] args)
        {
            if (call != "WJWmysql_class.mysql_mxml")
                return EvnovexSys.retMess("err!", "未知的调用: " + call).ToStr();
            using (EvnovexMysql db = new EvnovexMysql(connStr))
            {
                return db.SqlMxml(args[0]);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] argv)
        {
            RouterStub stub = new RouterStub(int.Parse(argv[0]), argv[1]);
            stub.Start();
            Console.WriteLine("RouterStub (Router.php 替身) 监听 http://127.0.0.1:" + argv[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
