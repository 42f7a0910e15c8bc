/*
 * Wraps one Microsoft.Data.Sqlite connection with SQL helpers that build their text by string
 * joining and return values as strings, string dictionaries or an XML document. It also keeps
 * three note tables, _tab, _row and _col, that describe tables, rows and columns. Every command
 * runs on DbConn and joins the transaction that DbBegin stored in DbTran, until DbCommit,
 * DbRollBack or DbEnd clears it. Query helpers reset NowRowsCount and NowColsCount and then set
 * them from what they read. Schema helpers read CREATE text from sqlite_master, reformat it with
 * FormatCreateTabSql and pick out keys, types and defaults with regular expressions; SqlUpsert,
 * GetHead and SqlMxml are built on them.
 */
using System;
using System.IO;
using System.Data;
using System.Collections;
using System.Collections.Generic;

using Microsoft.Data.Sqlite;


namespace GardeTix
{
	/// <summary>
	/// Dispose only closes DbConn, so a using block around an instance closes the connection but
	/// does nothing with a transaction object held in DbTran.
	/// </summary>
	public class EvnovexSqlite : IDisposable
	{
		/// <summary>
		/// Passed on to every log write made by ToLog and ToErr.
		/// </summary>
		public bool DEBUG = false;
		/// <summary>
		/// Rows seen by the last helper: the changed count for SqlExe, 1 for a found SqlCol or
		/// SqlRow, the array length for SqlRows, and 0 after SqlRowExists.
		/// </summary>
		public long NowRowsCount = 0;
		/// <summary>
		/// Width of the last result: 1 for SqlCol, otherwise reader.FieldCount from the first row;
		/// SqlEachCB sets it only while it is 0, so a direct call keeps any earlier non-zero value.
		/// </summary>
		public int NowColsCount = 0;
		/// <summary>
		/// Folder used by GetLogFile on Windows.
		/// </summary>
		public string WinPathLog = @"D:\gardetix_cs\sqlite";
		/// <summary>
		/// Folder used by GetLogFile on Unix.
		/// </summary>
		public string UnixPathLog = "/var/gardetix_cs/sqlite";
		/// <summary>
		/// Set by DbConnect to the Data Source value, for example ":memory:" when the constructor
		/// got null.
		/// </summary>
		public string DbFile = "";
		public SqliteConnection DbConn = null;
		// DbBegin 开启的事务, 本类的命令都要带上它; 提交/回滚/结束后清空
		SqliteTransaction DbTran = null;
		
		/// <summary>
		/// With null, a private in-memory database is opened, and it always gets the note tables
		/// because no file of that name exists.
		/// </summary>
		public EvnovexSqlite(string dbFile=null)
		{
			if(dbFile==null)  {
				dbFile = ":memory:";
			}
			bool isExist = false;
			// Checked before connecting, because opening a missing file creates it, and the check
			// would then always succeed and skip the note tables.
			if(File.Exists(dbFile)) isExist = true;
	
			string connString = "Data Source="+dbFile;
			DbConnect(connString);
			if(isExist) return; // 如果库文件己经存在则直接返回
			CreateNoteTab();		
		}
		
				
		
