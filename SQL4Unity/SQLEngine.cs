/*
 * Carries out parsed INSERT, SELECT, UPDATE, DELETE and TRUNCATE statements against the tables of
 * the open database. Each public command first takes the schema (sys) from the parser and opens
 * the tables it names. Select, Update and Delete then let selectIndexes attach a chosen index to
 * each where condition before SQLTree.BuildTree groups the conditions into a tree. walkTree turns
 * a tree into row ids, answering each leaf by an index, a table scan or evaluateJoin, and the
 * command acts on those ids. The fields sys, tree and the three index maps are working state
 * refilled by every command, so calls on one instance must not overlap, and exceptions are logged
 * through reportError and end the command with false.
 */
using System;
using System.Collections.Generic;

namespace SQL4Unity
{
    public class SQLEngine
    {
        /// <summary>
        /// Stays null when the parser passed to the constructor does not carry the matching hash;
        /// every command then returns error 35 through SQLError.Error without touching any table.
        /// </summary>
        private readonly SQLParse parse;
        /// <summary>
        /// Schema of the current database, taken again from parse.sys at the start of each command,
        /// so a schema the parser received in between is used.
        /// </summary>
        private SysTable sys;
        /// <summary>
        /// Result of Insert; it is set to false before any work, so an exception part way leaves
        /// false.
        /// </summary>
        private bool ret;
        public string version = "V.1.0.1";
        /// <summary>
        /// Condition tree for the single table of Update and Delete; Select keeps one tree per
        /// table in a local array instead.
        /// </summary>
        private SQLTree tree;
        private string hash = "$HASH$";

        #region IndexesColumns
        /// <summary>
        /// Filled by selectIndexes: every index of every table in the statement, keyed by index id.
        /// </summary>
        private Dictionary<ushort, Index> indexes = new Dictionary<ushort, Index>();
        /// <summary>
        /// Every column that belongs to at least one of those indexes, keyed by column id.
        /// </summary>
        private Dictionary<ushort, Column> columns = new Dictionary<ushort, Column>();
        /// <summary>
        /// For each such column, the ids of the indexes that contain it, in the order the tables
        /// list their indexes; selectIndexForColumn ranks these and evaluateJoin reads the first
        /// one.
        /// </summary>
        private Dictionary<ushort, List<ushort>> colIndexes = new Dictionary<ushort, List<ushort>>();
        #endregion

        public SQLEngine(SQLParse parse )
        {
            if (parse != null && parse.hash == this.hash)
            {
                this.parse = parse;
            }
        }
        #region Database

        /// <summary>
        /// Opens each table the statement names against the parser's database before its rows are
        /// read; a table name becomes a table id through sys.namIx.
        /// </summary>
        private void openTables()
        {
            for (int ix = 0; ix < parse.tables.Count; ix++)
            {
                Table table = sys.tables[sys.namIx[parse.tables[ix]]];
                table.Open(parse.database);
            }
        }

        #endregion

        #region INSERT
        /// <summary>
        /// Builds one new row for the first table named and hands it to Table.Add. Each column
        /// takes the value given for it by name; an auto-increment timestamp column takes the
        /// current local time; any other auto-increment column takes the table's last auto value
        /// plus one; a column with neither keeps what NewRow gave it. When Add refuses the row, it
        /// writes the reason into result.message.
        /// </summary>
        public bool Insert(SQLResult result)
        {
            result.Clear();
            if (parse == null)
            {
                return SQLError.Error(35, ref result.message);
            }
            sys = parse.sys;
            try
            {
                result.Clear();
                ret = false;
                openTables();
                Table table = sys.tables[sys.namIx[parse.tables[0]]];
                DataRow row = table.NewRow();
                for (int ix = 0; ix < table.columns.Count; ix++)
                {
                    ushort colId = table.columns[ix];
                    Column col = sys.columns[colId];
                    if (parse.columns.ContainsKey(col.columnName))
                    {
                        row.SetValue(col.id, parse.columns[col.columnName]);
                    }
                    else if ( col.autoIncrement)
                    {
                        if(col.dataType.ToLower() == "timestamp")
                        {
                            SQLDate value = new SQLDate(DateTime.Now);
                            row.SetValue(col.id, value);

                        }
                        else
                        { 
                        ushort key;
                        // The counter is advanced in place before use, so if it stood at 7 the row
                        // gets 8 and the next insert starts from 8; the counter has already moved
                        // when Add is called, whatever Add then decides.
                        key = table.datatable.lastAI[col.id] += 1;
                        row.SetValue(col.id, DataType.makeAuto(col.dataType, key));
                        }
                    }
                }

                if (!table.Add(row, out result.message))
                {
                    ret = false;
                }
                else
                {
                    result.rowsAffected = 1;
                    // lastID is the rowId of the stored row, read after Add has accepted it.
                    result.lastID = row.rowId;
                    result.message = SQLError.Message(45, new string[] { "1" });
                    ret = true;
                }
            }
            catch (Exception exc)
            {
                SQLEngine.reportError(exc);
            }
            return ret;
        }
        #endregion

