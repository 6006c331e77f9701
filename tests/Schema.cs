using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SQL4Unity;
using Xunit;

// The library keeps static state (the message list, Utility's MonoBehaviour and callback) and the
// engine stand-in keeps its Application settings and scene, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SQL4Unity.Tests
{
    /// <summary>
    /// Makes a database file in a new temp folder through the schema calls, as a schema tool would.
    /// Every table gets the hidden auto-increment column rowid first.
    /// </summary>
    public sealed class Schema
    {
        readonly FileManager fm = new FileManager();
        readonly SysTable sys = new SysTable();
        readonly string name;
        public readonly string folder = Path.Combine(Path.GetTempPath(), "sql4unity-tests", Guid.NewGuid().ToString("N"));

        public Schema(string name = "game")
        {
            this.name = name;
            Directory.CreateDirectory(folder);
            fm.Create(Path.Combine(folder, name), new DataBase { databaseName = name, displayName = name }, sys);
        }

        public static Column Col(string name, string dataType, bool allowNull = true, bool auto = false, string value = "")
        {
            return new Column { columnName = name, dataType = dataType, allowNull = allowNull, autoIncrement = auto, value = value };
        }

        public Schema Table(string table, params Column[] columns)
        {
            Table t = new Table { tableName = name + "." + table, displayName = table };
            sys.AddTable(t);
            List<Column> all = new List<Column> { new Column { columnName = "rowid", dataType = "ushort", autoIncrement = true, hidden = true } };
            all.AddRange(columns);
            foreach (Column c in all)
            {
                c.displayName = c.columnName;
                c.columnName = t.tableName + "." + c.columnName;
                c.tabId = t.id;
                sys.AddColumn(c);
                t.columns.Add(c.id);
            }
            t.Init(fm);
            foreach (Column c in all)
                if (c.autoIncrement && c.dataType != "timestamp")
                    t.datatable.lastAI[c.id] = 0;
            t.datatable.setDirty();
            return this;
        }

        public Schema Index(string table, string index, string type, bool unique, params string[] columns)
        {
            string tableName = name + "." + table;
            SQL4Unity.Index ix = new SQL4Unity.Index { indexName = tableName + "." + index, displayName = index, tabId = sys.namIx[tableName], type = type, unique = unique };
            foreach (string c in columns)
                ix.columns.Add(sys.namIx[tableName + "." + c]);
            ix.dataType = columns.Length > 1 ? "multiple" : sys.columns[ix.columns[0]].dataType;
            sys.AddIndex(ix);
            sys.tables[ix.tabId].indexes.Add(ix.id);
            ix.Init(fm);
            return this;
        }

        /// <summary>Commits and closes the file; returns its full path.</summary>
        public string Save()
        {
            Assert.True(fm.Commit());
            fm.Close();
            return Path.Combine(folder, name + ".s4u");
        }

        /// <summary>
        /// players: id (auto, unique Sorted index pk), name (unique Dict index byname), team, nick;
        /// scores: player (non-unique Sorted index byplayer), level (non-unique Dict index
        /// bylevel), points; teams: tname, colour, without indexes.
        /// </summary>
        public static Schema Game()
        {
            return new Schema()
                .Table("players", Col("id", "int", auto: true), Col("name", "string", allowNull: false), Col("team", "string"), Col("nick", "string"))
                .Index("players", "pk", "Sorted", true, "id")
                .Index("players", "byname", "Dict", true, "name")
                .Table("scores", Col("player", "int", allowNull: false), Col("level", "int"), Col("points", "int"))
                .Index("scores", "byplayer", "Sorted", false, "player")
                .Index("scores", "bylevel", "Dict", false, "level")
                .Table("teams", Col("tname", "string"), Col("colour", "string"));
        }

        /// <summary>
        /// The Game database holding ann/red, bob/blue, cid/red; scores (1,1,100), (1,2,250),
        /// (2,1,80), (1,3,999); teams red/crimson, blue/navy.
        /// </summary>
        public static SQLExecute Played(out string path)
        {
            path = Game().Save();
            SQLExecute sql = new SQLExecute(path);
            foreach (string row in new[] { "'ann', 'red'", "'bob', 'blue'", "'cid', 'red'" })
                sql.Ok("insert into players (name, team) values (" + row + ")");
            foreach (string row in new[] { "1, 1, 100", "1, 2, 250", "2, 1, 80", "1, 3, 999" })
                sql.Ok("insert into scores (player, level, points) values (" + row + ")");
            foreach (string row in new[] { "'red', 'crimson'", "'blue', 'navy'" })
                sql.Ok("insert into teams (tname, colour) values (" + row + ")");
            return sql;
        }
    }

    static class Sql
    {
        /// <summary>Runs a command that must succeed and returns its result.</summary>
        public static SQLResult Ok(this SQLExecute sql, string command)
        {
            SQLResult result = new SQLResult();
            Assert.True(sql.Command(command, result), command + ": " + result.message);
            return result;
        }

        /// <summary>Runs a command that must fail and returns its message.</summary>
        public static string Fails(this SQLExecute sql, string command)
        {
            SQLResult result = new SQLResult();
            Assert.False(sql.Command(command, result), command);
            return result.message;
        }

        /// <summary>
        /// The rows as text, "a:b" for each row's selected values, rows separated by ", "; sorted
        /// when the order is not the query's.
        /// </summary>
        public static string Rows(this SQLResult result, bool sorted = false)
        {
            List<string> rows = new List<string>();
            for (int row = 0; row < result.Get().Count; row++)
            {
                List<string> values = new List<string>();
                for (int column = 0; column < result.GetColumnNames().Count; column++)
                    values.Add(Convert.ToString(result.Get(row, column), CultureInfo.InvariantCulture));
                rows.Add(string.Join(":", values));
            }
            if (sorted)
                rows.Sort(StringComparer.Ordinal);
            return string.Join(", ", rows);
        }
    }
}