		/// <summary>
		/// 增加注释表， _col _row _tab
		/// 如果己经存在则不增加
		/// </summary>
        public void CreateNoteTab()
        {
			// Each table is checked on its own, so a call completes a partial set and leaves
			// existing tables alone; seed rows are written only in the run that creates their
			// table.
			string sql = "";
			// table 表
			if(!ExistsTable("_tab")) {
				// tabMkeys holds a table's key columns as a comma list, for example
				// 'rowTab,rowKeyk' for _row.
				sql = "CREATE TABLE _tab (tabCode CHAR(20) NOT NULL DEFAULT '', tabName CHAR(50) NOT NULL DEFAULT '', tabMkeys CHAR(40) NOT NULL DEFAULT '', tabUptime CHAR(20) DEFAULT '' NOT NULL, tabNote CHAR(50) NOT NULL DEFAULT '', PRIMARY KEY (tabCode) )";
				SqlExe(sql);
				// 跟自己的原注释表
				sql = "INSERT INTO _tab(tabCode, tabName, tabMkeys, tabUptime, tabNote) VALUES('_col', '列摘要', 'colTab,colCode', '', '')";
				SqlExe(sql);
				sql = "INSERT INTO _tab(tabCode, tabName, tabMkeys, tabUptime, tabNote) VALUES('_row', '行摘要', 'rowTab,rowKeyk', '', '')";
				SqlExe(sql);
				// 表摘要
				sql = "INSERT INTO _tab(tabCode, tabName, tabMkeys, tabUptime, tabNote) VALUES('_tab', '表摘要', 'tabCode', '', '')";
				SqlExe(sql);
			}
			// 数据行的注释
			if(!ExistsTable("_row")) {
				sql = "CREATE TABLE _row (rowTab  CHAR(20) NOT NULL DEFAULT '',rowKeyk  CHAR(20) NOT NULL DEFAULT '',rowKeyv  CHAR(50) NOT NULL DEFAULT '',rowUptime CHAR(20) NOT NULL DEFAULT '',rowNote   CHAR(50) NOT NULL DEFAULT '',PRIMARY KEY (rowTab,rowKeyk))";
				SqlExe(sql);
			}
			// 字段摘要
			if(!ExistsTable("_col")) {
				// colName here is what GetHead("kn") and SqlMxml read as a column's note, keyed by
				// table code and column code.
				sql = "CREATE TABLE _col(colTab CHAR(20) NOT NULL DEFAULT '', colCode CHAR(20) NOT NULL DEFAULT '', colName CHAR(50) NOT NULL DEFAULT '', colUptime CHAR(20) NOT NULL DEFAULT '', colNote CHAR(50)  NOT NULL DEFAULT '', PRIMARY KEY (colTab, colCode))";
				SqlExe(sql);
				// 注释表自己的注释
				sql = "INSERT INTO _col(colTab, colCode, colName, colUptime, colNote) VALUES('_col', 'colTab', '表名', '', '')";
				SqlExe(sql);
				sql = "INSERT INTO _col(colTab, colCode, colName, colUptime, colNote) VALUES('_col', 'colCode', '列名', '', '')";
				SqlExe(sql);
				sql = "INSERT INTO _col(colTab, colCode, colName, colUptime, colNote) VALUES('_col', 'colName', '列全名', '', '')";
				SqlExe(sql);
				sql = "INSERT INTO _col(colTab, colCode, colName, colUptime, colNote) VALUES('_col', 'colUptime', '列更新时间', '', '')";
				SqlExe(sql);
				sql = "INSERT INTO _col(colTab, colCode, colName, colUptime, colNote) VALUES('_col', 'colNote', '备注', '', '')";
				SqlExe(sql);
				sql = "INSERT INTO _col(colTab, colCode, colName, colUptime, colNote) VALUES('_row', 'rowTab', '表名', '', '')";
				SqlExe(sql);
				sql = "INSERT INTO _col(colTab, colCode, colName, colUptime, colNote) VALUES('_row', 'rowKeyk', '主关键字', '', '')";
				SqlExe(sql);
				sql = "INSERT INTO _col(colTab, colCode, colName, colUptime, colNote) VALUES('_row', 'rowKeyv', '主关键字段表', '', '')";
				SqlExe(sql);
				sql = "INSERT INTO _col(colTab, colCode, colName, colUptime, colNote) VALUES('_row', 'rowUptime', '列更新时间', '', '')";
				SqlExe(sql);
				sql = "INSERT INTO _col(colTab, colCode, colName, colUptime, colNote) VALUES('_row', 'rowNote', '备注', '', '')";
				SqlExe(sql);
				sql = "INSERT INTO _col(colTab, colCode, colName, colUptime, colNote) VALUES('_tab', 'tabCode', '表名', '', '')";
				SqlExe(sql);
				sql = "INSERT INTO _col(colTab, colCode, colName, colUptime, colNote) VALUES('_tab', 'tabName', '表全名', '', '')";
				SqlExe(sql);
				sql = "INSERT INTO _col(colTab, colCode, colName, colUptime, colNote) VALUES('_tab', 'tabUptime', '表更新时间', '', '')";
				SqlExe(sql);
				sql = "INSERT INTO _col(colTab, colCode, colName, colUptime, colNote) VALUES('_tab', 'tabNote', '备注', '', '')";
				SqlExe(sql);
			}
		}
		

		
		/// <summary>
		/// 连接sqlite 连接字符串为dbFile=数据库文件
		/// </summary>
		/// <param name="connString"></param>
		/// <returns></returns>
		public SqliteConnection DbConnect(string connString)
		{
			// Closes any connection held before, so calling DbConnect again replaces it.
			Dispose();
			DbConn = null;
			try {
				DbConn = new SqliteConnection(connString);
				DbConn.Open();
			} catch(Exception err) {
				// ToErr logs and then throws, so the lines below run only after a successful open.
				ToErr("打开数据库出错!: "+err.ToString());
			}
			// DbFile gets the text after "Source=" up to the next ';', so "Data
			// Source=a.db;Mode=ReadOnly" gives "a.db".
			string[] match = EvnovexPhp.arr_match(@"/Source=([^;$]+)/", connString);
			this.DbFile = match[1];
			return DbConn;
		}
		
		/// <summary>
		/// 取单值 取得一个字段的值
		/// </summary>
		/// <param name="sql">select语法, 字段名必须要给出合适的as别名不然取不出值</param>
		/// <returns></returns>
		public string SqlCol(string sql)
		{
			// Text that fails this leading-select check goes to ToErr, which throws, so the error
			// never ends in the null return; the other select-only helpers check the same way.
			if(EvnovexPhp.preg_match(@"/^\s*select/!i", sql,null)) {
				ToErr("SqliteCol() 查询必须是select")	;
				return null;
			}
			using (SqliteCommand cmd = new SqliteCommand(sql, DbConn, DbTran))
			{ 
				NowColsCount = 0;
				NowRowsCount = 0;
				// ExecuteScalar gives the first column of the first row; no row and a NULL value
				// both return null and leave both counts at 0.
				Object obj = cmd.ExecuteScalar();
				if(Object.Equals(obj,null) || Object.Equals(obj,DBNull.Value)) {
					return null;
				}
				NowColsCount = 1;
				NowRowsCount = 1;
				string val = obj==null ? "" : obj.ToString();
				return val;
			}
		}
		

		
		/// <summary>
		/// 查询判断记录是否存在
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		public bool SqlRowExists(string sql)
		{
			if(EvnovexPhp.preg_match(@"/^\s*select/!i",sql,null )) {
				ToErr("SqliteTestRow() 查询必须是select");
				return false;
			}
			NowColsCount = 0;
			NowRowsCount = 0;
			using (SqliteCommand cmd = new SqliteCommand(sql, DbConn, DbTran))
			{ 
				using (SqliteDataReader reader = cmd.ExecuteReader())
				{  
					// Only whether a row exists is tested; no row is read and both counts stay 0.
					if(reader.HasRows) return true;
					return false;
				}
							
			}
		}
		
		/// <summary>
		/// 增加, 修改, 删除的执行过程
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		public int SqlExe(string sql)
		{
			NowColsCount = 0;
			NowRowsCount = 0;
			using (SqliteCommand   cmd = new SqliteCommand(       sql,       DbConn, DbTran))
			{   
         		// Runs any statement with no select check, including the CREATE and INSERT text
         		// from CreateNoteTab; the changed-row count is both stored and returned.
         		int num =  cmd.ExecuteNonQuery();   
         		NowRowsCount = num;
         		
         		return num;    
    		}			
		}