        #region SELECT
        /// <summary>
        /// Finds the matching row ids of every table on its own, then lets selectCallback join them
        /// and project the requested columns, and sorts only when an order by is present. Returns
        /// false, with the error logged, when any step throws, including a join failure that
        /// selectCallback passes on.
        /// </summary>
        public bool Select(SQLResult result)
        {
            result.Clear();
            if (parse == null)
            {
                return SQLError.Error(35, ref result.message);
            }
            sys = parse.sys;
            try
            {
                openTables();
                selectIndexes();
                Table[] tables = new Table[parse.tables.Count];
                SQLTree[] trees = new SQLTree[parse.tables.Count];
                List<ushort>[] rows = new List<ushort>[parse.tables.Count];

                int[] rowcount = new int[parse.tables.Count];

                for (int ix = 0; ix < parse.tables.Count; ix++)
                {
                    tables[ix] = sys.tables[sys.namIx[parse.tables[ix]]];
                    rowcount[ix] = tables[ix].datatable.rows.Count;
                    SQLTree.BuildTree(tables[ix], parse.conditions, parse.where, out trees[ix]);
                }

                // Tables are taken in rising order of row count: each pass picks the unfinished
                // table with the fewest rows, the earlier one on a tie, marks it done with -1, and
                // the loop ends when a pass finds none. With counts {40, 5, 40} the order is table
                // 1, then 0, then 2.
                int smallest = 0;

                while (smallest >= 0)
                {
                    smallest = -1;
                    int size = 999999;
                    for (int ix = 0; ix < rowcount.Length; ix++)
                    {
                        if (rowcount[ix] != -1)
                        {
                            if (rowcount[ix] < size)
                            {
                                size = rowcount[ix];
                                smallest = ix;
                            }
                        }
                    }
                    if (smallest >= 0)
                    {
                        // When BuildTree gave no tree for a table, every row id of that table is
                        // kept.
                        if (trees[smallest] != null)
                        {
                            rows[smallest] = walkTree(tables[smallest], trees[smallest]);
                        }
                        else
                        {
                            rows[smallest] = tables[smallest].datatable.rowIds;
                        }
                        rowcount[smallest] = -1;
                    }
                }

                // A star is replaced by the column names of all tables, in table order and then
                // column order, each with a null value.
                if (parse.columns.ContainsKey("*"))
                {
                    parse.columns.Clear();
                    for (int ix1 = 0; ix1 < tables.Length; ix1++)
                    {
                        for (int ix2 = 0; ix2 < tables[ix1].columns.Count; ix2++)
                        {
                            Column col1 = sys.columns[tables[ix1].columns[ix2]];
                            parse.columns.Add(col1.columnName, null);
                        }
                    }
                }

                SQLOutput output = new SQLOutput();
                // output.table is the first table named in the statement, whatever order the row
                // lists were built in.
                output.table = tables[0];
                foreach (string colName in parse.columns.Keys)
                {
                    output.colList.Add(colName);
                    output.columns.Add(colName, colName);
                    // A dotted name is split into three parts and also made reachable by its last
                    // part and by its last two parts, unless an earlier column already took that
                    // short name. For shop.items.price, both price and items.price map to
                    // shop.items.price.
                    if(colName.Contains("."))
                    {
                        string[] parts = colName.Split('.');
                        if(!output.columns.ContainsKey(parts[2]))
                        {
                            output.columns.Add(parts[2], colName);
                        }
                        if (!output.columns.ContainsKey(parts[1]+"."+parts[2]))
                        {
                            output.columns.Add(parts[1] + "." + parts[2], colName);
                        }
                    }
                }
                // Order-by columns missing from the select list are added to parse.columns after
                // output.columns is built, so they are passed to Join and OrderBy without entering
                // colList or output.columns.
                foreach (KeyValuePair<string, string> col in parse.orderby)
                {
                    if (!parse.columns.ContainsKey(col.Key))
                    {

                        parse.columns.Add(col.Key, null);
                    }
                }
                output.rowsAffected = 0;
                // C# reads the left side as 0 before selectCallback runs, so the total is just the
                // count the join left in output.rowsAffected.
                output.rowsAffected += selectCallback(tables, rows, ref output);
                if (parse.orderby.Count > 0)
                {
                    output.OrderBy(parse.orderby, parse.groupby, parse.columns);
                }
                output.message = SQLError.Message(44, new string[] { output.rowsAffected.ToString() });
                result.Set(output);
                return true;
            }
            catch (Exception exc)
            {
                SQLEngine.reportError(exc);
            }
            return false;
        }
        /// <summary>
        /// This routine will do most of the work for SELECT.
        /// We have a list of the tables in use and the rows in the tables
        /// selected by the SQL statement with index etc.
        /// We copartition the rows over the tables and join the columns.
        /// </summary>
        /// <param name="tables">List of tables</param>
        /// <param name="rows">Available rows in the tables</param>
        /// <param name="result">Output will be written here</param>

