/*
 * Builds form posts for a PHP router endpoint and sends them either asynchronously with HttpClient
 * or synchronously with WebClient. Both senders take a function name followed by its arguments. A
 * "Class.method" name is split into the fields obj and fuc, and each argument is wrapped in
 * brackets and joined into the args field, with opx fixed to backCall. Requests go to the path
 * stored in EvnovexNet.PhpPro, resolved against each client's base address, so changing that
 * static path affects every client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace GardeTix
{
    public static class EvnovexNet
    {
        // 提交为表单格式 ( object[] = kv )
        public static FormUrlEncodedContent MkPost( params string[] kvStr )
        {
            var d1 = EvnovexKvs.ToKV( kvStr );
            var content = new FormUrlEncodedContent( d1 );
            return content;
        }
        // url编码的字符串
        public static string ToUrlString( Dictionary<string, string> kvs, bool isEncode = false)
        {
            List<string> strArr = new List<string>(); 
            // Pairs are written in the dictionary's enumeration order. Without isEncode, keys and
            // values are joined raw, so a value containing & or = changes how the string is read.
            foreach( var kv in kvs )
            {
                var val = kv.Value;
                var key = kv.Key;
                if ( isEncode )
                {
                    val = WebUtility.UrlEncode( val );
                    key = WebUtility.UrlEncode( key );
                }
                strArr.Add( key + "=" + val );
            }
            return string.Join( "&", strArr );
        }
        // Router 
        public static string PhpPro = "/PHP/Router.php";

        #region 提交到Router.php 
        //$args = '[1,2,3]'
        public static FormUrlEncodedContent ToRoutePhp_Post( string fuc, string[] paramsArr = null)
        {
            string cobj = "";
            // Only the first two parts of a dotted name are used. For "WJWmysql_class.mysql_mxml",
            // fuc becomes mysql_mxml and obj becomes WJWmysql_class.
            var np = fuc.Split( '.' );
            if ( np.Length > 1 )
            {
                fuc = np[1];
                cobj = np[0];
            }
            List<KeyValuePair<string, string>> nv = new List<KeyValuePair<string, string>>();
            nv.Add( new KeyValuePair<string, string>( "opx", "backCall" ) );
            nv.Add( new KeyValuePair<string, string>( "fuc", fuc ) );
            // A null array adds no args field, but an empty array still adds an args field with an
            // empty value.
            if ( paramsArr != null )
            {
                string argStr = "";
                string sp = "";
                foreach ( var item in paramsArr )
                {
                    // Each argument is wrapped in brackets and joined with commas. For example,
                    // {"select 1", "2"} gives "[select 1],[2]".
                    argStr += sp + "[" + item + "]";
                    sp = ",";
                }
                nv.Add( new KeyValuePair<string, string>( "args", argStr ) );
            }
            if ( !string.IsNullOrWhiteSpace( cobj ) )
            {
                nv.Add( new KeyValuePair<string, string>( "obj", cobj ) );
            }
            var content = new FormUrlEncodedContent( nv );
            return content;
        } 
            // Web方式传递
        public static byte[] ToRoutePhp_PostWeb( string fuc, string[] paramsArr = null )
        {
            string data = "";
            string cobj = "";
            var np = fuc.Split( '.' );
            if ( np.Length > 1 )
            {
                fuc = np[1];
                cobj = np[0];
            }
            // The same fields are built as a hand-encoded body here, because WebClient.UploadData
            // sends raw bytes.
            data = "opx=" + WebUtility.UrlEncode( "backCall" );
            data += "&fuc=" + WebUtility.UrlEncode( fuc );
            if ( paramsArr != null )
            {
                string argStr = "";
                string sp = "";
                foreach ( var item in paramsArr )
                {
                    argStr += sp + "[" + item + "]";
                    sp = ",";
                }
                data += "&args=" + WebUtility.UrlEncode( argStr );
            }
            if ( !string.IsNullOrWhiteSpace( cobj ) )
            {
                data += "&obj=" + WebUtility.UrlEncode( cobj );
            }
            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes( data );
            return byteArray;
        }
        #endregion
    }
    public class EvnovexHttp : HttpClient
    {
        public string EvnovexUriStr
        {
            get => BaseAddress.ToString();
            set
            {
                // The string must be an absolute URI, because new Uri throws on a relative one.
                var au = new Uri( value );
                BaseAddress = au;
            }
        }
        public EvnovexHttp(string uriStr = "") : base()
        {
            if ( ! string.IsNullOrWhiteSpace( uriStr ) )
            {
                EvnovexUriStr = uriStr;
            }
        }
        // Php-Router提交模式
        #region Http异步
        public async Task<string> EVNOVEX_GetRoutePhpAsync( params string[] parms )
        {
            // parms must contain at least the function name, and everything after it is passed on
            // as the arguments.
            var fuc = parms[0];
            string[] paramsArr = new string[ parms.Length - 1 ];
            // 参数---------
            Array.Copy( parms, 1, paramsArr, 0, parms.Length - 1 );
            var response = await PostAsync( EvnovexNet.PhpPro, EvnovexNet.ToRoutePhp_Post( fuc, paramsArr ) );
            string txt = null;
            // A response with an error status gives null rather than an exception.
            if ( response.IsSuccessStatusCode )
            {
                txt = await response.Content.ReadAsStringAsync();
            }
            return txt;
        }
        public event EventHandler<EvnovexEventArgs1<string>> EvnovexCompleteEHandler;
        public async void EVNOVEX_GetRoutePhpAsync( EventHandler<EvnovexEventArgs1<string>> cb , params string[] parms )
        {
            string ret = null;
            // 网络出错或超时时回调得到 null, 同返回码出错时一样; 异常不能从 async void 抛给调用者
            try
            {
                ret = await EVNOVEX_GetRoutePhpAsync( parms );
            }
            catch ( HttpRequestException ) { }
            catch ( TaskCanceledException ) { }
            // Assigning instead of adding means each call replaces any earlier subscribers, so
            // only this callback receives the result.
            EvnovexCompleteEHandler = cb;
            EvnovexCompleteEHandler( this, new EvnovexEventArgs1<string>( ret ) );
        }
        #endregion
    }
    public class EvnovexWeb : WebClient
    {
        // 基地址
        public string EvnovexUriStr
        {
            get => BaseAddress;
            set=> BaseAddress = value;
        }
        public EvnovexWeb( string uriStr = "" ) : base( )
        {
            if ( !string.IsNullOrWhiteSpace( uriStr ) )
            {
                EvnovexUriStr = uriStr;
            }
        }
        #region Http同步
        /// <summary>
        /// parms follows the same layout as the async version: the function name first, then the
        /// arguments.
        /// </summary>
        public string EVNOVEX_GetRoutePhp( params string[] parms )
        {
            var fuc = parms[0];
            string[] paramsArr = new string[ parms.Length - 1 ];
            // 参数---------
            Array.Copy( parms, 1, paramsArr, 0, parms.Length - 1 );
            byte[] byteArray = EvnovexNet.ToRoutePhp_PostWeb( fuc, paramsArr );
            Headers[ "Content-Type" ] = "application/x-www-form-urlencoded";
            Headers[ "ContentLength" ] = byteArray.Length.ToString();
            // The relative router path is resolved against BaseAddress. WebClient raises a
            // WebException on an error status, so the reply is decoded as UTF-8 only when the
            // request succeeds.
            byte[] respArr = UploadData( EvnovexNet.PhpPro, "POST", byteArray );
            var txt = System.Text.Encoding.UTF8.GetString( respArr );
            return txt;
        }
        #endregion
    }
}
