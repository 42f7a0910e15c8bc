using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace GardeTix.Tests
{
    public class DbTests
    {
        // job 26
        [Fact]
        public void SqliteTablesRowsAndNotes()
        {
            string file = Setup.TempDir() + "/t.db";
            // The same checks run on an in-memory and a file database; the file is reopened at the
            // end to show the rows persisted.
            foreach (string dbFile in new[] { ":memory:", file })
            {
                using (var db = new EvnovexSqlite(dbFile))
                {
                    Assert.Equal(dbFile, db.DbFile);
                    // A new database already holds _tab, with a row for _col.
                    Assert.Equal("列摘要", db.SqlCol("select tabName from _tab where tabCode='_col'"));
                    db.SqlExe("create table t2 (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT)");
                    db.SqlExe("create table t1 (code char(10) NOT NULL DEFAULT 'x', qty numeric(10, 2), PRIMARY KEY (code))");
                    // An AUTOINCREMENT key is reported with an "@" prefix; a table-level PRIMARY
                    // KEY gives the plain name.
                    Assert.Equal(new[] { "@id" }, db.GetMainKeys("t2"));
                    Assert.Equal(new[] { "code" }, db.GetMainKeys("t1"));

                    // SqlUpsert returns 1 for an insert, -1 for an update of an existing key and 0
                    // for empty input.
                    Assert.Equal(1, db.SqlUpsert("t2", "name=bob"));
                    Assert.Equal("1", db.GetNowAutoKey());
                    Assert.Equal(1, db.SqlUpsert("t2", "name=amy"));
                    Assert.Equal(-1, db.SqlUpsert("t2", new Dictionary<string, string> { { "id", "1" }, { "name", "bobby" } }));
                    Assert.Equal(1, db.SqlUpsert("t1", "code=a,qty=1.5"));
                    Assert.Equal(-1, db.SqlUpsert("t1", "code=a,qty=2"));
                    Assert.Equal(0, db.SqlUpsert("t1", new List<string>()));

                    Assert.True(db.WriteTableNote("t2", "名字表"));
                    // The unknown column none is skipped, and the call still returns true.
                    Assert.True(db.WriteColNote("t2", "name=姓名,none=x"));
                    // The mode picks the value per column: "kn" the note, the default the declared
                    // type, "kl" the length, "ks" the type name, and "k-" always "".
                    Assert.Equal(new Dictionary<string, string> { { "id", "" }, { "name", "姓名" } }, db.GetHead("t2", "kn"));
                    Assert.Equal(new Dictionary<string, string> { { "id", "INTEGER" }, { "name", "TEXT" } }, db.GetHead("t2"));
                    // numeric(10, 2) gives "10,2", with the space dropped.
                    Assert.Equal(new Dictionary<string, string> { { "code", "10" }, { "qty", "10,2" } }, db.GetHead("t1", "kl"));
                    Assert.Equal(new Dictionary<string, string> { { "code", "char" }, { "qty", "numeric" } }, db.GetHead("t1", "ks"));
                    Assert.Equal(new Dictionary<string, string> { { "code", "" }, { "qty", "" } }, db.GetHead("t1", "k-"));
                    Assert.True(db.ExistsCol("t2", "name"));
                    Assert.False(db.ExistsTable("t9"));

                    Assert.Equal("bobby", db.SqlRow("select * from t2 where id=1")["name"]);
                    Assert.Null(db.SqlRow("select * from t2 where id=9"));
                    Assert.Equal(new[] { "bobby", "amy" }, db.SqlRows("select name from t2 order by id").Select(r => r["name"]));
                    var each = new List<string>();
                    foreach (var row in db.SqlEach("select name from t2 order by id desc")) each.Add(row["name"]);
                    Assert.Equal(new[] { "amy", "bobby" }, each);
                    int seen = 0;
                    // SqlEachCB stops once the callback returns false, so only one of two rows is
                    // seen.
                    db.SqlEachCB("select * from t2", r => { seen++; return false; });
                    Assert.Equal(1, seen);
                    Assert.True(db.SqlRowExists("select * from t1 where qty=2"));
                    Assert.False(db.SqlRowExists("select * from t1 where qty=3"));
                    Assert.Equal("2", db.SqlCol("select count(*) from t2"));
                    // Non-select text throws, a leading space included, and the later count shows
                    // nothing changed.
                    Assert.Throws<Exception>(() => db.SqlCol("delete from t2"));
                    Assert.Throws<Exception>(() => db.SqlRows(" update t2 set name=''"));
                    Assert.Equal("2", db.SqlCol("select count(*) from t2"));

                    var sel = db.SelectParse("select id, name as nm from t2, t1 as x where id=1");
                    // Aliases give way to the real table names, while field names use the alias
                    // nm.
                    Assert.Equal(new[] { "t1", "t2" }, sel["tabnames"]);
                    Assert.Equal(new[] { "id", "nm" }, sel["fdnames"]);
                    Assert.Equal(new[] { "id", "name" }, db.SelectParse("select * from t2")["fdnames"]);

                    var mxml = new EvnovexE4xMxml(db.SqlMxml("select * from t2"));
                    Assert.Equal("bobby", mxml.FindMxml_FieldValue("id", "1", "name"));
                    Assert.Equal("姓名", mxml.FindMxml_headAttr("name", "note"));
                    // The table note is the tabName of an element named after the table.
                    Assert.Equal("名字表", mxml.GetXml("..t2.tabName"));
                    Assert.Equal("2", mxml.GetXml("..row_count"));
                    // The stored CREATE text is reformatted with one 4-space indented column per
                    // line and ends in ";\n".
                    Assert.Equal("CREATE TABLE t2 (\n    id INTEGER PRIMARY KEY AUTOINCREMENT,\n    name TEXT\n);\n", db.GetCreateTableSql("t2"));
                }
            }
            using (var again = new EvnovexSqlite(file))
            {
                Assert.Equal("2", again.SqlCol("select count(*) from t2"));
            }
        }

        // GetHead, GetMainKeys, SqlUpsert, SqlMxml and SelectParse on ordinary table forms
        [Fact]
        public void SqliteTableFormsKeysAndMxml()
        {
            using (var db = new EvnovexSqlite())
            {
                db.SqlExe("create table p (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, city TEXT)");
                db.SqlExe("create table goods (code CHAR(8) PRIMARY KEY NOT NULL, title VARCHAR(40) NOT NULL DEFAULT '无名', qty INTEGER DEFAULT 1)");
                db.SqlExe("create table item (label TEXT, code TEXT PRIMARY KEY, descr TEXT)");
                db.SqlExe("create table first (code TEXT PRIMARY KEY, name TEXT)");
                db.SqlExe("create table last (name TEXT, code TEXT PRIMARY KEY)");
                db.SqlExe("create table sales_order (sid TEXT, amount INTEGER DEFAULT 1, PRIMARY KEY (sid))");

                Assert.Equal(new Dictionary<string, string> { { "id", "INTEGER" }, { "name", "TEXT" }, { "city", "TEXT" } }, db.GetHead("p"));
                // A column without a default gives "".
                Assert.Equal(new Dictionary<string, string> { { "code", "" }, { "title", "无名" }, { "qty", "1" } }, db.GetHead("goods", "kd"));
                // The table-level PRIMARY KEY clause is not read as a column.
                Assert.Equal(new[] { "sid", "amount" }, db.GetHead("sales_order", "kn").Keys);
                Assert.False(db.ExistsCol("sales_order", "PRIMARY"));
                Assert.Equal(new[] { "id", "name", "city", "label", "code", "descr" }, db.GetHead("p, item", "kn").Keys);

                foreach (string t in new[] { "goods", "item", "first", "last" }) Assert.Equal(new[] { "code" }, db.GetMainKeys(t));
                Assert.Equal(new[] { "@id" }, db.GetMainKeys("p"));
                Assert.Equal(new[] { "sid" }, db.GetMainKeys("sales_order"));
                Assert.Equal(1, db.SqlUpsert("goods", "code=C3,title="));
                // The value '' is stored as an empty string, not as two quote characters.
                Assert.Equal(-1, db.SqlUpsert("goods", "code=C3,title=''"));
                Assert.Equal("", db.SqlCol("select title from goods where code='C3'"));
                Assert.Equal(1, db.SqlUpsert("item", "code=C3,label=蓝"));
                Assert.True(db.WriteColNote("item", "label=a<b"));
                Assert.Equal(1, db.SqlUpsert("p", "name=bob,city=x"));

                // A note starting with ";" hides the column from SqlMxml: city is missing from
                // head and rows, and col_count is 2.
                Assert.True(db.WriteColNote("p", "name=姓名,city=;隐藏"));
                // The dictionary supplies the id note that the table lacks.
                var mxml = new EvnovexE4xMxml(db.SqlMxml("select id, name, city from p", new Dictionary<string, string> { { "id", "编号" } }));
                Assert.Equal(new[] { "id", "name" }, mxml.FindMxml_headFieldNames());
                Assert.Equal("编号", mxml.FindMxml_headAttr("id", "note"));
                Assert.Equal("姓名", mxml.FindMxml_headAttr("name", "note"));
                Assert.Null(mxml.SelectSingleNode("//tbody/row/city"));
                Assert.Equal("2", mxml.GetXml("..col_count"));
                mxml = new EvnovexE4xMxml(db.SqlMxml("select id, name as nm, count(*) as n from p"));
                Assert.Equal("bob", mxml.FindMxml_FieldValue("id", "1", "nm"));
                // A computed column has no type, so the attribute is "".
                Assert.Equal("", mxml.FindMxml_headAttr("n", "type"));
                mxml = new EvnovexE4xMxml(db.SqlMxml("select title, label from goods, item where goods.code = item.code"));
                Assert.Equal("蓝", mxml.FindMxml_FieldValue("title", "", "label"));
                Assert.Equal("40", mxml.FindMxml_headAttr("title", "length"));
                Assert.Equal("a<b", mxml.FindMxml_headAttr("label", "note"));
                db.SqlExe("insert into first values ('C3', 'one')");
                db.SqlExe("insert into last values ('two', 'C3')");
                mxml = new EvnovexE4xMxml(db.SqlMxml("select * from first, last"));
                // Columns in both tables are listed once, and values come from the first table.
                Assert.Equal(new[] { "code", "name" }, mxml.FindMxml_headFieldNames());
                Assert.Equal("one", mxml.FindMxml_FieldValue("code", "C3", "name"));

                Assert.Equal(new[] { "sales_order" }, db.SelectParse("select sid, amount from sales_order")["tabnames"]);
                // An empty table gives row_count 0.
                Assert.Equal("0", new EvnovexE4xMxml(db.SqlMxml("select sid, amount from sales_order")).GetXml("..row_count"));
                var sel = db.SelectParse("select * from p, goods as g");
                Assert.Equal(new[] { "goods", "p" }, sel["tabnames"]);
                Assert.Equal(new[] { "id", "name", "city", "code", "title", "qty" }, sel["fdnames"]);
            }
        }

        [Fact]
        public void SqliteCommitAndRollback()
        {
            using (var db = new EvnovexSqlite())
            {
                db.SqlExe("create table t (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT)");
                var tran = db.DbBegin();
                db.SqlExe("insert into t(name) values('gone')");
                // Reads inside the open transaction see its uncommitted insert.
                Assert.Equal("1", db.SqlCol("select count(*) from t"));
                Assert.NotNull(db.SqlRow("select * from t"));
                Assert.True(db.SqlRowExists("select * from t"));
                db.DbRollBack(tran);
                Assert.Equal("0", db.SqlCol("select count(*) from t"));
                tran = db.DbBegin();
                Assert.Equal(1, db.SqlUpsert("t", "name=kept"));
                Assert.Single(db.SqlRows("select * from t"));
                db.DbCommit(tran);
                // The insert after DbEnd still lands: kept plus after makes 2.
                db.DbEnd(tran);
                db.SqlExe("insert into t(name) values('after')");
                Assert.Equal("2", db.SqlCol("select count(*) from t"));
            }
        }

        [Fact]
        public void FormatCreateTabSql()
        {
            // One column per 4-space indented line; breaks inside parentheses and before primary
            // key are joined.
            Assert.Equal("create table t(\n    a int,\n    b text\n)", EvnovexDb.FormatCreateTabSql("create table t(a int,b text)"));
            Assert.Equal("create table t(\n    a numeric(10,2),\n    b text\n)", EvnovexDb.FormatCreateTabSql("create table t( a numeric(10,\n 2) ,\n b  text )"));
            Assert.Equal("create table t(\n    a int primary key,\n    b text\n)", EvnovexDb.FormatCreateTabSql("create table t(a int\nprimary key,b text)"));
        }

        // job 25
        [Fact]
        public void MysqlFromConnectionString()
        {
            using (var db = new EvnovexMysql(Setup.MysqlConn))
            {
                Assert.Equal("gardetix_test", db.ConnSTR.Database);
                // ToGbk and ToUtf8 switch the client character set; both utf8 and utf8mb4 pass the
                // second check.
                db.ToGbk();
                Assert.Equal("gbk", db.SqlCol("select @@character_set_client"));
                db.ToUtf8();
                Assert.StartsWith("utf8", db.SqlCol("select @@character_set_client"));
                db.SqlExe("drop table if exists gt_item");
                // Text after ':' in a comment is not part of the note, and a comment starting with
                // ';' hides qty.
                db.SqlExe("create table gt_item (id int not null auto_increment primary key comment '编号', name varchar(50) not null default '' comment '名称:全名',"
                    + " qty int comment ';隐藏', key idx_name (name)) comment='物品'");
                Assert.True(db.ExistsTable("gt_item"));
                Assert.Equal(new[] { "@id" }, db.GetMainKeys("gt_item"));
                Assert.Equal(1, db.SqlUpsert("gt_item", "name=apple,qty=3"));
                Assert.Equal(1, db.SqlUpsert("gt_item", "name=pear"));
                Assert.Equal(-1, db.SqlUpsert("gt_item", new Dictionary<string, string> { { "id", "1" }, { "name", "apricot" } }));
                // GetAutoKey gives the next id: after two inserts, 3.
                Assert.Equal("3", db.GetAutoKey("gt_item"));
                Assert.Equal("apricot", db.SqlRow("select * from gt_item where id=1")["name"]);
                Assert.Null(db.SqlRow("select * from gt_item where id=9"));
                Assert.Equal(new[] { "apricot", "pear" }, db.SqlRows("select name from gt_item order by id").Select(r => r["name"]));
                var each = new List<string>();
                foreach (var row in db.SqlEach("select name from gt_item order by id desc")) each.Add(row["name"]);
                Assert.Equal(new[] { "pear", "apricot" }, each);
                Assert.True(db.SqlRowExists("select * from gt_item where qty=3"));
                // A NULL value comes back as null.
                Assert.Null(db.SqlCol("select qty from gt_item where id=2"));
                Assert.Throws<Exception>(() => db.SqlRows("delete from gt_item"));

                // For MySQL the default mode gives notes, without the hidden qty; "kt" with true
                // gives the full type.
                Assert.Equal(new Dictionary<string, string> { { "id", "编号" }, { "name", "名称" } }, db.GetHead("gt_item"));
                Assert.Equal("int(11)", db.GetHead("gt_item", "kt", true)["qty"]);
                Assert.True(db.ExistsCol("gt_item", "name"));
                // Each index name maps to its columns.
                Assert.Equal(new List<string> { "name" }, db.GetIdxLists("gt_item")["idx_name"]);
                Assert.NotNull(db.GetTabRowSum("gt_item"));
                var sel = db.SelectParse("select id, name as nm from gt_item where id=1");
                Assert.Equal(new[] { "gt_item" }, sel["tabnames"]);
                Assert.Equal(new[] { "id", "nm" }, sel["fdnames"]);
                Assert.Equal(new[] { "id", "name", "qty" }, db.SelectParse("select * from gt_item")["fdnames"]);

                // The second argument limits the fields to id and name; the third marks name with
                // edit="1".
                var mxml = new EvnovexE4xMxml(db.SqlMxml("select * from gt_item", "id,name", "name"));
                Assert.Equal("apricot", mxml.FindMxml_FieldValue("id", "1", "name"));
                Assert.Equal(new[] { "id", "name" }, mxml.FindMxml_headFieldNames());
                Assert.Equal("名称", mxml.FindMxml_headAttr("name", "note"));
                Assert.Equal("1", mxml.FindMxml_headAttr("name", "edit"));
                Assert.Equal("物品", mxml.GetXml("..gt_item.tabName"));

                // "name=" stores an empty string, not NULL.
                Assert.Equal(-1, db.SqlUpsert("gt_item", "id=2,name="));
                Assert.Equal("", db.SqlCol("select name from gt_item where id=2"));
                Assert.Null(new EvnovexE4xMxml(db.SqlMxml("select * from gt_item")).SelectSingleNode("//tbody/row/qty"));
                Assert.Equal("2", new EvnovexE4xMxml(db.SqlMxml("select * from gt_item")).GetXml("..col_count"));
                db.SqlExe("drop table if exists gt_sales_order");
                db.SqlExe("create table gt_sales_order (sid int primary key, amount int)");
                Assert.Equal(new[] { "gt_sales_order" }, db.SelectParse("select sid, amount from gt_sales_order")["tabnames"]);
                Assert.Equal(new[] { "id", "name", "qty", "sid", "amount" }, db.SelectParse("select * from gt_item, gt_sales_order")["fdnames"]);
                db.SqlExe("drop table if exists gt_pm");
                db.SqlExe("create table gt_pm (id int comment '人号', name varchar(20) comment '姓名', city varchar(20)) comment '人'");
                db.SqlExe("drop table if exists gt_pn");
                db.SqlExe("create table gt_pn (id int comment '电话号', tel varchar(20) comment '电话 & \"传真\"') comment 'a<b'");
                // id is in both tables; the first table's note is kept, and tel follows.
                var both = db.GetHead("gt_pm,gt_pn");
                Assert.Equal(new[] { "id", "name", "city", "tel" }, both.Keys);
                Assert.Equal("人号", both["id"]);
                db.SqlExe("insert into gt_pm values (1, 'ann', 'x')");
                db.SqlExe("insert into gt_pn values (1, '555')");
                Assert.Equal("555", db.SqlRows("select * from gt_pm, gt_pn")[0]["tel"]);
                var joined = new EvnovexE4xMxml(db.SqlMxml("select * from gt_pm, gt_pn"));
                Assert.Equal(new[] { "id", "name", "city", "tel" }, joined.FindMxml_headFieldNames());
                Assert.Equal("555", joined.FindMxml_FieldValue("name", "ann", "tel"));
                Assert.Equal("电话 & \"传真\"", joined.FindMxml_headAttr("tel", "note"));
                Assert.Equal("a<b", joined.GetXml("..gt_pn.tabName"));
                // A same-named table in another schema lends no notes: the alias extra gets no
                // note or type, and gt_pm keeps its own table note.
                db.SqlExe("drop table if exists gardetix_other.gt_pm");
                db.SqlExe("create table gardetix_other.gt_pm (name varchar(99) comment '别处', extra int comment '外') comment '别表'");
                var pm = new EvnovexE4xMxml(db.SqlMxml("select id, name as extra from gt_pm"));
                Assert.Equal("", pm.FindMxml_headAttr("extra", "note"));
                Assert.Equal("", pm.FindMxml_headAttr("extra", "type"));
                Assert.Equal("人", pm.GetXml("..gt_pm.tabName"));
                Assert.Equal("0", new EvnovexE4xMxml(db.SqlMxml("select name from gardetix_other.gt_pm")).GetXml("..row_count"));

                var tran = db.DbBegin();
                db.SqlExe("insert into gt_item(name) values('gone')");
                db.DbRollBack(tran);
                tran = db.DbBegin();
                db.SqlExe("insert into gt_item(name) values('kept')");
                db.DbCommit(tran);
                db.DbEnd(tran);
                // apricot, pear and kept; the rolled-back insert is gone.
                Assert.Equal("3", db.SqlCol("select count(*) from gt_item"));
                // GetNowAutoKey equals the last inserted id.
                Assert.Equal(db.SqlCol("select max(id) from gt_item"), db.GetNowAutoKey());
            }
        }

        [Fact]
        public void MysqlFromDictionaryAndSettingsFile()
        {
            // The xml settings file below uses the same key names under <db>.
            var conf = new Dictionary<string, string> { { "DB_dba", "gardetix" }, { "DB_pass", "gardetix" }, { "DB_name", "gardetix_test" }, { "dbIP", "127.0.0.1" }, { "dbPOST", "3306" } };
            using (var db = new EvnovexMysql(conf))
            {
                Assert.Equal("1", db.SqlCol("select 1"));
            }
            string file = Setup.TempDir() + "/config.xml";
            File.WriteAllText(file, "<root><db><DB_dba>gardetix</DB_dba><DB_pass>gardetix</DB_pass><DB_name>gardetix_test</DB_name><dbIP>127.0.0.1</dbIP><dbPOST>3306</dbPOST></db></root>");
            using (var db = new EvnovexMysql(file))
            {
                Assert.Equal("gardetix_test", db.SqlCol("select database()"));
                db.ToLog("checked");
                // ToLog appends the text and a newline to the file that GetLogFile names.
                Assert.EndsWith("checked\n", File.ReadAllText(db.GetLogFile()));
            }
            // A missing settings file leaves DbConn null instead of throwing.
            var none = new EvnovexMysql(Setup.TempDir() + "/none.xml");
            Assert.Null(none.DbConn);
        }
    }
}
