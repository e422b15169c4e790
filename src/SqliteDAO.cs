/*
 * Wraps SQLite database files through System.Data.SQLite. SqliteDbExplorer keeps one connection
 * open from construction until close(). It picks a primary table and answers row and column counts
 * from SQL assembled out of table names and the optional FilterQuery; a transaction, when
 * requested, stays open until close() commits it. SqliteXmlImporter does two passes over an XML
 * file: it reads only the schema to map column types, then reads the data and inserts it through
 * SQLiteBulkInsert. Table, column and clause text is concatenated into SQL as given; only the row
 * values in the import are bound as parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Xml;

namespace pdbxtract {
	/// <summary>
	/// Every query method runs on conn, so the constructor must have opened it and close() must not
	/// yet have run.
	/// </summary>
	public class SqliteDbExplorer {
		private string DatabasePath;
		private string PrimaryTableName;
		private string ConnString;
		private SQLiteConnection conn;
		private SQLiteTransaction trans;

		/// <summary>
		/// When this is null, the counts cover the whole primary table. When it is set, all four
		/// members must be non-empty, though only tables and clause reach the SQL.
		/// </summary>
		public FilterQuery filterQuery;
		public string searchQuery = "";
		public string sortQuery = "";
		public string defaultSortFilter = "";
		public string defaultSortColumn = "";

		/// <summary>
		/// The steps run in order: create the file if asked and missing, open the connection,
		/// choose the table (the one given, or the first listed), then begin the transaction. A
		/// failure while creating the file is rethrown keeping only its message.
		/// </summary>
		public SqliteDbExplorer(string dbPath, bool createIfNotExist, string table, bool transacted)
		{
			DatabasePath = dbPath;
			ConnString = "Data Source=" + dbPath + ";Version=3";
			if(createIfNotExist) {
				try {
					if( ! (File.Exists(dbPath))) {
						CreateDatabase();
					}
				} catch(Exception e) {
					throw new Exception(e.Message);
				}
			}

			try {
				conn = new SQLiteConnection(ConnString);
				conn.Open();
			} catch(Exception e) {
				throw new Exception("Could not open database " + DatabasePath + ":  " + e.Message);
			}

			// An empty table name on a database with no tables leaves PrimaryTableName null.
			if(string.IsNullOrEmpty(table)) {
				SetPrimaryTableName();
			} else {
				PrimaryTableName = table;
			}

			if(transacted) {
				// Every command built on conn after this runs inside this transaction until
				// close() commits it.
				trans = conn.BeginTransaction();
			}
		}

		public void close()
		{
			if(conn == null) {
				return;
			}

			// A pending transaction is committed here and never rolled back; an explorer dropped
			// without close() leaves it to SQLite, which rolls it back. Nulling both fields makes a
			// second close() do nothing more.
			if(trans != null) {
				trans.Commit();
				trans = null;
			}

			conn.Close();
			conn = null;
		}
		/// <summary>
		/// Creates a zero-length file, which SQLite opens as an empty database. An existing file is
		/// never overwritten; it throws instead.
		/// </summary>
		public void CreateDatabase()
		{
			if(File.Exists(DatabasePath)) {
				throw new Exception("The database already exists:  " + DatabasePath);
			} else {
				FileStream fs = File.Create(DatabasePath);
				fs.Close();
			}
		}

		public void DeleteDatabase()
		{
			File.Delete(DatabasePath);
		}

		/// <summary>
		/// An existing table returns at once, without checking its columns. For {id: "INTEGER",
		/// title: "TEXT"} the loop builds "id INTEGER, title TEXT, " and the Substring strips the
		/// last ", ". An empty dictionary makes Substring(0, -2) throw, and that is rethrown as a
		/// plain Exception.
		/// </summary>
		public void CreateTable(string name, Dictionary<string, string> fieldDefinitions)
		{
			if(HasTable(name)) {
				return;
			}

			try {
				string sql = "";
				foreach(KeyValuePair<string, string> pair in fieldDefinitions) {
					sql += (pair.Key + " " + pair.Value + ", ");
				}
				sql = sql.Substring(0, sql.Length - 2);
				using(SQLiteCommand cmd = conn.CreateCommand()) {
					cmd.CommandText = "CREATE TABLE " + name + " (" + sql + ");";
					cmd.ExecuteNonQuery();
				}
			} catch(Exception e) {
				throw new Exception(e.Message);
			}
		}

		/// <summary>
		/// Any empty argument is a silent no-op. A missing connection or table throws, and SQLite
		/// errors such as a duplicate index name come back with the SQL text attached.
		/// </summary>
		public void CreateTableIndex(string tableName, string indexName, string indexField)
		{
			if(string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(indexName) || string.IsNullOrEmpty(indexField)) {
				return;
			}
			if(conn == null) {
				throw new Exception("Cannot create table index when connection is null!");
			}
			if( ! HasTable(tableName)) {
				throw new Exception("Cannot create table index on non-existent table " + tableName);
			}
			string sql = "CREATE INDEX " + indexName + " ON " + tableName + " (" + indexField + ");";
			try {
				using(SQLiteCommand cmd = conn.CreateCommand()) {
					cmd.CommandText = sql;
					cmd.ExecuteNonQuery();
				}
			} catch(Exception e) {
				throw new Exception("Failed to create requested index using query '" + sql + "':  " + e.Message);
			}
		}

		public void CreateTableCompoundIndex(string tableName, string indexName, string[] indexFields)
		{
			if(string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(indexName) || indexFields == null) {
				return;
			}
			if(conn == null) {
				throw new Exception("Cannot create table index when connection is null!");
			}
			if( ! HasTable(tableName)) {
				throw new Exception("Cannot create table index on non-existent table " + tableName);
			}
			// Fields {"a","b"} give "CREATE INDEX ix ON t (a,b);".
			string sql = "CREATE INDEX " + indexName + " ON " + tableName + " (" + String.Join(",", indexFields) + ");";
			try {
				using(SQLiteCommand cmd = conn.CreateCommand()) {
					cmd.CommandText = sql;
					cmd.ExecuteNonQuery();
				}
			} catch(Exception e) {
				throw new Exception("Failed to create requested compound index using query '" + sql + "':  " + e.Message);
			}
		}

		//Basically returns the name of the first table listed
		public string GetPrimaryTableName()
		{
			return PrimaryTableName;
		}

		/// <summary>
		/// Takes the first table name in the order sqlite_master returns it, with no ORDER BY. With
		/// no tables the field is left unchanged.
		/// </summary>
		private void SetPrimaryTableName()
		{
			SQLiteCommand cmd = new SQLiteCommand(conn);
			cmd.CommandText = "SELECT name FROM sqlite_master "
				       + "WHERE type='table'";
			SQLiteDataReader r = cmd.ExecuteReader();
			if( ! r.HasRows) {
				r.Close();
				return;
			}
			r.Read();
			string firstTable = r.GetValue(0).ToString();
			r.Close();						       
			PrimaryTableName = firstTable;
		}

		/// <summary>
		/// Scans every table name in C# with an exact, case-sensitive comparison, so "Items" does
		/// not match a table stored as "items".
		/// </summary>
		public bool HasTable(string name)
		{
			SQLiteCommand cmd = new SQLiteCommand(conn);
			cmd.CommandText = "SELECT name FROM sqlite_master "
				       + "WHERE type='table'";
			SQLiteDataReader r = cmd.ExecuteReader();
			if( ! r.HasRows) {
				r.Close();
				return false;
			}
			bool res = false;
			while(r.Read()) {
				string value = r.GetValue(0).ToString();
				if(value == name) {
					res = true;
					break;
				}
			}
			r.Close();						       
			return res;
		}

		public string GetDatabasePath()
		{
			return DatabasePath;
		}

		public bool PrimaryTableHasColumn(string col)
		{
			string query = "PRAGMA table_info(" + PrimaryTableName + ");";
			DataTable sch = GetDataTable(query);
			foreach(DataRow dr in sch.Rows) {
				if(dr[1].ToString() == col) {
					return true;
				}
			}
			return false;
		}
				

		/// <summary>
		/// DataTable.Load reads the whole result set into memory before the reader is closed.
		/// </summary>
		public DataTable GetDataTable(string query)
		{
			SQLiteCommand cmd = new SQLiteCommand(conn);
			cmd.CommandText = query;
			SQLiteDataReader r = cmd.ExecuteReader();
			DataTable dt = new DataTable();
			dt.Load(r);
			r.Close();
			cmd.Dispose();
			r = null;
			cmd = null;
			return dt;
		}

		//use this for SQL insert and delete statments
		public int ExecuteNonquery(string query)
		{
			// Returns the row count that ExecuteNonQuery reports for the statement.
			SQLiteCommand cmd = new SQLiteCommand(conn);
			cmd.CommandText = query;
			int nChanged = cmd.ExecuteNonQuery();
			cmd.Dispose();
			return nChanged;
		}

		//returns number of rows from the filtered set
		public int GetFilteredRowCount()
		{
			int count = 0;
			SQLiteCommand cmd = new SQLiteCommand(conn);
			string sql = "";
			if(filterQuery == null) {
				// With no filter, this counts every row of the primary table.
				sql = "SELECT COUNT(*) FROM " + GetPrimaryTableName();
			} else {
				if(string.IsNullOrEmpty(filterQuery.tables) || string.IsNullOrEmpty(filterQuery.fields) || string.IsNullOrEmpty(filterQuery.clause) || string.IsNullOrEmpty(filterQuery.orderby)) {
					throw new Exception("Invalid filter query encountered");
				}
				// For tables "items" and clause "size > 10", this builds "SELECT COUNT(*) FROM
				// items WHERE size > 10".
				sql = "SELECT COUNT(*) FROM " + filterQuery.tables + " WHERE " + filterQuery.clause;
			}
			cmd.CommandText = sql;
			SQLiteDataReader r = cmd.ExecuteReader();
			if( ! r.HasRows) {
				r.Close();
				cmd.Dispose();
				return 0;
			}
			r.Read();
			// COUNT yields a single value, which is parsed from its string form.
			count = int.Parse(r.GetValue(0).ToString());
			r.Close();
			cmd.Dispose();
			return count;
		}

		public int GetDistinctRowCount(string col)
		{
			// The column is checked against the primary table even when the filter names other
			// tables; an unknown column returns 0 without querying.
			if( ! PrimaryTableHasColumn(col)) {
				return 0;
			}

			int count = 0;
			SQLiteCommand cmd = new SQLiteCommand(conn);
			string sql = "";
			if(filterQuery == null) {
				sql = "SELECT COUNT(DISTINCT " + col + ") FROM " + GetPrimaryTableName();
			} else {
				if(string.IsNullOrEmpty(filterQuery.tables) || string.IsNullOrEmpty(filterQuery.fields) || string.IsNullOrEmpty(filterQuery.clause) || string.IsNullOrEmpty(filterQuery.orderby)) {
					throw new Exception("Invalid filter query encountered");
				}
				sql = "SELECT COUNT(DISTINCT " + col + ") FROM " + filterQuery.tables + " WHERE " + filterQuery.clause;
			}
			cmd.CommandText = sql;
			SQLiteDataReader r = cmd.ExecuteReader();
			if( ! r.HasRows) {
				r.Close();
				cmd.Dispose();
				return 0;
			}
			r.Read();
			count = int.Parse(r.GetValue(0).ToString());
			r.Close();
			cmd.Dispose();
			return count;
		}

		//returns number of rows from the whole data table
		public int GetUnFilteredRowCount()
		{
			int count = 0;
			SQLiteCommand cmd = new SQLiteCommand(conn);
			// Ignores filterQuery and always counts the primary table.
			cmd.CommandText = "SELECT COUNT(*) FROM " + PrimaryTableName;
			SQLiteDataReader r = cmd.ExecuteReader();
			if( ! r.HasRows) {
				r.Close();
				cmd.Dispose();
				return 0;
			}
			r.Read();
			count = int.Parse(r.GetValue(0).ToString());
			r.Close();
			cmd.Dispose();
			return count;
		}



		public string GetSortQuery()
		{
			return sortQuery;
		}

		public FilterQuery GetFilterQuery()
		{
			return filterQuery;
		}

		public string GetSearchQuery()
		{
			return searchQuery;
		}

		public void ClearSearchQuery()
		{
			searchQuery = "";
		}

		public void ClearSortQuery()
		{
			sortQuery = "";
		}

		public void ClearFilterQuery()
		{
			filterQuery = null;
		}

		/// <summary>
		/// tables is placed after FROM and clause after WHERE; fields and orderby are only checked
		/// for being non-empty.
		/// </summary>
		public class FilterQuery
		{
			public string fields;
			public string tables;
			public string clause;
			public string orderby;
		}

	}

	// -- Used to import XML data into a SQLite database
	public class SqliteXmlImporter {
		private string DatabasePath;
		private string ConnString;

		/// <summary>
		/// Only stores the path; each import opens and closes its own connection.
		/// </summary>
		public SqliteXmlImporter(string dbPath)
		{
			DatabasePath = dbPath;
			ConnString = "Data Source=" + dbPath + ";Version=3";
		}

		private SQLiteConnection OpenDatabase()
		{
			SQLiteConnection conn = null;
			try {
				conn = new SQLiteConnection(ConnString);
				conn.Open();
			} catch(Exception e) {
				throw new Exception("Could not open database " + DatabasePath + ":  " + e.Message);
			}
			return conn;
		}

		private static XmlReaderSettings SafeXmlSettings()
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			// With DTDs prohibited and no resolver, a file containing a DOCTYPE fails to read.
			settings.DtdProcessing = DtdProcessing.Prohibit;
			settings.XmlResolver = null;
			return settings;
		}

		/// <summary>
		/// Returns false only when the schema pass fails; later failures throw. Both counters are
		/// incremented from the caller's starting values rather than reset.
		/// </summary>
		public bool ImportXMLData(string xmlPath, string table, 
				ref int	numRowsInserted, 
				ref long lastInsertId)
		{	
			if(DatabasePath == null) {
				throw new Exception("Database path is not set.");
			}
			
			System.Data.DataSet ds = new System.Data.DataSet();
			try {
				using(XmlReader xr = XmlReader.Create(xmlPath, SafeXmlSettings())) {
					ds.ReadXmlSchema(xr);
				}
			}
			catch(Exception) {
				return false;
			}

			// Exactly one inferred table is accepted; zero tables or several both throw this
			// message.
			if(ds.Tables == null || ds.Tables.Count != 1) {
				ds = null;
				throw new Exception("There are no tables in the XML schema!");
			}

			ArrayList fieldDefinitions = new ArrayList();
			Dictionary<string, System.Data.DbType> mapping = new Dictionary<string, System.Data.DbType>();
			// Columns of other types, such as double or decimal, get no field definition and no
			// mapping, so they are neither created nor inserted.
			foreach(DataColumn dc in ds.Tables[0].Columns) {
				if(dc.DataType == typeof(string)) {
					fieldDefinitions.Add(dc.ColumnName + " TEXT");
					mapping.Add(dc.ColumnName, System.Data.DbType.String);
				}
				else if((dc.DataType == typeof(int)) 
					|| (dc.DataType == typeof(bool))
					|| (dc.DataType == typeof(short)) 
					|| (dc.DataType == typeof(uint))
					|| (dc.DataType == typeof(long)) 
					|| (dc.DataType == typeof(ushort))
					|| (dc.DataType == typeof(ulong))
					|| (dc.DataType == typeof(byte))
					|| (dc.DataType == typeof(sbyte))
					) {
					fieldDefinitions.Add(dc.ColumnName + " INTEGER");
					mapping.Add(dc.ColumnName, System.Data.DbType.Int32);
				}
				else if(dc.DataType == typeof(DateTime)) {
					fieldDefinitions.Add(dc.ColumnName + " DATETIME");
					mapping.Add(dc.ColumnName, System.Data.DbType.DateTime);
				}
			}
			using(SQLiteConnection conn = OpenDatabase()) {
				try {
					using(XmlReader xr = XmlReader.Create(xmlPath, SafeXmlSettings())) {
						// The second pass fills the table inferred in the first; IgnoreSchema
						// stops the data file from reshaping it.
						ds.ReadXml(xr, System.Data.XmlReadMode.IgnoreSchema);
					}
				} catch(Exception e) {
					throw new Exception(e.Message);
				}
				using(SQLiteCommand create = conn.CreateCommand()) {
					// IF NOT EXISTS keeps an existing table with whatever columns it already has.
					create.CommandText = "CREATE TABLE IF NOT EXISTS " + table + " (" + String.Join(", ", (string[])fieldDefinitions.ToArray(typeof(string))) + ");";
					create.ExecuteNonQuery();
				}
				var bulk = new SQLiteBulkInsert(conn, table);
				foreach(var item in mapping) {
					// Parameters are added in mapping order, which the row values passed to Insert
					// follow.
					bulk.AddParameter(item.Key, item.Value);
				}
				int i;
				string q1;
				int f;
				for(i = 0; i < ds.Tables[0].Rows.Count; i++) {
					q1 = "";
					// Only for this table, a row is skipped when a row already stored matches it
					// on every mapped column. For mapping {name: String, build: Int32}, the query
					// is "SELECT version FROM OperatingSystem WHERE (name = @p0 AND build = @p1
					// )".
					if(table == "OperatingSystem") {
						q1 = "SELECT version FROM OperatingSystem WHERE (";
						f = 0;
						var cmd = new SQLiteCommand(conn);
						foreach(var item in mapping) {
							if(item.Value == System.Data.DbType.String) {
								q1 += item.Key + " = @p" + f + " AND ";
								cmd.Parameters.AddWithValue("@p" + f, (string)(ds.Tables[0].Rows[i][item.Key]));
							}
							else {
								q1 += item.Key + " = @p" + f + " AND ";
								cmd.Parameters.AddWithValue("@p" + f, ds.Tables[0].Rows[i][item.Key]);
							}
							f++;
						}
						// Removes the trailing "AND " (four characters), leaving a space before
						// the closing parenthesis.
						q1 = q1.Substring(0, (q1.Length - 4));
						q1 += ")";
						cmd.CommandText = q1;
						SQLiteDataReader rdr = cmd.ExecuteReader();
						if(rdr.HasRows) {
							rdr.Close();
							cmd.Dispose();
							continue;
						}
						else {
							rdr.Close();
							cmd.Dispose();
						}
					}
					// The values go in mapping order, the order of the bulk insert's parameters.
					bulk.Insert(mapping.Keys.Select(k => ds.Tables[0].Rows[i][k]).ToArray());
					// After each Insert call, reads last_insert_rowid() on this connection and
					// keeps the last value read.
					var cmd2 = new SQLiteCommand(conn);
					cmd2.CommandText = "SELECT last_insert_rowid()";
					SQLiteDataReader r2 = cmd2.ExecuteReader();
					while(r2.Read()) {
						lastInsertId = r2.GetInt64(0);
					}
					r2.Close();
					cmd2.Dispose();
					// Counts only rows passed to Insert; rows skipped as duplicates are not
					// counted.
					numRowsInserted++;
				}
				// Flush runs after the loop and before the connection closes.
				bulk.Flush();
				conn.Close();
				ds = null;
				return true; 
			}
		}	

		public string GetDatabasePath()
		{
			return DatabasePath;
		}
	}
}
