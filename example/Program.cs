// GardeTix 示例: 调用几项功能并打印返回的结果
using System;
using System.Collections.Generic;
using System.Text;

namespace GardeTix.Example
{
    public class Program
    {
        public static void Main()
        {
            // .NET 下使用 GBK 之前注册一次代码页
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // The quoted last field keeps its comma, so the row has three items: bob, 30 and New
            // York, NY.
            List<string> row = EvnovexIo.Csv2List("bob,30,\"New York, NY\"");
            Console.WriteLine("Csv2List: " + string.Join(" | ", row));
            Console.WriteLine("List2Csv: " + EvnovexIo.List2Csv(row));
            Console.WriteLine("ToGbk: " + EvnovexIo.GetEncoding(true).GetByteCount(EvnovexIo.ToGbk("中文")) + " bytes");

            EvnovexKvs kvs = new EvnovexKvs("name=GardeTix,lang=C#");
            // Pairs become children of <root> in insertion order:
            // <root><name>GardeTix</name><lang>C#</lang></root>.
            Console.WriteLine("EvnovexKvs: " + kvs + " -> " + kvs.ToE4x().ToStr());

            EvnovexObject obj = new EvnovexObject("{\"a\":{\"b\":[1,2]}}");
            // a.b[1] is a zero-based index and gives 2; the single top-level key becomes the xml
            // root.
            Console.WriteLine("EvnovexObject a.b[1]: " + obj["a", "b", 1] + ", as xml: " + obj.ToXml().ToStr());

            string ser = EvnovexPhp.serialize(new Dictionary<string, object> { { "k", "café" }, { "n", 7 } });
            Console.WriteLine("serialize: " + ser);
            EvnovexPhp.print_r(EvnovexPhp.unserialize(ser));

            using (EvnovexSqlite db = new EvnovexSqlite())
            {
                db.SqlExe("create table t (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT)");
                db.SqlUpsert("t", "name=first");
                db.SqlUpsert("t", "name=second");
                foreach (Dictionary<string, string> r in db.SqlRows("select id, name from t"))
                {
                    Console.WriteLine("sqlite: " + r["id"] + " " + r["name"]);
                }
            }

            Console.WriteLine("retMess: " + EvnovexSys.retMess("Tom & Jerry").ToStr());
        }
    }
}
