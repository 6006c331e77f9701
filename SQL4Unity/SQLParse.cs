using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SQL4Unity
{ public class SQLParse
    {
        /// <summary>
        /// The first five characters must match the version stored in a database header for "use"
        /// to accept that file.
        /// </summary>
        public string                   version   = "V.1.0.1";
        public string                   hash      = "$HASH$";
        public FileManager              database;
        public SysTable                 sys;
        private SQLResult               result = null;

        /// <summary>
        /// These fields hold the outcome of the last parsed command and are cleared at the start of
        /// each command. Reusing one instance overwrites the previous results.
        /// </summary>
        public List<string>             databases = new List<string>();
        public List<string>             tables    = new List<string>();
        /// <summary>
        /// Keys are resolved column names. Values depend on the command: a validated value for
        /// insert, an SQLFunction or null for select, and for update either a validated value or
        /// the name of another column.
        /// </summary>
        public Dictionary<string,object>columns   = new Dictionary<string,object>();
        public Dictionary<string,string>alias     = new Dictionary<string,string>();
        public bool                     groupby   = false;
        public List<SQLwhere>           where     = new List<SQLwhere>();
        public Dictionary<string,string>orderby   = new Dictionary<string,string>();
        /// <summary>
        /// joins collects the column-to-column "=" terms. It is only cleared by Select, so other
        /// commands append to it.
        /// </summary>
        public List<SQLwhere>           joins     = new List<SQLwhere>();
        /// <summary>
        /// conditions holds the boolean shape of the WHERE clause, with "#n#" standing for
        /// this.where[n].
        /// </summary>
        public string                   conditions= string.Empty;
        public bool                     trace     = false;
        private char[]                  splitSpace= new char[] { ' ' };

        public SQLParse() { }
        /// <summary>
        /// The constructor opens the named database at once. A failed open surfaces as
        /// FileNotFoundException, which is rethrown without being logged. Any other exception is
        /// logged first and then rethrown.
        /// </summary>
        public SQLParse(string dbName)
        {
            if (!string.IsNullOrEmpty(dbName))
            {
                try
                {
                    result = new SQLResult();
                    int rc = Execute("use " + dbName, result);
                    if (rc != 0)
                    {
                        throw new FileNotFoundException();
                    }
                }
                catch (Exception ex)
                {
                    if (ex.GetType() != typeof(FileNotFoundException))
                    {
                        reportError(ex);
                    }
                    throw ex;
                }
            }
        }
        public int Execute(string command, SQLResult result)
        {
            try
            {
                this.result = result;
                result.Clear();

                int rc = 0;     // define the return code

                // One trailing semicolon is dropped before splitting. The command is split on
                // blanks with empty entries removed, so runs of blanks act as one.
                if (command.EndsWith(";"))
                { command = command.Substring(0, command.Length - 1); }
                string[] parts = command.Split(splitSpace, StringSplitOptions.RemoveEmptyEntries);

                // Return codes: 0 for use, commit and rollback. 1 to 5 for insert, select, update,
                // delete and truncate when parsing succeeds. -1 or an SQLError code otherwise. The
                // parse results are left in the public fields.
                switch (parts[0].ToLower())
                {
                case "use":
                    {
                        // The list is cleared before the open attempt, so a failed "use" leaves no
                        // database listed.
                        databases.Clear();      // preset so we do not remember

                        // The name is everything after "use ", including any further blanks. An
                        // already-open database matches only when its stored name equals this text
                        // lowercased.
                        string dbName = command.Substring(4);
                        if (parts[1].ToLower() == "schema")
                        {
                            return (SQLError.Error(34, ref result.message, trace));
                        }

                        if (database != null && database.file != null)
                        {
                        if ( database.head.databaseName == dbName.ToLower())   // already open
                            {
                                return 0;
                            }
                            database.Close();
                        }

                        database = new FileManager();
                        if (!database.Open("", dbName))
                        {
                            result.message = SQLError.Message(58, dbName);
                            return -1;
                        }
                        if (database.head == null)
                        {
                            return (SQLError.Error(32, ref result.message, new string[] { dbName }, trace));
                        }
                        else if (database.head.version.Substring(0, 5) != version.Substring(0, 5))
                        {
                            return (SQLError.Error(33, ref result.message, new string[] {
                                database.head.displayName }, trace));
                        }

                        // sys is the schema that every table and column lookup reads. It is
                        // re-taken from the file manager after each open, rollback or refresh.
                        sys = database.sys;
                        databases.Add(database.head.databaseName);
                        break;
                    }
                case "commit":
                    {
                        // Commit with no open database counts as success.
                        if (database == null || database.Commit()) { }
                        else
                        {
                            result.message = "Commit failed.";
                            rc = -1;
                        }
                        break;
                    }
                case "rollback":
                    {
                        if (database != null)
                        {
                            database.Refresh();
                            sys = database.sys;
                        }
                        break;
                    }
                case "compact":
                    {
                        // Compact is not performed. It always returns error 32 with the given
                        // name.
                        return (SQLError.Error(32, ref result.message, new string[] {
                                parts[1]}, trace));
                    }
                case "select":
                case "insert":
                case "update":
                case "delete":
                case "truncate":
                    {
                        if (database == null)
                        {
                            return SQLError.Error(31, ref result.message, trace);
                        }
                        // The schema is reloaded before parsing when the file manager reports it
                        // should be, so that lookups see current tables and columns.
                        if (database.ShouldRefresh())
                        {
                            database.Refresh();
                            sys = database.sys;
                        }

                        switch (parts[0].ToLower())
                        {
                            case "select": { rc = Select(command); break; }
                            case "insert": { rc = Insert(command); break; }
                            case "update": { rc = Update(command); break; }
                            case "delete": { rc = Delete(command); break; }
                            case "truncate": { rc = Truncate(command); break; }
                        }
                        break;
                    }
                default:
                    {
                        return (SQLError.Error(30, ref result.message, new string[] {parts[0]}, trace));
                    }
                }
                return rc;
            }
            catch (Exception ex)
            {
                reportError(ex);
            }
            return -1;
        }
        private int Insert(string command)
        {
            try
            {
                tables.Clear();
                columns.Clear();
                int rc = 1;     // define the complete return code

                string[] parts = command.Split(splitSpace, StringSplitOptions.RemoveEmptyEntries);
                if (parts[1].ToLower() != "into")
                {
                    return (SQLError.Error(1, ref result.message, trace)); // E0001 - Illegal command syntax
                }
                Table thisTable = null;

                if (!tryGetTable(parts[2], database.head, out thisTable))
                {
                    return (SQLError.Error(18, ref result.message, new string[] {parts[2]}, trace));
                                      // E0018 - Specified table not found
                }
                tables.Add(thisTable.tableName);

                // The column list must start as its own token right after the table name, as in "t
                // (a,b)" rather than "t(a,b)".
                if (!parts[3].StartsWith("("))
                {
                    return (SQLError.Error(1, ref result.message, trace)); // E0001 - Illegal command syntax
                }

                // Positions are first taken relative to a substring and then made absolute. For
                // "insert into t (a,b) values (1,2)", col1 is the first "(", col2 is the first ")"
                // after it, val1 is the next "(" after col2, and val2 is the last ")" in the
                // command.
                int col1 = command.IndexOf("(");
                if (col1 <= 0)
                {
                    return (SQLError.Error(2, ref result.message, trace));// E0002 - No columns defined in command
                }
                int col2 = command.Substring(col1).IndexOf(")");
                if (col2 <= 0)
                {
                    return (SQLError.Error(2, ref result.message, trace));// E0002 - No columns defined in command
                }
                col2 += col1;

                int val1 = command.Substring(col2).IndexOf("(");
                if (val1 <= 0)
                {
                    return (SQLError.Error(3, ref result.message, trace));// E0003 - No values defined in command
                }
                val1 += col2;
                int val2 = command.LastIndexOf(")");
                if (val2 <= 0 || val2 < val1)
                {
                    return (SQLError.Error(3, ref result.message, trace));// E0003 - No values defined in command
                }

                string name = command.Substring(col1 + 1, col2 - col1 - 1).Trim();
                string value = command.Substring(val1 + 1, val2 - val1 - 1).Trim();
                // The text between the two paren groups must be exactly the keyword "values".
                // parts[4] is reused here only as scratch.
                parts[4]= command.Substring(col2 + 1, val1 - (col2 + 1)).Trim();
                if (parts[4].ToLower() != "values")
                {
                    return (SQLError.Error(1, ref result.message, trace)); // E0001 - Illegal command syntax
                }

                string[] columnNames = name.Split(',');
                string[] columnValues = new string[columnNames.Length];
                for (int t = 0; t < columnNames.Length; t++)
                {
                    columnNames[t] = columnNames[t].Trim();

                    // ensure that the column supplied exists on the target table.

                    Column thisColumn;
                    if (!tryGetColumn(columnNames[t], database.head, thisTable, out thisColumn))
                    {
                        return (SQLError.Error(21, ref result.message, new string[] {columnNames[t]}, trace));
                                      // E0021 - Specified column(s) not found
                    }

                    // The same column may not be named twice, even under different qualified
                    // forms, because the check uses the resolved columnName.
                    if (columns.ContainsKey(thisColumn.columnName))
                    {
                        return (SQLError.Error(26, ref result.message, new string[] {thisColumn.displayName}, trace));
                                      // E0026 - Specified column repeated.
                    }

                    // Auto-increment columns may not be given a value in an insert.
                    if (thisColumn.autoIncrement)
                    {
                        return (SQLError.Error(29, ref result.message, new string[] {thisColumn.displayName}, trace));
                                      // E0029 - Specified column has autoIncrement set to TRUE.
                    }

                    // value is shared across all columns. extractData consumes one comma-separated
                    // item from its front on each pass, so running out before the last column is
                    // error 17.
                    if (string.IsNullOrEmpty(value))
                    {
                        return (SQLError.Error(17, ref result.message, new string[] {thisColumn.displayName}, trace));
                                      // E0017 - No CDATA section in value list
                    }

                    string data;
                    if (!DataType.extractData(thisColumn.dataType, ref value, out data, ","))
                    {
                        return SQLError.Error(19, ref result.message, new string[]
                                   { thisColumn.dataType, columnNames[t], DataType.makeValid(thisColumn.dataType, string.Empty)}, trace);
                                      // E0019 - Value supplied did not match specified column datatype.
                    }
                    object validValue;
                    if (!DataType.isValid(thisColumn.dataType, data, ref result.message, out validValue))
                    {
                        return (SQLError.Error(16, ref result.message, new string[] { data, columnNames[t], result.message}, trace));
                                      // E0016 - CDATA section failed validation and cannot be inserted.
                    }
                    columnValues[t] = data;
                    columns.Add(thisColumn.columnName, validValue);
                }
                // Items left over after every named column has been filled mean there were more
                // values than columns.
                if (!string.IsNullOrEmpty(value))
                {
                    return(SQLError.Error(4, ref result.message, trace)); // E0004 - Value list not valid
                }
                // We are ready to go now. All we need to do is provide values
                // for all columns not specified.

                for (int c = 0; c < thisTable.columns.Count; c++)
                {
                    // If an autoIncrement column or a column that allows NULLs is not
                    // specified by the user then we skip it because we don't have to
                    // insert anything.

                    Column colSchema = sys.columns[thisTable.columns[c]];
                    if (!colSchema.hidden && !colSchema.autoIncrement && !colSchema.allowNull)
                    {
                        // If the column name is not specified by the user then we need
                        // to default it. However, there have to be some fundamental criteria
                        // to consider. Unique and NOT Null columns MUST have a value specified.
                        // And, the default value must be compatable with the specified datatype.

                        if (!columns.ContainsKey(colSchema.columnName))
                        {
                            if (string.IsNullOrEmpty(colSchema.value))
                            {
                                return(SQLError.Error(28, ref result.message,//       E0028 - No default value specified for this column
                                    new string[1] {
                                         colSchema.displayName}, trace));
                            }
                            object validValue;
                            if (!DataType.isValid(colSchema.dataType, colSchema.value, ref result.message, out validValue))
                            {
                                return(SQLError.Error(27, ref result.message,//  E0027 - Default value failed datatype validation
                                                new string[3] { colSchema.value, colSchema.displayName, result.message }, trace));
                            }
                            columns.Add(colSchema.columnName, validValue);
                        }
                        else if (columns[colSchema.columnName] == System.DBNull.Value)
                        {
                            result.message = SQLError.Message(57,//                           E0057 - Specified column value does not allow NULL.
                                                new string[] { colSchema.displayName });
                            return -1;
                        }
                    }
                }
                SQLError.Error(5, ref result.message, trace); // E0005 - No errors.
                return rc;
            }
            catch (Exception ex)
            {
                reportError(ex);
            }
            return -1;
        }
        private int Select(string command)
        {
            try
            {
                int rc = 2;     // define the complete return code

                tables.Clear();
                columns.Clear();
                joins.Clear();
                orderby.Clear();
                where.Clear();
                conditions = string.Empty;
                groupby = false;

                string[] parts = command.Split(splitSpace, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4)
                {
                    return (SQLError.Error(9, ref result.message, trace));
                }

                //----------------------------------------------------------------------
                // Find the "FROM" keyword
                int select_from = 0;
                // The search starts at index 2 because at least one select-list token must precede
                // "from".
                for (select_from = 2; select_from < parts.Length; select_from++)
                {
                    if (parts[select_from].ToLower() == "from")
                    {
                        break;
                    }
                }
                // A missing "from", or "from" as the second token, is a syntax error.
                if (select_from == parts.Length)
                {
                    return (SQLError.Error(9, ref result.message, trace));
                }
                select_from++;

                //----------------------------------------------------------------------
                // Find the "WHERE" keyword
                int table_where;
                for (table_where = select_from; table_where < parts.Length; table_where++)
                {
                    if (parts[table_where].ToLower() == "where")
                    {
                        break;
                    }
                }
                // table_where equals select_from only when "where" immediately follows "from",
                // which means no table list was given.
                if (table_where == select_from)
                {
                    return (SQLError.Error(9, ref result.message, trace));
                }

                //----------------------------------------------------------------------
                // Find the "ORDER" | "GROUP" keyword
                int where_orderby;
                // The search scans backwards for the last "by" after "from". The token before it
                // sets groupby when it is "group". Any "by" found counts as the start of the order
                // clause, whatever precedes it.
                for (where_orderby = (parts.Length - 1); where_orderby > select_from; where_orderby--)
                {
                    if (parts[where_orderby].ToLower() == "by")
                    {
                        if (parts[where_orderby - 1].ToLower() == "order")
                        { }
                        else if (parts[where_orderby - 1].ToLower() == "group")
                        {
                            groupby = true;
                        }
                        else
                        { }
                        break;
                    }
                }
                string orderClause = string.Empty;
                // With no "by", where_orderby is set to parts.Length so that the WHERE text below
                // runs to the end of the command.
                if (where_orderby == select_from)
                {   // we have no ORDER clause.
                    where_orderby = parts.Length;
                }
                else
                {   // we have an ORDER clause.
                    orderClause    = string.Join(" ", parts, where_orderby + 1, parts.Length - (where_orderby + 1));
                }

                //----------------------------------------------------------------------
                // extract and parse the "FROM" elements
                int fromEnd       = (table_where <= where_orderby) ? table_where : where_orderby - 1;
                string fromClause = string.Join(" ", parts, select_from, fromEnd - select_from);
                string[] tableList= fromClause.Split(',');
                List<Table> fromTables = new List<Table>();

                for (int t = 0; t < tableList.Length; t++)
                {
                    tableList[t] = tableList[t].Trim();
                    // Tables are separated by commas only. A blank inside an entry (an alias, or a
                    // join keyword) is rejected.
                    if (tableList[t].Contains(" "))
                    {
                        return (SQLError.Error(9, ref result.message, trace));
                    }

                    Table thisTable = null;
                    if (!tryGetTable(tableList[t], database.head, out thisTable))
                    {
                        return (SQLError.Error(18, ref result.message, new string[] { tableList[t]}, trace));
                                      // E0018 - Specified table not found
                    }
                    tables.Add(thisTable.tableName);
                    fromTables.Add(thisTable);
                }

                //----------------------------------------------------------------------
                // extract and parse the "SELECT" elements
                string selectClause = string.Join(" ", parts, 1, (select_from - 2));
                if (selectClause == "*")
                {
                    // "*" is stored as a single key with a null value. No column lookup happens
                    // for it.
                    columns.Add("*", null);
                }
                else
                {
                    string[] columnList = selectClause.Split(',');
                    for (int t = 0; t < columnList.Length; t++)
                    {
                        columnList[t] = columnList[t].Trim();

                        // if we find a "count(*)" then add a column name to speed up the ColumnExist() method

                        if (columnList[t].ToLower() == "count(*)")
                        {
                            columnList[t] = "count(" + fromTables[0].tableName + ".rowid)";
                        }
                        // Parse the functions.
                        // if we find a function wrapper then stash the function type and then trim the function wrapper

                        SQLFunction thisFunction = null;
                        int begin = columnList[t].IndexOf('(');
                        int end = columnList[t].IndexOf(')');
                        // A wrapper is only recognised when "(" is not the first character and ")"
                        // follows it. The text before "(" names the function and the text inside
                        // becomes the column name.
                        if (begin > 0 && end > begin)
                        {
                            string type = columnList[t].Substring(0, begin);
                            columnList[t] = columnList[t].Substring(begin + 1, (end - (begin + 1)));
                            thisFunction = SQLFunction.Create(type);
                        }

                        // ensure that the column supplied exists on the target table. If there is more than one table in the FROM then we
                        // need to ensure that we find one, and only one, column with the supplied name. However, the user could specify the
                        // columns fully qualified.

                        Column thisColumn;
                        if (!tryGetTableColumn(columnList[t], database.head, fromTables, out thisColumn))
                        {
                            // tryGetTableColumn has already written the error message.
                            return -1;      // causing user information to be outside the function. Have to follow refactored process.
                        }
                        if (columns.ContainsKey(thisColumn.columnName))
                        {
                            return (SQLError.Error(26, ref result.message, new string[] { thisColumn.displayName }, trace));
                                      // E0026 - Specified column repeated.
                        }

                        // If there is a function wrapper then we first need to ensure that the column datatype is legal for the function. Most functions
                        // require a numeric parameter but a timestamp can be converted into a string or we can do a 'count'.

                        if (thisFunction != null && !SQLFunction.Validate(thisFunction.type, thisColumn))
                        {
                            result.message = SQLError.Message(56, thisFunction.type, thisColumn.displayName);
                            return -1;
                        }
                        // finally we need to store the column with its function part which defaults to 'null'

                        columns.Add(thisColumn.columnName, thisFunction);
                    }
                    // Now we check for the special case of having one column specified with a function wrapper and no "GROUP BY"
                    // clause. This means the function will supply a single output value and Unity3D would display the SQLResult
                    // as if it were null. However, if the function column has the groupby attribute set to 'true' then the return
                    // value can be assume to have been modified already. ('COUNT' does this automatically ) Otherwise the countColumn
                    // or in this case the columns.Values[0] will be set to true and the SQLResult.columnName set to returned
                    // column name. This lets the calling program know what the column name is to access the return value

                    if (columns.Count == 1 && string.IsNullOrEmpty(orderClause))
                    {
                        foreach (KeyValuePair<string, object> col in columns)
                        {
                            if (col.Value != null && ((SQLFunction)col.Value).groupby)
                            {
                                orderClause = col.Key;
                                groupby = true;
                            }
                        }
                    }
                }
                // extract and parse the "ORDER BY" elements. Note that if a function was used in the "SELECT" clause
                // that provided a single value output then if was possible that the user failed to add the appopriate
                // "GROUP BY" clause. You cannot check for this until you have the "ORDER BY" clause parsed as this
                // clause will muddy the water when you compare the ORDER' to the "SELECT" columns.

                if (!string.IsNullOrEmpty(orderClause))
                {
                    string[] columnList = orderClause.Split(',');
                    for (int t = 0; t < columnList.Length; t++)
                    {
                        columnList[t] = columnList[t].Trim();
                        if (columnList[t].Contains(" "))
                        {
                            return (SQLError.Error(9, ref result.message, trace));
                        }

                        // ensure that the column supplied exists on the target table. If there is more than one table in the FROM then we
                        // need to ensure that we find one, and only one, column with the supplied name. However, the user could specify the
                        // columns fully qualified.

                        Column thisColumn;
                        if (!tryGetTableColumn(columnList[t], database.head, fromTables, out thisColumn))
                        {
                            return -1;
                        }
                        if (orderby.ContainsKey(thisColumn.columnName))
                        {
                            return (SQLError.Error(26, ref result.message, new string[] { thisColumn.displayName }, trace));
                                      // E0026 - Specified column repeated.
                        }
                        orderby.Add(thisColumn.columnName, DataType.getFormat(thisColumn.dataType));
                    }
                    // A written clause steps where_orderby back onto "order" or "group" so that the
                    // WHERE text stops before that keyword. A clause made above for a lone aggregate
                    // leaves it at the end of the command.
                    if (where_orderby < parts.Length)
                        where_orderby--;
                }

                // process the GROUP BY checks...

                if (groupby)
                {
                    // For each column in the select list not a function that is not in the ORDER BY list
                    // we need to raise and error

                    foreach (string key in columns.Keys)
                    {
                        if (columns[key] == null && !orderby.ContainsKey(key))
                        {
                            Column schema = sys.columns[sys.namIx[key]];
                            result.message = SQLError.Message(55, schema.displayName);
                            return -1;
                        }
                    }
                    // For each column in the order by list that is not in the SELECT  list
                    // we need to raise and error

                    foreach (string key in orderby.Keys)
                    {
                        if (!columns.ContainsKey(key))
                        {
                            Column schema = sys.columns[sys.namIx[key]];
                            result.message = SQLError.Message(54, schema.displayName);
                            return -1;
                        }
                    }
                }
                // extract and parse the "WHERE" conditions clause...

                string whereClause = string.Empty;
                if (table_where < parts.Length)
                {
                    // A trailing "where" with nothing after it is a syntax error.
                    if (table_where == (parts.Length - 1))
                    {
                        return (SQLError.Error(9, ref result.message, trace));
                    }
                    whereClause = string.Join(" ", parts, table_where + 1, where_orderby - (table_where + 1));
                }

                if (!string.IsNullOrEmpty(whereClause))
                {
                    bool ok = Where(fromTables, whereClause);
                    if (!ok)
                    {
                        return -1;
                    }
                }
                // Hooray! Done!

                SQLError.Error(10, ref result.message, trace); // E0010 - No errors. Select command completed normally
                return rc;
            }
            catch (Exception ex)
            {
                reportError(ex);
            }
            return -1;
        }
        private int Update(string command)
        {
            try
            {
                int rc = 3;     // define the complete return code
                tables.Clear();
                columns.Clear();
                where.Clear();
                conditions = string.Empty;

                //----------------------------------------------------------------------
                // Parse using the default space delimiter. Basic checking
                // for command syntax

                string[] parts = command.Split(splitSpace, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4)
                {
                    return (SQLError.Error(8, ref result.message, trace));
                }
                if (parts[2].ToLower() != "set")
                {
                    return (SQLError.Error(8, ref result.message, trace));
                }

                //----------------------------------------------------------------------
                // Find the table name

                Table thisTable = null;
                if (!tryGetTable(parts[1], database.head, out thisTable))
                {
                    return (SQLError.Error(18, ref result.message, new string[] { parts[1] }, trace));
                                      // E0018 - Specified table not found
                }
                tables.Add(thisTable.tableName);

                //----------------------------------------------------------------------
                // Find the "WHERE" keyword

                bool singleQuoteOpen = false;
                int table_where;
                // The search starts at token 3, just after "update table set".
                for (table_where = 3; table_where < parts.Length; table_where++)
                {
                    if (!singleQuoteOpen && parts[table_where].ToLower() == "where")
                    {
                        break;
                    }
                    foreach (char ch in parts[table_where].ToCharArray())
                    {
                        if (ch == '\'')
                        {
                            singleQuoteOpen = !singleQuoteOpen;     // detects blank(s) betwen single-quotes (CDATA)
                        }
                    }
                }
                string setClause = string.Empty;
                string whereClause = string.Empty;
                if (table_where == parts.Length)
                {
                    setClause = string.Join(" ", parts, 3, parts.Length - 3);
                }
                else
                {
                    // "where" directly after "set" means an empty SET clause.
                    if (table_where == 3)
                    {
                        return (SQLError.Error(8, ref result.message, trace));
                    }
                    setClause = string.Join(" ", parts, 3, table_where - 3);
                    whereClause = string.Join(" ", parts, table_where + 1, parts.Length - (table_where + 1));
                }

                //----------------------------------------------------------------------
                // Parse the "SET" clause
                // Don't forget we have the REAL separator to consider so we cannot split
                // the error by commas without considering possible embedded commas in a CDATA

                parts = setClause.Split(',');
                // start is an offset into the unsplit setClause. It marks how far quoted or braced
                // text has already been reassembled.
                int start = 0;
                bool realSeparator = false;
                // Splitting the SET clause on commas breaks any quoted or braced value that
                // contains a comma. This loop finds pieces whose opening delimiter has no closing
                // one, takes the full delimited text from setClause, and blanks the following
                // pieces up to the one ending in the closing delimiter.
                for (int t = 0; t < parts.Length; t++)
                {
                    int val1 = parts[t].IndexOf("'");
                    // A piece with no quote is searched for "{" instead, and the closing delimiter
                    // becomes "}".
                    if (val1 < 0)
                    {
                        val1 = parts[t].Substring(val1+1).IndexOf("{");
                        realSeparator = true;
                    }
                    else
                    {
                        realSeparator = false;
                    }
                    if (val1 >= 0)
                    {
                        int val2 = parts[t].Substring(val1+1).IndexOf(realSeparator?"}":"'");
                        if (val2 < 0)
                        {
                            // The piece is found from the end of the last reassembled value on,
                            // so start becomes the offset of its opening delimiter in setClause.
                            start = setClause.IndexOf(parts[t], start) + val1;
                            if (start < 0)
                            {
                                SQLError.Error(25, ref result.message, new string[] { setClause }, trace);
                                ErrMsg.Log(result.message);
                                // Fatal error => SelClause.Length is changed by this method. Path cannot be recovered
                                throw new ArgumentException();
                            }
                            val2 = setClause.Substring(start + 1).IndexOf(realSeparator ? "}" : "'");
                            if (val2 < 0)
                            {
                                return (SQLError.Error(24, ref result.message,
                                                                 new string[] { parts[t] }, trace));
                            }
                            // Piece t keeps its "name =" part up to the opening delimiter,
                            // followed by the whole delimited value from setClause, including both
                            // delimiters (val2 + 2 characters).
                            parts[t] = parts[t].Substring(0, val1) + setClause.Substring(start, val2+2);
                            start += val2+2;
                            for (int i = t+1; i < parts.Length; i++)
                            {
                                if (parts[i].EndsWith(realSeparator?"}":"'"))
                                {
                                    parts[i] = string.Empty;
                                    break;
                                }
                                parts[i] = string.Empty;
                            }
                        }
                    }
                }
                // Pieces blanked during reassembly are skipped. Each remaining piece must have the
                // form "name = value" with text on both sides of the first "=".
                for (int t = 0; t < parts.Length; t++)
                {
                    parts[t] = parts[t].Trim();
                    if (string.IsNullOrEmpty(parts[t])) { continue; }

                    int valSep = parts[t].IndexOf("=");
                    if (valSep < 0)
                    {
                        return (SQLError.Error(23, ref result.message, new string[] { parts[t] }, trace));
                                      // E0023 - CDATA set clause parameter does not match 'name = value' format
                    }
                    if (valSep == 0 || valSep == parts[t].Length - 1)
                    {
                        return (SQLError.Error(22, ref result.message, new string[] { parts[t] }, trace));
                                      // E0022 - CDATA set clause parameter missing name or value
                    }

                    string name = parts[t].Substring(0, valSep).Trim();
                    Column colSchema;
                    if (!tryGetColumn(name, database.head, thisTable, out colSchema))
                    {
                        return (SQLError.Error(21, ref result.message, new string[] { name }, trace));
                                      // E0021 - Specified column(s) not found
                    }
                    if (columns.ContainsKey(colSchema.columnName))
                    {
                        return (SQLError.Error(20, ref result.message, new string[] { colSchema.displayName }, trace));
                                      // E0020 - Named column repeated. The "name = value" clause is already specified.
                    }
                    if (colSchema.autoIncrement)
                    {
                        return (SQLError.Error(29, ref result.message, new string[] { colSchema.displayName }, trace));
                                      // E0029 - Specified column has autoIncrement set to TRUE.
                    }

                    // the "value" clause can actually be a column name in a comparison way

                    string value = parts[t].Substring(valSep + 1).Trim();
                    Column valueSchema;
                    if (tryGetColumn(value, database.head, thisTable, out valueSchema))
                    {
                        columns.Add(colSchema.columnName, valueSchema.columnName); continue;
                    }

                    string data;
                    if (!DataType.extractData(colSchema.dataType, ref value, out data, ","))
                    {
                        return SQLError.Error(19, ref result.message, new string[]
                                   { colSchema.dataType, colSchema.displayName, DataType.makeValid(colSchema.dataType, string.Empty)}, trace);
                            // E0019 - Value supplied did not match specified column datatype.
                    }
                    object validValue;
                    if (!DataType.isValid(colSchema.dataType, data, ref result.message, out validValue))
                    {
                        return SQLError.Error(16, ref result.message, new string[]
                                           { data, colSchema.displayName, result.message}, trace);
                                      // E0016 - CDATA section failed validation and cannot be inserted.
                    }

                    // An explicit NULL is refused for a column that does not allow NULL.
                    if (!colSchema.allowNull && validValue == DBNull.Value)
                    {
                        result.message = SQLError.Message(53, colSchema.displayName);   // E0053 - Specified value for column not able to be NULL.
                        return -1;
                    }

                    columns.Add(colSchema.columnName, validValue);
                }
                // Finally, for any timestamp column not specified we add a time stamp column

                for (int c = 0; c < thisTable.columns.Count; c++)
                {
                    Column colSchema = sys.columns[thisTable.columns[c]];
                    if (colSchema.dataType.ToLower() == "timestamp" && !colSchema.allowNull
                        && !columns.ContainsKey(colSchema.columnName))
                    {
                        SQLDate dateTime = new SQLDate(DateTime.Now);
                        columns.Add(colSchema.columnName, dateTime);
                    }
                }

                //----------------------------------------------------------------------
                // Parse the "WHERE" clause

                if (!string.IsNullOrEmpty(whereClause))
                {
                    List<Table> updateTable = new List<Table>();
                    updateTable.Add(thisTable);
                    bool ok = Where(updateTable, whereClause);
                    if (!ok)
                    {
                        return -1;
                    }
                }
                SQLError.Error(11, ref result.message, trace);
                return rc;      // E0011 - No errors. Update command completed normally
            }
            catch (Exception ex)
            {
                reportError(ex); ;
            }
            return -1;
        }
        private int Delete(string command)
        {
            try
            {
                int rc = 4;     // define the complete return code

                tables.Clear();
                columns.Clear();
                where.Clear();
                conditions = string.Empty;

                //----------------------------------------------------------------------
                // Parse using the default space delimiter. Basic checking
                // for command/clause syntax

                string[] parts = command.Split(splitSpace, StringSplitOptions.RemoveEmptyEntries);
                // Only "delete from table" is accepted, optionally followed by "where" and a
                // clause. Any fourth token other than "where" is a syntax error.
                if (parts[1].ToLower() != "from")
                {
                    return (SQLError.Error(6, ref result.message, trace));
                }
                Table thisTable = null;
                if (!tryGetTable(parts[2], database.head, out thisTable))
                {
                    return (SQLError.Error(18, ref result.message, new string[] { parts[2] }, trace));
                                      // E0018 - Specified table not found
                }
                tables.Add(thisTable.tableName);

                //----------------------------------------------------------------------
                // Parse the optional "WHERE" clause if present

                if (parts.Length > 3)
                {
                    if (parts[3].ToLower() != "where")
                    {
                        return (SQLError.Error(6, ref result.message, trace));
                    }
                    string whereClause = string.Join(" ", parts, 4, parts.Length - 4);
                    List<Table> deleteTable = new List<Table>();
                    deleteTable.Add(thisTable);
                    bool ok = Where(deleteTable, whereClause);
                    if (!ok)
                    {
                        return -1;
                    }
                }
                SQLError.Error(7, ref result.message, trace);
                return rc;      // E0007 - No errors. Delete command completed normally
            }
            catch (Exception ex)
            {
                reportError(ex); ;
            }
            return -1;
        }
        private int Truncate(string command)
        {
            try
            {
                int rc = 5;     // define the complete return code

                tables.Clear();
                columns.Clear();
                where.Clear();
                conditions = string.Empty;

                //----------------------------------------------------------------------
                // Parse using the default space delimiter. Basic checking
                // for command syntax

                string[] parts = command.Split(splitSpace, StringSplitOptions.RemoveEmptyEntries);

                // Truncate only resolves the table named in token 1. Any further tokens are
                // ignored.
                Table thisTable = null;
                if (!tryGetTable(parts[1], database.head, out thisTable))
                {
                    return (SQLError.Error(18, ref result.message, new string[] { parts[1] }, trace));
                                      // E0018 - Specified table not found
                }
                tables.Add(thisTable.tableName);

                SQLError.Error(38, ref result.message, trace); // E0038 - No errors. Table truncated
                return rc;
            }
            catch (Exception ex)
            {
                reportError(ex);
            }
            return -1;
        }
        /// <summary>
        /// Process the "WHERE" clause - conditions more agnostic about what we are going to do with
        /// the results are not worry about putting them in a list.
        /// </summary>
        /// <param name="tables">list of processed table(s)</param>
        /// <param name="colList">condition expression</param>
        private bool Where(List<Table> tables, string colList)
        {
            try
            {
                int openParens = 0;
                int closeParens = 0;
                this.where.Clear();
                conditions = string.Empty;

                // The leftmost operator in the remaining text belongs to the current term; where
                // two start at the same place the earlier entry wins. Two-character operators come
                // before "=", "<" and ">" so that ">=" is not read as ">" followed by a value of
                // "=1". "in" and "between" carry surrounding blanks so that they only match as
                // separate words.
                string[] operations = new string[]
                {
                    " in ",
                    " between ",
                    ">=",
                    "<=",
                    "!=",
                    "=",
                    "<",
                    ">"
                };
                //-------------------------------------------------------
                // This treatment is similar to the processing for a
                // 'SELECT' command. Mostly, we just need to ensure that
                // the elements supplied in the clause contain valid
                // information for our processing.

                while (colList.Length > 0)
                {
                    if (colList.StartsWith("("))
                    {
                        // conditions rebuilds the boolean shape of the clause. Each term becomes
                        // "#n#", where n is its index in this.where. For example, "(a = 1 or b =
                        // 2)" becomes "(#0#OR#1#)".
                        conditions += "(";
                        colList = colList.Substring(1).TrimStart();
                        openParens++;
                        continue;
                    }
                    if (colList.StartsWith(")"))
                    {
                        conditions += ")";
                        colList = colList.Substring(1).TrimStart();
                        closeParens++;
                        continue;
                    }
                    // A trailing blank is required so that a column name starting with "and" or
                    // "or" is not consumed as a connective.
                    if (colList.ToLower().StartsWith("and "))
                    {
                        conditions += "AND";
                        colList = colList.Substring(4).TrimStart();
                        continue;
                    }
                    if (colList.ToLower().StartsWith("or "))
                    {
                        conditions += "OR";
                        colList = colList.Substring(3).TrimStart();
                        continue;
                    }
                    int operPos = 0;
                    bool operFound = false;
                    int leftmost = int.MaxValue;
                    foreach (string operation in operations)
                    {
                        int at = colList.ToLower().IndexOf(operation);
                        if (at >= 0 && at < leftmost)
                            leftmost = at;
                    }
                    for (int t = 0; t < operations.Length; t++)
                    {
                        int pos = colList.ToLower().IndexOf(operations[t]);
                        if (pos >= 0 && pos == leftmost)
                        {
                            operFound = true;

                            string leftName = colList.Substring(operPos, pos).Trim();
                            Column leftColumn;
                            if (!tryGetTableColumn(leftName, database.head, tables, out leftColumn))
                            {
                                return false;
                            }
                            SQLwhere thisEntry = new SQLwhere();
                            thisEntry.column = leftColumn.columnName;

                            // The operand is stored lowercased and trimmed, so "in" and "between"
                            // are compared later without their blanks.
                            thisEntry.operand = colList.Substring(pos, operations[t].Length).Trim().ToLower();
                            // Ordering comparisons and "between" are only accepted on numeric
                            // columns. "=", "!=" and "in" are allowed on any type.
                            if (thisEntry.operand.Contains("<") || thisEntry.operand.Contains(">") || thisEntry.operand == "between")
                            {
                                if (!DataType.isNumeric(leftColumn.dataType.ToLower()))
                                {
                                    result.message = SQLError.Message(52);
                                    return false;
                                }
                            }

                            // colList now starts at the value side of the term.
                            colList = colList.Substring(pos + operations[t].Length).TrimStart();

                            int posSpace, posParen;
                            posSpace = posParen = 0;

                            // An operator with nothing after it is reported as error 17 against
                            // the left column.
                            if (colList.Length == 0)
                            {
                                return SQLError.Error(17, ref result.message, new string[] { leftColumn.displayName });
                            }

                            // The first character decides how the value is delimited. Quoted text,
                            // braced values and parenthesised lists may hold blanks, so such a
                            // value ends right after its closing quote, brace or paren.
                            switch (colList.Substring(0, 1))
                            {
                                case "'":
                                    {
                                        int valueQuotePos = colList.Substring(1).IndexOf("'") + 1;
                                        posSpace = posParen = valueQuotePos + 1;
                                        break;
                                    }
                                case "{":
                                    {
                                        int valueBracePos = colList.Substring(1).IndexOf("}") + 1;
                                        posSpace = posParen = valueBracePos + 1;
                                        break;
                                    }
                                case "(":
                                    {
                                        // we MUST have an 'in or 'between' clause
                                        int valueParenPos = colList.Substring(1).IndexOf(")") + 1;
                                        posSpace = posParen = valueParenPos + 1;
                                        break;
                                    }
                                default:
                                    {
                                        // should just be a simple search value otherwise we have to hit a
                                        // terminal ")" which could be a subselect or the end of the WHERE
                                        posSpace = colList.IndexOf(" ");
                                        posParen = colList.IndexOf(")");
                                        break;
                                    }
                            }
                            // end takes the nearer of the blank and the close paren. If only one
                            // was found, that one is used. If neither was found, the value runs to
                            // the end of the clause.
                            int end = 0;
                            if (posSpace > 0 && posParen > 0)
                            {
                                end = (posSpace > posParen) ? posParen : posSpace;
                            }
                            if (posSpace < 0)
                            {
                                end = posParen;
                            }
                            if (posParen < 0)
                            {
                                end = posSpace;
                            }
                            if (end < 0)
                            {
                                end = colList.Length;
                            }

                            string rightName = colList.Substring(0, end);
                            if (end < colList.Length)
                            {
                                colList = colList.Substring(end).TrimStart();
                            }
                            else
                            {
                                colList = string.Empty;
                            }

                            // two cases: column = value
                            //            column = column

                            Column rightColumn;
                            // A right side that resolves to a column of one of the tables makes
                            // this term a join. Joins must use "=" and both columns must have the
                            // same data type.
                            if (tryGetTableColumn(rightName, database.head, tables, out rightColumn))
                            {
                                if (thisEntry.operand != "=")
                                {
                                    result.message = SQLError.Message(51);
                                    return false;
                                }
                                if (leftColumn.dataType != rightColumn.dataType)
                                {
                                    result.message = SQLError.Message(50);
                                    return false;
                                }
                                thisEntry.value = rightColumn.columnName;
                                thisEntry.join = true;
                                // tabIds holds the table ids of the left and right columns, in
                                // that order. The same entry goes into both where and joins.
                                thisEntry.tabIds = new ushort[2];
                                thisEntry.tabIds[0] = leftColumn.tabId;
                                thisEntry.tabIds[1] = rightColumn.tabId;
                                conditions += "#" + this.where.Count + "#";
                                this.where.Add(thisEntry);
                                this.joins.Add(thisEntry);

                            }
                            else
                            {
                                // The "Ambiguous" check relies on the message text that
                                // tryGetTableColumn writes for error 13. A right side naming a
                                // column on several tables must stop here rather than be read as a
                                // literal.
                                if (result.message.StartsWith("Ambiguous"))
                                {
                                    return false;
                                }

                                // A single value is stored as a plain object. "in" and "between"
                                // values are stored as a List<object>.
                                List<object> values = new List<object>();     // thus supports multiple values in an 'IN' or 'BETWEEN' or '=' clauses
                                string separator = " ";
                                string[] parameters;
                                // Values for "in" and "between" must be wrapped in parens and
                                // split on commas. The separator also changes to a comma so that
                                // extractData reads each parameter up to a comma instead of a
                                // blank.
                                if (thisEntry.operand == "in" || thisEntry.operand == "between")
                                {
                                    if (!rightName.StartsWith("(") || !rightName.EndsWith(")"))
                                    {
                                        result.message = SQLError.Message(49);
                                        return false;
                                    }
                                    separator = ",";        // this forces CDATA to be wrapped so we can support multiple values

                                    parameters = rightName.Substring(1, rightName.Length - 2).Split(',');
                                    // "in" needs at least two values and "between" exactly two.
                                    // For example, "(1,5)" for between gives parameters "1" and
                                    // "5".
                                    if (thisEntry.operand == "in" && parameters.Length < 2)
                                    {
                                        result.message = SQLError.Message(48);
                                        return false;
                                    }
                                    if (thisEntry.operand == "between" && parameters.Length != 2)
                                    {
                                        result.message = SQLError.Message(47);
                                        return false;
                                    }
                                }
                                else
                                {
                                    parameters = new string[] { rightName };
                                }
                                for (int p = 0; p < parameters.Length; p++)
                                {
                                    parameters[p] = parameters[p].Trim();
                                    string strVal;
                                    if (!DataType.extractData(leftColumn.dataType, ref parameters[p], out strVal, separator))
                                    {
                                        return SQLError.Error(15, ref result.message, new string[] { leftColumn.displayName, rightName });
                                    }
                                    object validValue;
                                    if (!DataType.isValid(leftColumn.dataType, strVal, ref result.message, out validValue))
                                    {
                                        return SQLError.Error(16, ref result.message, new string[] { strVal, leftColumn.displayName, result.message });
                                    }
                                    values.Add(validValue);
                                }
                                // The lower bound of a between must compare strictly less than the
                                // upper bound. "between (5,5)" is rejected.
                                if (thisEntry.operand == "between" && !Utility.compare("<", values[0], values[1]))
                                {
                                    result.message = SQLError.Message(46);
                                    return false;
                                }
                                conditions += "#" + this.where.Count + "#";
                                if (values.Count > 1)
                                {
                                    thisEntry.value = values;
                                }
                                else
                                {
                                    thisEntry.value = values[0];
                                }
                                this.where.Add(thisEntry);
                            }
                            break;
                        }
                    }
                    if (!operFound)
                    {
                        result.message = SQLError.Message(209);
                        return false;
                    }
                }
                // if we don't balance then almost certainly the WHERE clause was split in
                // the middle of a phrase surrounded by parens so we need to preserve those
                // parens and put the pair back together as a CDATA section.

                if (openParens != closeParens)
                {
                    // E0014 - The board WHERE clause did not contain the same number of open
                    // parenthesis and close parenthesis.
                    return SQLError.Error(14, ref result.message,
                                               new string[] { openParens.ToString(), closeParens.ToString() });
                }
            }
            catch (Exception ex)
            {
                reportError(ex);
                return false;
            }
            return true;
        }

        //--------------------------------------------------------------------
        // High level helpers to build executive logic
        private bool tryGetTableColumn(string name, DataBase database, List<Table> tables, out Column column)
        {
            column = null;
            try
            {
                int matchCount = 0;
                List<string> matchTables = new List<string>();
                List<Column> matchColumns = new List<Column>();

                for (int t = 0;t < tables.Count; t++)
                {
                    Table table = tables[t];
                    Column thisColumn;
                    if (tryGetColumn(name, database, table, out thisColumn))
                    {
                        matchCount++;
                        matchTables.Add(table.displayName);
                        matchColumns.Add(thisColumn);
                    }
                }
                // A name must resolve on exactly one of the given tables. None gives error 12.
                // More than one gives error 13, listing every matching table display name
                // separated by commas.
                if (matchCount == 1)
                {
                    column = matchColumns[0];
                    return true;
                }
                if (matchCount > 1)
                {
                    SQLError.Error(13, ref result.message, new string[] { name, matchTables[0] });
                    for (int t = 1; t < matchTables.Count; t++)
                    {   // E0013 - Ambiguous column. Specified column exists on more than one table.
                        result.message += ", " + matchTables[t];
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                reportError(ex);
            }
            // E0012 - Specified column not found on any specified table.
            return SQLError.Error(12, ref result.message, new string[] { name });

        }
        private bool tryGetTable(string name, DataBase database, out Table table)
        {
            table = null;
            try
            {
                // The name of the table typically is the name of the .table file. Given this
                // we have a secondary naming convention of 'database.table' that might have
                // to be converted back into a .table name

                string fileName;

                // Resolution order: the name as an index key itself, then a dotted name passed
                // whole to makeName, then the bare name prefixed with the current database name.
                if (sys.namIx.ContainsKey(name))
                {
                    fileName = name;
                }
                else
                {
                    if (name.Contains("."))
                    {
                        fileName = Utility.makeName(name, null, null, null);
                    }
                    else
                    {
                        fileName = Utility.makeName(database.databaseName, name, null, ".");
                    }
                    if (!sys.namIx.ContainsKey(fileName))
                    {
                        return false;
                    }
                }
                // we should now have an acceptable .table file name, which is the name index key
                // if we are here then we have an existing table schema on the file we are processing

                ushort index = sys.namIx[fileName];     // get a handle to the schema entry for user/debug information
                table = sys.tables[index];              // get the schema entry

                return true;                            // we are done
            }
            catch { }
            return false;    // was not found (should have been found because we always process the file in its entirty in daCommands)
        }
        private bool tryGetColumn(string name, DataBase database, Table table, out Column colSchema)
        {
            colSchema = null;
            try
            {
                // The name of the column convention is 'database.table.column' but this can be abbreviated to
                // a simple 'column' the preceeding table and database context can be assumed because of the
                // fact we are processing by database.table file all schema relating to that file is in context.

                string fileName;

                // Column names resolve the same way, but a dotted name is prefixed with the
                // database name and a bare one with the table name.
                if (sys.namIx.ContainsKey(name))
                {
                    fileName = name;
                }
                else
                {
                    if (name.Contains("."))
                    {
                        fileName = Utility.makeName(database.databaseName, name, null, ".");
                    }
                    else
                    {
                        fileName = Utility.makeName(table.tableName, name, null, ".");
                    }
                    if (!sys.namIx.ContainsKey(fileName))
                    {
                        return false;
                    }
                }
                // we should now have an acceptable name, which is the name index key
                // if we are here then we have an existing schema on the file we are processing

                ushort index = sys.namIx[fileName];     // get a handle to the schema entry for user/debug information
                colSchema = sys.columns[index];         // get the schema entry

                // A name can resolve to a column of a different table, for example when fully
                // qualified. It is rejected unless the column's tabId equals the given table's id.
                if (colSchema.tabId != table.id)
                {
                    return false;
                }
                return true;                            // we are done
            }
            catch { }
            return false;    // was not found (should have been found because we always process the file in its entirty in daCommands)
        }

        /// <summary>
        /// Logs a fixed banner before handing the exception to Utility.reportError. Every catch
        /// block in this class goes through here, except the table and column lookups, which
        /// swallow exceptions.
        /// </summary>
        private void reportError(Exception ex)
        {
            ErrMsg.Log("----------------------------------------------");
            ErrMsg.Log("--               W H O O P S !");
            ErrMsg.Log("----------------------------------------------");
            ErrMsg.Log("--     An unexpected error has occured in the");
            ErrMsg.Log("--     SQLParse module.");
            ErrMsg.Log("--");
            ErrMsg.Log("-- Please report this error via");
            ErrMsg.Log("--     https://www.vendor.example");
            ErrMsg.Log("-- and use the form provided or email to");
            ErrMsg.Log("--     support@vendor.example");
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
    }
}