        private int selectCallback(Table[] tables, List<ushort>[] rows, ref SQLOutput result)
        {
            try
            {
                // The join starts from the per-table row lists found by Select. Each join
                // condition names two columns, the second through the condition's value, and both
                // are looked up by name and passed to Check with the condition's operand before
                // Join writes the matched, projected rows into result.
                SQLJoin join = new SQLJoin();
                join.Set(tables, rows, 0);
                for (int x = 0; x < parse.joins.Count; x++)
                {
                    SQLwhere jn = parse.joins[x];
                    Column tCol = sys.columns[sys.namIx[jn.column]];
                    Column jCol = sys.columns[sys.namIx[jn.value.ToString()]];
                    join.Check(tCol, jCol, jn.operand);
                }
                join.Join(parse.columns, ref result, new Dictionary<string, object>(), join.rowId);
            }
            catch (Exception exc)
            {
                reportError(exc);
                // Select fails too, rather than show the rows joined so far.
                throw;
            }

            return result.rowsAffected;
        }
        #endregion

        #region UPDATE
        /// <summary>
        /// Changes the rows of the first table that match the where clause, or all its rows when
        /// there is no tree. Every unique-index check runs before any row changes, so a refusal
        /// with message 43 leaves all rows as they were. When BuildTree returns false, nothing is
        /// changed and false is returned.
        /// </summary>
        public bool Update(SQLResult result)
        {
            result.Clear();
            if (parse == null)
            {
                return SQLError.Error(35, ref result.message);
            }
            sys = parse.sys;
            try
            {
                openTables();
                selectIndexes();

                Table table = sys.tables[sys.namIx[parse.tables[0]]];
                if (SQLTree.BuildTree(table, parse.conditions, parse.where, out tree))
                {
                    List<ushort> rows;
                    if (tree != null)
                    {
                        rows = walkTree(table, tree);
                    }
                    else
                    {
                        rows = table.datatable.rowIds;
                    }
                    // A single-column unique index refuses a new value that it already holds, or
                    // that would go to more than one row.
                    for (int ix1 = 0; ix1 < table.indexes.Count; ix1++)
                    {
                        Index index = sys.indexes[table.indexes[ix1]];
                        if (index.unique)
                        {
                            if (index.columns.Count == 1)
                            {
                                foreach (var col in parse.columns)
                                {
                                    Column col1 = sys.columns[sys.namIx[col.Key]];
                                    if (index.columns.Contains(col1.id))
                                    {
                                        if (index.CheckKey(new object[] { col.Value }) || rows.Count > 1)
                                        {
                                            result.message = SQLError.Message(43, new string[] { index.displayName });
                                            return false;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // For a unique index of several columns, work is done only when at
                                // least one SET column belongs to it.
                                bool foundCol = false;
                                foreach (string col1 in parse.columns.Keys)
                                {
                                    Column col2 = sys.columns[sys.namIx[col1]];
                                    if (index.columns.Contains(col2.id))
                                    {
                                        foundCol = true;
                                        break;
                                    }
                                }
                                if (foundCol)
                                {
                                    SQLIndex skey = new SQLIndex(index, sys);
                                    List<Multi> newKeys = new List<Multi>();
                                    // For each matched row, the key is rebuilt: fillKeys loads the
                                    // row's current key values, then each SET column that is part
                                    // of the index overwrites its slot. With index (a, b), a row
                                    // holding a=1, b=2 and SET b=5, the candidate key is (1, 5).
                                    for (int ix2 = 0; ix2 < rows.Count; ix2++)
                                    {
                                        DataRow row = table.datatable.Get(rows[ix2]);
                                        skey.fillKeys(row, row);
                                        foreach (var col2 in parse.columns)
                                        {
                                            Column col3 = sys.columns[sys.namIx[col2.Key]];
                                            for (int ix3 = 0; ix3 < skey.columns.Length; ix3++)
                                            {
                                                if (skey.columns[ix3].id == col3.id)
                                                {
                                                    skey.newKeys[ix3] = col2.Value;
                                                    break;
                                                }
                                            }
                                        }
                                        // A key that another matched row would also take is refused too.
                                        Multi newKey = new Multi(skey.newKeys);
                                        if (index.CheckKey(skey.newKeys) || newKeys.Contains(newKey))
                                        {
                                            result.message = SQLError.Message(43, new string[] { index.displayName });
                                            return false;
                                        }
                                        newKeys.Add(newKey);
                                    }
                                }
                            }
                        }
                    }
                    // Rows are changed only once every index check has passed.
                    for (int ix1 = 0; ix1 < rows.Count; ix1++)
                    {
                        updateCallback(table, table.datatable.Get(rows[ix1]), rows[ix1]);
                    }
                    result.rowsAffected = rows.Count;
                    result.message = SQLError.Message(42, new string[] { rows.Count.ToString() });
                    return true;
                }
            }
            catch (Exception exc)
            {
                SQLEngine.reportError(exc);
            }
            return false;
        }

        /// <summary>
        /// Applies the SET values to one row. The new values go into a second DataRow built from
        /// the row; every index of the table is then moved from the old key to the new one, and
        /// only after that does the row take the new columns and get marked dirty. An exception is
        /// logged and not passed on, so Update goes on with the next row.
        /// </summary>
        private void updateCallback(Table table, DataRow row, ushort rowId)
        {
            try
            {

                DataRow newRow = new DataRow(row);
                foreach (string colName in parse.columns.Keys)
                {
                    Column col = sys.columns[sys.namIx[colName]];
                    object value = parse.columns[colName];
                    // For set a = b the parser keeps b's column name; b's value is this row's.
                    ushort valueCol;
                    if (value is string && sys.namIx.TryGetValue((string)value, out valueCol) && table.columns.Contains(valueCol))
                        value = row.GetValue(valueCol);
                    // The source value comes from the unchanged row, so SET a = b, b = a on a row
                    // with a=1, b=2 gives a=2, b=1; a string value that equals a column name of
                    // this table is read as that column.
                    newRow.SetValue(col.id, value);
                }
                // Check indexes for columns
                for (int ix1 = 0; ix1 < table.indexes.Count; ix1++)
                {
                    // Every index of the table gets an Update with keys from the old and new rows,
                    // including indexes that no SET column touches.
                    Index index = sys.indexes[table.indexes[ix1]];
                    SQLIndex skey = new SQLIndex(index, sys);
                    skey.fillKeys(row, newRow);
                    index.Update(skey.oldKeys, skey.newKeys, rowId);
                }
                // The row takes its new columns only after the indexes, because fillKeys reads the
                // old values from it.
                row.columns = newRow.columns;
                row.setDirty();
            }
            catch (Exception exc)
            {
                SQLEngine.reportError(exc);
            }
        }
        #endregion

        #region DELETE
        /// <summary>
        /// Removes the rows of the first table that match the where clause, or every row when
        /// BuildTree gave no tree, and reports the count with message 41.
        /// </summary>
        public bool Delete(SQLResult result)
        {
            result.Clear();
            if (parse == null)
            {
                return SQLError.Error(35, ref result.message);
            }
            sys = parse.sys;
            try
            {
                openTables();
                selectIndexes();

                Table table = sys.tables[sys.namIx[parse.tables[0]]];
                if (SQLTree.BuildTree(table, parse.conditions, parse.where, out tree))
                {
                    List<ushort> rows;
                    if (tree != null)
                    {
                        rows = walkTree(table, tree);
                    }
                    else
                    {
                        rows = table.datatable.rowIds;
                    }
                    // The ids are copied into an array first, because rows may be the table's own
                    // id list, which table.Delete may change while it is being walked.
                    ushort[] temp = new ushort[rows.Count];
                    for (int ix = 0; ix < rows.Count; ix++)
                    {
                        temp[ix] = rows[ix];
                    }
                    for (int ix = 0; ix < temp.Length; ix++)
                    {
                        table.Delete(temp[ix]);
                    }
                    result.rowsAffected = temp.Length;
                    result.message = SQLError.Message(41, new string[] { result.rowsAffected.ToString() });
                }
                return true;
            }
            catch (Exception exc)
            {
                SQLEngine.reportError(exc);
            }
            return false;
        }
        #endregion

        #region Truncate Table
        /// <summary>
        /// Empties the first table named without calling openTables or reading any where clause;
        /// the table's own Truncate does the work against the database, and Execute commits
        /// afterwards.
        /// </summary>
        public bool Truncate(SQLResult result)
        {
            result.Clear();
            if (parse == null)
            {
                return SQLError.Error(35, ref result.message);
            }
            sys = parse.sys;
            try
            {
                Table table = sys.tables[sys.namIx[parse.tables[0]]];
                table.Truncate(parse.database);

                result.rowsAffected = 0;
                result.message = SQLError.Message(40);
                return true;
            }
            catch (Exception exc)
            {
                SQLEngine.reportError(exc);
            }
            return false;
        }
        #endregion

        #region index selection

        /// <summary>
        /// Selects the best index to use or none
        /// </summary>
        private void selectIndexes()
        {
            // The maps are cleared on every call, so a statement with no where clause leaves them
            // empty, and evaluateJoin then finds no column in colIndexes.
            indexes.Clear();
            columns.Clear();
            colIndexes.Clear();
            try
            {
                if (parse.where.Count == 0)
                {
                    return;
                }
                List<SQLwhere> list = parse.where;
                for (int tableId = 0; tableId < parse.tables.Count; tableId++)
                {
                    ushort id = sys.namIx[parse.tables[tableId]];
                    Table table = sys.tables[id];
                    for (int ix = 0; ix < table.indexes.Count; ix++)
                    {
                        Index index = sys.indexes[table.indexes[ix]];
                        indexes.Add(index.id, index);
                        for (ushort ix1 = 0; ix1 < index.columns.Count; ix1++)
                        {
                            Column column = sys.columns[index.columns[ix1]];
                            if (!columns.ContainsKey(column.id))
                            {
                                columns.Add(column.id, column);
                                colIndexes.Add(column.id, new List<ushort>());
                            }
                            // A column that is in several indexes collects each index id; a
                            // compound index (a, b) adds its id under both a and b.
                            colIndexes[column.id].Add(index.id);
                        }
                    }
                }

                // Each condition gets a pair: slot 0 for its own column with the compared value,
                // and slot 1 for a join's other column, named by the condition's value, with no
                // value. The pair is stored only when at least one slot found an index.
                for (int ix1 = 0; ix1 < list.Count; ix1++)
                {
                    ushort ixnum = sys.namIx[list[ix1].column];
                    Column column = sys.columns[ixnum];
                    SQLIndex index1 = null;
                    if (columns.ContainsKey(column.id))
                    {
                        index1 = selectIndexForColumn(column, list[ix1].value);
                    }
                    SQLIndex index2 = null;
                    if (list[ix1].join)
                    {
                        ixnum = sys.namIx[(string)list[ix1].value];
                        Column column1 = sys.columns[ixnum];
                        if (columns.ContainsKey(column1.id))
                        {
                            index2 = selectIndexForColumn(column1, null);
                        }

                    }
                    if (index1 != null || index2 != null)
                    {
                        list[ix1].index = new SQLIndex[2];
                        list[ix1].index[0] = index1;
                        list[ix1].index[1] = index2;
                    }
                }
            }
            catch (Exception exc)
            {
                SQLEngine.reportError(exc);
            }
        }

        /// <summary>
        /// Picks, from the indexes that contain the column, the one where the column sits earliest,
        /// with a preference for unique ones. The first candidate is taken. A later candidate
        /// replaces the held one when the held one is not unique and the candidate is unique and
        /// leads with the column, when the column sits earlier in it, or when the position is equal
        /// and the candidate is unique.
        /// </summary>
        private SQLIndex selectIndexForColumn(Column column, object value)
        {
            try
            {
                SQLIndex result = new SQLIndex(column);
                for (int ix1 = 0; ix1 < colIndexes[column.id].Count; ix1++)
                {
                    ushort ix = colIndexes[column.id][ix1];
                    Index index = indexes[ix];
                    // Position of the column within this index, where 0 means the index leads with
                    // it.
                    int colIndIndex = 0;
                    for (int ix2 = 0; ix2 < index.columns.Count; ix2++)
                    {
                        if (column.id == index.columns[ix2])
                        {
                            colIndIndex = ix2;
                            break;
                        }
                    }
                    // Example: price is in index A (a, price), not unique, and then in unique
                    // index B (price). A is taken with price at position 1, then B replaces it
                    // because it is unique and leads with price.
                    if (result.index == null)
                    {
                        result.setIndex(index, sys);
                    }
                    else if (!result.index.unique && index.unique && colIndIndex == 0)
                    {
                        result.setIndex(index, sys);
                    }
                    else if (colIndIndex < result.colIndIx)
                    {
                        result.setIndex(index, sys);
                    }
                    else if (colIndIndex == result.colIndIx && index.unique)
                    {
                        result.setIndex(index, sys);
                    }
                    if (result.index != null)
                    {
                        // The compared value is set on whichever index is held after each
                        // candidate, at the position of the column in that index.
                        result.setValue(value, result.colIndIx);
                    }
                }
                return result;
            }
            catch (Exception exc)
            {
                // On failure the error is logged and null returned, and selectIndexes treats null
                // as no index for that side.
                reportError(exc);
            }
            return null;
        }

        /// <summary>
        /// We use where clauses to select a best fit index to use
        /// </summary>

        private List<ushort> walkTree(Table table, SQLTree tree)
        {
            Dictionary<ushort, ushort> hitcounts = null;

            try
            {
                // A leaf holds one condition. A join goes to evaluateJoin. A condition with no
                // index, or with a compound index and an operand other than =, is answered by
                // scanning the table. Any other condition is answered through its chosen index.
                if (tree.where != null)
                {
                    if (tree.where.join)
                    {
                        return evaluateJoin(table, tree.where);
                    }
                    if (tree.where.index == null || (tree.where.index[0].columns.Length > 1 && tree.where.operand != "="))
                    {
                        return table.Find(tree.where);
                    }
                    return tree.where.index[0].index.Find(tree.where, 0);
                }

                List<ushort> remain = new List<ushort>();
                // countn is the number of AND branches that take part; each ignored branch lowers
                // it, so a row need not be found by ignored branches.
                int countn = tree.ands.Count;

                if (tree.ands.Count > 0)
                {
                    for (int ix = 0; ix < tree.ands.Count; ix++)
                    {
                        SQLTree subTree = tree.ands[ix];
                        if (subTree.ignore)
                        {
                            countn--;
                            continue;
                        }
                        List<ushort> list = walkTree(table, subTree);
                        // An empty AND branch means no row is in all branches, so that empty list
                        // is returned at once without walking the remaining branches.
                        if (list.Count == 0)
                        {
                            return list;
                        }
                        // The first branch's rows seed the counts at 1; later branches raise only
                        // the counts of rows already seeded, so a row missing from the first
                        // branch can never reach countn.
                        if (hitcounts == null)
                        {
                            hitcounts = new Dictionary<ushort, ushort>();
                            for (int ix1 = 0; ix1 < list.Count; ix1++)
                            {
                                hitcounts.Add(list[ix1], 1);
                            }
                        }
                        else
                        {
                            for (ushort ix1 = 0; ix1 < list.Count; ix1++)
                            {
                                if (hitcounts.ContainsKey(list[ix1]))
                                {
                                    hitcounts[list[ix1]] += 1;
                                }
                            }
                        }
                    }
                    // With three AND branches of which one is ignored, countn is 2: a row found by
                    // both others reaches 2 and is kept, while a row found by one stays at 1 and
                    // is dropped.
                    foreach (KeyValuePair<ushort, ushort> count in hitcounts)
                    {
                        if (count.Value == countn)
                        {
                            remain.Add(count.Key);
                        }
                    }
                }
                // OR branches add their rows to those the AND part kept, so the result is the AND
                // rows followed by new OR rows.
                if (tree.ors.Count > 0)
                {
                    for (int ix = 0; ix < tree.ors.Count; ix++)
                    {
                        SQLTree subTree = tree.ors[ix];
                        if (subTree.ignore)
                        {
                            continue;
                        }
                        List<ushort> list = walkTree(table, subTree);
                        for (int ix1 = 0; ix1 < list.Count; ix1++)
                        {
                            // A row that several branches match is kept once.
                            if (!remain.Contains(list[ix1]))
                            {
                                remain.Add(list[ix1]);
                            }
                        }
                    }
                }
                return remain;
            }
            catch (Exception exc)
            {
                // On failure the error is logged and null is returned to the caller.
                reportError(exc);
            }
            return null;
        }

        /// <summary>
        /// Process a join.
        /// We try and use a table with the smallest result set as the
        /// left or the joined-on table
        /// 
        /// column, value and operand will currently contain the
        /// join information
        /// </summary>
        private List<ushort> evaluateJoin(Table table, SQLwhere where)
        {
            List<ushort> result = new List<ushort>();
            Column[] cols = new Column[3];
            Table[] tabs = new Table[3];
            SQLIndex[] indx = new SQLIndex[3];
            List<ushort>[] rows = new List<ushort>[2];
            // The condition's column and value name the two columns being joined, both looked up
            // by name.
            Column column = sys.columns[sys.namIx[where.column]];
            Column column1 = sys.columns[sys.namIx[where.value.ToString()]];

            // Slot 0 gets the side in this table and slot 1 the other, each with its index from
            // the condition's pair; when column is not in this table, column1 is taken as this
            // table's side.
            if (column.tabId == table.id)
            {

                cols[0] = column;
                tabs[0] = table;
                indx[0] = (where.index == null) ? null : where.index[0];
                cols[1] = column1;
                tabs[1] = sys.tables[column1.tabId];
                indx[1] = (where.index == null) ? null : where.index[1];
            }
            else
            {
                cols[0] = column1;
                tabs[0] = table;
                indx[0] = (where.index == null) ? null : where.index[1];
                cols[1] = column;
                tabs[1] = sys.tables[column.tabId];
                indx[1] = (where.index == null) ? null : where.index[0];
            }
            // Slot 0 is read row by row and slot 1 is probed once per value, so the swap decides
            // which side is looked up. It swaps when only this table's side has an index, or when
            // both or neither have one and this table has fewer rows. With 10 rows here, 50 in the
            // other table and both sides indexed, the 50 rows are read and this table is probed by
            // index.
            bool swap = false;
            if (indx[1] == null)
            {
                if (indx[0] != null)
                {
                    swap = true;
                }
                else if (tabs[0].datatable.rowIds.Count < tabs[1].datatable.rowIds.Count)
                {
                    swap = true;
                }
            }
            else if (indx[0] != null)
            {
                if (tabs[0].datatable.rowIds.Count < tabs[1].datatable.rowIds.Count)
                {
                    swap = true;
                }

            }

            if (swap)
            {
                // Slot 2 is only scratch space for the exchange and is cleared afterwards.
                cols[2] = cols[0];
                tabs[2] = tabs[0];
                indx[2] = indx[0];
                cols[0] = cols[1];
                tabs[0] = tabs[1];
                indx[0] = indx[1];
                cols[1] = cols[2];
                tabs[1] = tabs[2];
                indx[1] = indx[2];
                cols[2] = null;
                tabs[2] = null;
                indx[2] = null;
            }

            // where1 is the probe: the slot-1 column with the original operand and the slot-1
            // index, its value set for each scanned row below.
            SQLwhere where1 = new SQLwhere();
            where1.column = cols[1].columnName;
            where1.operand = where.operand;
            where1.index = new SQLIndex[1];
            where1.index[0] = indx[1];

            // The rows of the scanned side come from Find with the original join condition.
            rows[0] = tabs[0].Find(where);
            object[] data = new object[rows[0].Count];
            bool fastFind = false;
            // When the scanned column has an index, the values come from the first index listed
            // for it. A single-column index gives a rowId-to-key map, and a row missing from it
            // gets DBNull. If that first index is compound, the loop stops and the values are read
            // from the rows instead.
            if (colIndexes.ContainsKey(cols[0].id))
            {
                foreach (ushort ix1 in colIndexes[cols[0].id])
                {
                    Index index = sys.indexes[ix1];
                    if (index.columns.Count > 1)
                    {
                        break;
                    }
                    Dictionary<ushort,object> keyvals = index.GetKeyVals();
                    for (int ix2 = 0; ix2 < rows[0].Count; ix2++)
                    {
                        if (keyvals.ContainsKey(rows[0][ix2]))
                        {
                            if (index.columns.Count == 1)
                            {
                                data[ix2] = keyvals[rows[0][ix2]];
                            }
                        }
                        else
                        {
                            data[ix2] = DBNull.Value;
                        }
                    }
                    fastFind = true;
                    break;
                }
            }

            if (!fastFind)
            {
                for (int ix1 = 0; ix1 < rows[0].Count; ix1++)
                {
                    DataRow row1 = tabs[0].datatable.Get(rows[0][ix1]);
                    data[ix1] = row1.GetValue(cols[0].id);
                }
            }

            for (int ix1 = 0; ix1 < rows[0].Count; ix1++)
            {
                where1.value = data[ix1];
                if (indx[1] == null)
                {
                    rows[1] = tabs[1].Find(where1);
                }
                else
                {
                    // The value is written into the SQLIndex held by the condition, so it changes
                    // with every probe.
                    indx[1].setValue(data[ix1], indx[1].colIndIx);
                    rows[1] = indx[1].index.Find(where1, 0);
                }
                // After a swap, slot 0 holds the other table, so the rows to return are the matching
                // rows of the probed slot, which are this table's own, each once.
                if (swap)
                {
                    foreach (ushort rowId in rows[1])
                        if (!result.Contains(rowId))
                            result.Add(rowId);
                }
                else if (rows[1].Count > 0)
                {
                    // Without a swap, slot 0 is this table, so each scanned row with at least one
                    // partner is kept once.
                    result.Add(rows[0][ix1]);
                }
            }
            return result;
        }

        #endregion

        #region Error
        /// <summary>
        /// Common sink for the engine's catch blocks: it logs a fixed banner through ErrMsg, passes
        /// the exception to Utility.reportError and returns normally, leaving each caller to return
        /// false or null or to rethrow.
        /// </summary>
        public static void reportError(Exception ex)
        {
            ErrMsg.Log("----------------------------------------------");
            ErrMsg.Log("--               W H O O P S !");
            ErrMsg.Log("----------------------------------------------");
            ErrMsg.Log("--     An unexpected error has occured in the");
            ErrMsg.Log("--     SQLEngine module.");
            ErrMsg.Log("--");
            ErrMsg.Log("-- Please report this error via");
            ErrMsg.Log("--     https://peldatro.example");
            ErrMsg.Log("-- and use the form provided or email to");
            ErrMsg.Log("--     SQL4Unity@peldatro.example");
            ErrMsg.Log("--");
            ErrMsg.Log("-- If you are reading this it is because I");
            ErrMsg.Log("-- screwed up, for which my heartfelt");
            ErrMsg.Log("-- apologies. By submitting an error report");
            ErrMsg.Log("-- you help not only yourself but me and");
            ErrMsg.Log("-- many others and I guarantee that you");
            ErrMsg.Log("-- will be the first to receive the fix.");
            ErrMsg.Log("--");
            ErrMsg.Log("----------------------------------------------");
            Utility.reportError(ex);
        }
        #endregion
    }
}
