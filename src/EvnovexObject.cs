/*
 * Wraps a Json.NET token as a PHP-style nested array. The constructor turns JSON text, XML,
 * PHP-serialized text, arrays or plain objects into JData, and the indexer reads and writes nested
 * values by a path of int and string keys. Cursor is shared state that the constructor, both
 * indexer accessors and the array-to-object conversion overwrite, so it ends on the last node
 * reached, or null after a missed read. ToPhpArray, Assign and the serialize methods work on an
 * index-keyed object form and hand PHP serialization to EvnovexPhp.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;
using static GardeTix.EvnovexPhp;

namespace GardeTix {
    public class EvnovexObject {
        /// <summary>
        /// Root token. It starts as an empty object, so a default-constructed instance accepts
        /// string-key writes at once.
        /// </summary>
        public JToken JData { get; set; } = new JObject();
        /// <summary>
        /// Last node reached by the constructor or the indexer. Each indexer access first clears
        /// it, so it only describes the most recent call.
        /// </summary>
        public dynamic Cursor { get; set; } = null;

        /// <summary>
        /// With null, JData stays an empty object and Cursor stays null. A JToken argument is kept
        /// by reference, so later writes through this instance also change the caller's token.
        /// </summary>
        public EvnovexObject(object obj = null) {
            if (obj == null) return;
            if (obj is JToken) {
                JData = obj as JToken;
                Cursor = JData;
            } else {
                if (obj is string) {
                    // Bracketed text is tried as JSON before the XML and PHP-serialized checks, so
                    // the order of these branches decides how ambiguous input is read.
                    string o_str = obj.ToString().Trim();
                    if (o_str.StartsWith("[") && o_str.EndsWith("]")) {
                        JData = JArray.Parse(o_str);
                    } else if (o_str.StartsWith("{") && o_str.EndsWith("}")) {
                        JData = JObject.Parse(o_str);
                    } else if (EvnovexString.is_xml(o_str)) {
                        XmlDocument doc = new XmlDocument();
                        // With no resolver, DTDs or external entities named in the text are not
                        // fetched during loading.
                        doc.XmlResolver = null;
                        doc.LoadXml(o_str);
                        // The third argument (true) leaves out the root element, so its children
                        // become the top-level properties; a leading <?xml ...?> declaration is
                        // not part of the root element.
                        var jstr = JsonConvert.SerializeXmlNode(doc.DocumentElement, Formatting.None, true);
                        JData = JObject.Parse(jstr);
                    } else if (EvnovexString.is_ser(o_str)) {
                        object o = EvnovexPhp.unserialize(o_str);
                        if (o is Array) {
                            JData = JArray.FromObject(o);
                        } else {
                            JData = JObject.FromObject(o);
                        }
                    } else {
                        // Text that matches no format is wrapped rather than rejected: "hello"
                        // becomes {"string":"hello"}.
                        JData["string"] = o_str;
                    }
                } else if (obj is XmlDocument) {
                    string xmlStr = JsonConvert.SerializeXmlNode((obj as XmlDocument).DocumentElement, Formatting.None, true);
                    JData = JObject.Parse(xmlStr);
                } else if (obj is Array) {
                    JData = JArray.FromObject(obj);
                } else {
                    // JObject.FromObject throws when the value does not serialize to a JSON
                    // object, for example a plain number or a List, which is not an Array.
                    JData = JObject.FromObject(obj);
                }
                Cursor = JData;
            }
        }

        public override string ToString() {
            return JData.ToString();
        }

        /// <summary>
        /// The parameterless override uses Json.NET's indented output, while false here gives
        /// compact single-line text.
        /// </summary>
        public string ToString(bool isExp) {
            Formatting fmt = Formatting.None;
            if (isExp) fmt = Formatting.Indented;
            return JData.ToString(fmt);
        }

        public EvnovexE4x ToXml(string root_name = "root") {
            XmlDocument jDoc;
            if (root_name != "root") {
                jDoc = JsonConvert.DeserializeXmlNode(JData.ToString(), root_name);
                return new EvnovexE4x(jDoc);
            } else {
                // Without a root name, the conversion only succeeds when the JSON has a single
                // top-level property, which then becomes the root. Otherwise it throws and the
                // retry wraps everything in a "root" element.
                try {
                    jDoc = JsonConvert.DeserializeXmlNode(JData.ToString());
                } catch {
                    jDoc = JsonConvert.DeserializeXmlNode(JData.ToString(), root_name);
                }
                return new EvnovexE4x(jDoc);
            }
        }

        /// <summary>
        /// Reads and writes a nested value by a path of keys, where an int indexes a JArray and a
        /// string names a JObject property. An empty path means the whole JData.
        /// </summary>
        public dynamic this[params object[] keys] {
            get {
                Cursor = null;
                if (keys.Length == 0) {
                    Cursor = JData;
                    return JData;
                }
                JToken node = JData;
                for (int i = 0; i < keys.Length; i++) {
                    // An int key never matches an object property, so on {"0":5} the path (0)
                    // misses. It only succeeds on an array when it is within 0..Count-1.
                    if (keys[i] is int && node is JArray) {
                        int ki = (int)(keys[i]);
                        int count = (node as JArray).Count;
                        if (count > ki && ki >= 0) {
                            node = node[ki];
                            Cursor = node;
                            continue;
                        }
                    }
                    if (keys[i] is string && node is JObject) {
                        string ki = (string)keys[i];
                        if ((node as JObject).ContainsKey(ki)) {
                            node = node[ki];
                            Cursor = node;
                            continue;
                        }
                    }
                    // Any miss aborts the whole path and returns null rather than throwing, and
                    // Cursor is left null to mark the failure.
                    Cursor = null;
                    return null;
                }
                return node;
            }
            // Walks every key except the last, creating containers that are missing. Each new
            // container's kind is chosen by the next key: an int makes a JArray, anything else a
            // JObject.
            set {
                Cursor = null;
                if (keys.Length == 0) {
                    JData = value;
                    Cursor = JData;
                    return;
                }
                JToken node = JData;
                for (int i = 0; i < keys.Length - 1; i++) {
                    if (keys[i] is int && node is JArray) {
                        int ki = (int)(keys[i]);
                        int count = (node as JArray).Count;
                        if (count > ki && ki >= 0) {
                            node = node[ki];
                        } else {
                            // An out-of-range index appends instead of padding. Setting
                            // ("a",5,"b") on {} gives {"a":[{"b":value}]}, so index 5 lands at 0.
                            if (keys[i + 1] is int) {
                                (node as JArray).Add(new JArray());
                            } else {
                                (node as JArray).Add(new JObject());
                            }
                            node = node[count];
                        }
                    } else {
                        string ks = keys[i].ToString();
                        // A non-int key, or an int key on an object, is used as text. Arrays
                        // become index-keyed objects first: [10,20] with key "x" gives
                        // {"0":10,"1":20,"x":...}.
                        if (node is JArray) node = ArrayToObjectNode(node as JArray);
                        // An existing scalar on the path is overwritten by a new container:
                        // setting ("a","b") on {"a":1} gives {"a":{"b":value}}.
                        if (!(node as JObject).ContainsKey(ks) || node[ks] is JValue) {
                            if (keys[i + 1] is int) {
                                node[ks] = new JArray();
                            } else {
                                node[ks] = new JObject();
                            }
                        }
                        node = node[ks];
                    }
                }
                // Cursor ends on the parent of the written value, not on the value itself.
                Cursor = node;

                var ke = keys[keys.Length - 1];
                if (ke is int && node is JArray) {
                    int ki = (int)(ke);
                    // The last int key replaces an element only within range; otherwise the value
                    // is appended at the end.
                    if ((node as JArray).Count > ki && ki >= 0) {
                        node[ki] = value;
                    } else {
                        (node as JArray).Add(value);
                    }
                } else {
                    string ks = ke.ToString();
                    if (node is JArray) node = ArrayToObjectNode(node as JArray);
                    node[ks] = value;
                }
            }
        }

        // A string key on an array turns that array into an object keyed "0", "1", ... in its
        // place, as PHP keeps list items and the new key in one array.
        private JObject ArrayToObjectNode(JArray jarr) {
            JObject jobj = JArray2JObject(jarr);
            // The root has no parent to Replace into, so JData is reassigned instead. Either way,
            // later lookups reach the new object.
            if (jarr == JData) JData = jobj; else jarr.Replace(jobj);
            Cursor = jobj;
            return jobj;
        }

        public string ToPhp_Serialize(bool to_stdClass = true) {
            // The flag is set on EvnovexPhp itself, not on this instance, so it stays in effect
            // for later serialize calls made anywhere.
            EvnovexPhp.SerializeToStdClass = to_stdClass;
            return EvnovexPhp.serialize(JData);
        }

        public void FromPhp_Serialize(string serialize_str) {
            object o = EvnovexPhp.unserialize(serialize_str);
            if (o is Array) {
                JData = JArray.FromObject(o);
            } else {
                JData = JObject.FromObject(o);
            }
            Cursor = JData;
        }

        /// <summary>
        /// Round-trips the data through PHP serialization so the result takes the unserialized
        /// shape. Passing another token replaces this instance's data with it.
        /// </summary>
        public void FormPhpArray(dynamic jobj = null) {
            if (jobj == null) jobj = this.JData;
            this.FromPhp_Serialize(EvnovexPhp.serialize(jobj));
        }

        /// <summary>
        /// The as-cast yields null when JData is a scalar, such as a value stored through an
        /// empty-path set.
        /// </summary>
        public dynamic ToPhpArray() {
            return this._ToPhpArray(JData) as JObject;
        }

        /// <summary>
        /// Nested objects are updated in place, so an object JData is itself changed. Arrays at any
        /// depth become objects keyed "0", "1" and so on.
        /// </summary>
        private JToken _ToPhpArray(JToken node) {
            if (node is JArray) {
                node = JArray2JObject(node as JArray);
            }
            if (node is JObject) {
                JObject jobj = node as JObject;
                foreach (var prop in jobj) {
                    if (prop.Value is JObject) {
                        node[prop.Key] = this._ToPhpArray(prop.Value);
                    } else if (prop.Value is JArray) {
                        node[prop.Key] = this._ToPhpArray(prop.Value as JArray);
                    }
                }
            }
            return node;
        }

        /// <summary>
        /// A string is added as one item, even though it is enumerable. Other sequences and tuples
        /// are spread into separate items, and anything else becomes a single item.
        /// </summary>
        public static JArray ToJArray(object obj) {
            JArray result = new JArray();
            if (obj is string) {
                result.Add(obj);
                return result;
            }
            if (obj is System.Collections.IEnumerable) {
                foreach (var obji in obj as System.Collections.IEnumerable) {
                    result.Add(obji);
                }
            } else if (obj is ITuple) {
                for (int i = 0; i < (obj as ITuple).Length; i++) {
                    result.Add((obj as ITuple)[i]);
                }
            } else {
                result.Add(obj);
            }
            return result;
        }

        public static EvnovexObject Assign(object oArge0, params object[] oArges) {
            // Unwrapping shares the source token, so for an object JData the result is the same
            // instance. The conversion and merges below then change the first argument too.
            if (oArge0 is EvnovexObject) oArge0 = (oArge0 as EvnovexObject)?.JData;
            EvnovexObject result = new EvnovexObject(oArge0);
            result.JData = result.ToPhpArray();
            JContainer jcon = result.JData as JContainer;
            // Every argument is index-keyed first, so Merge combines arrays by position like PHP's
            // array_replace_recursive. Assign([1,2],[3]) gives {"0":3,"1":2}, and {"b":{"x":1}}
            // merged with {"b":{"y":2}} gives {"b":{"x":1,"y":2}}.
            foreach (var oarg in oArges) {
                if (oarg is EvnovexObject) {
                    jcon.Merge(((EvnovexObject)oarg).ToPhpArray());
                } else {
                    EvnovexObject oDatai = new EvnovexObject(oarg);
                    jcon.Merge(oDatai.ToPhpArray());
                }
            }
            result.JData = jcon;
            return result;
        }

        public static JObject JArray2JObject(JArray jarr) {
            JObject jobj = new JObject();
            for (int i = 0; i < jarr.Count; i++) {
                jobj[i.ToString()] = jarr[i];
            }
            return jobj;
        }

        /// <summary>
        /// Reading stops at the first missing index and ignores other keys:
        /// {"0":a,"1":b,"3":c,"k":d} gives [a,b].
        /// </summary>
        public static JArray JObject2JArray(JObject jobj) {
            JArray jarr = new JArray();
            int i = 0;
            while (jobj.ContainsKey(i.ToString())) {
                jarr.Add(jobj[i.ToString()]);
                i++;
            }
            return jarr;
        }

        /// <summary>
        /// Walks containers depth-first in pre-order, passing each with its depth, where the root
        /// is 1 and its children are 2. Scalars are skipped. A false from the callback, or a null
        /// or non-container root, stops the whole walk and returns false.
        /// </summary>
        public static bool EachCB(JToken node, Func<JToken, int, bool> cb, int level = 0) {
            EvnovexPhp.print("----");
            level++;
            if (node == null) return false;
            if (!(node is JContainer)) return false;
            if (!cb(node, level)) return false;
            if (node is JObject) {
                JObject jobj = node as JObject;
                foreach (var prop in jobj) {
                    if (prop.Value is JContainer) {
                        bool rs = EachCB(prop.Value, cb, level);
                        if (!rs) return false;
                    }
                }
            } else if (node is JArray) {
                JArray jarr = node as JArray;
                for (int i = 0; i < jarr.Count; i++) {
                    if (jarr[i] is JContainer) {
                        bool rs = EachCB(jarr[i], cb, level);
                        if (!rs) return false;
                    }
                }
            }
            return true;
        }
    }
}
