// Stand-in for the outside SQLiteBulkInsert helper that SqliteXmlImporter.ImportXMLData uses:
// each row is inserted at once with a parameterised INSERT, inside one transaction on the
// caller's connection that Flush commits.
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace pdbxtract {
	public class SQLiteBulkInsert {
		private SQLiteConnection conn;
		private string table;
		private List<string> names = new List<string>();
		private List<DbType> types = new List<DbType>();
		private SQLiteTransaction trans;

		public SQLiteBulkInsert(SQLiteConnection conn, string table)
		{
			this.conn = conn;
			this.table = table;
		}

		public void AddParameter(string name, DbType type)
		{
			names.Add(name);
			types.Add(type);
		}

		public void Insert(object[] values)
		{
			if(trans == null) {
				trans = conn.BeginTransaction();
			}
			using(SQLiteCommand cmd = new SQLiteCommand(conn)) {
				cmd.Transaction = trans;
				cmd.CommandText = "INSERT INTO " + table + " (" + string.Join(", ", names) + ") VALUES (@p" + string.Join(", @p", names) + ");";
				for(int i = 0; i < names.Count; i++) {
					SQLiteParameter p = cmd.Parameters.Add("@p" + names[i], types[i]);
					p.Value = values[i];
				}
				cmd.ExecuteNonQuery();
			}
		}

		public void Flush()
		{
			if(trans != null) {
				trans.Commit();
				trans = null;
			}
		}
	}
}
