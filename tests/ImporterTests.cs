/*
 * Checks SqliteXmlImporter with XML written by a DataSet together with its schema, using a temp
 * database and XML file for each test, both deleted in Dispose.
 */
using System;
using System.Data;
using System.IO;
using Xunit;

namespace pdbxtract {
	public class ImporterTests : IDisposable {
		private string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
		private string xml = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

		public void Dispose()
		{
			File.Delete(path);
			File.Delete(xml);
		}

		private void WriteXml(params string[] tables)
		{
			DataSet ds = new DataSet();
			foreach(string name in tables) {
				DataTable t = ds.Tables.Add(name);
				t.Columns.Add("version", typeof(string));
				t.Columns.Add("build", typeof(int));
				t.Columns.Add("server", typeof(bool));
				t.Columns.Add("IsSearchMatch", typeof(int));
				t.Rows.Add("10.0", 19041, false, 0);
				t.Rows.Add("6.1", 7601, true, 0);
				// The last two rows differ only in server.
				t.Rows.Add("6.1", 7601, false, 0);
			}
			ds.WriteXml(xml, XmlWriteMode.WriteSchema);
		}

		private DataTable Stored(string table)
		{
			SqliteDbExplorer db = new SqliteDbExplorer(path, false, table, false);
			DataTable dt = db.GetDataTable("SELECT rowid, * FROM " + table + " ORDER BY rowid");
			db.close();
			return dt;
		}

		[Fact]
		public void ImportsIntoNewTable()
		{
			WriteXml("Events");
			// inserted starts at 5 to show that the import adds its row count to it, ending at 8;
			// lastId receives the last rowid, 3.
			int inserted = 5;
			long lastId = 0;
			Assert.True(new SqliteXmlImporter(path).ImportXMLData(xml, "Events", ref inserted, ref lastId));
			Assert.Equal(8, inserted);
			Assert.Equal(3, lastId);
			DataTable dt = Stored("Events");
			Assert.Equal(3, dt.Rows.Count);
			// Booleans are stored as 1 or 0, and integers come back as long.
			Assert.Equal(new object[] { 2L, "6.1", 7601L, 1L, 0L }, dt.Rows[1].ItemArray);
		}

		[Fact]
		public void OperatingSystemRowsAreStoredOnce()
		{
			WriteXml("OperatingSystem");
			int inserted = 0;
			long lastId = 0;
			SqliteXmlImporter importer = new SqliteXmlImporter(path);
			Assert.True(importer.ImportXMLData(xml, "OperatingSystem", ref inserted, ref lastId));
			// Importing the same rows into OperatingSystem a second time adds none, so both counts
			// stay at 3.
			Assert.True(importer.ImportXMLData(xml, "OperatingSystem", ref inserted, ref lastId));
			Assert.Equal(3, inserted);
			Assert.Equal(3, Stored("OperatingSystem").Rows.Count);
		}

		[Fact]
		public void RejectsUnreadableSchemaAndSeveralTables()
		{
			int inserted = 0;
			long lastId = 0;
			File.WriteAllText(xml, "not xml");
			// A file that isn't XML gives false, while an XML file with two tables throws.
			Assert.False(new SqliteXmlImporter(path).ImportXMLData(xml, "Events", ref inserted, ref lastId));
			WriteXml("Events", "Other");
			Assert.Throws<Exception>(() => new SqliteXmlImporter(path).ImportXMLData(xml, "Events", ref inserted, ref lastId));
		}
	}
}
