/*
 * Runs a select statement through a PHP router call that answers in XML, wraps that XML in an
 * EvnovexE4xMxml, and reads the returned table through two parts of it: data rows found under the
 * "..tbody" path and column definitions found under "..thead.col". The static query methods first
 * choose which router target to use, then reject any text that is not a select, then post the SQL
 * and parse the reply through the base constructor. The instance lookups and the static width
 * helper only read data and keep no state of their own.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace GardeTix
{
    // Php E4x的C#实现--用法几乎一样
    public class EvnovexE4xMxml : EvnovexE4x
    {
        public EvnovexE4xMxml(string xstr = "") : base(xstr) { }
        //----------
        public static EvnovexE4xMxml SQL_EvnovexE4xMxml(string selectStr, bool isMainServer = true)
        {
            // The router target is chosen before the SQL is checked, so it stays changed even when
            // the statement is rejected and null is returned.
            if (isMainServer)
            {
                // 主数据库服务器
                EvnovexRouterPhp.SetPhpProUrl();
            }
            else
            {
                // 统计部服务器上的数据库
                EvnovexRouterPhp.SetPhpProUrl("routeData");
            }
            // The check is ordinal on the raw text, so "SELECT a FROM t" or " select a" both
            // return null; only lower-case "select" followed by a space is accepted.
            if (!selectStr.StartsWith("select "))
            {   // 不是查询SQL
                return null;
            }
            // This flag is set on the router type itself, so it stays set for every later router
            // call in the process, and the async path below relies on whatever value it already
            // holds.
            EvnovexRouterPhp.evnovexIsEncode = true;
            // The SQL travels as a one-element argument array, and the last argument asks for an
            // "xml" reply, which the next line parses.
            string xret = EvnovexRouterPhp.JsonRouterPhp("WJWmysql_class.mysql_mxml",
                new string[] { selectStr }, "ROUTER_KEY_PLACEHOLDER", null, "xml" );
            EvnovexE4xMxml e4x = new EvnovexE4xMxml(xret);
            return e4x;
        }
        public async static Task<EvnovexE4xMxml> SQL_EvnovexE4xMxmlAsync(string selectStr, bool isMainServer = true)
        {
            if (isMainServer)
            {
                // 主数据库服务器
                EvnovexRouterPhp.SetPhpProUrl();
            }
            else
            {
                // 统计部服务器上的数据库
                EvnovexRouterPhp.SetPhpProUrl("routeData");
            }
            if (!selectStr.StartsWith("select "))
            {   // 不是查询SQL
                return null;
            }

            // This is the same call as the synchronous version, awaited instead of blocking.
            string xret =  await EvnovexRouterPhp.JsonRouterPhpAsync("WJWmysql_class.mysql_mxml",
               new string[] { selectStr }, "ROUTER_KEY_PLACEHOLDER", null, "xml");

            EvnovexE4xMxml e4x = new EvnovexE4xMxml(xret);
            return e4x;
        }
        //-----------------
        public string FindMxml_FieldValue( string sname, string svalue, string findFildName )
        {
            // The search covers every descendant element named sname under the body, not just
            // direct children of one row.
            XmlElement xEl = GetXPath("..tbody");
            XmlNodeList xlist = xEl.GetElementsByTagName( sname );
            if (xlist == null)
                return null;
            foreach( XmlNode xnode in xlist )
            {
                string val = xnode.InnerText;
                // Matching is exact and case-sensitive on the element text. For
                // <row><name>A</name><id>7</id></row>, FindMxml_FieldValue("name", "A", "id")
                // matches the name element and then reads id from the same parent, giving "7".
                if ( val == svalue )
                {
                    XmlElement mele = xnode.ParentNode as XmlElement;
                    XmlNodeList rlist = mele.GetElementsByTagName( findFildName );
                    // The first match wins even when its row lacks the requested field, so later
                    // rows with the same value are not tried.
                    if ( rlist.Count == 0 )
                        return "";
                    XmlNode idnode = rlist.Item( 0 );
                    return idnode.InnerText;
                }
            }
            // An empty string, not null, means that no row had the value.
            return "";
        } 
        public string FindMxml_headAttr( string fieldName, string attrName )
        {
            // The attributes come from the first element with the field's name under the column
            // header section.
            XmlElement xEl = GetXPath("..thead.col");
            XmlNodeList xlist = xEl.GetElementsByTagName(fieldName);
            if ( xlist.Count == 0 )
                return "";
            XmlNode headNode = xlist.Item( 0 );
            // The attributes are scanned by exact, case-sensitive name, and "" comes back when the
            // field or the attribute is missing.
            foreach( XmlAttribute attr in headNode.Attributes )
            {
                if ( attr.Name == attrName )
                    return attr.Value;
            }
            return "";
        }
        public string[] FindMxml_headFieldNames()
        {
            List<string> rets = new List<string>();
            XmlElement xEl = GetXPath("..thead.col");
            // The names are returned in the order the header children appear in the document.
            foreach( XmlNode node in xEl.ChildNodes )
            {
                rets.Add( node.LocalName );
            }
            return rets.ToArray();
        }
        public EvnovexKvs FindMxml_headFieldNamesKvs( string attrName = "note")
        {
            var kvs = new EvnovexKvs();
            XmlElement xEl = GetXPath("..thead.col");
            foreach ( XmlNode node in xEl.ChildNodes )
            {
                var fieldVal = node.LocalName;
                // A node without attributes, or without this attribute, maps to "" instead of
                // null.
                var attr = node.Attributes?.GetNamedItem( attrName );
                var attrVal = attr?.Value ?? "";
                kvs[ fieldVal ] = attrVal;
            }
            return kvs;
        }
        public static int EvnovexGetTsqlWidth(string tsql , int defWidth = 80)
        {
            // Both tests lower-case the type first, so "TEXT" and "Text" also get 200.
            if (tsql.ToLower().StartsWith("text"))
                return 200;
            // Both prefixes are needed because "varchar" does not start with "char".
            if( tsql.ToLower().StartsWith("char") ||
                tsql.ToLower().StartsWith("varchar") )
            {
                // The size is taken from the digits in the type text. For example, "varchar(32)"
                // yields 32, which fails the tests for 20 and 30 and passes the test for 40,
                // giving 130.
                string numbStr = EvnovexPhp.ToNumeric(tsql);
                int num = int.Parse(numbStr);
                if (num < 20)
                {
                    // Short strings under 20 keep the caller's default width instead of a fixed
                    // value.
                    return defWidth;
                }
                if (num < 30)
                {
                    defWidth = 100;
                }
                else if (num < 40)
                {
                    defWidth = 130;
                }
                else if (num < 60)
                {
                    defWidth = 160;
                }
                else
                {
                    defWidth = 200;
                }
            }
            // Types other than text, char and varchar also fall through to the default width.
            return defWidth;
        }
    }
}
