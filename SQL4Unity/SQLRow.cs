/*
 * Base for typed rows that fill their own fields from one column-to-value row dictionary.
 */
using System.Collections.Generic;

namespace SQL4Unity {
	public abstract class SQLRow {
		public ushort rowId;

		public abstract void Get(Dictionary<string, object> row);
	}
}
