/*
 * Checks the arguments, optionally imports an XML file into a named table, then uses a short-lived
 * SqliteDbExplorer to find the table to show and whether it has an IsSearchMatch column. It closes
 * that explorer and builds a form with a PagingDataGridView under a bar of paging buttons, a page
 * label and a search box. The grid opens the database itself from the path given to
 * SetDatabaseInfo.
 */
using System;
using System.Windows.Forms;

namespace pdbxtract {
	// Example.exe DATABASE [XML TABLE]: imports XML into TABLE when given, then pages and searches
	// the table in a PagingDataGridView.
	static class Program {
		[STAThread]
		static int Main(string[] args)
		{
			// Exit code 2 is for bad usage, and 1 is for a failed import or a database with no
			// table.
			if(args.Length != 1 && args.Length != 3) {
				Console.Error.WriteLine("usage: Example.exe DATABASE [XML TABLE]");
				return 2;
			}
			string table = args.Length == 3 ? args[2] : null;
			SqliteDbExplorer db = new SqliteDbExplorer(args[0], true, table, false);
			if(table != null) {
				int inserted = 0;
				long lastId = 0;
				if( ! new SqliteXmlImporter(args[0]).ImportXMLData(args[1], table, ref inserted, ref lastId)) {
					Console.Error.WriteLine("Could not read the schema of " + args[1]);
					return 1;
				}
				Console.WriteLine(inserted + " rows imported into " + table);
			}
			// The table is read back from the explorer, so when no XML is given, the explorer's
			// own choice of primary table is shown.
			table = db.GetPrimaryTableName();
			if(table == null) {
				Console.Error.WriteLine("No table in " + args[0]);
				return 1;
			}
			bool hasSearchMatch = db.PrimaryTableHasColumn("IsSearchMatch");
			db.close();

			Form form = new Form();
			form.Text = args[0] + " - " + table;
			form.Width = 700;
			form.Height = 400;
			PagingDataGridView grid = new PagingDataGridView();
			grid.Dock = DockStyle.Fill;
			FlowLayoutPanel bar = new FlowLayoutPanel();
			bar.Dock = DockStyle.Top;
			bar.Height = 32;
			Label page = new Label();
			page.AutoSize = true;
			TextBox term = new TextBox();
			Action show = () => page.Text = "page " + grid.GetCurrentPage() + " of " + grid.GetMaxPageCount();
			Action<string, Action> button = (text, click) => {
				Button b = new Button();
				b.Text = text;
				// The label is refreshed after each button's action, so it shows the page the grid
				// moved to.
				b.Click += (s, e) => { click(); show(); };
				bar.Controls.Add(b);
			};
			button("First", grid.GoToFirstPage);
			button("Previous", grid.GoToPreviousPage);
			button("Next", grid.GoToNextPage);
			button("Last", grid.GoToLastPage);
			bar.Controls.Add(page);
			bar.Controls.Add(term);
			// The search is followed by a move to page one, where the matches are listed first.
			button("Search", () => { grid.Search(term.Text); grid.GoToFirstPage(); });
			form.Controls.Add(grid);
			form.Controls.Add(bar);

			grid.SetDatabaseInfo(args[0], table);
			grid.ItemsPerPage = 5;
			if(hasSearchMatch) {
				grid.SetHiddenColumns(new string[] { "IsSearchMatch" });
			}
			// The grid builds its columns anew when the form is shown, so the first page is loaded
			// then.
			form.Load += (s, e) => { grid.GoToFirstPage(); show(); };
			Application.Run(form);
			grid.Reset();
			return 0;
		}
	}
}
