/*
 * A string-to-string dictionary with PHP-style helpers, plus static converters between CSV-style
 * key=value text, JSON and dictionaries. The constructor takes a CSV string, parsed by CsvToKV, or
 * a Dictionary<string, string>, copied through From; any other IEnumerable leaves it empty.
 * Instance members work through _kvs, which is the object itself. ToString writes the pairs as CSV
 * via KVToCsv, so plain pairs such as x=1,n=6 can be read back by CsvToKV. Parsing relies on
 * EvnovexIo.Csv2List, TrimYH and List2Csv.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace GardeTix
{
    public class EvnovexKvs : Dictionary<string, string>
    {
        /// <summary>
        /// _kvs is set to this in the constructor, so it is not a separate store: every read and
        /// write reaches the inherited dictionary.
        /// </summary>
        private Dictionary<string, string> _kvs;//新建的键值对存储空间
        public EvnovexKvs(IEnumerable dictionary = null)
        {
            //采用自己的键值对存储区
            _kvs = this;
            if (dictionary == null) return;

            if (dictionary is string)
            {
                var cfile = CsvToKV(dictionary.ToString(), ',');
                From(cfile);
            }
            else if (dictionary is Dictionary<string, string> pairs)
            {
                From(pairs);
            }
        }
        /// <summary>
        /// 索引器,键不存在时返回null
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public new string this[string key]
        {
            // This hides the base indexer: setting adds or replaces, and reading a missing key
            // gives null instead of throwing. The hiding applies only through an EvnovexKvs
            // reference; used as a Dictionary<string, string>, the base indexer still throws on a
            // missing key.
            set
            {
                if (_kvs.ContainsKey(key))
                {
                    // _kvs is typed as the base Dictionary, so _kvs[key] here reaches the base
                    // indexer rather than calling this one again.
                    _kvs[key] = value;
                }
                else
                {
                    _kvs.Add(key, value);
                }
            }
            get
            {
                if (_kvs.ContainsKey(key))
                {
                    return _kvs[key];
                }
                else
                {
                    return null;
                }
            }
        }
        public Boolean IsSetKey(String key)
        {
            return _kvs.ContainsKey(key);
        }

        /// <summary>
        /// To returns this same object typed as the base dictionary, not a copy, so changes made
        /// through it show in the EvnovexKvs.
        /// </summary>
        public Dictionary<string, string> To()
        {
            return _kvs;
        }

        /// <summary>
        /// Existing keys are overwritten by the incoming values.
        /// </summary>
        public void From(Dictionary<string, string> dictionary)
        {
            foreach (var pair in dictionary)
            {
                this[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// 返回所有键
        /// </summary>
        /// <returns></returns>
        public List<string> Array_keys()
        {
            var keys = new List<string>();
            foreach (var key in _kvs.Keys)
            {
                keys.Add(key);
            }
            return keys;
        }
        public List<string> Array_values()
        {
            var arr = new List<string>();
            foreach (var val in _kvs.Values)
            {
                arr.Add(val);
            }
            return arr;
        }
        public void Array_combine(List<string> arrk, List<string> arrv)
        {
            // Keys and values are paired by position, so arrv must be at least as long as arrk. A
            // key repeated in arrk keeps its last value.
            for (int i = 0; i < arrk.Count; i++)
            {
                var key = arrk[i];
                var val = arrv[i];
                this[key] = val;
            }
        }
        //rootStr=‘root’ or '<i s="1" ok="2"/>'
        public EvnovexE4x ToE4x(string rootStr = "")
        {
            // When EvnovexSys.EvnovexBool rejects rootStr, "root" is used. A plain name is wrapped
            // as an empty element, while text starting with < is used as given, attributes
            // included.
            if (!EvnovexSys.EvnovexBool(rootStr)) rootStr = "root";
            if (!rootStr.StartsWith("<")) rootStr = "<" + rootStr + "/>";//调用者自配标签名
            XmlElement ext = null;
            EvnovexE4x e4x = new EvnovexE4x(rootStr);
            foreach (var itm in _kvs.Keys)
            {
                ext = e4x.AddXml("<" + itm + @"/>", ".", null, true);
                // Each key becomes a child element named after it. Setting InnerText stores the
                // value as text, so markup characters in it are escaped rather than parsed.
                ext.InnerText = _kvs[itm];
            }
            return e4x;
        }
        /// <summary>
        /// 自已的键值对存储区,清空数据
        /// </summary>
        public void SetEmpty()
        {
            // Every key is kept and only its value is set to "".
            foreach (var ditem in this._kvs)
            {
                var key = ditem.Key;
                this[key] = "";
            }
        }
        /// <summary>
        /// 通用模板
        /// </summary>
        /// <returns></returns>
        public string Print()
        {
            // This takes EvnovexEcho's keyed branch: one [key] => value line per pair.
            return EvnovexIo.EvnovexEcho(_kvs);
        }

        /// <summary>
        /// ToString 转为Csv格式 x=1,n=6
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return KVToCsv(_kvs);
        }
        #region 支持键值对数组
        /// <summary>
        /// 字符串转为键值对
        /// 以字符串制作键值对,分隔符默认为:=
        /// </summary>
        /// <param name="kvStr"></param>

        public static Dictionary<string, string> ToKV(params string[] kvStr)
        {
            // A last argument of a single character is added to the separators, and one-character
            // arguments are skipped below. So ToKV("a|1", "|") splits a|1 on |.
            string span = ":=";
            int len = kvStr.Length - 1;
            if (kvStr[len].Length == 1)
                span += kvStr[len];

            Dictionary<string, string> hash = new Dictionary<string, string>();
            foreach (string act in kvStr)
            {
                if (act.Length <= 1) continue;
                // The lazy (.+?) splits at the first separator, so a=b=c gives key a and value
                // b=c. TrimYH then removes one pair of surrounding single quotes from the value.
                string[] ary = EvnovexPhp.arr_match("/^(.+?)[" + span + "](.*)$/", act);
                if (ary == null) continue;
                string key = ary[1];
                string value = "";
                if (ary.Length > 2)
                {
                    value = EvnovexIo.TrimYH(ary[2], "'");
                }
                // A repeated key makes Add throw ArgumentException.
                hash.Add(key, value);
            }
            return hash;
        }
        /// <summary>
        /// 将配置短字符串转为键值对
        /// </summary>
        /// <param name="csvKvStr"></param>
        /// <param name="part">部分的分隔符为逗号,count=b</param>
        /// <returns></returns>
        public static Dictionary<string, string> CsvToKV(string csvKvStr, char part = ',')
        {
            Dictionary<string, string> hash = new Dictionary<string, string>();
            // A null or empty string gives an empty dictionary.
            if (string.IsNullOrEmpty(csvKvStr)) return hash;
            // Items are split by Csv2List, so a comma inside double quotes stays in the item.
            List<string> aryl = EvnovexIo.Csv2List(csvKvStr, part);
            foreach (string act in aryl)
            {

                string[] ary = EvnovexPhp.arr_match("/^(.+?)[:=](.*)$/", act);
                // Items with no : or = after their first character are skipped. For example,
                // a=1,b:'x y',c gives a => 1 and b => x y.
                if (ary == null)
                {
                }
                else
                {
                    string key = ary[1];
                    string value = "";
                    if (ary.Length > 2)
                    {
                        value = EvnovexIo.TrimYH(ary[2], "'");
                    }
                    // As in ToKV, a repeated key makes Add throw ArgumentException.
                    hash.Add(key, value);
                }
            }
            return hash;
        }
        /// <summary>
        /// 键值对转Csv
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static string KVToCsv(Dictionary<String, string> dt)
        {
            var alist = new List<string>();
            foreach (var itm in dt)
            {
                var akvtxt = itm.Key + "=" + itm.Value; // 中间的value不要带引号和转义
                alist.Add(akvtxt);
            }
            // A pair holding a comma or double quote is wrapped by List2Csv: key k with value a,b
            // becomes "k=a,b".
            return EvnovexIo.List2Csv(alist);
        }
        /// <summary>
        /// 将json串还原成 的键值对
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static Dictionary<String, String> JsonToKV(String json)
        {
            Dictionary<String, String> alist = new Dictionary<string, string>();
            var oo = EvnovexPhp.json_decode(json);
            var nnd = oo as JObject;
            // Only a top-level JSON object is accepted; anything else gives null.
            if (nnd == null) return null;
            foreach (var pobj in nnd)
            {
                // Values are converted with JToken.ToString. A string value comes out without its
                // quotes, and a nested object or array comes out as its indented JSON text.
                alist.Add(pobj.Key.ToString(), pobj.Value.ToString());
            };
            return alist;
        }
        /// <summary>
        /// 对键值对进行排序输出
        /// Kk/kK = Key降序/升序
        /// Vv/vV = Value降序/升序
        /// Nn/nN = Value按数字降序/升序
        /// </summary>
        /// <param name="kvs">键值对</param>
        /// <param name="mod">Kk,Vv,vV,Nn,nN 排序键,其他为Key升序</param>
        /// <returns></returns>
        public static Dictionary<string, string> Sort(Dictionary<string, string> kvs, string mod = "")
        {
            // An empty mode sorts by key ascending, the same as any mode not listed.
            if (string.IsNullOrEmpty(mod)) mod = "kK";
            var result = new Dictionary<string, string>();
            IEnumerable<KeyValuePair<string, string>> enums;
            switch (mod)
            {
                case "Kk":
                    enums = kvs.OrderByDescending(objDic => objDic.Key);
                    break;
                case "Vv":
                    enums = kvs.OrderByDescending(objDic => objDic.Value);
                    break;
                case "vV":
                    enums = kvs.OrderBy(objDic => objDic.Value); //Ascending 默认不用写
                    break;
                case "Nn":
                    // The key pads the value with leading spaces to 32 + length - d, where d is
                    // the index of the first dot in the cleaned value with "." appended. This
                    // lines up the integer parts. If cleaning leaves "12.5" and "3" as they are, d
                    // is 2 and 1, giving 30 and 31 spaces, so both integer parts end at column 32.
                    enums = kvs.OrderByDescending(objDic =>
                         objDic.Value.PadLeft(32 + objDic.Value.Length - (EvnovexPhp.preg_replace(@"[^\d.]", "", objDic.Value) + ".").IndexOf(".")));//补齐小数点前的0进行比较
                    break;
                case "nN":
                    enums = kvs.OrderBy(objDic =>
                        objDic.Value.PadLeft(32 + objDic.Value.Length - (EvnovexPhp.preg_replace(@"[^\d.]", "", objDic.Value) + ".").IndexOf(".")));//补齐小数点前的0进行比较
                    break;
                default:
                    enums = kvs.OrderBy(objDic => objDic.Key);
                    break;
            }
            // The sorted pairs are copied into a new Dictionary in order; the input dictionary is
            // not changed.
            foreach (var pair in enums)
            {
                result.Add(pair.Key, pair.Value);
            }
            return result;
        }

        /// <summary>
        ///  将键值数组转为键值对组
        ///  key:filename - value:./tmpdata.txt
        /// </summary>
        /// <param name="kv"></param>
        /// <param name="span"></param>
        /// <returns></returns>
        public static string[] Kv2Array2(string kv, string span = ":=")
        {//拆分键值数组
            var aarr = EvnovexPhp.arr_match("/^(.+?)[" + span + "](.*)$/", kv);
            var akey = kv;
            if (EvnovexSys.EvnovexBool(aarr))
            {
                akey = aarr[1];
            }
            string aval = "";
            // The result always has two elements. The key is the first captured group when
            // EvnovexSys.EvnovexBool accepts the match result, otherwise the whole kv. The value
            // is "" unless the match has exactly three parts.
            if (aarr != null && aarr.Length == 3) aval = aarr[2];
            return new string[] { akey, aval };
        }
        #endregion //支持键值对数组

    }
}
