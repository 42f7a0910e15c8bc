using System;
using System.Xml;
using System.Xml.Linq;

namespace GardeTix
{
    // Php E4x的C#实现--以点号路径读写xml: "."为根, "a.b"从根往下, "..a"为任意深度的第一个a
    public class EvnovexE4x : XmlDocument
    {
        // 从文件载入时的路径, SetXml(isSave)写回这里
        private string xmlFile = "";
        // xml: 空/null=<root />, xml字符串, XmlDocument, 其他当成文件路径
        public EvnovexE4x(object xml = null)
        {
            // External DTDs and entities named in the loaded xml are not fetched.
            XmlResolver = null;
            if (xml is XmlDocument doc)
            {
                LoadXml(doc.OuterXml);
                return;
            }
            // Any other object type falls back to <root />, as null does.
            string str = ((xml as string) ?? "").Trim();
            if (str == "")
            {
                LoadXml("<root />");
            }
            else if (str.StartsWith("<"))
            {
                LoadXml(str);
            }
            else
            {
                Load(str);
                // Only a file load sets xmlFile, so SetXml with isSave needs a document loaded
                // from a file.
                xmlFile = str;
            }
        }
        //----------
        public XmlElement GetXPath(string path)
        {
            XmlElement node = DocumentElement;
            if (node == null || path == ".")
                return node;
            // All leading dots go: "..t2.tabName" gives t2, tabName; "db.port" walks down from the
            // root element.
            string[] names = path.TrimStart('.').Split('.');
            for (int i = 0; i < names.Length && node != null; i++)
            {
                // Only the first segment searches every depth.
                if (i == 0 && path.StartsWith(".."))
                    node = GetElementsByTagName(names[0]).Item(0) as XmlElement;
                else
                    node = node[names[i]];
            }
            return node;
        }
        public string GetXml(string path, bool isErr = true)
        {
            XmlElement node = GetXPath(path);
            if (node == null && isErr)
                throw new Exception("xml节点不存在: " + path);
            return node == null ? "" : node.InnerText;
        }
        public void SetXml(string path, string value, bool isSave = false)
        {
            XmlElement node = GetXPath(path) ?? throw new Exception("xml节点不存在: " + path);
            node.InnerText = value;
            if (isSave)
                Save(xmlFile);
        }
        // 在path节点下加入xml片段: 有refPath时插在它前面, 否则isLast放最后/最前
        public XmlElement AddXml(string xml, string path = ".", string refPath = null, bool isLast = true)
        {
            XmlElement parent = GetXPath(path);
            XmlDocumentFragment frag = CreateDocumentFragment();
            // Only the fragment's first node is inserted; Trim keeps leading whitespace from being
            // that node.
            frag.InnerXml = xml.Trim();
            XmlNode ele = frag.FirstChild;
            // refPath is resolved from the root, not from parent; a null result appends at the
            // end.
            if (refPath != null)
                parent.InsertBefore(ele, GetXPath(refPath));
            else if (isLast)
                parent.AppendChild(ele);
            else
                parent.PrependChild(ele);
            return ele as XmlElement;
        }
        // 根节点的单行xml, 无声明
        public string ToStr()
        {
            return DocumentElement.OuterXml;
        }
        // 整个文档, 缩进格式
        public override string ToString()
        {
            return XDocument.Parse(OuterXml).ToString();
        }
        // 作为节点文本的安全值: 含 < > & 时用CDATA包裹或转为实体
        public static string ToXmlValue(string value, bool isCdata = true)
        {
            if (value == null)
                return "";
            if (value.IndexOfAny(new char[] { '<', '>', '&' }) < 0)
                return value;
            if (isCdata)
                return "<![CDATA[" + value.Replace("]]>", "]]]]><![CDATA[>") + "]]>";
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }
    }
}
