/*
 * A DataGridView that shows one page of rows at a time from a table reached through a
 * SqliteDbExplorer, and pages through it with SQL LIMIT offset,count. SetDatabaseInfo must run
 * first: until then nearly every public method returns early, null or 0. GoToPageNumber is the
 * central path. It combines the explorer's filter and sort queries into one SELECT, binds the
 * result as DataSource, and then reapplies search highlighting, alternate-row shading, hidden
 * columns and cached widths. Search flags matching rows in an IsSearchMatch column of the primary
 * table, sorts by that column and reloads the current page. Column widths the user sets are cached
 * by name and restored after each load.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;

namespace pdbxtract
{
	public class PagingDataGridView : DataGridView
	{
		private IContainer components;

		/// <summary>
		/// Colours for search hits. HighlightAlternateRows checks for these two so that it does not
		/// shade over a hit.
		/// </summary>
		private Color matchingCellColor = Color.Yellow;
		private Color matchingRowColor = Color.LightBlue;
		private Color localTimeCellColor = Color.LightCoral;

		/// <summary>
		/// Used as the LIMIT count and as the divisor in GetMaxPageCount, so it must stay above
		/// zero.
		/// </summary>
		private int rowsPerPage = 100;
		
		/// <summary>
		/// One-based page number of the loaded page; stays 0 until GoToPageNumber first loads a
		/// page successfully.
		/// </summary>
		private int currentPage = 0;
		
		/// <summary>
		/// Empty means no highlighting; Search sets it, and HighlightSearchMatches compares cell
		/// text against it.
		/// </summary>
		private string lastSearchText = "";
		
		/// <summary>
		/// Keyed by column name and filled by the ColumnWidthChanged handler; kept across page
		/// loads and Reset so widths survive a reload.
		/// </summary>
		private Dictionary<string, Int32> ColumnWidths = new Dictionary<string, Int32>();
		
		/// <summary>
		/// Compared case-insensitively against column names in HideColumns.
		/// </summary>
		private string [] hiddenColumns;
		
		/// <summary>
		/// Null until SetDatabaseInfo; Reset closes it and sets it back to null.
		/// </summary>
		private SqliteDbExplorer dbExplorer;
		
		// construction/destruction  -------------------------------------------

		public PagingDataGridView()
		{
			InitializeComponent();
		}

		
		/// <summary>
		/// Gives alternating rows a light gray default style and hooks ColumnWidthChanged, so the
		/// width cache records changes from the start.
		/// </summary>
		private void InitializeComponent()
		{
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
			((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
			this.SuspendLayout();
			// 
			// PagingDataGridView
			// 
			this.AllowUserToAddRows = false;
			this.AllowUserToDeleteRows = false;
			dataGridViewCellStyle1.BackColor = System.Drawing.Color.LightGray;
			this.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
			this.ColumnWidthChanged += new System.Windows.Forms.DataGridViewColumnEventHandler(this.PagingDataGridView_ColumnWidthChanged);
			((System.ComponentModel.ISupportInitialize)(this)).EndInit();
			this.ResumeLayout(false);

		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			// The explorer is closed only on an explicit dispose, not from a finalizer.
			if (disposing && dbExplorer != null) dbExplorer.close();
			base.Dispose( disposing );
		}


		/// <summary>
		/// Applied at once to the current columns and again by GoToPageNumber after every load,
		/// because binding a new table can bring the columns back.
		/// </summary>
		public void SetHiddenColumns(string [] cols)
		{
			hiddenColumns = cols;
			HideColumns();
		}

		public void SetSearchQuery(string s)
		{
			if (dbExplorer == null) return;
			dbExplorer.searchQuery = s;
		}
		
		public SqliteDbExplorer.FilterQuery GetFilterQuery()
		{
			return dbExplorer.GetFilterQuery();
		}
		
		public void SetDefaultSortFilter(string f, string c)
		{
			if (dbExplorer == null) return;
			dbExplorer.defaultSortFilter = f;
			dbExplorer.defaultSortColumn = c;
		}
		
		public string GetPrimaryTableName()
		{
			if (dbExplorer == null) return null;
			return dbExplorer.GetPrimaryTableName();
		}

		public int ItemsPerPage
		{
			set { rowsPerPage = value; }
			get { return rowsPerPage; }
		}

		private void SetDataTable(DataTable table)
		{
			if (DataSource != null) DataSource = null;
			DataSource = table;
		}

		public DataTable GetDataTable(string query)
		{
			if (dbExplorer == null) return null;
			return dbExplorer.GetDataTable(query);
		}

		/// <summary>
		/// Reset closes any previous explorer before the new one is opened; currentPage is left as
		/// it was.
		/// </summary>
		public void SetDatabaseInfo(string dbPath, string table)
		{
			Reset();
			dbExplorer = new SqliteDbExplorer(dbPath, false, table, false);
		}

		/// <summary>
		/// Ceiling division: 250 rows at 100 per page gives 2 with remainder 50, so 3 pages; 0 rows
		/// gives 0 pages.
		/// </summary>
		public int GetMaxPageCount()
		{
			int rows = GetRowCount();
			int maxPage = rows / rowsPerPage;
			if (rows % rowsPerPage != 0)
			{
				++maxPage;
			}
			return maxPage;
		}

		public int GetRowCount()
		{
			// Before the first page is bound this returns 0, so GetMaxPageCount is also 0 on the
			// first load.
			if (DataSource == null) return 0;				// no database associated with the grid
			if (dbExplorer == null) return 0;

			int iRows = 0;
			// A failed count is reported in a message box and treated as 0 rows.
			try { iRows = dbExplorer.GetFilteredRowCount(); }
			catch (Exception e) { MessageBox.Show("GetRowCount():  Failed to get database row count:  " + e.Message); }
			return iRows;
		}
		
		public int GetUnfilteredRowCount()
		{
			if (DataSource == null) return 0;				// no database associated with the grid
			if (dbExplorer == null) return 0;

			int iRows = 0;
			try
			{
				iRows = dbExplorer.GetUnFilteredRowCount();
			}
			catch (Exception e)
			{
				MessageBox.Show("GetUnfilteredRowCount():  Failed to get database row count:  " + e.Message);
			}
			return iRows;
		}

		public int GetCurrentPage()
		{
			return currentPage;
		}

		public string GetDatabasePath()
		{
			if (dbExplorer == null) return null;
			return dbExplorer.GetDatabasePath();
		}

		
		// navigation functions --------------------------------------------------------
		
		public void GoToLastPage()
		{
			GoToPageNumber(GetMaxPageCount());
		}
		
		/// <summary>
		/// On the last page the clamp in GoToPageNumber keeps the grid on the last page.
		/// </summary>
		public void GoToNextPage()
		{
			GoToPageNumber(currentPage + 1);
		}
		
		public void GoToPreviousPage()
		{
			// Does nothing on page 1. From the initial page 0 it asks for page -1, which
			// GoToPageNumber clamps to 1.
			if (currentPage != 1) GoToPageNumber(currentPage - 1);
		}

		public void GoToFirstPage()
		{
			GoToPageNumber(1);
		}

		/// <summary>
		/// Loads page n into the grid; currentPage changes only if the query succeeds.
		/// </summary>
		public void GoToPageNumber(int n)
		{
			if (dbExplorer == null) return;
			
			int maxPage = GetMaxPageCount();
			int rows = GetRowCount();

			// Clamping example: with 3 pages, n=5 becomes 3 and n=0 becomes 1. When maxPage is 0
			// (nothing bound yet, or no rows), n is not capped.
			if (n <= 0) n = 1;
			if (maxPage > 0 && n > maxPage) n = maxPage;

			// build database query
			string sqlQuery = "";
			SqliteDbExplorer.FilterQuery f = dbExplorer.GetFilterQuery();
			
			// no filter in use:
			if (f == null)
			{
				// With no filter the whole primary table is read, ordered by the sort query when
				// one is set.
				sqlQuery = "SELECT * FROM " + dbExplorer.GetPrimaryTableName();
				if (!string.IsNullOrEmpty(GetSortQuery())) sqlQuery += " ORDER BY " + GetSortQuery();
			}
			// use filter information:
			else
			{
				// A filter must supply all four parts; otherwise nothing is loaded and the current
				// page stays.
				if (string.IsNullOrEmpty(f.tables) || string.IsNullOrEmpty(f.fields) || 
					string.IsNullOrEmpty(f.clause) || string.IsNullOrEmpty(f.orderby))
				{
					MessageBox.Show("Invalid filter query encountered");
					return;
				}
				// The user's column sort replaces the filter's own ORDER BY terms rather than
				// adding to them.
				sqlQuery = "SELECT " + f.fields + " FROM " + f.tables + " WHERE " + f.clause + " ORDER BY ";
				if (!string.IsNullOrEmpty(GetSortQuery())) sqlQuery += " " + GetSortQuery();
				else sqlQuery += f.orderby;
			}

			// get only the appropriate rows for this page
			sqlQuery += (" LIMIT " + ((n-1) * rowsPerPage) + "," + rowsPerPage);
			
			// query the database
			try
			{
				// The LIMIT added above skips (n-1)*rowsPerPage rows, so page 3 at 100 per page
				// gives LIMIT 200,100.
				SetDataTable(dbExplorer.GetDataTable(sqlQuery));
			}
			catch (Exception e)
			{
				MessageBox.Show("Error executing query:\r\n" + sqlQuery + "\r\n" + e.Message);
				return;
			}
			// Match colours must be set before alternate shading, which skips cells that already
			// carry a match colour. Widths are restored after hiding.
			HighlightSearchMatches();
			HighlightAlternateRows();
			HideColumns();
			ResizeColumns();

			currentPage = n;
		}

		public void ApplyFilter(SqliteDbExplorer.FilterQuery f)
		{
			// A null filter is ignored. A new filter always restarts at page 1, since the old page
			// may be past the end.
			if (dbExplorer == null || f == null) return;
			dbExplorer.filterQuery = f;
			GoToPageNumber(1);
		}

		public void ClearFilter()
		{
			if (dbExplorer == null) return;
			dbExplorer.ClearFilterQuery();
			GoToPageNumber(1);
		}

		
		/// <summary>
		/// Uses the header text as the SQL column name and sorts on one column only. It reloads the
		/// current page and then shows the sort glyph.
		/// </summary>
		protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
		{
			if (dbExplorer == null) return;

			// update the query and refresh
			string columnName = Columns[e.ColumnIndex].HeaderText;
			string query = BuildSortQuery(columnName, false);
			dbExplorer.sortQuery = query;
			GoToPageNumber(currentPage);
			
			// indicate the new sort order in the column header
			if (query.EndsWith(" ASC"))
				Columns[e.ColumnIndex].HeaderCell.SortGlyphDirection = SortOrder.Ascending;
			else
				Columns[e.ColumnIndex].HeaderCell.SortGlyphDirection = SortOrder.Descending;

			if (NotifyParentOfColumnClick != null)
				NotifyParentOfColumnClick();
		}

		public delegate void SortColumnClickedNotification();
		/// <summary>
		/// Called after each header click that gets past the null-explorer check, once the grid has
		/// been reloaded.
		/// </summary>
		public SortColumnClickedNotification NotifyParentOfColumnClick;
	
		public void ClearSortQuery()
		{
			if (dbExplorer == null) return;
			dbExplorer.ClearSortQuery();
		}
		
		public string GetSortQuery()
		{
			if (dbExplorer == null) return null;
			return dbExplorer.GetSortQuery();
		}
		
		/// <summary>
		/// Example with one column at a time: an empty query gives "Name ASC", clicking Name again
		/// gives "Name DESC", and clicking Age gives "Age ASC". IsSearchMatch is always DESC, so
		/// hits stay first. Matching uses substring Contains on the query text.
		/// </summary>
		private string BuildSortQuery(string columnName, bool allowMultipleColumnSort)
		{
			if (dbExplorer == null) return null;
			string q = dbExplorer.GetSortQuery();
			if (!string.IsNullOrEmpty(q))
			{
				// iterate the query and look for the selected column
				if (allowMultipleColumnSort && q.Contains(","))
				{
					// This branch is reached only when the query holds a comma, so it always has
					// at least two terms.
					string [] parts = q.Split(new Char [] {','});
					
					// look for the selected column
					bool columnExists = false;
					for (int i=0; i<parts.Length; ++i)
					{
						if (parts[i].Contains(columnName))
						{
							// toggle the sort order for this column
							if (parts[i].Contains(" ASC") || columnName == "IsSearchMatch") parts[i] = columnName + " DESC";
							else parts[i] = columnName + " ASC";
							
							columnExists = true;						// indicate that this column existed alread in the sort query
							break;
						}
					}
					
					// if the selected column DIDN'T exist then we should add it
					if (!columnExists)
					{
						if (parts.Length < 2)
						{
							Array.Resize(ref parts, parts.Length+1);
							if (columnName == "IsSearchMatch") parts[parts.Length-1] = columnName + " DESC";
							else parts[parts.Length-1] = columnName + " ASC";
						}
						else
						{
							// When the column is not yet in the list, the list is replaced by that
							// one column.
							if (columnName == "IsSearchMatch") parts = new string [] {columnName + " DESC"};
							else parts = new string [] {columnName + " ASC"};
						}
					}
					
					// build the final query string
					q = string.Join(", ", parts);
				}
				else
				{
					// add this column to the sort query
					if (!q.Contains(columnName))
					{
						// this column doesn't exist in the sort query yet
						if (allowMultipleColumnSort)
						{
							// Multi-column mode appends, for example "Name ASC" becomes "Name ASC,
							// IsSearchMatch DESC".
							if (columnName == "IsSearchMatch") q = q + ", " + columnName + " DESC";
							else q = q + ", " + columnName + " ASC";
						}
						else
						{
							q = columnName + " ASC";
						}
					}
					// toggle the sort column in the existing query
					else
					{
						// The direction check looks for " ASC" anywhere in the query, and the
						// result keeps only this column.
						if (q.Contains(" ASC") || columnName == "IsSearchMatch") q = columnName + " DESC";
						else q = columnName + " ASC";
					}
				}
			}
			else
			{
				// no sort query yet, this must be the initial sort order
				if (columnName == "IsSearchMatch") q = columnName + " DESC";
				else q = columnName + " ASC";
			}
			return q;
		}

		
		/// <summary>
		/// Two UPDATEs run. The first resets every IsSearchMatch flag, and the second sets it on
		/// rows where any string-typed grid column contains the term, ignoring case. Returns the
		/// count from the second UPDATE, or 0 for an empty term or an error.
		/// </summary>
		public int Search(string searchTerm)
		{
			if (searchTerm == "" || dbExplorer == null) return 0;

			lastSearchText = searchTerm;

			int updatedRows = 0;

			// clear previous matches first
			string query = "UPDATE " + dbExplorer.GetPrimaryTableName() + " SET IsSearchMatch=0 WHERE IsSearchMatch != 0";
			try
			{
				dbExplorer.ExecuteNonquery(query);
			}
			catch (Exception e)
			{
				MessageBox.Show("Error executing query:\r\n" + query + "\r\n" + e.Message);
				return 0;
			}

			// build query to find matches
			query = "UPDATE " + dbExplorer.GetPrimaryTableName() + " SET IsSearchMatch='1' WHERE ";
			ArrayList l = new ArrayList();
			// Search columns come from the grid's current columns, so a page must be loaded for
			// the search to have columns to test.
			foreach (DataGridViewColumn col in Columns)
			{
				if (col.ValueType == typeof(string))
				{
					// escape the search string if necessary
					string s = searchTerm.Replace("'", "''");
					
					// Quotes are doubled for SQL, so a search for o'k becomes LOWER(Name) LIKE
					// '%o''k%'.
					l.Add("LOWER(" + col.Name + ") LIKE '%" + s.ToLower() + "%'");
				}
			}
			query += string.Join(" OR ", (string [])(l.ToArray(typeof(string))));

			try
			{
				updatedRows = dbExplorer.ExecuteNonquery(query);
			}
			catch (Exception e)
			{
				MessageBox.Show("Error executing query:\r\n" + query + "\r\n" + e.Message);
				return 0;
			}

			// clear existing sort settings because we want to sort by IsSearchMatch
			dbExplorer.ClearSortQuery();
			// Sorting by IsSearchMatch descending brings matches to the top. Reloading then
			// redraws the highlighting.
			dbExplorer.sortQuery = BuildSortQuery("IsSearchMatch", true);

			GoToPageNumber(currentPage);
			
			return updatedRows;
		}

		/// <summary>
		/// Shades rows at odd indexes (the second, fourth and so on) cell by cell, leaving cells
		/// coloured as search hits alone.
		/// </summary>
		private void HighlightAlternateRows()
		{
			for (int rowIndex=0; rowIndex<Rows.Count; ++rowIndex)
			{
				// skip even numbered rows
				if (rowIndex % 2 == 0) continue;

				for (int colIndex=0; colIndex<Rows[rowIndex].Cells.Count; ++colIndex)
				{
					if (Rows[rowIndex].Cells[colIndex].HasStyle)
					{
						if (Rows[rowIndex].Cells[colIndex].Style.BackColor == matchingCellColor || 
						    Rows[rowIndex].Cells[colIndex].Style.BackColor == matchingRowColor)
						{
							continue;
						}
					}					

					Rows[rowIndex].Cells[colIndex].Style.BackColor = Color.LightGray;
				}
			}
		}
		
		/// <summary>
		/// Requires an IsSearchMatch column in the bound rows. Flagged rows get the row colour, and
		/// string cells that contain the term get the cell colour.
		/// </summary>
		private void HighlightSearchMatches()
		{
			if (string.IsNullOrEmpty(lastSearchText)) return;
			
			// clear previous highlighting
			ClearHighlightedRows();

			// apply new highlighting
			foreach (DataGridViewRow row in Rows)
			{
				// set the row background color
				if (row.Cells["IsSearchMatch"].Value.ToString() == "1")
				{
					// set the cell background colors
					foreach (DataGridViewCell cell in row.Cells)
					{
						cell.Style.BackColor = matchingRowColor;
						if (cell.Value != System.DBNull.Value &&
						    cell.Value.GetType() == typeof(string) &&
						    ((string)cell.Value).ToLower().Contains(lastSearchText.ToLower()))
						{
							cell.Style.BackColor = matchingCellColor;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Resets flagged rows to white and then shades alternate rows again, because the white
		/// also covers alternate rows.
		/// </summary>
		public void ClearHighlightedRows()
		{
			// clear previous highlighting
			foreach (DataGridViewRow row in Rows)
			{
				// set the row background color
				if (row.Cells["IsSearchMatch"].Value.ToString() == "1")
				{
					// set the cell background colors
					foreach (DataGridViewCell cell in row.Cells)
					{
						if (cell.Style.BackColor != Color.White)
						{
							cell.Style.BackColor = Color.White;
						}
					}
				}
			}
			HighlightAlternateRows();
		}
		
		public void ClearSearchQuery()
		{
			if (dbExplorer == null) return;
			dbExplorer.ClearSearchQuery();
		}
		
		/// <summary>
		/// Forgets the binding, rows, explorer and hidden columns. The width cache and currentPage
		/// are kept.
		/// </summary>
		public void Reset()
		{
			// clear the datatable
			if (DataSource != null) DataSource = null;

			// clear the rows
			if (Rows != null)
				if (Rows.Count > 0) Rows.Clear();

			// close the database
			if (dbExplorer != null) dbExplorer.close();
			dbExplorer = null;
			
			hiddenColumns = null;
		}
		
		protected override void OnCellMouseDown(DataGridViewCellMouseEventArgs e)
		{
			// A right click first moves the current cell to the clicked cell. Header clicks have
			// an index of -1 and are filtered out.
			if (e.Button == System.Windows.Forms.MouseButtons.Right)
			{
				if (Rows.Count == 0) return;
				if (e.RowIndex >= Rows.Count || e.ColumnIndex >= Columns.Count || e.RowIndex < 0 || e.ColumnIndex < 0) return;		// stops clicking on empty cells from causing a crash
				CurrentCell = Rows[e.RowIndex].Cells[e.ColumnIndex];
			}
			base.OnCellMouseDown(e);
		}

		/// <summary>
		/// Every column is set explicitly, so a column dropped from the list becomes visible again.
		/// </summary>
		private void HideColumns()
		{
			if (hiddenColumns == null) return;
			if (hiddenColumns.Length == 0) return;
			foreach (DataGridViewColumn col in Columns)
			{
				bool visible = true;
				foreach (string s in hiddenColumns)
					if (s.ToLower() == col.Name.ToLower()) visible = false;
				col.Visible = visible;
			}
		}
		
		/// <summary>
		/// Setting Width raises ColumnWidthChanged. Left attached, the handler would write into
		/// ColumnWidths while the loop below is still enumerating it.
		/// </summary>
		private void ResizeColumns()
		{
			// unregister the event handler to avoid a recursion loop
			ColumnWidthChanged -= new DataGridViewColumnEventHandler(PagingDataGridView_ColumnWidthChanged);
			
			if (ColumnWidths.Count != 0)
			{
				foreach (KeyValuePair<string, Int32> item in ColumnWidths)
				{
					// only handle column widths for visible and relevant columns
					if (Columns.Contains(item.Key))
					{
						// Cached widths for columns not in the current table are kept for later
						// loads.
						Columns[item.Key].Width = item.Value;
					}
				}
			}
			
			// re-register the event handler
			ColumnWidthChanged += new DataGridViewColumnEventHandler(PagingDataGridView_ColumnWidthChanged);
		}
				
		/// <summary>
		/// Records each width change by column name, including changes the grid makes itself, so
		/// the last width seen wins.
		/// </summary>
		void PagingDataGridView_ColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
		{
			if (ColumnWidths == null) ColumnWidths = new Dictionary<string, Int32>();
			
			// update the cached column width if we already have it
			if (ColumnWidths.ContainsKey(e.Column.Name))
			{
				ColumnWidths[e.Column.Name] = e.Column.Width;
			}
			
			// otherwise add a new cache entry
			else
			{
				ColumnWidths.Add(e.Column.Name, e.Column.Width);
			}
		}
	}
}