		/// <summary>
		/// 逐行处理
		/// </summary>
		/// <param name="sql"></param>
		/// <param name="cb">返回false则终止循环, 如果没尽头返回true, 如果尽头返回false</param>
		public void SqlEachCB(string sql, Predicate<SqliteDataReader> cb ) {
			if(  EvnovexPhp.preg_match(@"/^\s*select/!i",sql,null) ) {
				ToErr("SqliteEachCB() 查询必须是select")	;
				return;
			}
			using (SqliteCommand cmd = new SqliteCommand(sql, DbConn, DbTran))
			{   
              bool IsReturn;
              
				using (SqliteDataReader reader = cmd.ExecuteReader())
				{  
					
					// Rows are read one at a time; when cb returns false the loop stops before the
					// next Read, and leaving the using blocks disposes the reader and the command
					// either way.
					while(reader.Read()) {
						
						if(this.NowColsCount==0) {
							this.NowColsCount = reader.FieldCount;
						}                  
						IsReturn = cb(reader);
						
						if(!IsReturn) return;
					}
				}       
			}
		}

		
		/// <summary>
		/// 返回关键数组 
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		public Dictionary<string,string> SqlRow(string sql)
		{
			if(EvnovexPhp.preg_match(@"/^\s*select/!i", sql,null)) {
				ToErr("SqliteRow() 查询必须是select");
				return null;
			}
			this.NowColsCount = 0;
			this.NowRowsCount = 0;
			Dictionary<string,string> arr = null;
			
			// The callback fills a dictionary from the first row and returns false, so only that
			// row is read; with no rows, arr stays null.
			SqlEachCB(sql, (SqliteDataReader reader) => 
			{
				arr = new Dictionary<string, string>();
					
				if(this.NowColsCount==0)  this.NowColsCount = reader.FieldCount;
			
				for(int i=0;i<this.NowColsCount;i++) {
					string k = reader.GetName(i);
					// A NULL column gives DBNull, whose ToString is empty, so NULL and '' both
					// come back as "".
					Object obj = reader.GetValue(i);		
					string v = obj==null ? "": obj.ToString();
					// Where two result columns share a name (for example from a join without
					// aliases), the first one is kept.
					arr.TryAdd(k, v);
				}  
				NowRowsCount = 1;
				return false;
			} );

			return arr;
		}


		

		/// <summary>
		///  返回可能是一组的字符串数组
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		public Dictionary<string,string>[] SqlRows(string sql)
		{
			if(EvnovexPhp.preg_match(@"/^\s*select/!i", sql,null)) {
				ToErr("SqliteRows() 查询必须是select");
				return null;
			}
			this.NowColsCount = 0;
			this.NowRowsCount = 0;
			List<Dictionary<string,string>> ls = new List<Dictionary<string, string>>();
			// The callback returns true for every row, so all rows are collected in query order.
			SqlEachCB(sql, (SqliteDataReader reader) => 
			{
				Dictionary<string,string> arr = new Dictionary<string,string>();

				if(NowColsCount==0)  NowColsCount = reader.FieldCount;

				for(int i=0;i<NowColsCount;i++) {
					string k = reader.GetName(i);
					Object obj = reader.GetValue(i);
					string v = obj==null ? "" : obj.ToString();
					arr.TryAdd(k, v); // 同名列(如联表)取第一个
				}			
				
				ls.Add(arr);
				return true;
			} );	
			// No rows gives an empty array, not null.
			NowRowsCount = ls.Count;
			return ls.ToArray();
		}


		
		public void Dispose()
		{
			// DbConnect calls this first to drop an earlier connection; DbTran is not touched.
			if(DbConn!=null) DbConn.Close();
			DbConn = null;
		}
		
		/// <summary>
		/// 取log日志文件名
		/// 
		/// </summary>
		/// <param name="isError"></param>
		/// <returns></returns>
		public string GetLogFile(bool isError=false )
		{
			string path = "";
			// The result is the folder plus "/sqlitelog.err" for errors or "/sqlitelog.txt"
			// otherwise, with a backslash on Windows.
			if(EvnovexSys.OsIsUnix()) {
				path = this.UnixPathLog+"/sqlitelog.";
			} else {
				path = this.WinPathLog+ @"\sqlitelog.";
			}
			
			if(isError) {
				path += "err";
			} else {
				path += "txt";
			}
			return path;
		}
		
		/// <summary>
		/// 写入一条调试日志
		/// </summary>
		/// <param name="mess"></param>
		public void ToLog(string mess)
		{
			string path = GetLogFile();
			EvnovexIo.WriteLogFile(path, mess, DEBUG, 2000);
		}
		
		/// <summary>
		/// 写入一条错误日志
		/// </summary>
		/// <param name="mess"></param>
		public void ToErr(string mess)
		{
			string path = GetLogFile(true);
			EvnovexIo.WriteLogFile(path, mess, DEBUG, 2000);
			// Throws after logging, so any code after a ToErr call is reached only if the caller
			// catches the exception.
			Exception err = new Exception(mess);
			throw err;
		}
		
		/// <summary>
		/// 返回何Csqlite
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		public EvnovexSqliteEach SqlEach(string sql)
		{
			if(EvnovexPhp.preg_match(@"/^\s*select/!i",sql,null)) {
				ToErr("SqliteEach() 查询必须是select");
				return null;
			}
			if(EvnovexPhp.preg_match(@"/^\s*select/!i",sql,null)) return null;
			NowColsCount = 0;
			NowRowsCount = 0;
			// No query runs here. It runs each time the returned object is enumerated, using
			// DbTran as it is at this moment, and this instance's counts stay 0.
			return new EvnovexSqliteEach(DbConn,sql,DbTran);
			
		}
		
