/*
 * A WebClient that posts a JwRequest as JSON to the request's URI, with optional encoding of the
 * body. The constructor copies its headers from the request built by JwRequest.Jw_GetRequest, so
 * Jw_uri must be set beforehand; both send methods read the request again at call time.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace GardeTix
{
    /// <summary>
    /// HttpClient的一个封装，加入了，直接使用JwRequest对象来传输和接收自定义协议的数据
    /// </summary>
    public class EvnovexWebClient : WebClient
    {
        private JwRequest _jwRequest;


        public EvnovexWebClient(JwRequest jwRequest)
        {

            _jwRequest = jwRequest;

            Headers = _jwRequest.Jw_GetRequest().Headers;
        }

        public string Jw_GetString(bool is_encode = true)
        {
            string phpProUrl = _jwRequest.Jw_uri.ToString();
            ;
            string jstr = _jwRequest.Jw_GetJson();
            if (is_encode)
            {
                // The key is the time33 hash of the plain JSON; it travels in clear as the
                // encodeCall query value while the body is EvnovexEncode output under that key.
                string key = EvnovexTools.time33(jstr);//编码用的秘钥
                phpProUrl = phpProUrl + "?encodeCall=" + key;
                jstr = EvnovexTools.EvnovexEncode(jstr, key);
            }
            // UploadString sends the body with POST and returns the response text.
            return UploadString(phpProUrl, jstr);
        }

        public async Task<string> Jw_GetStringAsync(bool is_encode = true)
        {

            string phpProUrl = _jwRequest.Jw_uri.ToString();
            string jstr = _jwRequest.Jw_GetJson();
            if (is_encode)
            {
                string key = EvnovexTools.time33(jstr);//编码用的秘钥
                phpProUrl = phpProUrl + "?encodeCall=" + key;
                jstr = EvnovexTools.EvnovexEncode(jstr, key);
            }
            return await UploadStringTaskAsync(phpProUrl, jstr);
        }

    }


}
