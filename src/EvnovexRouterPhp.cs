/*
 * Builds a JSON call envelope (call name, argument array, token, reply format) and posts it to a
 * router URL, returning the reply as text or as a stream. The target comes from configuration: the
 * static constructor fills PhpProUrl, and a per-call URL that does not start with "http" gets the
 * configured "url" put in front of it. When evnovexIsEncode is set, the body is scrambled with a
 * key taken from the plain JSON. The synchronous path posts through EvnovexWget, while both async
 * paths share one HttpClient held in a static field by MkHttpClien.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace GardeTix
{
    public class EvnovexRouterPhp
    {
        /// <summary>
        /// Shared by both async methods; it is created lazily and replaced only when MkHttpClien is
        /// called with false.
        /// </summary>
        static HttpClient _httpClient = null;
        /// <summary>
        /// With isMk true, this returns the existing client or creates one. With false, it disposes
        /// and drops the current client before creating a new one, so any caller still holding the
        /// old instance has a disposed object.
        /// </summary>
        public static HttpClient MkHttpClien(bool isMk = true)
        {
            if (!isMk) { _httpClient?.Dispose(); _httpClient = null; }
            if (_httpClient==null) _httpClient = new HttpClient();
            return _httpClient;
        }
        /// <summary>
        /// Static and public, so setting it changes every later call from all three router methods
        /// in the process.
        /// </summary>
        public static bool evnovexIsEncode = false;
        public static string PhpProUrl
        {
            get;
            set;
        }
        /// <summary>
        /// Reads the setting named by routeSubUrlPath, or "routePro" when it is null. A value not
        /// starting with "http" is treated as relative and joined directly after the configured
        /// "url" with no separator added, so the base needs its own trailing slash.
        /// </summary>
        public static string SetPhpProUrl(string routeSubUrlPath = null)
        {
            if (routeSubUrlPath==null)
            {
                routeSubUrlPath = "routePro";
            }
            string url = "";
            string pro = EvnovexPhp.ConfigE4x.GetXml(routeSubUrlPath, false);
            if (!pro.StartsWith("http")) url = EvnovexPhp.ConfigE4x.GetXml("url", false);
            PhpProUrl =url+ pro;
            return PhpProUrl;
        }
        /// <summary>
        /// Runs before the first use of any static member, so PhpProUrl is already filled from
        /// configuration when a router method first runs.
        /// </summary>
        static EvnovexRouterPhp()
        {
            SetPhpProUrl();
        }
        public static string JsonRouterPhp(string classFunc, string[] argArr =null, string token=null, string phpProUrl = null, string refrm = "xml")
        {
            // Read on every call, though it is used only when a relative phpProUrl is passed; a
            // null or empty phpProUrl falls back to PhpProUrl unchanged.
            string url = EvnovexPhp.ConfigE4x.GetXml("url", false);
            if (string.IsNullOrEmpty(phpProUrl))
            {
                phpProUrl = PhpProUrl;
            }
            else
            {
                if(!phpProUrl.StartsWith("http")){
                    phpProUrl = url + phpProUrl;
                }
            }
            // Fields are set dynamically on the envelope. arg is left out entirely when argArr is
            // null rather than sent as an empty array.
            dynamic obj = EvnovexSys.EvnovexObject('o');
            obj.call = classFunc;
            if (argArr != null) {
                obj.arg =new JArray(argArr);
            }
            if (!string.IsNullOrEmpty(token)) {
                obj.token = token;
            } else
            {
                // When no token is given, this fixed placeholder is sent instead of leaving the
                // field out.
                obj.token = "YOUR_ACCESS_TOKEN";
            }
            // Passing null or empty for refrm gives the same result as the "xml" default.
            if (string.IsNullOrEmpty(refrm))
            {
                refrm = "xml";
            }
            obj.refrm = refrm;
            string jstr = EvnovexPhp.json_encode(obj, false);
            // When evnovexIsEncode is set, the query string and the body both change, so the
            // receiving router has to expect an encoded call.
            if(evnovexIsEncode)
            {
                string key = EvnovexTools.time33(jstr);
                // The key is computed from the plain JSON before scrambling and travels in the
                // query string, so it must be taken first; computing it after EvnovexEncode would
                // send a key that does not match the one used.
                phpProUrl = phpProUrl + "?encodeCall="+key;
                jstr = EvnovexTools.EvnovexEncode(jstr, key,false);
            }
            // Both constructor arguments are empty; the reply text from GetJson is returned as is.
            EvnovexWget wget = new EvnovexWget("", "");
            string rest = wget.GetJson(phpProUrl, jstr);
            return rest;
        }
        /// <summary>
        /// Same envelope and encoding steps as JsonRouterPhp, but the request is posted with the
        /// shared HttpClient.
        /// </summary>
        public static async Task<string> JsonRouterPhpAsync(string classFunc, string[] argArr = null, string token = null, string phpProUrl = null, string refrm = "xml")
        {
             string url = EvnovexPhp.ConfigE4x.GetXml("url", false);
            if (string.IsNullOrEmpty(phpProUrl))
            {
                phpProUrl = PhpProUrl;
            }
            else
            {
                if (!phpProUrl.StartsWith("http"))
                {
                    phpProUrl = url + phpProUrl;
                }
            }
            dynamic obj = EvnovexSys.EvnovexObject('o');
            obj.call = classFunc;
            if (argArr != null)
            {
                obj.arg = new JArray(argArr);
            }
            if (!string.IsNullOrEmpty(token))
            {
                obj.token = token;
            }
            else
            {
                obj.token = "YOUR_ACCESS_TOKEN";
            }
            if (string.IsNullOrEmpty(refrm))
            {
                refrm = "xml";
            }
            obj.refrm = refrm;
            string jstr= EvnovexPhp.json_encode(obj, false);
            if (evnovexIsEncode)
            {
                string key = EvnovexTools.time33(jstr);
                phpProUrl = phpProUrl + "?encodeCall=" + key;
                jstr = EvnovexTools.EvnovexEncode(jstr, key, false);
            }
            var http = MkHttpClien(true);
            var content = new JsonContent(jstr);
            var response =await http.PostAsync(phpProUrl, content);
            // A non-success status does not throw. Instead, the method returns an XML-shaped error
            // string carrying the status code name, so callers must inspect the text to tell it
            // from a real reply.
            if (response.IsSuccessStatusCode)
            {
                var txt = await response.Content.ReadAsStringAsync();
                return txt;
            }
            return "<response><mess>err!</mess><data>返回码: "+response.StatusCode.ToString()+"</data></response>";

        }
        /// <summary>
        /// Builds the same request as JsonRouterPhpAsync but returns the body as a stream. It
        /// returns null on any non-success status, so callers must check for null.
        /// </summary>
        public static async Task<System.IO.Stream> JsonStremRouterPhpAsync(string classFunc, string[] argArr = null, string token = null, string phpProUrl = null, string refrm = "xml")
        {
            string url = EvnovexPhp.ConfigE4x.GetXml("url", false);
            if (string.IsNullOrEmpty(phpProUrl))
            {
                phpProUrl = PhpProUrl;
            }
            else
            {
                if (!phpProUrl.StartsWith("http"))
                {
                    phpProUrl = url + phpProUrl;
                }
            }
            dynamic obj = EvnovexSys.EvnovexObject('o');
            obj.call = classFunc;
            if (argArr != null)
            {
                obj.arg = new JArray(argArr);
            }
            if (!string.IsNullOrEmpty(token))
            {
                obj.token = token;
            }
            else
            {
                obj.token = "YOUR_ACCESS_TOKEN";
            }
            if (string.IsNullOrEmpty(refrm))
            {
                refrm = "xml";
            }
            obj.refrm = refrm;
            string jstr = EvnovexPhp.json_encode(obj, false);
            if (evnovexIsEncode)
            {
                string key = EvnovexTools.time33(jstr);
                phpProUrl = phpProUrl + "?encodeCall=" + key;
                jstr = EvnovexTools.EvnovexEncode(jstr, key, false);
            }
            var http = MkHttpClien(true);
            var content = new JsonContent(jstr);
            var response = await http.PostAsync(phpProUrl, content);
            if (response.IsSuccessStatusCode)
            {
                var stream = await response.Content.ReadAsStreamAsync();
                return stream;
            }
            return null;
        }
        /// <summary>
        /// StringContent sent as UTF-8 with an application/json content type.
        /// </summary>
        public class JsonContent : StringContent
        {
          
            public JsonContent(string json)
                : base(json, Encoding.UTF8, "application/json")
            { }
        }
        /// <summary>
        /// Only counts above 1 are applied. Values of 0, 1 or below leave the process-wide
        /// DefaultConnectionLimit unchanged, so calling with no argument just reads the current
        /// limit.
        /// </summary>
        public static int NetPorLimit(int count=0)
        {
            if (count>1)
            {
                System.Net.ServicePointManager.DefaultConnectionLimit = count;
            }
            return System.Net.ServicePointManager.DefaultConnectionLimit;
        }
    }
}
