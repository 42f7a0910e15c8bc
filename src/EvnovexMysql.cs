/*
 * Wraps one MySQL connection with helpers that run SQL and return strings, dictionaries or XML.
 * The constructor gathers settings from a connection string, an XML config file or a dictionary,
 * and DbConnect then opens DbConn, which every query method shares. The read helpers check the SQL
 * with a select test and run it through ExecuteScalar, ExecuteReader or SqlEachCB. Most of them
 * reset NowRowsCount and NowColsCount and then record the size of their own result. Metadata
 * helpers query information_schema for the schema in ConnSTR.Database, and SqlUpsert and SqlMxml
 * build on them to choose between insert and update or to describe a result set. Errors go through
 * ToErr, which logs the message and then throws.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Collections;

namespace GardeTix
{
    /// <summary>
    /// Implementing IDisposable lets a using block close DbConn. No query method opens a connection
    /// itself, so DbConn must already be set.
    /// </summary>
    public class EvnovexMysql : IDisposable
    {
        /// <summary>
        /// 登录和操作同时需要的变量
        /// </summary>
        public bool DEBUG = false;
        /// <summary>
        /// Windows base folder. It holds the mysqllog.txt and mysqllog.err logs, and on Windows it
        /// is also the folder searched for config.xml when no argument is given.
        /// </summary>
        public string WinPathLog = @"D:\gardetix_cs\mysql";
        /// <summary>
        /// Unix log folder; GetLogFile appends "/mysqllog.txt" or "/mysqllog.err".
        /// </summary>
        public string UnixPathLog = "/var/gardetix_cs/mysql";
        /// <summary>
        /// 最后一次操作影响的行数
        /// </summary>
        public long NowRowsCount = 0;
        /// <summary>
        /// 最后一次操作的列数
        /// </summary>
        public int NowColsCount = 0;
        /// <summary>
        /// Connection settings. Its Database is the default schema for every information_schema
        /// query. It stays null when the constructor finds no config, and DbConnect() without
        /// arguments then returns null.
        /// </summary>
        public MySqlConnectionStringBuilder ConnSTR = null;
        /// <summary>
        /// The single connection shared by all query methods. It is null before connecting, after
        /// Dispose and after a failed open.
        /// </summary>
        public MySqlConnection DbConn = null;
        /// <summary>
        /// Default config path. The constructor may replace it with a fallback path or with the
        /// string it was given.
        /// </summary>
        public string ConfigXml = "/bank/etc/config.xml";
        /*
         * 参数可以是: 连接字符串(含 uid=) / 配置文件路径 / Dictionary<string, string>
         * 默认情况下如果是： /bank/etc/config.xml 文件存在则从其中连接数据库
         *                            否则使用 /etc/mysql_config.xml
         *                            windows 为 WinPathLog 下的 config.xml
         */
        public EvnovexMysql(IEnumerable configarg = null)
        {
            // With no argument a config file is searched for: the default path first, then
            // /etc/mysql_config.xml on Unix or WinPathLog plus config.xml elsewhere. If none
            // exists, the object is left unconnected with ConnSTR and DbConn null.
            if (configarg == null)
            {
                if (!System.IO.File.Exists(ConfigXml))
                {   //切换非标准
                    ConfigXml = "/etc/mysql_config.xml";
                    if (!EvnovexSys.OsIsUnix())
                    {
                        ConfigXml = WinPathLog + EvnovexSys.PathSplit + "config.xml";
                    }
                }
                if (!System.IO.File.Exists(ConfigXml)) return;
            }
            // A string that preg_match finds "uid=" in is taken as a full connection string and
            // opened directly. Any other string is a config file path, and a missing file leaves
            // the object unconnected.
            if (configarg is string)
            {
                if (EvnovexPhp.preg_match("uid=", configarg.ToString()))
                {  //连接字符串
                    DbConnect(configarg.ToString());
                    return;
                }
                else
                {
                    ConfigXml = (string)configarg;
                    if (!System.IO.File.Exists(ConfigXml)) return;
                }
            }
            // Settings are collected in conf: values from the XML file first, read whenever
            // ConfigXml exists (even when a dictionary was passed), then the dictionary entries.
            ConnSTR = new MySqlConnectionStringBuilder();
            EvnovexKvs conf = new EvnovexKvs();
            if (System.IO.File.Exists(ConfigXml))
            {  //预先读取文件
                EvnovexE4x ex = new EvnovexE4x(ConfigXml);
                // Each setting comes from the element path shown; for example, the dbPOST element
                // supplies the port.
                conf["UserID"] = ex.GetXml("..DB_dba");
                conf["Password"] = ex.GetXml("..DB_pass");
                conf["Database"] = ex.GetXml("..DB_name");
                conf["Server"] = ex.GetXml("..dbIP");
                conf["Port"] = ex.GetXml("..dbPOST");
            }
            // Dictionary callers may use the builder names (UserID, Password, Database, Server,
            // Port) or the config names (DB_dba, DB_pass, DB_name, dbIP, dbPOST). A config name is
            // used only when EvnovexBool is false for the builder name.
            if (configarg is Dictionary<string, string> )
            {  //预先读取参数
                conf.From(configarg as Dictionary<string, string> );
                if (!EvnovexSys.EvnovexBool(conf["UserID"])) conf["UserID"] = conf["DB_dba"];
                if (!EvnovexSys.EvnovexBool(conf["Password"])) conf["Password"] = conf["DB_pass"];
                if (!EvnovexSys.EvnovexBool(conf["Database"])) conf["Database"] = conf["DB_name"];
                if (!EvnovexSys.EvnovexBool(conf["Server"])) conf["Server"] = conf["dbIP"];
                if (!EvnovexSys.EvnovexBool(conf["Port"])) conf["Port"] = conf["dbPOST"];
            }
            if (conf != null)
            {
                ConnSTR.SslMode = MySqlSslMode.None;
                ConnSTR.UserID = conf["UserID"];
                ConnSTR.Password = conf["Password"];
                ConnSTR.Database = conf["Database"];
                ConnSTR.Server = conf["Server"];
                if (!EvnovexSys.EvnovexBool(ConnSTR.Server)) ConnSTR.Server = "127.0.0.1";
                ConnSTR.Port = 3306;
                if (EvnovexSys.EvnovexBool(conf["Port"]))
                {
                    ConnSTR.Port = uint.Parse(conf["Port"]);
                }
                // Opens with the built settings; a failed open surfaces as the exception thrown by
                // ToErr.
                DbConnect();
            }
        }
        /// <summary>
        /// 连接到数据库
        /// </summary>
        /// <returns></returns>
        public MySqlConnection DbConnect(string connStr = null)
        {
            /*****防止多次连接浪费资源*******/
            Dispose();
            // Dispose() above has already closed any earlier connection, so a repeated call
            // replaces DbConn instead of leaving a second connection open.
            MySqlConnection conn = null;
            // A supplied connection string also replaces ConnSTR, so later metadata queries use
            // its Database.
            if (connStr != null)
            {
                conn = new MySqlConnection(connStr);
                ConnSTR = new MySqlConnectionStringBuilder(connStr);
            }
            else
            {
                // Without a string and without stored settings there is nothing to open: the
                // method returns null and DbConn stays null.
                if (ConnSTR == null) return null;
                conn = new MySqlConnection(ConnSTR.ConnectionString);
            }
            try
            {
                conn.Open();
                // Every new session is switched to utf8; ToGbk and ToUtf8 can change this later.
                MySqlCommand cmd = new MySqlCommand("set names utf8", conn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // ToErr logs and throws, so on failure DbConn is never assigned and stays null
                // from the Dispose call.
                ToErr("打开数据库出错!: " + e.ToString());
            }
            DbConn = conn;
            return conn;
        }
        public void Dispose()
        {
            // A second call finds DbConn already null and only reassigns null.
            if (DbConn != null) DbConn.Close();
            DbConn = null;
        }
        /// <summary>
        /// 从这里开始事务
        /// </summary>
        /// <returns></returns>
        public MySqlTransaction DbBegin()
        {
            // Needs an open DbConn. End with DbCommit or DbRollBack, then DbEnd to dispose the
            // transaction object.
            return DbConn.BeginTransaction();
        }
        /// <summary>
        /// 释放事务
        /// </summary>
        /// <param name="tran"></param>
        public void DbEnd(MySqlTransaction tran)
        {
            // Releases the transaction object; it is meant to be called after commit or rollback.
            tran.Dispose();
            tran = null;
        }
        /// <summary>
        /// 提交事务
        /// </summary>
        /// <param name="tran"></param>
        public void DbCommit(MySqlTransaction tran)
        {
            tran.Commit();
        }
        /// <summary>
        /// 回滚事务
        /// </summary>
        /// <param name="tran"></param>
        public void DbRollBack(MySqlTransaction tran)
        {
            tran.Rollback();
        }
        /// <summary>
        /// 读取单个列_都获取反回字符串 
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public string SqlCol(string sql)
        {
            // The pattern with its !i suffix goes to EvnovexPhp.preg_match. A true result refuses
            // the statement, and because ToErr throws, the caller gets an exception.
            if (EvnovexPhp.preg_match("/^\\s*select/!i", sql))
            {
                ToErr("MysqlCol() 查询必须是select");
                return null;
            }
            using (MySqlCommand cmd = new MySqlCommand(sql, DbConn))
            {
                NowColsCount = 0; NowRowsCount = 0;
                // ExecuteScalar yields the first column of the first row; other columns and rows
                // are ignored.
                object reader = cmd.ExecuteScalar();
                // No row (null) and a SQL NULL (DBNull) both return null and leave both counts at
                // 0, so the return value alone cannot tell them apart.
                if (object.Equals(reader,null) ||  object.Equals(reader, DBNull.Value))
                {
                    return null;
                }
                // A value was found, so this counts as one row and one column. For example,
                // "select count(*) from t" returning 7 gives "7" with both counts at 1.
                NowColsCount = 1; NowRowsCount = 1;
                string str = reader == null ? "" : reader.ToString();
                return str;
            }
        }
        /// <summary>
        /// 通用查询判断记录是否存在
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public bool SqlRowExists(string sql)
        {
            if (EvnovexPhp.preg_match("/^\\s*select/!i", sql))
            {
                ToErr("MysqlTestRow() 查询必须是select");
                return false;
            }
            NowColsCount = 0; NowRowsCount = 0;
            using (MySqlCommand cmd = new MySqlCommand(sql, DbConn))
            {
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    // Only checks whether any row exists; no row is read and both counts stay 0.
                    if (reader.HasRows) return true;
                }
                return false;
            }
        }
        /// <summary>
        /// 执行指定的SQL返回 list类型 Str
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public Dictionary<string, string> SqlRow(string sql)
        {
            if (EvnovexPhp.preg_match("/^\\s*select/!i", sql))
            {
                ToErr("MysqlRow() 查询必须是select");
                return null;
            }
            NowColsCount = 0; NowRowsCount = 0;
            // Stays null when the query returns no rows, so null means no match.
            Dictionary<string, string> arr = null;
            // The callback returns false, so SqlEachCB stops after the first row and only that row
            // is converted.
            SqlEachCB(sql, (MySqlDataReader reader) =>
            {
                arr = new Dictionary<string, string>();
                if (NowColsCount == 0) NowColsCount = reader.FieldCount;
                for (int i = 0; i < NowColsCount; i++)
                {
                    string name = reader.GetName(i);
                    object value = reader.GetValue(i);
                    // Database NULLs arrive as DBNull, whose ToString is empty, so they become "".
                    string valueStr = value == null ? "" : value.ToString();
                    arr.TryAdd(name, valueStr); // 同名列(如联表)取第一个
                }
                // NowColsCount was already set by SqlEachCB; this records the single row.
                NowRowsCount = 1;
                return false;
            });
            return arr;
        }
        /// <summary>
        /// 执行指定的SQL返回 list类型 arr
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public Dictionary<string, string>[] SqlRows(string sql)
        {
            if (EvnovexPhp.preg_match("/^\\s*select/!i", sql))
            {
                ToErr("MysqlRows() 查询必须是select");
                return null;
            }
            NowColsCount = 0; NowRowsCount = 0;
            // An empty result gives an empty array, not null.
            List<Dictionary<string, string>> ls = new List<Dictionary<string, string>>();
            SqlEachCB(sql, (MySqlDataReader reader) =>
            {
                Dictionary<string, string> itm = new Dictionary<string, string>();
                if (NowColsCount == 0) NowColsCount = reader.FieldCount;
                for (int i = 0; i < NowColsCount; i++)
                {
                    string name = reader.GetName(i);
                    object value = reader.GetValue(i);
                    string valueStr = value == null ? "" : value.ToString();
                    itm.TryAdd(name, valueStr); // 同名列(如联表)取第一个
                }
                ls.Add(itm);
                // Returning true keeps SqlEachCB reading until the reader is exhausted.
                return true;
            });
            // Set after all rows are read. NowColsCount is the field count of the first row, or 0
            // when there were none.
            NowRowsCount = ls.Count;
            return ls.ToArray();
        }
        /// <summary>
        /// 合成wjw客户端需要的表格数据
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public string SqlMxml(string sql, IEnumerable viewFdList = null, IEnumerable editFdList = null)
        {
            // Builds XML in four parts: tabinfo per table, thead describing each selected column,
            // tbody with the rows, and tfoot with counts. SelectParse supplies the names,
            // information_schema supplies the descriptions, and SqlRows runs the statement itself
            // once.
            if (EvnovexPhp.preg_match("/^\\s*select/!i", sql) )
            {
                ToErr("MysqlMxml() 查询必须是select");
                return null;
            }
            List<string> mview = null;
            // viewFdList and editFdList limit which columns get select="1" and edit="1". A string
            // first goes through EvnovexIo.ListArr; any other enumerable is taken item by item
            // with ToString. When a list is null, every column keeps select="1" or edit="0".
            if (viewFdList != null)
            {
                if (viewFdList is string)
                {
                    viewFdList = EvnovexIo.ListArr(viewFdList);
                }
                mview = new List<string>();
                foreach (object dy in viewFdList)
                {
                    mview.Add(dy.ToString());
                }
            }
            List<string> medit = null;
            if (editFdList != null)
            {
                if (editFdList is string)
                {
                    editFdList = EvnovexIo.ListArr(editFdList);
                }
                medit = new List<string>();
                foreach (object dy in editFdList)
                {
                    medit.Add(dy.ToString());
                }
            }
            // SelectParse supplies the table names (sorted) and the field names or aliases.
            Dictionary<string, List<string>> v = SelectParse(sql);
            List<string> fdnames = v["fdnames"];
            List<string> tabnames = v["tabnames"];

            string tnames = EvnovexIo.ListArr(tabnames);
            // tnames is split on commas, and each name is escaped and single-quoted for the IN
            // lists below; for example, tables a and b give 'a','b'.
            string tnamesIn = "'" + string.Join("','", Array.ConvertAll(tnames.Split(','), EscapeValue)) + "'";
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";
            xml += "<root>\n";
            xml += "  <tabinfo tcode=\"" + tnames + "\">\n";
            // One element per table, named after the table.
            foreach(string itm in tabnames)
            {
                xml += "    <" + itm + ">\n";
                // Table comment, formatted update time and TABLE_ROWS for the current database,
                // fetched one table at a time.
                Dictionary<string, string> ar = SqlRow("select TABLE_COMMENT, DATE_FORMAT(update_time,'%Y-%m-%d %H:%i:%s') as UPDATE_TIME,TABLE_ROWS from information_schema.tables where table_schema = '" + EscapeValue(ConnSTR.Database) + "' and table_name='" + EscapeValue(itm) + "'");
                //不是本库的表(如别的库或子查询名)时没有这些信息, 留空
                xml += "        <tabName>" + EvnovexE4x.ToXmlValue(ar?["TABLE_COMMENT"], false) + "</tabName>\n";
                xml += "        <upTime>" + ar?["UPDATE_TIME"] + "</upTime>\n";
                xml += "        <rowSum>" + ar?["TABLE_ROWS"] + "</rowSum>\n";
                xml += "    </" + itm + ">\n";
            }
            xml += "  </tabinfo>\n";
            xml += "  <thead>\n";
            string head_html = "";
            string body_html = "  <tbody>\n";
            string col_html = "";
            // Columns that will appear in the output. The same set filters the body rows and gives
            // col_count.
            Dictionary<string, string> okfields = new Dictionary<string, string>();
            foreach (string fd0 in fdnames)
            {
                string charLen = "0";
                string colType = "";
                string colShowType = "";
                string colNote = "";
                string defVal = "";
                string colLock = "0";
                string colSelect = "1";
                string colEdit = "0";
                // Searches all tables of the query for the field. If several tables have it,
                // SqlRow keeps the first row returned.
                string q = "select * from information_schema.columns where table_schema = '" + EscapeValue(ConnSTR.Database) + "' and table_name in (" + tnamesIn + ") and column_name='" + EscapeValue(fd0) + "' ";
                // Aliases, expressions and unknown names find no row and keep the defaults: length
                // 0, empty type and note, select 1, edit 0.
                var ars = SqlRow(q);
                if (ars != null)    //说明是默认列 实际存在的字段
                {
                    charLen = ars["CHARACTER_MAXIMUM_LENGTH"];
                    colType = ars["DATA_TYPE"];
                    colShowType= ars["COLUMN_TYPE"];
                    colNote = ars["COLUMN_COMMENT"];
                    defVal = ars["COLUMN_DEFAULT"];
                }
                //当成 虚拟列  或别名
                if (!okfields.TryAdd(fd0, "1")) continue;  //同名列(如 select * 联表)只取一次
                if (EvnovexPhp.substr(colNote, 0, 1) == ";")  //　; 开头说明不能显示
                {
                    // Removed from okfields so that this column's values are also dropped from the
                    // body and it is not counted in col_count.
                    okfields.Remove(fd0);
                    continue;
                }
                if (mview != null)
                {
                    colSelect = "0";
                    if (mview.Contains(fd0)) colSelect = "1";
                }
                if (medit != null)
                {
                    colEdit = "0";
                    if (medit.Contains(fd0)) colEdit = "1";
                }
                // A length-10 column whose default is the zero date is reported as type "ymd"
                // instead of its SQL type.
                if (charLen == "10" && defVal == "0000-00-00") colType = "ymd";
                // Keeps only the note text before the first :, ;, = or #; for example, "Price:unit
                // cents" becomes "Price". A note with none of these characters stays whole.
                var mxx = EvnovexPhp.arr_match("/^(.+?)[:;=#]+/", colNote);
                if(mxx != null)
                {
                    colNote = mxx[1];
                }
                // Each column becomes one self-closing element named after the field, with its
                // metadata as attributes.
                col_html += "        <" + fd0 + "  note=\"" + System.Security.SecurityElement.Escape(colNote) + "\"  type=\"" + colType + "\" length=\"" + charLen + "\" tsql=\"" + colShowType +  "\" edit=\"" + colEdit + "\" select=\"" + colSelect + "\" lock=\"" + colLock + "\" />\n";
            }
            head_html = col_html;
            xml += "    <col>\n";
            xml += head_html;
            xml += "    </col>\n";
            xml += "  </thead>\n";
            //body部分
            var ds = SqlRows(sql);
            foreach (Dictionary<string, string> one in ds)
            {
                string str = "";
                foreach (KeyValuePair<string, string> it in one)
                {
                    string key = it.Key;
                    // Values go through ToXmlValue. Keys not in okfields (hidden, or not found in
                    // the parsed select list) are left out of the row.
                    string val = EvnovexE4x.ToXmlValue(it.Value);
                    if (okfields.ContainsKey(key))    //将有些在xml中无法存在的字段剔除
                        str += "        <" + key + ">" + val + "</" + key + ">\n";
                }
                body_html += "    <row>\n";
                body_html += str;
                body_html += "    </row>\n";
            }
            body_html += "  </tbody>\n";
            xml += body_html;
            xml += "  <tfoot>\n";
            // row_count counts every returned row. col_count counts visible columns, which can
            // differ from the width of each row.
            long row_count = ds.Length;
            int col_count = okfields.Count;
            xml += string.Format("     <row_count>{0}</row_count>\n", row_count);
            xml += string.Format("     <col_count>{0}</col_count>\n", col_count);
            xml += "  </tfoot>\n";
            xml += "</root>\n";
            return xml;
        }
        /// <summary>
        /// 在指定的回调函数中使用数据 reader
        /// </summary>
        /// <param name="sql"></param>
        public EvnovexMysqlEach SqlEach(string sql)
        {
            if (EvnovexPhp.preg_match("/^\\s*select/!i", sql))
            {
                ToErr("MysqlEach() 查询必须是select");
                return null;
            }
            NowColsCount = 0; NowRowsCount = 0;
            // Passes the shared connection and the SQL to EvnovexMysqlEach. The counters are reset
            // here, but this method does not fill them in.
            return new EvnovexMysqlEach(DbConn, sql);
        }
        /// <summary>
        /// Streams rows to cb in order. NowColsCount is filled in only while it is 0, so callers
        /// reset it first, as the wrapper methods do.
        /// </summary>
        public void SqlEachCB(string sql, Predicate<MySqlDataReader> cb) ///cb 返回 ==false停止
        {
          if (EvnovexPhp.preg_match("/^\\s*select/!i", sql))
          {
              ToErr("MysqlEachCB() 查询必须是select");
              return;
          }
            using (MySqlCommand cmd = new MySqlCommand(sql, DbConn))
            {
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The column count is taken from the first row only; NowRowsCount is left
                        // for the caller to set.
                        if (NowColsCount == 0)
                        {
                            NowColsCount = reader.FieldCount;
                        }
                        bool b = cb(reader);
                        // A false from cb ends the reading, and the using blocks still dispose the
                        // reader and the command.
                        if (b == false) return;
                    }
                }
            }
        }
        /// <summary>
        /// 执行非查询SQL, 返回影响的行数
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public int SqlExe(string sql)
        {
            // There is no select check here, so any statement is executed. NowRowsCount becomes
            // the affected-row count from ExecuteNonQuery.
            NowColsCount = 0;
            NowRowsCount = 0;
            using (MySqlCommand cmd = new MySqlCommand(sql, DbConn))
            {
                int ret = cmd.ExecuteNonQuery();
                NowRowsCount = ret;
                return ret;
            }
        }
        /// <summary>
        /// 写入一条数据()
        /// </summary>
        /// <param name="row"></param>
        /// fdArr数据 - array / Dictionary<string, string> / varstr 
        public int SqlUpsert(string tabName, IEnumerable fdArr)
        {
            // Returns 1 for an insert, -1 for an update, and 0 when nothing was written (unusable
            // input, missing key, or more than one matching row).
            int act = 0;
            Dictionary<string, string> row = new Dictionary<string, string>();
            // A string is read as CSV items of the form key:value or key=value, split at the first
            // : or =. For example, "note=a=b" gives key note and value "a=b". Each value goes
            // through EvnovexIo.TrimYH, and a repeated key makes Dictionary.Add throw.
            if (fdArr is string)
            {
                List<string> ls = EvnovexIo.Csv2List(fdArr.ToString());
                foreach (string x in ls)
                {
                    var ar = EvnovexPhp.arr_match("/^(.+?)[:=](.*)$/", x);
                    string s1 = ar[1];
                    string s2 = EvnovexIo.TrimYH(ar[2]);
                    row.Add(s1, s2);
                }
            }
            else if ((row = fdArr as Dictionary<string, string> ) == null)
            {
                // Input that is neither a string nor a Dictionary<string, string> writes nothing.
                // A dictionary is used as is, so an auto key filled in below is added to the
                // caller's dictionary.
                return 0;
            }
            // Primary key columns, with "@" marking auto_increment; a table without a primary key
            // is refused.
            string[] keys = GetMainKeys(tabName);
            if (keys == null || keys.Length == 0)
            {
                ToErr("upset()主关键字缺失");
                return 0;
            }
            bool isNewKey = false;
            // Only the first key is checked for the @ marker. If the row lacks that key, the
            // table's next AUTO_INCREMENT value is filled in and the row is then always inserted.
            if (keys[0].StartsWith("@"))
            {   //判断最后一次插入的记录,主要为下面的插入提供数据
                keys[0] = keys[0].Substring(1);
                string k = keys[0];
                if (!row.ContainsKey(k))
                {
                    row[k] = GetAutoKey(tabName);     // 指定主键自动增长值;
                    isNewKey = true;
                }
            }
            string forR = "";
            string upSTR = "";
            // Every key must be present in the row. The WHERE clause joins them with and; for
            // example, keys a and b give `a` = '1' and `b` = '2'.
            foreach (string zkey in keys)
            {
                if (!row.ContainsKey(zkey))
                {
                    ToErr("upsert()主关键字数组出错!");
                    return 0;
                }
                upSTR += forR + QuoteIdentifier(zkey) + " = '" + EscapeValue(row[zkey]) + "'";
                forR = " and ";
            }
            long rd = 0;
            if (string.IsNullOrEmpty(upSTR)) return 0;
            string where = " where " + upSTR;
            string relsql = "select count(*) from " + QuoteIdentifier(tabName) + " " + where;
            // Counts the rows matching the full key; SqlCol returns that count as text.
            rd = long.Parse(SqlCol(relsql));
            // More than one match means the keys do not identify a single row, so nothing is
            // written.
            if (rd > 1) return 0;
            if (rd == 1 && !isNewKey) //说明是更新 (自动生成的主键只插入, 不去改已有的记录)
            {
                act = -1;
            }
            else //说明是插入 
            {
                act = 1;
            }

            string fds = "";
            string vls = "";
            string forstr = "";
            if (act > 0)
            {
                // The insert lists every row entry as a backtick-quoted column with a
                // single-quoted escaped value.
                foreach (var kv in row)
                {
                    string fd = kv.Key;
                    string vl = EscapeValue(kv.Value);
                    fds += forstr + QuoteIdentifier(fd);
                    vls += forstr + "'" + vl + "'";
                    forstr = ",";
                }
                relsql = @"insert into " + QuoteIdentifier(tabName) + "(" + fds + @") values(" + vls + @")  ";
            }
            else
            {
                // The update sets every row entry, key columns included, limited by the key WHERE
                // clause.
                foreach (var kv in row)
                {
                    string fd = kv.Key;
                    string vl = EscapeValue(kv.Value);
                    fds += forstr + QuoteIdentifier(fd) + "='" + vl + "'";
                    forstr = ",";
                }
                relsql = @"update " + QuoteIdentifier(tabName) + " set " + fds + " " + where;
            }
            SqlExe(relsql);
            return act;
        }
        /// <summary>
        /// 转义放入SQL字符串中的值
        /// </summary>
        private static string EscapeValue(string value)
        {
            // Null passes through as null. Other values are escaped by MySqlHelper.EscapeString,
            // and callers still wrap them in single quotes.
            return value == null ? null : MySqlHelper.EscapeString(value);
        }
        /// <summary>
        /// 以反引号包裹表名或列名
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            // Backticks inside the name are doubled; for example, a`b becomes `a``b`.
            return "`" + name.Replace("`", "``") + "`";
        }
        /// <summary>
        /// 判断 表是否存在
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="dbName"></param>
        public bool ExistsTable(string tableName, string dbName = null)
        {
            // Defaults to the connected database.
            if (dbName == null) dbName = ConnSTR.Database;
            string sql = "select * from information_schema.tables where table_schema = '" + EscapeValue(dbName) + @"' and table_name='" + EscapeValue(tableName) + "' ";
            return SqlRowExists(sql);
        }

        /// <summary>
        /// 会填充主要数据
        ///  $head['COLUMN_NAME']=COLUMN_NAME   ""数据库名称
        ///  $head['COLUMN_COMMENT']=COLUMN_COMMENT 备注   ;开头则为隐藏字段 ""
        ///  $head['CHARACTER_MAXIMUM_LENGTH']=CHARACTER_MAXIMUM_LENGTH默认大小
        ///  $head['DATA_TYPE']= DATA_TYPE类型
        ///  $head['COLUMN_TYPE']=  COLUMN_TYPE详细类型
        /// </summary>
        public Dictionary<string, string> GetHead(string tableName, string refarm = "kn", bool isAll = false)
        {  //获取表结构
            // The table list goes through EvnovexIo.CsvAddQuote with a single quote and is used
            // both in the IN list and in field(). Columns therefore come out grouped in the order
            // the tables were given, then by position.
            tableName = EvnovexIo.CsvAddQuote(tableName, "'");
            Dictionary<string, string> head = new Dictionary<string, string>();
            // An unset refarm falls back to "kn". refarm picks the value stored per column: kn the
            // note, kl the maximum length, ks DATA_TYPE, kt and kd COLUMN_TYPE, k- an empty
            // string, and anything else the note.
            if (!EvnovexSys.EvnovexBool(refarm)) refarm = "kn";
            string dbName1 = ConnSTR.Database;
            string sql = "select * from information_schema.COLUMNS where table_schema = '" + EscapeValue(dbName1) +"' and table_name  in (" + tableName + ") order by field(table_name, " + tableName + "), ORDINAL_POSITION";
            var rows1 = SqlRows(sql);
            foreach (Dictionary<string, string> row in rows1)
            {
                string COLUMN_NAME = row["COLUMN_NAME"];
                string COLUMN_COMMENT = row["COLUMN_COMMENT"];
                string CHARACTER_MAXIMUM_LENGTH = row["CHARACTER_MAXIMUM_LENGTH"];
                string DATA_TYPE = row["DATA_TYPE"];
                string COLUMN_TYPE = row["COLUMN_TYPE"];
                string DATA_TYPE_NOLENGTH = row["COLUMN_TYPE"];
                // A note starting with ; hides the column unless isAll is true. With isAll the ;
                // is removed and the rest kept; for example, ";Secret:x" ends as "Secret" after
                // the trim below.
                if (EvnovexPhp.substr(COLUMN_COMMENT, 0, 1) == ";")
                { //以分号开头的会隐藏掉
                    COLUMN_COMMENT = COLUMN_COMMENT.Substring(1);
                    if (!isAll)
                    {
                        continue;
                    }
                }
                var mxx = EvnovexPhp.arr_match("/^(.+?)[:;=#]+/", COLUMN_COMMENT);
                if(mxx!=null)
                {
                    COLUMN_COMMENT = mxx[1];
                }
                //截取掉分号后面的
                string var = "";
                switch (refarm)
                {
                    case "kn":
                        var = COLUMN_COMMENT;
                        break;
                    case "kl":
                        var = CHARACTER_MAXIMUM_LENGTH;
                        break; // 长度
                    case "ks":
                        var = DATA_TYPE;
                        break;
                    case "kt":
                        var = COLUMN_TYPE;
                        break;
                    case "kd":
                        var = DATA_TYPE_NOLENGTH;
                        break;
                    case "k-":
                        var = "";
                        break;
                    default:
                        var = COLUMN_COMMENT;
                        break;
                }
                // The column name is the key. When several tables share a column, the first table
                // in the list wins.
                head.TryAdd(COLUMN_NAME, var);
            }
            return head;
        }
        /// <summary>
        /// 将当前的列变成gbk格式方便PHP导出表结构
        /// </summary>
        /// <returns></returns>
        public void ToGbk()
        {
            // Changes the character set of the DbConn session until ToUtf8 is called or DbConnect
            // sets utf8 again.
            SqlExe("set names gbk");
        }
        /// <summary>
        /// 将当前的列变成utf8格式
        /// </summary>
        /// <returns></returns>
        public void ToUtf8()
        {
            SqlExe("set names utf8");
        }
        /// <summary>
        /// Returns null when the table is absent or has no recorded update time, since SqlCol maps
        /// both to null.
        /// </summary>
        public string GetTabUpdatetime(string tableName, string dbName = null)
        { //获取本表更新时间
            if (dbName == null) dbName = ConnSTR.Database;
            string sql = "select DATE_FORMAT(update_time,'%Y-%m-%d %H:%i:%s') from  information_schema.tables where table_schema = '" + EscapeValue(dbName) + "'" + " and table_name = '" + EscapeValue(tableName) + "' ";
            string row = SqlCol(sql);
            return row;
        }
        /// <summary>
        /// TABLE_ROWS as text from information_schema, or null when the table is not found.
        /// </summary>
        public string GetTabRowSum(string tableName, string dbName = null)
        {
            if (dbName == null) dbName = ConnSTR.Database;
            string sql = "select TABLE_ROWS from  information_schema.tables where table_schema = '" + EscapeValue(dbName) + "' and table_name = '" + EscapeValue(tableName) + "'";
            string row = SqlCol(sql);
            return row;
        }
        /// <summary>
        /// 返回主键列表, 自增主键前加@
        /// </summary>
        public string[] GetMainKeys(string tableName, string dbName = null)
        {  //返回主键 数组　　
            // Defaults to the connected database. A table without a primary key gives an empty
            // array.
            if (dbName == null) dbName = ConnSTR.Database;
            string sql = "select  information_schema.columns.COLUMN_NAME as name,information_schema.columns.EXTRA as extra  from information_schema.columns where table_schema = '" + EscapeValue(dbName) +
                         "'  and table_name = '" + EscapeValue(tableName) + "' and information_schema.columns.COLUMN_KEY = 'PRI' ";
            Dictionary<string, string>[] ls = SqlRows(sql);
            List<string> ret = new List<string>();
            foreach (Dictionary<string, string> row in ls)
            {
                string auto = row["extra"];
                // For example, an auto-increment id and a plain code give "@id" and "code";
                // SqlUpsert strips the marker from the first key.
                if (auto == "auto_increment") row["name"] = "@" + row["name"];  //增加一个特殊符号
                ret.Add(row["name"]);
            }
            return ret.ToArray();
        }

        /// <summary>
        /// 返回列表中是否存在此列
        /// </summary>
        public bool ExistsCol(string tableName, string colName)
        {
            // Uses GetHead without isAll, so a column hidden by a ; note reports false even though
            // it exists.
            Dictionary<string, string> lst = GetHead(tableName, "kn");

            return lst.ContainsKey(colName);
        }

        /// <summary>
        /// Maps each non-primary index to its columns in index order; for example, index ix on (a,
        /// b) gives ix → [a, b]. A table with no such index gives an empty dictionary.
        /// </summary>
        public Dictionary<string, List<string>> GetIdxLists(string tableName, string dbName = null)
        {
            if (dbName == null) dbName = ConnSTR.Database;
            Dictionary<string, List<string>> ret = new Dictionary<string, List<string>>();
            string sql = "select * from  information_schema.statistics where table_schema = '" + EscapeValue(dbName) + "' and table_name = '" + EscapeValue(tableName) + "' and index_name<>'PRIMARY' " +
                        "ORDER by index_name , seq_in_index ";
            Dictionary<string, string>[] ls = SqlRows(sql);
            foreach (Dictionary<string, string> row in ls)
            {
                string key = row["INDEX_NAME"];
                if (!ret.ContainsKey(key))
                {
                    ret.Add(key, new List<string>());
                }
                var lst = ret[key];
                lst.Add(row["COLUMN_NAME"]);
            }            
             return ret;
        }
        /// <summary>
        ///  从select语句中提取出 表名与字段名
        ///  sql:select 语句
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, List<string>> SelectParse(string sql)
        {
            // Returns "tabnames" and "fdnames", or null when the text has no select ... from
            // shape.
            List<string> tbs = new List<string>();
            List<string> fds = new List<string>();
            //　提取 from 后面的［表格名 ＋ 子select语句名］
            var rs = EvnovexPhp.arr_match("/select\\s+(.+)\\s+from\\s+(.+?)\\s*(?:\\b(?:where|limit|order|group)\\b|$)/is", sql);
            if (rs == null) return null;
            string a1 = rs[2].Trim();
            var a2 = EvnovexIo.ListArr(a1);
            foreach (string itm in a2)
            {
                string itm1 = itm.Trim(); //去掉多读字符
                itm1 = itm1.Trim();
                // "t as x" is recorded as t; names without "as" are kept as written.
                var xs0 = EvnovexPhp.arr_match("/^(.+?)\\s+as\\s+/i", itm1);
                if (xs0 != null)
                {
                    tbs.Add(xs0[1]);
                }
                else
                {
                    tbs.Add(itm1);
                }
            }
            string fd_strs = rs[1].Trim();
            // Without an aliased subquery in the select list, the statement is matched again
            // lazily so the first from ends the field list. For example, "select a from t where b
            // in (select c from u)" then gives field list a.
            if (!EvnovexPhp.preg_match(@"/\(\s*select\s.+\sas\s/is", fd_strs))
            {   //不存在子sql语句中  否则截获所有的子sql语句提取表名  类似 (select * from uuu as u where u.id=x.id)
                //再次提取最靠近前的 select词组　
                rs = EvnovexPhp.arr_match("/select\\s+(.+?)\\s+from\\s+(.+?)\\s*(?:\\b(?:where|limit|order|group)\\b|$)/is", sql);
                if (rs != null)
                {
                    fd_strs = rs[1].Trim(); //去掉多读字符　
                }
            }
            //下面正式提取字段
            //提取出子查询运行sql中的表格名
            var res = EvnovexPhp.preg_match_all("/\\((.+?)\\)/is", fd_strs, true);
            if (res != null)
            {
                foreach (string it in res[1])
                {
                    var ars = EvnovexPhp.arr_match("/select\\s+(.+?)\\s+from\\s(.+?)\\s+/is", it);
                    if (ars != null)
                    {
                        string it1 = ars[2].Trim();
                        if (!tbs.Contains(it1)) tbs.Add(it1);
                    }
                }
                fd_strs = EvnovexPhp.preg_replace("/\\((.+?)\\)/is", "", fd_strs);
            }
            string itm0 = fd_strs.Trim();
            string dbName1 = ConnSTR.Database;
            // For select *, the field names come from information_schema for all listed tables in
            // the current database, ordered by table name then position. A name shared by two
            // tables appears twice.
            if (itm0 == "*")
            {
                string tbs_in = "'" + string.Join("','", Array.ConvertAll(tbs.ToArray(), EscapeValue)) + "'";
                string sql0 = "select * from information_schema.COLUMNS where table_schema = '" + EscapeValue(dbName1) + "' and table_name in (" + tbs_in + ") order by table_name,ORDINAL_POSITION";
                var rows1 = SqlRows(sql0);
                foreach (var rw in rows1)
                {
                    fds.Add(rw["COLUMN_NAME"]);
                }
            }
            else
            {
                var a3 = EvnovexIo.ListArr(itm0);
                foreach (string itm in a3)
                {
                    string itm1 = itm.Trim();
                    // An "as alias" part replaces the item with the alias; other items, such as
                    // t.a, are kept as written.
                    var vs0 = EvnovexPhp.arr_match("/as\\s+([^\\s]+)\\s*/is", itm1);
                    if (vs0 != null)
                        itm1 = vs0[1].Trim();
                    fds.Add(itm1.Trim());
                }
            }
            // Table names are returned in alphabetical order, not in query order.
            tbs.Sort();
            Dictionary<string, List<string>> retArr = new Dictionary<string, List<string>>();
            retArr.Add("tabnames", tbs);
            retArr.Add("fdnames", fds);
            return retArr;
        }
        /// <summary>
        /// The next AUTO_INCREMENT value as text, or null if the table is not found.
        /// </summary>
        public string GetAutoKey(string tabName)
        {
            string dbName = ConnSTR.Database;
            string sql = "select AUTO_INCREMENT from  information_schema.tables where table_schema = '" + EscapeValue(dbName) + "' and table_name = '" + EscapeValue(tabName) + @"' ";
            return SqlCol(sql);
        }
        /// <summary>
        /// 获取当前插入的最后ID
        /// </summary>
        /// <returns></returns>
        public string GetNowAutoKey()
        {
            // LAST_INSERT_ID is per session, so this is the last auto id generated on DbConn.
            return SqlCol("SELECT  LAST_INSERT_ID()");
        }
        /// <summary>
        /// 得到当前的记录文件名称
        /// </summary>
        /// <returns></returns>
        public string GetLogFile(bool isError = false)
        {
            // For example, on Unix the error log is /var/gardetix_cs/mysql/mysqllog.err, with
            // mysqllog.txt in the same folder.
            string lf = "";
            if (EvnovexSys.OsIsUnix())
            {
                lf = UnixPathLog + "/mysqllog.";
            }
            else
            {
                lf = WinPathLog + "\\mysqllog.";
            }
            if (isError)
            {
                lf += "err";
            }
            else
            {
                lf += "txt";
            }
            return lf;
        }
        public void ToLog(string mess)
        {
            string lfile = GetLogFile();
            // DEBUG is passed to WriteLogFile together with the message.
            EvnovexIo.WriteLogFile(lfile, mess, this.DEBUG);
        }
        public void ToErr(string mess)
        {
             string lfile = GetLogFile(true);
             EvnovexIo.WriteLogFile(lfile, mess, this.DEBUG);
             // Throws after logging, so every caller that reports through ToErr ends with this
             // exception.
             throw new Exception(mess);
        }
    }
}
