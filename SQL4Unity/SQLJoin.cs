/*
 * Builds and filters a tree of candidate row ids for a join across several tables. Set builds one
 * level per table: each node's joinRows has one child per row id of that table, and each child
 * repeats the next table's rows, so the tree holds their cross product. Check prunes the tree by
 * comparing column values. Join walks the rows that remain and emits one output row at each leaf,
 * which is a node whose joinTab is null.
 */
using System.Collections.Generic;

namespace SQL4Unity {
	class SQLJoin  {
		public ushort rowId;
		List<SQLJoin> joinRows;
		public Table joinTab;


		/// <summary>
		/// Example: with tables whose rows are [1,2] and [5,6,7] and ix 0, this node gets children
		/// 1 and 2, and each child gets children 5, 6 and 7, whose joinTab stays null.
		/// </summary>
		public void Set(Table[] tables, List<ushort>[] rows, int ix) {
			joinTab = tables[ix];
			joinRows = new List<SQLJoin>();

			List<ushort> joins = rows[ix];
			for (int i = 0; i < joins.Count; i ++) {
				SQLJoin join = new SQLJoin();
				join.rowId  = joins[i];
				joinRows.Add (join);

				if (ix + 1 < tables.Length)
					join.Set (tables, rows, ix + 1);
			}
		}

		/// <summary>
		/// Each child gets its own copy of rowIn so sibling branches never share a dictionary. Only
		/// the joined table's columns named in columns are added, converted by data type, and rowId
		/// passes unchanged to the leaf.
		/// </summary>
		public void Join(Dictionary<string, object> columns, ref SQLOutput result, Dictionary<string, object> rowIn, ushort rowId) {
			if (joinTab == null) {
				result.rowsAffected ++;
				result.Add (rowIn, rowId);
			} else {
				for (int i = 0; i < joinRows.Count; i ++) {
					Dictionary<string, object> row = new Dictionary<string, object>();
					foreach (KeyValuePair<string, object> kvp in rowIn)
						row.Add (kvp.Key, kvp.Value);

					DataRow jRow = joinTab.Get (joinRows[i].rowId);
					for (int c = 0; c < joinTab.columns.Count; c ++) {
						Column col = joinTab.sys.columns[joinTab.columns[c]];
						if (columns.ContainsKey(col.columnName))
							row.Add (col.columnName, DataType.convert(col.dataType, jRow.GetValue(col.id)));
					}

					joinRows[i].Join (columns, ref result, row, rowId);
				}
			}
		}

		/// <summary>
		/// If neither column belongs to this level's table, the check goes one level down.
		/// Otherwise each row's mCol value is matched against uCol deeper in the tree, and a row
		/// whose subtree empties is removed. The loop runs backwards so RemoveAt never shifts rows
		/// still to visit.
		/// </summary>
		public void Check(Column sourceCol, Column joinCol, string operand) {
			Column mCol, uCol;

			if (sourceCol.tabId == joinTab.id) {
				mCol = sourceCol;
				uCol = joinCol;
			} else if (joinCol.tabId == joinTab.id) {
				uCol = sourceCol;
				mCol = joinCol;
			} else {
				for (int i = joinRows.Count-1; i >= 0; i --)
					joinRows[i].Check (sourceCol, joinCol, operand);

				return;
			}

			for (int i = joinRows.Count-1; i >= 0; i --) {
				DataRow jRow = joinTab.Get (joinRows[i].rowId);
				object value = jRow.GetValue (mCol.id);
				bool done = joinRows[i].Check (uCol, value, operand);
				if (!done)
					joinRows.RemoveAt (i);
			}
		}

		/// <summary>
		/// Only = and != remove rows at the level whose table owns the column. The method returns
		/// whether any rows survive, and the caller drops this node when none do.
		/// </summary>
		public bool Check(Column column, object value, string operand) {
			if (joinTab.id == column.tabId) {
				for (int i = joinRows.Count-1; i >= 0; i --) {
					DataRow row = joinTab.Get (joinRows[i].rowId);
					if (value.Equals (row.GetValue(column.id))) {
						if (operand == "!=")
							joinRows.RemoveAt (i);
					} else if (operand == "=") {
						joinRows.RemoveAt (i);
					}
				}
			} else {
				for (int i = joinRows.Count-1; i >= 0; i --) {
					bool done = joinRows[i].Check (column, value, operand);
					if (!done)
						joinRows.RemoveAt (i);
				}
			}

			if (joinRows.Count > 0)
				return true;

			return false;
		}
	}
}
