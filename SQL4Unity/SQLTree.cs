/*
 * Turns a WHERE text, whose conditions already stand as #n# placeholders, into a tree of SQLwhere
 * leaves joined by and-lists and or-lists. BuildTree first normalises the text by dropping spaces,
 * upper-casing, and turning AND into A and OR into O. parseConditions then splits the text at
 * brackets, makeBranch splits bracket-free text at connectors, and fillWhere resolves each
 * placeholder against the wheres list and the table's columns. A node holds either one where or
 * child lists, and mergeIndex then folds equal-key conditions on one multi-column index.
 */
using System.Collections.Generic;

namespace SQL4Unity {
   public class SQLTree {
		public List<SQLTree> ands = new List<SQLTree>();
		public List<SQLTree> ors = new List<SQLTree>();
		public SQLwhere where;
		public bool ignore;

		public static bool BuildTree(Table table, string conditions, List<SQLwhere> wheres, out SQLTree tree) {
			tree = null;
			// Empty conditions succeed with a null tree.
			if (string.IsNullOrEmpty(conditions))
				return true;
			conditions = conditions.Replace(" ", "").ToUpper();
			conditions = conditions.Replace("AND", "A");
			conditions = conditions.Replace("OR", "O");
			try {
				if (conditions.Length == 0)
					return false;
				// A lone placeholder becomes a bare leaf and skips index merging.
				if (!conditions.Contains("A") && !conditions.Contains("O")) {
					SQLwhere where = fillWhere(table, conditions, wheres);
					if (where == null)
						return false;
					tree = new SQLTree();
					tree.where = where;
					return true;
				}
				tree = parseConditions(table, conditions, wheres);
				mergeIndex(tree);
				return tree != null;
			} catch (System.Exception ex) {
				SQLEngine.reportError(ex);
			}
			return false;
		}

		/// <summary>
		/// Children are merged first. Within one AND level, an = condition on another column of the
		/// same multi-column index copies its key into the first index and marks itself ignore, so
		/// the index is probed once. The first condition must be = too.
		/// </summary>
		private static void mergeIndex(SQLTree tree) {
			if (tree == null)
				return;
			for (int ax = 0; ax < tree.ands.Count; ax++)
				mergeIndex(tree.ands[ax]);
			for (int ox = 0; ox < tree.ors.Count; ox++)
				mergeIndex(tree.ors[ox]);
			for (int ti = 0; ti < tree.ands.Count; ti++) {
				SQLIndex ix1 = getIndex(tree, ti);
				// Only an index spanning several columns can take in another condition's key.
				if (ix1 == null || ix1.columns.Length <= 1)
					continue;
				for (int ti2 = 0; ti2 < tree.ands.Count; ti2++) {
					if (ti2 == ti)
						continue;
					SQLIndex ix2 = getIndex(tree, ti2);
					if (ix2 == null)
						continue;
					if (ix1.index.id == ix2.index.id && ix1.colIndIx != ix2.colIndIx && tree.ands[ti].where.operand == "=" && tree.ands[ti2].where.operand == "=") {
						// Copies the other condition's key into its own column slot of the first
						// index's key array.
						ix1.oldKeys[ix2.colIndIx] = ix2.oldKeys[ix2.colIndIx];
						tree.ands[ti2].ignore = true;
					}
				}
			}
		}

		private static SQLIndex getIndex(SQLTree tree, int andIx) {
			SQLIndex ix = null;
			SQLTree andTree = tree.ands[andIx];
			// Only plain leaves count: ignored, join or branch children give no index.
			if (andTree.ignore)
				return null;
			if (andTree.where != null) {
				SQLwhere where = andTree.where;
				if (where.join)
					return null;
				if (where.index != null && where.index[0] != null)
					ix = where.index[0];
			}
			return ix;
		}

