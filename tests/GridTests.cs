/*
 * Checks PagingDataGridView on a 250-row table Items in a temp SQLite file. Each test gets a fresh
 * grid on a form, with 100 rows a page and the first page loaded by the constructor. ClickableGrid
 * calls the protected mouse handlers to act as header and cell clicks. Dispose resets the grid
 * before deleting the file.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace pdbxtract {
	public class GridTests : IDisposable {
		// Raises the grid's own mouse handlers as a click would.
		private class ClickableGrid : PagingDataGridView {
			public void Click(MouseButtons button, int column, int row)
			{
				DataGridViewCellMouseEventArgs e = new DataGridViewCellMouseEventArgs(column, row, 0, 0, new MouseEventArgs(button, 1, 0, 0, 0));
				// A negative row stands for the header row.
				if(row < 0) {
					OnColumnHeaderMouseClick(e);
				} else {
					OnCellMouseDown(e);
				}
			}
		}

		private string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
		private Form form = new Form();
		private ClickableGrid grid = new ClickableGrid();

		// Items: 250 rows, id 1 to 250, name falling from n249 to n000, note 'apple' on ids 120
		// and 240.
		public GridTests()
		{
			SqliteDbExplorer db = new SqliteDbExplorer(path, true, null, false);
			db.ExecuteNonquery("CREATE TABLE Items (id INTEGER, name TEXT, note TEXT, IsSearchMatch INTEGER)");
			// Row i gets the name n(250 - i), so id 1 is n249 and id 250 is n000; the note 'An
			// apple' goes on the multiples of 120.
			db.ExecuteNonquery("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 250) "
				+ "INSERT INTO Items SELECT i, printf('n%03d', 250 - i), CASE WHEN i % 120 = 0 THEN 'An apple' ELSE 'pear' END, 0 FROM n");
			db.close();
			form.Controls.Add(grid);
			grid.SetDatabaseInfo(path, "Items");
			grid.ItemsPerPage = 100;
			grid.GoToFirstPage();
		}

		public void Dispose()
		{
			// Reset comes first so the grid no longer has the file open when it is deleted.
			grid.Reset();
			form.Dispose();
			File.Delete(path);
		}

		private object Cell(int row, string column)
		{
			return grid.Rows[row].Cells[column].Value;
		}

		[Fact]
		public void PagesThroughTable()
		{
			// 250 rows at 100 a page make 3 pages, the last of which holds 50 rows.
			Assert.Equal(3, grid.GetMaxPageCount());
			grid.GoToPageNumber(2);
			Assert.Equal(100, grid.Rows.Count);
			Assert.Equal(101L, Cell(0, "id"));
			Assert.Equal(200L, Cell(99, "id"));
			grid.GoToLastPage();
			Assert.Equal(3, grid.GetCurrentPage());
			Assert.Equal(50, grid.Rows.Count);
			grid.GoToPreviousPage();
			Assert.Equal(101L, Cell(0, "id"));
			grid.GoToFirstPage();
			grid.GoToNextPage();
			Assert.Equal(2, grid.GetCurrentPage());
			// Asking for a page past the last lands on the last page.
			grid.GoToPageNumber(9);
			Assert.Equal(3, grid.GetCurrentPage());
			Assert.Equal(250, grid.GetUnfilteredRowCount());
		}

		[Fact]
		public void FiltersRows()
		{
			// The multiples of 50 up to 250 give five rows, highest id first.
			SqliteDbExplorer.FilterQuery f = new SqliteDbExplorer.FilterQuery { fields = "*", tables = "Items", clause = "id % 50 = 0", orderby = "id DESC" };
			grid.ApplyFilter(f);
			Assert.Same(f, grid.GetFilterQuery());
			Assert.Equal(5, grid.GetRowCount());
			Assert.Equal(new object[] { 250L, 200L, 150L, 100L, 50L }, new object[] { Cell(0, "id"), Cell(1, "id"), Cell(2, "id"), Cell(3, "id"), Cell(4, "id") });
			grid.ClearFilter();
			Assert.Equal(250, grid.GetRowCount());
			Assert.Equal(1L, Cell(0, "id"));
		}

		[Fact]
		public void SortsOnHeaderClick()
		{
			int notified = 0;
			grid.NotifyParentOfColumnClick = () => notified++;
			grid.Click(MouseButtons.Left, grid.Columns["name"].Index, -1);
			// The first click sorts ascending, bringing n000 (id 250) to the top; a second click
			// on the same column reverses the order.
			Assert.Equal("name ASC", grid.GetSortQuery());
			Assert.Equal("n000", Cell(0, "name"));
			Assert.Equal(SortOrder.Ascending, grid.Columns["name"].HeaderCell.SortGlyphDirection);
			grid.Click(MouseButtons.Left, grid.Columns["name"].Index, -1);
			Assert.Equal("n249", Cell(0, "name"));
			Assert.Equal(SortOrder.Descending, grid.Columns["name"].HeaderCell.SortGlyphDirection);
			Assert.Equal(2, notified);
			grid.ClearSortQuery();
			Assert.Equal("", grid.GetSortQuery());
		}

		[Fact]
		public void SearchBringsMatchesFirstAndColoursThem()
		{
			// Matching ignores case: 'APPLE' finds 'An apple' on ids 120 and 240, which move ahead
			// of the other rows in id order. In a matched row the name cell turns LightBlue and
			// the matching note cell turns Yellow.
			Assert.Equal(2, grid.Search("APPLE"));
			Assert.Equal(new object[] { 120L, 240L, 1L }, new object[] { Cell(0, "id"), Cell(1, "id"), Cell(2, "id") });
			Assert.Equal(Color.LightBlue, grid.Rows[1].Cells["name"].Style.BackColor);
			Assert.Equal(Color.Yellow, grid.Rows[1].Cells["note"].Style.BackColor);
			// An empty term reports 0 matches but leaves the IsSearchMatch flags from the previous
			// search in the table.
			Assert.Equal(0, grid.Search(""));
			Assert.Equal(2, grid.GetDataTable("SELECT * FROM Items WHERE IsSearchMatch = 1").Rows.Count);
		}

		[Fact]
		public void KeepsLookAcrossPages()
		{
			// Hidden columns and set widths are kept when the next page is loaded.
			grid.SetHiddenColumns(new string[] { "IsSearchMatch" });
			grid.Columns["name"].Width = 222;
			grid.GoToNextPage();
			Assert.False(grid.Columns["IsSearchMatch"].Visible);
			Assert.Equal(222, grid.Columns["name"].Width);
			Assert.Equal(Color.LightGray, grid.Rows[1].Cells["name"].Style.BackColor);
			// A right click on a cell makes it the current cell.
			grid.Click(MouseButtons.Right, 1, 2);
			Assert.Same(grid.Rows[2].Cells[1], grid.CurrentCell);
		}

		[Fact]
		public void ResetEmptiesGridAndClosesDatabase()
		{
			// The exclusive lock taken through the grid's connection is gone after Reset, so
			// another connection can delete all 250 rows.
			grid.GetDataTable("BEGIN EXCLUSIVE");
			grid.Reset();
			Assert.Equal(0, grid.Rows.Count);
			Assert.Null(grid.GetDatabasePath());
			SqliteDbExplorer db = new SqliteDbExplorer(path, false, "Items", false);
			Assert.Equal(250, db.ExecuteNonquery("DELETE FROM Items"));
			db.close();
		}
	}
}
