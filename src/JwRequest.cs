/*
 * Carries the fields of one call in a custom protocol and turns them into a JSON body, an
 * HttpWebRequest, or an awaited call through EvnovexRouterPhp. Jw_GetJson serializes only call,
 * arg, refrm and token; Jw_uri is the target, and no method here reads Jw_server_route.
 */
using System;
using System.Collections.Generic;

namespace GardeTix
{
    /// <summary>
    /// 自定义协议头数据
    /// </summary>
    public class JwRequest
    {
        public Uri Jw_uri { get; set; }

        /// <summary>
        /// 服务器的路由[可选值：pc，www，route]
        /// </summary>
        public string Jw_server_route { get; set; }

        /// <summary>
        /// 调用的函数
        /// </summary>
        public string Jw_call { get; set; }

        /// <summary>
        /// 函数的参数
        /// </summary>
        public string[] Jw_arg { get; set; }

        /// <summary>
        /// 请求来源
        /// </summary>
        public string Jw_refrm { get; set; }
        /// <summary>
        /// 请求的识别token
        /// </summary>
        public string Jw_token { get; set; }


        /// <summary>
        /// 把Jw协议头数据转换成json字符串
        /// </summary>
        /// <returns></returns>
        public string Jw_GetJson()
        {
            var jsonObj = new Dictionary<string, object>();
            jsonObj["call"] = Jw_call;
            jsonObj["arg"] = Jw_arg;
            jsonObj["refrm"] = Jw_refrm;
            jsonObj["token"] = Jw_token;
            return EvnovexPhp.json_encode(jsonObj);
        }

        /// <summary>
        /// 返回实例化的HttpWebRequest对象
        /// </summary>
        /// <returns></returns>
        public System.Net.HttpWebRequest Jw_GetRequest(EvnovexWget wget = null)
        {
            // The JSON body and the URI are handed to EvnovexWget.PackHWQ; when no wget is
            // supplied, one is built from two empty strings.
            string phpProUrl = Jw_GetJson();
            //--------
            if (wget == null) wget = new EvnovexWget("", "");
            var req = wget.PackHWQ(Jw_uri.ToString(), phpProUrl);

            return req;
        }

        /// <summary>
        /// 以JW协议头的方式向指定的URL发送POST请求(PHP的特有处理，其他家POST请求试公用的)
        /// </summary>
        /// <param name="is_encode">是否对数据进行编码</param>
        /// <param name="is_new_object">是否强制重新创建新的HttpClient对象,并且使用完成后就销毁[一般不要用true]</param>
        public async System.Threading.Tasks.Task<string> Jw_PhpAsync(bool is_encode = true, bool is_new_object = false)
        {
            // Both settings are written to static members of EvnovexRouterPhp before the call, so
            // they are shared state rather than per request.
            EvnovexRouterPhp.MkHttpClien(!is_new_object);//是否强行创建新的对象
            EvnovexRouterPhp.evnovexIsEncode = is_encode;//是否对数据进行编码

            // A null Jw_refrm is replaced with xml on this object itself, so later Jw_GetJson
            // calls also send xml.
            if (Jw_refrm == null) Jw_refrm = "xml";//不设置时，默认就为xml,'json'
            // A null Jw_uri is passed on as a null URL string.
            return await EvnovexRouterPhp.JsonRouterPhpAsync(Jw_call, Jw_arg, Jw_token, Jw_uri?.ToString(), Jw_refrm);
        }
    }


}
