/*
 * Async versions of the main request methods, each running its blocking counterpart on the thread
 * pool through Task.Run and awaiting the result. They share the instance's cookie jar, cookie
 * string and header fields with the blocking methods, so overlapping calls on one instance read
 * and replace the same state. Exceptions from the blocking method, such as ToErr's status errors,
 * surface when the returned task is awaited.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GardeTix {
    partial class EvnovexWget {
        /// <summary>
        /// 异步版本
        /// </summary>
        public async Task<string> GetPageAsync(string subUrl = "", System.Collections.IEnumerable PostFields = null,
             System.Collections.IEnumerable headKvs = null, Func<System.Net.HttpWebRequest, string> userCall = null) {
            return await Task.Run(() => this.GetPage(subUrl, PostFields, headKvs, userCall));
        }

        /// <summary>
        /// 异步版本
        /// </summary>
        public async Task<string> GetJsonAsync(string subUrl = "", string PostJson = "",
            System.Collections.IEnumerable headKvs = null, Func<System.Net.HttpWebRequest, string> userCall = null) {
            return await Task.Run(() => this.GetJson(subUrl, PostJson, headKvs, userCall));
        }

        /// <summary>
        /// 异步版本
        /// </summary>
        public async Task<byte[]> DownloadBuffAsync(string subUrl = "", System.Collections.IEnumerable DownloadBuff = null,
    System.Collections.IEnumerable headKvs = null) {
            // The parameter named DownloadBuff is passed to the blocking method as its PostFields,
            // so a non-null value turns the download into a POST.
            return await Task.Run(() => this.DownloadBuff(subUrl, DownloadBuff, headKvs));
        }

        /// <summary>
        /// 异步版本
        /// </summary>
        public async Task<string> UploadBuffAsync(byte[] data, string subUrl = "",
            System.Collections.IEnumerable PostFields = null, System.Collections.IEnumerable headKvs = null,
            string fileKey = null, string clientFile = null) {
            return await Task.Run(() => this.UploadBuff(data, subUrl, PostFields, headKvs, fileKey,clientFile));
        }
    }
}