		static SQLTree parseConditions(Table table, string conditions, List<SQLwhere> wheres) {
			try {
				bool and = false;
				int oix = conditions.IndexOf("(");
				if (oix < 0)
					return makeBranch(table, conditions, wheres);//if there are no brackets
				SQLTree block = new SQLTree(), ltree = null, rtree = null;
				if (oix == 0) {//if the first character is a (

					int countBrackets = 1;//find the matching bracket
					int eix = 0;
					// Counts nesting until depth returns to zero, and reaching the end first gives
					// null. For (#0#O#1#)A#2# the match is at 8, the left side is #0#O#1#, and the
					// connector at 9 is A.
					while (countBrackets != 0) {
						eix++;
						if (eix == conditions.Length)
							return null;
						if (conditions.Substring(eix, 1) == "(")
							countBrackets++;
						if (conditions.Substring(eix, 1) == ")")
							countBrackets--;
					}

					ltree = parseConditions(table, conditions.Substring(1, eix - 1), wheres);
					if (ltree == null)
						return null;
					if (eix != conditions.Length - 1) {//if more text after last bracket
						and = conditions.Substring(eix + 1, 1) == "A";
						rtree = parseConditions(table, conditions.Substring(eix + 2), wheres);
					} else
						and = true;//(...) - default is just first condition
				} else {
					// Text before a bracket ends with its connector. For #0#A(#1#O#2#), oix is 4,
					// the left side is #0#, the connector at 3 is A, and the right side is
					// (#1#O#2#).
					ltree = parseConditions(table, conditions.Substring(0, (oix - 1)), wheres);
					if (ltree == null)
						return null;
					and = conditions.Substring((oix - 1), 1) == "A";
					rtree = parseConditions(table, conditions.Substring(oix), wheres);
				}

				if (and) {//builds the correct connected condition branch
					block.ands.Add(ltree);
					if (rtree != null)
						block.ands.Add(rtree);
				} else {
					block.ors.Add(ltree);
					if (rtree != null)
						block.ors.Add(rtree);
				}
				return block;
			} catch (System.Exception ex) {
				SQLEngine.reportError(ex);
			}
			return null;
		}

		static SQLTree makeBranch(Table table, string condition, List<SQLwhere> wheres) {
			try {
				int aix = condition.IndexOf("A");
				int oix = condition.IndexOf("O");
				SQLTree block = new SQLTree();
				if (aix >= 0 && oix >= 0) {
					// "and" binds before "or": each part between two "or"s is an and-chain of its own.
					foreach (string part in condition.Split('O')) {
						SQLTree sub = makeBranch(table, part, wheres);
						if (sub != null)
							block.ors.Add(sub);
					}
				} else if (aix < 0 && oix < 0) {
					SQLwhere where = fillWhere(table, condition, wheres);
					if (where == null)
						return null;
					block.where = where;
				} else {
					bool and = false;
					int pix = 0;
					// pix is the first connector's position; this branch has only one connector
					// kind.
					if (aix > 0) {
						pix = aix;
						and = true;
					}
					if (oix > 0 && (aix < 0 || oix < aix)) {
						pix = oix;
						and = false;
					}
					while (condition.Length > 0) {
						SQLTree where = new SQLTree();
						// fillWhere takes the first #n# in the remaining text, so a leading
						// connector is harmless; a condition it cannot resolve is dropped.
						SQLwhere w = fillWhere(table, condition, wheres);
						if (w != null) {
							where.where = w;
							if (and)
								block.ands.Add(where);
							else
								block.ors.Add(where);
						}
						condition = condition.Substring(pix);	//removes the last where from the condition
						if (condition.Length > 0) {
							// For #0#A#1#A#2#, pix 3 leaves A#1#A#2#. The next A is at 3 in
							// #1#A#2#, so pix becomes 4 and the next cut leaves A#2#. With no A
							// left, pix is the full length and the loop ends.
							and = condition.Substring(0, 1) == "A";
							pix = condition.Substring(1).IndexOf(and ? "A" : "O");
							if (pix == -1) {
								pix = condition.Length;
							} else
								pix++;
						}
					}
				}
				return block;
			} catch (System.Exception ex) {
				SQLEngine.reportError(ex);
			}
			return null;
		}

		private static SQLwhere fillWhere(Table table, string condition, List<SQLwhere> wheres) {
			try {
				int pix = condition.IndexOf("#");
				// pix2 is the length of the number, counted from just after the first #.
				int pix2 = condition.Substring(pix + 1).IndexOf("#");
				if (pix >= 0 && pix2 > 0) {
					string wix = condition.Substring(pix + 1, pix2);
					int ix;
					if (int.TryParse(wix, out ix)) {
						if (ix < wheres.Count) {
							SQLwhere where = wheres[ix];
							// For a join whose named column is in another table, the column named
							// by the where's value is checked instead; a column outside this table
							// gives null.
							Column col = table.sys.columns[table.sys.namIx[where.column]];
							if (where.join && col.tabId != table.id)
								col = table.sys.columns[table.sys.namIx[(string)where.value]];
							if (col.tabId != table.id)
								return null;
							return where;
						}
					}
				}
			} catch (System.Exception ex) {
				SQLEngine.reportError(ex);
			}

			return null;
		}
	}
}