		/// <summary>
		/// Has a public GetEnumerator, so foreach can walk it without an interface; each walk opens
		/// a new command and reader on the shared connection.
		/// </summary>
		public class EvnovexSqliteEach
		{
			SqliteConnection DbConn;
			SqliteTransaction DbTran;
			string Sql;
			/// <summary>
			/// Column count of the row last yielded; kept apart from the outer instance's
			/// NowColsCount.
			/// </summary>
			public long NowColsCount = 0;
			
			public EvnovexSqliteEach(SqliteConnection dbConn, string sql, SqliteTransaction tran = null) {
				Sql = sql;
				DbTran = tran;
				DbConn = dbConn;
			}

			/// <summary>
			/// An iterator: the command runs at the first MoveNext. Ending or breaking a foreach
			/// disposes the enumerator, which closes the reader and the command, so the connection
			/// has to stay open until the walk is over.
			/// </summary>
			public  IEnumerator<Dictionary<string,string>> GetEnumerator()
			{
				using (SqliteCommand cmd = new SqliteCommand(Sql, DbConn, DbTran))
				{ 
					using (SqliteDataReader reader = cmd.ExecuteReader())
					{ 
						while(reader.Read()) {
							Dictionary<string,string> arr = new Dictionary<string,string>();
							NowColsCount = reader.FieldCount;
							for(int i=0;i<NowColsCount;i++) {
								string k = reader.GetName(i);
								Object obj = reader.GetValue(i);	
								string v = obj==null ? "" : obj.ToString();
								arr.TryAdd(k, v); // 同名列(如联表)取第一个
							}  
							yield return arr;
						}
					}
				}
			}			
		}
		
		/// <summary>
		/// 启用事务 Ok
		/// </summary>
		/// <returns></returns>
		public SqliteTransaction DbBegin()
		{
			
			// Storing it in DbTran makes every later command of this class join it. The caller
			// then passes the returned object to DbCommit or DbRollBack, and to DbEnd to dispose
			// it.
			return DbTran = DbConn.BeginTransaction();
		}
		
		/// <summary>
		/// 结束事务
		/// </summary>
		/// <param name="tran"></param>
		public void DbEnd(SqliteTransaction tran)
		{
			// Setting tran to null changes only the local parameter; the caller's variable still
			// refers to the disposed object.
			tran.Dispose();
			tran = null;
			DbTran = null;
		}
		
		/// <summary>
		/// 事务提交
		/// </summary>
		/// <param name="tran"></param>
		public void DbCommit(SqliteTransaction tran)
		{
			// Clears DbTran after the commit so later commands run outside the transaction; the
			// object itself is not disposed here.
			tran.Commit();
			DbTran = null;
		}
		
		/// <summary>
		/// 事务回滚
		/// </summary>
		/// <param name="tran"></param>
		public void DbRollBack(SqliteTransaction tran)
		{
			// As with commit, DbTran is cleared but the object is left for DbEnd to dispose.
			tran.Rollback();
			DbTran = null;
		}

		
		/// <summary>
		/// 取得最后一次插入的自动增量值 OK
		/// </summary>
		/// <returns></returns>
		public string? GetNowAutoKey()
		{
			// last_insert_rowid is per connection, so this is the rowid of the latest insert on
			// DbConn; SQLite gives 0 when there was none, which comes back as "0".
			return this.SqlCol("SELECT last_insert_rowid()");
		}
		
		
		/// <summary>
		/// 取得表中的所有键主键字段 Ok
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		public string[] GetMainKeys(string tableName) {
			List<string> karr = new List<string>();

			string sql = this.SqlCol("select sql from sqlite_master where name='"+tableName?.Replace("'", "''")+"' and type = 'table'");
			sql = EvnovexDb.FormatCreateTabSql(sql)	;
			// First looks for a table-level "PRIMARY KEY (a,b)" clause, then for a column line
			// (one per line, as FormatCreateTabSql lays it out) holding PRIMARY KEY without
			// AUTOINCREMENT.
			string[]? match = EvnovexPhp.arr_match(@"/PRIMARY\sKEY\s*\((.+?)\)/is",sql );
			if(match == null) {
				match = EvnovexPhp.arr_match(@"/^[ \t]+(.+?)[ \t].*PRIMARY[ \t]+KEY(?!.*AUTOINCREMENT)/im", sql);
			}
			
			// For example, "PRIMARY KEY (rowTab,rowKeyk)" gives rowTab and rowKeyk, while a line
			// "id INTEGER PRIMARY KEY AUTOINCREMENT" fails both patterns above and gives "@id".
			if(match!=null) {
				sql = EvnovexIo.TrimYH(match[1]);
				karr = EvnovexIo.Csv2List(sql,',','"');
			} else {
				match = EvnovexPhp.arr_match(@"/^\s+(.+?)\s+INTEGER\s+PRIMARY\s+KEY\s+AUTOINCREMENT/im",sql);
				if(match!=null) {
					sql = EvnovexIo.TrimYH(match[1]);
					// The '@' goes before the whole text, so only the first key carries it;
					// SqlUpsert reads it as the mark of a key it may fill itself.
					karr = EvnovexIo.Csv2List("@"+sql,',','"');
				}
			}
			// When no key is found, the array is empty.
			return karr.ToArray();
			
		}
		
		
		
		
		/// <summary>
		///  更新或插入操作，如果是插入则返回插入条数为1
		///  主键字段的格式 sc:s01,c01:2
		///  如果主关键字的字母前有个@符号，如果指定的键值在数据库中则执行更新命令如果数据库中没有则会自动取最大使用值+1会产生一条新记录
		///  如果修改的值跟原值一样不认为是成功
		/// </summary>
		/// <param name="tabName">表名</param>
		/// <param name="fdArr">字段数组</param>

