/*
 * Holds one query result: rows keyed 0, 1, 2 in insertion order, the matching table row ids, and
 * column lists. Add appends rows. OrderBy then reorders them by a formatted sort key, or, when
 * grouping, passes the sorted buckets to GroupBy, which collapses each bucket into one row of
 * aggregate results. Clear resets every field so the object can be reused.
 */
using System.Collections.Generic;
namespace SQL4Unity {
	public class SQLOutput {
		public string message = string.Empty;
		public int rowsAffected = 0;
		public int lastID = -1;
		public List<ushort> rowIds = new List<ushort>();
		public Dictionary<int, Dictionary<string, object>> rows = new Dictionary<int, Dictionary<string, object>>();
		public Dictionary<string, string> columns = new Dictionary<string, string>();
		public List<string> colList = new List<string>();
		public Table table;


		public void Clear() {
			message = string.Empty;
			rowIds.Clear ();
			rows.Clear ();
			columns.Clear ();
			colList.Clear ();
			table = null;
			lastID = -1;
			rowsAffected = 0;
		}

		/// <summary>
		/// A row id of 0 is not stored in rowIds, but the row is still added under the next index.
		/// </summary>
		public void Add(Dictionary<string, object> row, ushort rowId) {
			if (rowId > 0)
				rowIds.Add (rowId);

			rows.Add (rows.Count, row);
		}

		/// <summary>
		/// Each value in columns becomes the alignment of a composite format item. Example:
		/// {name:"-6", age:"3"} gives the format "{0,-6} {1,3} ", so name Bo and age 7 give the key
		/// "Bo       7 ". Keys compare as strings, so numbers sort by value only when padded to one
		/// width.
		/// </summary>
		public void OrderBy(Dictionary<string, string> columns, bool groupby, Dictionary<string, object> funCols) {
			SortedDictionary<string, List<int>> sorted = new SortedDictionary<string, List<int>>();
			string format = string.Empty;
			int ix = 0;

			// With grouping and exactly one entry in funCols, every row goes into one bucket under
			// the empty key, giving one aggregate row for the whole result.
			if (groupby == true && funCols.Count == 1) {
				sorted.Add (string.Empty, new List<int>());
				for (int i = 0; i < rows.Count; i ++) {
					sorted[string.Empty].Add (i);
				}
			} else {
				foreach (KeyValuePair<string, string> kvp in columns) {
					format += "{"+ix+","+kvp.Value+"} ";
					ix ++;
				}

				// pms is reused for each row; Format reads it before the next row overwrites it.
				object[] pms = new object[columns.Count];
				for (ix = 0; ix < rows.Count; ix ++) {
					Dictionary<string, object> row = rows[ix];
					int x = 0;

					foreach (KeyValuePair<string, string> kvp in columns) {
						pms[x] = row[kvp.Key];
						x ++;
					}

					string sortRow = string.Format (format, pms);
					// Rows with equal keys share a bucket in their original order, so ties keep
					// input order.
					if (!sorted.ContainsKey(sortRow))
						sorted.Add (sortRow, new List<int>());

					sorted[sortRow].Add (ix);
				}
			}

			List<ushort> newRowIds = new List<ushort>();
			Dictionary<int, Dictionary<string, object>> newRows = new Dictionary<int, Dictionary<string, object>>();
			if (groupby == true) {
				newRows = GroupBy (sorted, funCols);
			} else {
				// Without grouping, the buckets are flattened in key order, and rowIds are
				// reordered by the same row indexes.
				foreach (KeyValuePair<string, List<int>> kvp in sorted) {
					if (rowIds.Count > 0) {
						for (int i = 0; i < kvp.Value.Count; i ++)
							newRowIds.Add (rowIds[kvp.Value[i]]);
					}

					for (int i = 0; i < kvp.Value.Count; i ++)
						newRows.Add (newRows.Count, rows[kvp.Value[i]]);
				}
			}

			this.rowIds = newRowIds;
			this.rows = newRows;
		}

		/// <summary>
		/// Only non-null SQLFunction entries with groupby set take part. Each is fed every row of a
		/// bucket, its result is written into the bucket's row, and Init resets it for the next
		/// bucket. Example: max over scores 3 and 8 writes 8.
		/// </summary>
		public Dictionary<int, Dictionary<string, object>> GroupBy(SortedDictionary<string, List<int>> sorted, Dictionary<string, object> columns) {
			Dictionary<string, object> cols = new Dictionary<string, object>();
			foreach (KeyValuePair<string, object> kvp in columns) {
				if (kvp.Value != null && ((SQLFunction)kvp.Value).groupby == true)
					cols.Add (kvp.Key, kvp.Value);
			}

			Dictionary<int, Dictionary<string, object>> rows = new Dictionary<int, Dictionary<string, object>>();
			foreach (KeyValuePair<string, List<int>> list in sorted) {
				// The group's first row is reused and overwritten with the aggregate results, so
				// the other rows' non-aggregate values are dropped. A group with no rows gets an
				// empty row, which takes the functions' start values.
				Dictionary<string, object> row = (list.Value.Count > 0) ? this.rows[list.Value[0]] : new Dictionary<string, object>();

				if (cols.Count > 0) {
					for (int i = 0; i < list.Value.Count; i ++) {
						Dictionary<string, object> current = this.rows[list.Value[i]];
						foreach (KeyValuePair<string, object> kvp in cols) {
							((SQLFunction)kvp.Value).function(current[kvp.Key]);
						}
					}
					foreach (KeyValuePair<string, object> kvp in cols) {
						row[kvp.Key] = ((SQLFunction)kvp.Value).result;
					}
				}

				rows.Add (rows.Count, row);

				foreach (KeyValuePair<string, object> kvp in cols) {
					((SQLFunction)kvp.Value).Init();
				}
			}

			// rowsAffected becomes the number of grouped rows, one for each bucket.
			rowsAffected = rows.Count;

			return rows;
		}
	}
}
