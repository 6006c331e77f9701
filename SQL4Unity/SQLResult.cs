/*
 * Holds one query's result, taken over from an SQLOutput by Set: a message, the affected-row
 * count, the last id, and rows keyed by row index, each mapping a stored column name to its value.
 * A cell is read by row index plus a column name, which is matched without regard to case through
 * the lowercase-keyed columns map, or plus a column position in colList. If the row exists but
 * lacks a column, the result is DBNull.Value. If the row or column is unknown, the result is null
 * and message is set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SQL4Unity {
   public class SQLResult {
		public string message = string.Empty;
		public int rowsAffected;
		public int lastID = -1;
		private Dictionary<int, Dictionary<string, object>> rows;
		private Dictionary<string, string> columns;
		private List<string> colList;

		public SQLResult() {
		}

		public void Clear() {
			message = string.Empty;
			rows = null;
			columns = null;
			colList = null;
			lastID = -1;
			rowsAffected = 0;
		}

		public void Set(SQLOutput output) {
			message = output.message;
			rowsAffected = output.rowsAffected;
			lastID = output.lastID;
			rows = output.rows;
			columns = output.columns;
			colList = output.colList;
		}

		public object Get(int rowIx, string column) {
			if (rows == null)
				return null;
			if (rows.ContainsKey(rowIx) && columns.ContainsKey(column.ToLower())) {
				column = columns[column.ToLower()];
				if (rows[rowIx].ContainsKey(column))
					return rows[rowIx][column];
				return DBNull.Value;
			}
			message = "Row and or Column " + column + " not found";
			return null;
		}

		public bool isNull(int rowIx, string column) {
			// A null return for an unknown row or column also counts as null here, so this cannot
			// tell that case from a stored null.
			object obj = Get(rowIx, column);
			if (obj == null)
				return true;
			if (obj.Equals(DBNull.Value))
				return true;
			return false;
		}

		public Dictionary<int, Dictionary<string, object>> Get() {
			return rows;
		}
		
		public object Get(int rowIx, int columnIx) {
			if (rows == null)
				return null;
			if (rows.ContainsKey(rowIx) && columnIx >= 0 && columnIx < colList.Count) {
				string field = colList[columnIx];
				if (rows[rowIx].ContainsKey(field)) {
					return rows[rowIx][field];
				}
				return DBNull.Value;
			}
			message = "Row and/or column not found";
			return null;
		}

		public Dictionary<string, object> Get(int rowIx) {
			if (rows == null)
				return null;
			if (rows.ContainsKey(rowIx)) {
				// Writes DBNull.Value into the stored row dictionary itself for each absent
				// column, so later lookups find those keys too.
				for (int q = 0; q < colList.Count; q++) {
					string field = colList[q];
					if (!rows[rowIx].ContainsKey(field))
						rows[rowIx].Add(field, DBNull.Value);
				}
				return rows[rowIx];
			}
			message = "Row not found";
			return null;
		}

		public T Get<T>(int rowIx) where T: class, new() {
			T q = Activator.CreateInstance<T>();
			// Invokes T's public method named Get with the row dictionary, the shape SQLRow
			// declares; an unknown rowIx throws from the dictionary.
			MethodInfo mi = q.GetType().GetMethod("Get");
			mi.Invoke(q, new object[] { rows[rowIx] });
			return q;
		}

		public T[] Get<T>() where T: class, new() {
			T[] results = new T[rows.Count];
			// Reads keys 0 through rows.Count-1 in order, so it expects row indexes to run from
			// zero without gaps.
			for (int rx = 0; rx < rows.Count; rx++) 
				results[rx] = Get<T>(rx);
			return results;
		}

		public List<string> GetColumnNames() {
			return colList;
		}
	}
}