		public int SqlUpsert(string tabName, IEnumerable fdArr)
		{
			Dictionary<string,string> arr = new Dictionary<string,string>();
			
			// A string is a comma list of key:value or key=value items, split at the first ':' or
			// '='. For example, "tabCode=_x,tabName=X" gives tabCode and tabName; an item holding
			// a comma needs '"' quoting, and a repeated key makes Add throw.
			if(fdArr is string) {
				List<string> ls = EvnovexIo.Csv2List(fdArr.ToString(),',','"');
				foreach(string it in ls) {
					string[] match = EvnovexPhp.arr_match(@"/^(.+?)[:=](.*)$/", it);
					string k = match[1];
					string v = EvnovexIo.TrimYH(match[2]) ;
					arr.Add(k,v);
				}
			} else if((arr = fdArr as Dictionary<string,string>)==null) {
				return 0;
			}
			
			
			string[] kstrs = GetMainKeys(tabName);
			// A table without a key makes ToErr throw.
			if(kstrs==null || kstrs.Length==0) {
				ToErr("upset()主关键字缺失");
				return 0;
			}
			

			
			bool isNewKey = false;
			// For an AUTOINCREMENT key missing from the input, the value is max+1, or 1 for an
			// empty table (max 41 gives 42), and isNewKey forces an insert.
			if(kstrs[0].StartsWith("@")) {
				// 如果是自动增量主键则需要处理
				kstrs[0] = kstrs[0].Substring(1);
				string kstr = kstrs[0];
				
				if(!arr.ContainsKey(kstr)) {
					string kmax = this.SqlCol("select max("+QuoteIdent(kstr)+") from "+QuoteIdent(tabName));
					int kval = 1;
					if(!String.IsNullOrEmpty(kmax)) {
						kval = int.Parse(kmax);
						kval++;
					}
					arr[kstr] = kval.ToString();
					isNewKey = true;
				}	
			}		
			
	
			string is_update = "";
			string a_kv = "";
			// Every key column must be in the input; the condition becomes, for example, "colTab"
			// = '_col' and "colCode" = 'colTab'.
			foreach(string v in kstrs) {
				if(!arr.ContainsKey(v)) {
					ToErr("upsert()主关键字数组出错!");
					return 0;
				}
				a_kv = a_kv + is_update + QuoteIdent(v) + " = '"+ arr[v]?.Replace("'", "''")+"'";
				is_update = " and ";
			}

			int rtype = 0;
			if(String.IsNullOrEmpty(a_kv)) return 0;
			string where = " where "+a_kv;
			string sql = "select count(*) from "+QuoteIdent(tabName)+" "+where;
			// More than one matching row returns 0 and writes nothing. One matching row updates
			// (-1) unless the key was generated here, and none inserts (+1). The return value is
			// this -1 or +1, not SqlExe's count.
			rtype = int.Parse(this.SqlCol(sql));
			if(rtype>1) return 0;
			if(rtype==1 && !isNewKey) {
				rtype = -1;	// 更改 (自动生成的主键只插入, 不去改已有的记录)
			} else {
				rtype = +1; // 插入
			}
			
			string col_list = "";
			string val_list = "";
			string comma = "";
			if(rtype>0) {
				// 插入
				foreach(KeyValuePair<string,string> item in arr) {
					var k = item.Key;
					var v = item.Value.Replace(@"'", @"''");
					col_list = col_list + comma + QuoteIdent(k);
					val_list = val_list + comma + "'"+v+"'";
					comma = ",";
				}
				sql = "insert into "+QuoteIdent(tabName)+"("+col_list+") values("+val_list+")  ";
			} else {
				// The update sets every given field to its given value, key columns included.
				foreach(KeyValuePair<string,string> it in arr) {
					var k = it.Key;
					var v = it.Value.Replace(@"'", @"''");
					col_list = col_list + comma + QuoteIdent(k)+"='"+v+"'";
					comma = ",";
				}
				sql = "update "+QuoteIdent(tabName)+" set " + col_list+" "+where;
			}
		
			SqlExe(sql);
			return rtype;


		}
		
