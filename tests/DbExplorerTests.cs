/*
 * Checks SqliteDbExplorer against a SQLite file in the temp folder, named by a new Guid for each
 * test class instance and deleted in Dispose, so tests share no data. Open seeds the file only
 * when table b is missing, so opening the same file again keeps earlier rows. The tests cover
 * choosing the primary table, transacted mode, shaping tables and indexes, running statements, and
 * counting rows with and without a filter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace pdbxtract {
	public class DbExplorerTests : IDisposable {
		private string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

		public void Dispose()
		{
			File.Delete(path);
		}

		// A database with tables "b" (3 rows) and "a" (empty), "b" made first.
		private SqliteDbExplorer Open(string table, bool transacted)
		{
			SqliteDbExplorer db = new SqliteDbExplorer(path, true, table, transacted);
			if( ! db.HasTable("b")) {
				db.CreateTable("b", new Dictionary<string, string> { { "id", "INTEGER" }, { "name", "TEXT" } });
				db.CreateTable("a", new Dictionary<string, string> { { "x", "TEXT" } });
				// Two rows share the name 'two', so the three rows give two distinct names.
				db.ExecuteNonquery("INSERT INTO b VALUES (1, 'one'), (2, 'two'), (3, 'two')");
			}
			return db;
		}

		[Fact]
		public void OpensFileAndTakesPrimaryTable()
		{
			Open(null, false).close();
			SqliteDbExplorer db = new SqliteDbExplorer(path, false, null, false);
			// With no table named, the table made first is taken, even though a sorts before b.
			Assert.Equal("b", db.GetPrimaryTableName());
			Assert.Equal(path, db.GetDatabasePath());
			db.close();
			db = new SqliteDbExplorer(path, false, "a", false);
			Assert.Equal("a", db.GetPrimaryTableName());
			db.close();
		}

		[Fact]
		public void TransactedModeCommitsAtClose()
		{
			Open(null, false).close();
			SqliteDbExplorer db = new SqliteDbExplorer(path, false, "a", true);
			db.ExecuteNonquery("INSERT INTO a VALUES ('x')");
			SqliteDbExplorer other = new SqliteDbExplorer(path, false, "a", false);
			// The second explorer sees no rows until the transacted one is closed and commits.
			Assert.Equal(0, other.GetUnFilteredRowCount());
			db.close();
			Assert.Equal(1, other.GetUnFilteredRowCount());
			other.close();
		}

		// Each explorer is left with a table created in its pending transaction, on a file of its own.
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void DropTransacted(int count)
		{
			for(int i = 0; i < count; i++) {
				// These explorers are never closed; NoInlining keeps them in a frame that has
				// returned before GC.Collect runs, so they can be finalized.
				new SqliteDbExplorer(path + i, true, null, true).ExecuteNonquery("CREATE TABLE t (x TEXT)");
			}
		}

		[Fact]
		public void DroppedTransactedExplorerIsNotCommitted()
		{
			DropTransacted(10);
			// Forcing collection and finalizers must not commit the pending CREATE TABLE, so no
			// file may end up with table t.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			for(int i = 0; i < 10; i++) {
				SqliteDbExplorer db = new SqliteDbExplorer(path + i, false, null, false);
				Assert.False(db.HasTable("t"));
				db.close();
				// Dispose only deletes path, so each numbered file is removed here.
				File.Delete(path + i);
			}
		}

		[Fact]
		public void ShapesDatabase()
		{
			SqliteDbExplorer db = Open("b", false);
			// CreateTable on an existing table leaves it unchanged, without the new column.
			db.CreateTable("b", new Dictionary<string, string> { { "other", "TEXT" } });
			Assert.True(db.PrimaryTableHasColumn("name"));
			Assert.False(db.PrimaryTableHasColumn("other"));
			// Table names are matched with case, so B isn't found.
			Assert.False(db.HasTable("B"));
			db.CreateTableIndex("b", "ix_name", "name");
			db.CreateTableCompoundIndex("b", "ix_both", new string[] { "name", "id" });
			Assert.Equal(2, db.GetDataTable("SELECT name FROM sqlite_master WHERE type='index'").Rows.Count);
			// An index on a missing table throws a plain Exception whose message names the table.
			Exception e = Assert.Throws<Exception>(() => db.CreateTableIndex("missing", "ix", "x"));
			Assert.Contains("non-existent table missing", e.Message);
			Assert.Throws<Exception>(() => db.CreateDatabase());
			db.close();
			db.DeleteDatabase();
			Assert.False(File.Exists(path));
		}

		[Fact]
		public void QueriesAndChanges()
		{
			SqliteDbExplorer db = Open("b", false);
			Assert.Equal(2, db.ExecuteNonquery("UPDATE b SET name = 'TWO' WHERE name = 'two'"));
			DataTable dt = db.GetDataTable("SELECT name FROM b ORDER BY id");
			Assert.Equal(new object[] { "one", "TWO", "TWO" }, new object[] { dt.Rows[0][0], dt.Rows[1][0], dt.Rows[2][0] });
			db.close();
		}

		[Fact]
		public void CountsRowsWithAndWithoutFilter()
		{
			SqliteDbExplorer db = Open("b", false);
			Assert.Equal(3, db.GetFilteredRowCount());
			Assert.Equal(2, db.GetDistinctRowCount("name"));
			Assert.Equal(0, db.GetDistinctRowCount("missing"));
			// With id > 1, two rows remain and both are named 'two', so the distinct count falls
			// to 1 while the unfiltered count stays at 3.
			db.filterQuery = new SqliteDbExplorer.FilterQuery { fields = "*", tables = "b", clause = "id > 1", orderby = "id" };
			Assert.Equal(2, db.GetFilteredRowCount());
			Assert.Equal(1, db.GetDistinctRowCount("name"));
			Assert.Equal(3, db.GetUnFilteredRowCount());
			// An empty orderby makes the filter invalid for both counts.
			db.filterQuery.orderby = "";
			Assert.Equal("Invalid filter query encountered", Assert.Throws<Exception>(() => db.GetFilteredRowCount()).Message);
			Assert.Equal("Invalid filter query encountered", Assert.Throws<Exception>(() => db.GetDistinctRowCount("name")).Message);
			db.ClearFilterQuery();
			Assert.Null(db.GetFilterQuery());
			Assert.Equal(3, db.GetFilteredRowCount());
			db.close();
		}
	}
}
