// Plays a game script's part: makes a small database through the schema calls, as a schema tool
// would, then sends it commands through SQLExecute and prints each message and the rows read back.
using System;
using System.IO;
using System.Linq;
using SQL4Unity;

namespace SQL4Unity.Example
{
    static class Program
    {
        /// <summary>
        /// Both schema helpers below share this FileManager and SysTable: tables and indexes are
        /// added to sys and then initialised against fm, and Main commits and closes fm only after
        /// every helper call.
        /// </summary>
        static readonly FileManager fm = new FileManager();
        static readonly SysTable sys = new SysTable();

        static void Main()
        {
            // A new folder on each run, so the database file is made from scratch every time.
            string folder = Path.Combine(Path.GetTempPath(), "sql4unity-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Create takes the path without an extension, while the file opened below is
            // "game.s4u", the name that the schema calls produce.
            fm.Create(Path.Combine(folder, "game"), new DataBase { databaseName = "game", displayName = "Game" }, sys);
            // The id column auto-increments, so the inserts below give only name and team, and the
            // scores rows refer to players by the ids that those inserts get.
            Table players = AddTable("players", NewColumn("id", "int", true), NewColumn("name", "string", false), NewColumn("team", "string", false));
            AddTable("scores", NewColumn("player", "int", false), NewColumn("points", "int", false));
            // A unique index on name, so a second insert of an existing name would be refused.
            AddIndex(players, "byname", "name");
            // The schema is committed and the file closed before SQLExecute opens it.
            fm.Commit();
            fm.Close();

            SQLExecute sql = new SQLExecute(Path.Combine(folder, "game.s4u"));
            string[] commands =
            {
                "insert into players (name, team) values ('ann', 'red')",
                "insert into players (name, team) values ('bob', 'blue')",
                "insert into players (name, team) values ('cid', 'red')",
                "insert into scores (player, points) values (1, 100)",
                "insert into scores (player, points) values (1, 250)",
                "insert into scores (player, points) values (2, 80)",
                "select name, team from players where team = 'red'",
                "select name, points from players, scores where players.id = scores.player",
                "select count(*) from players",
                "update players set team = 'green' where name = 'bob'",
                "delete from scores where points < 100"
            };
            // The commands run in order on one open database, so the selects see the inserts, and
            // the update and delete come after them.
            foreach (string command in commands)
                Run(sql, command);
            sql.Close(true);
        }

        static void Run(SQLExecute sql, string command)
        {
            SQLResult result = new SQLResult();
            // Command returns false when a command is refused and leaves the reason in
            // result.message; the message is printed in either case.
            bool ok = sql.Command(command, result);
            Console.WriteLine("> " + command);
            Console.WriteLine("  " + (ok ? "" : "refused: ") + result.message);
            // Stops for a refused command or a result with no row list, before the row loop reads
            // Get().Count.
            if (!ok || result.Get() == null)
                return;
            for (int row = 0; row < result.Get().Count; row++)
            {
                string line = "   ";
                for (int column = 0; column < result.GetColumnNames().Count; column++)
                    line += " " + result.GetColumnNames()[column].Substring(result.GetColumnNames()[column].LastIndexOf('.') + 1) + "=" + result.Get(row, column);
                Console.WriteLine(line);
            }
        }

        static Column NewColumn(string name, string dataType, bool autoIncrement)
        {
            return new Column { columnName = name, displayName = name, dataType = dataType, autoIncrement = autoIncrement };
        }

        /// <summary>A table with its hidden auto-increment rowid column first.</summary>
        static Table AddTable(string name, params Column[] columns)
        {
            // Names are qualified by the database name, so columns and indexes can later be found
            // by their full names through sys.namIx.
            Table table = new Table { tableName = "game." + name, displayName = name };
            sys.AddTable(table);
            // Each table gets a hidden ushort rowid that auto-increments, placed before the given
            // columns.
            Column rowid = new Column { columnName = "rowid", displayName = "rowid", dataType = "ushort", autoIncrement = true, hidden = true };
            foreach (Column column in new[] { rowid }.Concat(columns))
            {
                // Turns "name" into "game.players.name"; the column is still unregistered, so its
                // short name must not have been qualified already.
                column.columnName = table.tableName + "." + column.columnName;
                // table.id is only read after sys.AddTable, so the table must be registered before
                // its columns.
                column.tabId = table.id;
                sys.AddColumn(column);
                table.columns.Add(column.id);
            }
            table.Init(fm);
            foreach (ushort id in table.columns)
                if (sys.columns[id].autoIncrement)
                    table.datatable.lastAI[id] = 0;
            table.datatable.setDirty();
            return table;
        }

        /// <summary>A unique Dict index on one column.</summary>
        static void AddIndex(Table table, string name, string column)
        {
            // Each index made here is a unique Dict index named after its table, such as
            // "game.players.byname".
            SQL4Unity.Index index = new SQL4Unity.Index { indexName = table.tableName + "." + name, displayName = name, tabId = table.id, type = "Dict", unique = true };
            index.columns.Add(sys.namIx[table.tableName + "." + column]);
            // A one-column index takes that column's data type.
            index.dataType = sys.columns[index.columns[0]].dataType;
            // The index is registered first so it has an id to add to the table's list, and Init
            // runs last.
            sys.AddIndex(index);
            table.indexes.Add(index.id);
            index.Init(fm);
        }
    }
}