		private static string QuoteIdent(string name)
		{
			// Trims the name, doubles any inner double quote and wraps it in double quotes, so
			// my"col becomes "my""col"; null gives "".
			return "\"" + (name ?? "").Trim().Replace("\"", "\"\"") + "\"";
		}
		
		
		/// <summary>
		/// 取表头一维数组
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		public Dictionary<string,string> GetHead(string tableName, string refarm="kt") 
		{ 
			// refarm picks what each column maps to: "kl" length, "kn" the _col name, "k-" empty,
			// "ks" the base type, "kd" the default, and "kt" or any other code the type text.
			Dictionary<string,string> headArr = new Dictionary<string,string>();
			// tableName may be a comma list: every listed table's columns come back, a name that
			// two tables share from the first of them.
			if(tableName.Contains(",")) {
				foreach(string tab in EvnovexIo.Csv2List(tableName)) {
					foreach(KeyValuePair<string,string> item in GetHead(tab.Trim(), refarm)) headArr.TryAdd(item.Key, item.Value);
				}
				return headArr;
			}
			tableName = EvnovexIo.CsvAddQuote(tableName,"'");
			string sql = this.SqlCol("select sql from sqlite_master where name in ("+tableName+") and type = 'table'");	
			// A missing table makes ToErr throw.
			if(sql==null) {
				ToErr("GetHeah()错误, "+tableName+"不存在");
				return null;
			}
			sql = EvnovexDb.FormatCreateTabSql(sql);
			// Takes the column name and type from each indented line of the formatted CREATE sql,
			// first with quoted names and then with bare ones; a table constraint line is no column.
			string[][] match2 = EvnovexPhp.preg_match_all(@"/^[ \t]+""(.+?)""[ \t]+(.+?)(?:[ \t]|,?$)/m", sql, true);
			
			if(match2==null) {
				match2 = EvnovexPhp.preg_match_all(@"/^[ \t]+(?!(?:PRIMARY|UNIQUE|CHECK|FOREIGN|CONSTRAINT)\s)(\S+?)[ \t]+(.+?)(?:[ \t]|,?$)/im", sql, true);
			}			
			// match2[1] holds the names and match2[2] the type text, in column order; for example,
			// a line "  tabCode CHAR(20) NOT NULL ..." gives tabCode and CHAR(20).
			string[] karr = match2[1];
			string[] varr = match2[2];

			for(int k=0;k<karr.Length;k++) {
				switch(refarm) {
				case "kl": // 长度
					string v1 = "";
					// Digits and commas of the type: CHAR(20) gives 20, DECIMAL(10,2) gives 10,2,
					// and INTEGER gives "".
					string[]?  arr1 = EvnovexPhp.arr_match(@"/([\d,]+)/", varr[k]);
					if(arr1!=null) v1 = arr1[1];
					headArr.Add(karr[k], v1);
					break;
				case "kn": // 名称
					string v2 = "";
					string k2 = karr[k];
					if(ExistsTable("_col")) {
						// Stays empty when _col is missing or has no row for this column.
						v2 = this.SqlCol("select colName from _col where colCode='"+k2?.Replace("'", "''")+"' and colTab in ("+tableName+")") ?? "";
					}
					headArr.Add(k2, v2);
					break;
				case "k-": // 无对应
					headArr.Add(karr[k], "");
					break;
				case "ks": // 字符类型如:character
					string v3 = "";
					// The text before '(': CHAR(20) gives CHAR, and INTEGER stays INTEGER.
					string[]? arr3 = EvnovexPhp.arr_match(@"/(.+?)(?:\(|$)/",varr[k]);
					if(arr3!=null) v3 = arr3[1];
					headArr.Add(karr[k], v3);
					break;
				case "kd": // 默认值				
					string k4 = karr[k];
					// k4 goes into the pattern as-is, so regex characters in a column name change
					// what it matches. The name may be quoted or bare, the default quoted or not.
					string[]? arr4 = EvnovexPhp.arr_match(@"/^[ \t]+""?" + k4 +@"""?[ \t].*DEFAULT\s+(?:'(.*?)'|([^\s,]+))/im", sql);
					string v4 = "";
					// Only one of the two alternatives can match, so joining both groups gives
					// that one: DEFAULT '' gives "" and "DEFAULT 5," gives 5.
					if(arr4!=null) v4 = arr4[1] + arr4[2];
					headArr.Add(k4, v4);
					break;
				default:
					headArr.Add(karr[k], varr[k]);
					break;
				}
			}
			return headArr;
		}
		
		
		/// <summary>
		/// 返回mxml数据集 ok
		/// </summary>
		/// <param name="sql"></param>
		/// <param name="noteArr"></param>
		/// <param name="viewFdList"></param>
		/// <param name="editFdList"></param>
		/// <returns></returns>
		public string SqlMxml(string sql, Dictionary<string,string> noteArr=null, IEnumerable viewFdList=null,IEnumerable editFdList=null)
		{
			if( EvnovexPhp.preg_match(@"/^\s*select/!i", sql,null)) {
				ToErr("SqliteMxml() 查询必须是select")	;
				return null;
			}
			
			List<string> viewFdNameList = null;
			List<string> editFdNameList = null;
			
			if(viewFdList!=null) {
				// A string list is split by ListArr. A given view list limits select="1" to the
				// fields it names, and an edit list marks edit="1" the same way.
				if(viewFdList is string) viewFdList = EvnovexIo.ListArr(viewFdList);
				viewFdNameList = new List<string>();
				foreach(object item in viewFdList) viewFdNameList.Add( item.ToString());
			}
			
			if(editFdList!=null) {
				
				if(editFdList is string) editFdList = EvnovexIo.ListArr(editFdList);
				editFdNameList=new List<string>();
				foreach(object item in editFdList) editFdNameList.Add( item.ToString());
			}
			
			Dictionary<string,string> allFdArr = new Dictionary<string,string>();  // 所有的字段名
			
			// Field and table names come from parsing the sql text, not from the reader, so the
			// head follows what SelectParse finds.
			Dictionary<string,List<string>> selectArr = this.SelectParse(sql);
			List<string> allFdNameList = selectArr["fdnames"];
			List<string> allTabNameList = selectArr["tabnames"];
			string tcode = EvnovexIo.ListArr(allTabNameList); 
			// defArr maps each column of all listed tables to its _col name; tcode is the
			// comma-joined table list.
			Dictionary<string,string> defArr = this.GetHead(tcode, "kn");

			string allTabCodes = "'"+tcode.Replace(",","','")+"'";
	
			string sqlxml = @"<?xml version=""1.0"" encoding=""utf-8""?>"+"\n";
			sqlxml +=	@"<root>"+"\n"+
						@"  <tabinfo tcode="""+tcode+@""">"+"\n";

			foreach(string tabname in allTabNameList) {
				Dictionary<string,string> arr = this.GetHead(tabname);
				foreach(KeyValuePair<string,string> item in arr) {
					allFdArr.TryAdd(item.Key, item.Value); // 同名列取第一个表的
				}
				string tname = "";
				// tname stays empty when _tab is missing.
				if(ExistsTable("_tab")) tname = this.SqlCol("select tabName from _tab where tabCode='"+tabname?.Replace("'", "''")+"'");
				sqlxml = sqlxml + "    <"+tabname+">\n";
				sqlxml = sqlxml + "        <tabName>"+EvnovexE4x.ToXmlValue(tname, false)+"</tabName>\n";
				sqlxml += 	"        <upTime></upTime>\n"+
							"        <rowSum></rowSum>\n";
				
				sqlxml = sqlxml + "    </"+tabname+">\n";
			}
			sqlxml +=  "  </tabinfo>\n"+
						"  <thead>";
						

			string tx = "";
			string sqlbody =@"  <tbody>"+"\n";
			string ax = "";
			
			Dictionary<string,string> fdSelArr = new Dictionary<string,string>();


			foreach(string allitem in allFdNameList) {
				string length = "0";
				string type = "";
				string tsql = "";
				string nval = "";
				string emptynull = "";
				string lock1 = "0";
				string select = "1";
				string edit = "0";
				// A selected name that is no column of the listed tables (an alias or a computed
				// column) is written with empty type and note. 当成 虚拟列 或别名
				string tmpval = allFdArr.ContainsKey(allitem) ? allFdArr[allitem] : "";

				if(tmpval!="") {
					string typelen = "";
					string[]? matchs2 = EvnovexPhp.arr_match(@"/([\d,]+)/",tmpval);
					if(matchs2!=null) typelen = matchs2[1];
					length = typelen;
					tsql = tmpval;
					string typelx = "";
					string[]? matchs3 = EvnovexPhp.arr_match(@"/(.+?)(?:\(|$)/", tmpval);
					if(matchs3!=null) typelx = matchs3[1];
					type = typelx;
					// A note given in noteArr is used for its column, the _col name from defArr
					// otherwise.
					nval = noteArr!=null && noteArr.ContainsKey(allitem) ? noteArr[allitem] : defArr[allitem];
					emptynull = "";
				}
				// A name seen twice is written once. A note starting with ';' takes the name out
				// of fdSelArr, so it gets no head entry and its values are left out of every row.
				if(!fdSelArr.TryAdd(allitem,"1")) continue; // 同名列(如 select * 联表)只取一次
				if(EvnovexPhp.substr(nval,0,1)==";") {
					fdSelArr.Remove(allitem);
					continue;
				}
				if(viewFdNameList!=null) {
					select = "0";
					if(viewFdNameList.Contains(allitem)) select ="1";
				}
				if(editFdNameList!=null) {
					edit = "0";
					if(editFdNameList.Contains(allitem)) edit ="1";
				}
				if(length=="10" && emptynull=="0000-00-00") type = "ymd";
				// Only the text before the first ':', ';', '=' or '#' is kept as the note, so
				// "Price:in cents" gives "Price".
				string[]? marr = EvnovexPhp.arr_match(@"/^(.+?)[:;=#]+/",nval);
				if(marr!=null) {
					nval = marr[1];
				}

				// For CHAR(20), type is CHAR, length is 20 and tsql is CHAR(20). A type without
				// digits gives length "", and a name that is no column keeps length 0 with an
				// empty type.
				tx += "        <"+allitem+"  note=\""+System.Security.SecurityElement.Escape(nval)+"\"  type=\""+type+"\" length=\""+length+"\" tsql=\""+tsql+"\" edit=\""+edit+"\" select=\""+select+"\" lock=\""+lock1+"\" />\n";
			}
			ax += tx;
			sqlxml +=  "\n"+
						"    <col>\n"+ ax	+
						"    </col>\n";
			 
			sqlxml +=   "  </thead>\n";

			// The query runs a second time here to fetch the rows; each row carries only the
			// fdSelArr columns, in the row's column order.
			Dictionary<string,string>[] rows = this.SqlRows(sql);
			ax = sqlbody;
			foreach(Dictionary<string,string> item in rows) {

				string cols = "";
				foreach(KeyValuePair<string,string> it in item) {
					var k1 = it.Key;
					var v1 = EvnovexE4x.ToXmlValue(it.Value);
					// Only columns kept in fdSelArr are written; the values are escaped by
					// ToXmlValue (the notes and table names above are escaped too), while tag
					// names are written as they are.
					if(fdSelArr.ContainsKey(k1)) cols = cols + "        <"+k1+">" + v1 + "</"+k1+">\n";
				}
				
				ax += "    <row>\n";
				ax += cols;
				ax += "    </row>\n";
			}
			ax +=   "  </tbody>\n";
			sqlxml += ax;
			// Counts are the number of rows fetched and the number of fields kept in the head.
			int rcount = rows.Length;
			int ccount = fdSelArr.Count;

			sqlxml +=  "  <tfoot>\n"+
						"     <row_count>"+rcount+"</row_count>\n"+
						"     <col_count>"+ccount+"</col_count>\n"+
						"  </tfoot>\n"+
						"</root>\n";
	
			return sqlxml;
		}
		
		/// <summary>
		/// 解析查询 返回一个表数组和一个字段数组
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		public Dictionary<string,List<string>> SelectParse(string sql) 
		{
			List<string> tabArr = new List<string>();
			List<string> fdArr = new List<string>();
			// The greedy first pattern takes the table list from the last "from"; the lazy pattern
			// below re-reads the field list unless it holds a subquery with an alias.
			string[]? match = EvnovexPhp.arr_match(@"/select\s+(.+)\s+from\s+(.+?)\s*(?:\b(?:where|limit|order|group)\b|$)/is", sql);
			// Text with no select ... from shape gives null.
			if(match==null) return null;
			string s = match[2].Trim();
			// "t1 as a, t2" gives t1 and t2; an alias written without "as" stays part of the table
			// name.
			string[] tarr = EvnovexIo.ListArr(s);
			foreach(string itstr in tarr) {
				string a = itstr.Trim();
				a = a.Trim();
				string[]? marr = EvnovexPhp.arr_match(@"/^(.+?)\s+as\s+/i", a);
				if(marr!=null) {
					tabArr.Add(marr[1]);
				} else {
					tabArr.Add(a);
				}
				
			}
			s = match[1].Trim();
			bool match2 = EvnovexPhp.preg_match(@"/\(\s*select\s.+\sas\s/is", s, null);
			if(!match2) {
				match = EvnovexPhp.arr_match(@"/select\s+(.+?)\s+from\s+(.+?)\s*(?:\b(?:where|limit|order|group)\b|$)/is", sql);
				if(match!=null) {
					s = match[1].Trim();
				}
				
			}
			// Each parenthesised group is checked, and a subquery "select x from t " adds t to the
			// tables once. All groups are then cut from the field list, so "count(*) as n" becomes
			// "count as n" and gives n.
			string[][]? match3 = EvnovexPhp.preg_match_all(@"/\((.+?)\)/is", s, true);
			if(match3!=null) {
				foreach(string mstr in match3[1]) {
					string[]? m = EvnovexPhp.arr_match(@"/select\s+(.+?)\s+from\s(.+?)\s+/is", mstr);
					if(m!=null) {
						string t4 = m[2].Trim();
						if(!tabArr.Contains(t4)) tabArr.Add(t4);
					}
				}
				s = EvnovexPhp.preg_replace(@"/\((.+?)\)/is","",s);
			}  

			string t5 = s.Trim();
			// For "*", columns come from each table's CREATE sql in the order the tables are
			// listed in FROM, by the table names taken above.
			if(t5=="*") {
				foreach(string tab in tabArr) {
					Dictionary<string,string>.KeyCollection xkeys = this.GetHead(tab).Keys;
					foreach(string k in xkeys) {
						fdArr.Add(k);
					}
				}
			} else {
				// An item with "as" gives its alias, so "a, b as bb" gives a and bb.
				object fdb = EvnovexIo.ListArr(t5);
				foreach(object it in fdb as IEnumerable) {

					string itstr = it.ToString();
					match = EvnovexPhp.arr_match(@"/as\s+([^\s]+)\s*/is",itstr);
					if(match!=null) itstr = match[1].Trim();
					fdArr.Add(itstr.Trim());
				}
			}
			// Tables are sorted after the fields are collected, so "*" columns follow FROM order
			// while tabnames comes back in alphabetical order.
			tabArr.Sort();
			Dictionary<string,List<string>> rtn = new Dictionary<string,List<string>>();
			rtn.Add("tabnames",tabArr);
			rtn.Add("fdnames",fdArr);
			
			return rtn;
		}
		
		/// <summary>
		/// 判断表在数据库中是否存在
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		public bool ExistsTable(string tableName)
		{
			// No type filter is applied, so an index, view or trigger with that name also counts
			// as existing.
			string sql = " select * from sqlite_master where name='"+tableName?.Replace("'", "''")+"'";
			return this.SqlRowExists(sql);
		}
		
		/// <summary>
		/// 判断列名是否存在
		/// </summary>
		/// <param name="tableName"></param>
		/// <param name="colName"></param>
		/// <returns></returns>
		public bool ExistsCol(string tableName, string colName)
		{
			// Goes through GetHead, so a missing table throws through ToErr instead of returning
			// false.
			Dictionary<string,string> head = this.GetHead(tableName);
			return head.ContainsKey(colName);
		}
		
		/// <summary>
		/// 写表的注释
		/// </summary>
		/// <param name="tabCode"></param>
		/// <param name="tabName"></param>
		public bool WriteTableNote(string tabCode, string tabName)
		{
			// tabCode is _tab's key, so a second call for the same code updates the name instead
			// of adding a row.
			CreateNoteTab();
			if(!ExistsTable("_tab")) return false;

			SqlUpsert("_tab", "tabCode="+tabCode+",tabName="+tabName);
			return true;
		}
		
		/// <summary>
		/// 写列的注释
		/// </summary>
		/// <param name="tabCode"></param>
		/// <param name="kvs"></param>
		/// <returns></returns>
		public bool WriteColNote(string tabCode,IEnumerable kvs)
		{
			CreateNoteTab();
			if(kvs is string) {
				kvs = EvnovexKvs.CsvToKV(kvs.ToString(),',');
			}
			Dictionary<string,string> kvdic = kvs as Dictionary<string,string>;
			// Input that is neither a string nor a Dictionary<string,string> returns false.
			if(kvdic==null) return false;
			foreach(KeyValuePair<string,string> it in kvdic) {
				var colcode = it.Key;
				var colname = it.Value;
				// Columns the table does not have are skipped; the rest are upserted keyed by
				// table code and column code.
				if(!ExistsCol(tabCode,colcode)) continue;
				
				SqlUpsert("_col", "colTab="+tabCode+",colCode="+colcode+",colName="+colname);
				
			}
			return true;
		}
		
		/// <summary>
		/// 返回数据表表结构的创建sql语句
		/// </summary>
		/// <param name="tabName"></param>
		/// <returns></returns>
		public string GetCreateTableSql(string tabName)
		{
			string rtnsql = "";
			// tbl_name matches the table itself and every index and trigger on it.
			string sql = "select sql,name from sqlite_master where tbl_name='"+tabName?.Replace("'", "''")+"'";
			Dictionary<string,string>[] rows = this.SqlRows(sql);
			foreach(Dictionary<string,string> rowarr in rows) {
				string val = rowarr["sql"];
				// Automatic indexes have NULL sql, which reads as "", and are skipped. Only the
				// table's own statement is reformatted, each statement ends with ';' and a
				// newline, and an unknown table gives "".
				if(val=="") continue;
				if(rowarr["name"]==tabName) {
					val = EvnovexDb.FormatCreateTabSql(val);
				}
				rtnsql = rtnsql + val+";\n";
			}	
			return rtnsql;
			
		}
		
	}
}
