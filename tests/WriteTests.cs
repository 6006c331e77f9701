/*
 * Checks insert, update, delete and truncate: column defaults, auto-increment, NOT NULL and
 * unique-index rules, and the message each command returns. Items builds a fresh table where code
 * is auto-increment, label is NOT NULL without a default, qty is NOT NULL with a default of 1, and
 * stamp is an auto timestamp; the other tests use the seeded Played database. Each refusal test
 * ends by checking that the data did not change.
 */
using System.Threading;
using SQL4Unity;
using Xunit;

namespace SQL4Unity.Tests
{
    public class WriteTests
    {
        static SQLExecute Items()
        {
            return new SQLExecute(new Schema()
                .Table("items", Schema.Col("code", "int", auto: true), Schema.Col("label", "string", allowNull: false),
                       Schema.Col("qty", "int", allowNull: false, value: "1"), Schema.Col("note", "string"),
                       Schema.Col("pos", "vector3"), Schema.Col("stamp", "timestamp", allowNull: false, auto: true))
                .Save());
        }

        [Fact]
        public void InsertsGivenColumnsDefaultsAndAutoIncrement()
        {
            SQLExecute sql = Items();

            SQLResult first = sql.Ok("insert into items (label, note) values ('sword', 'sharp')");
            SQLResult second = sql.Ok("insert into items (qty, label) values (3, 'shield')");

            // lastID reports the auto-increment value given to the inserted row, counting up from
            // 1.
            Assert.Equal(1, first.lastID);
            Assert.Equal(2, second.lastID);
            // sword got qty's default of 1, and shield's unset note shows as nothing after the
            // last colon.
            Assert.Equal("1:sword:1:sharp, 2:shield:3:", sql.Ok("select code, label, qty, note from items").Rows());
        }

        [Fact]
        public void RefusesInsertsThatBreakTheColumnRules()
        {
            SQLExecute sql = Items();
            // Two more one-table schemas cover a NOT NULL column with no default and a default
            // that is not a valid int.
            SQLExecute noDefault = new SQLExecute(new Schema()
                .Table("items", Schema.Col("label", "string", allowNull: false), Schema.Col("note", "string")).Save());
            SQLExecute badDefault = new SQLExecute(new Schema()
                .Table("items", Schema.Col("label", "string"), Schema.Col("qty", "int", allowNull: false, value: "abc")).Save());

            // An auto-increment column takes no value in an insert.
            Assert.Equal("Column code is auto-increment and takes no value", sql.Fails("insert into items (code, label) values (5, 'x')"));
            Assert.Equal("Column label does not allow NULL", sql.Fails("insert into items (label) values (null)"));
            Assert.Equal("More values than columns in the insert command", sql.Fails("insert into items (label) values ('a', 'b')"));
            // Leaving out a NOT NULL column that has no default is refused.
            Assert.Equal("No value and no default value for NOT NULL column label", noDefault.Fails("insert into items (note) values ('x')"));
            // The bad default is refused only when an insert needs it, since Save above succeeded
            // with it.
            Assert.Equal("Default value abc of column qty failed validation: An integer can only contain + or - and 0-9",
                         badDefault.Fails("insert into items (label) values ('x')"));
            // None of the refused inserts on items stored a row.
            Assert.Empty(sql.Ok("select label from items").Get());
        }

        [Fact]
        public void UpdatesWithLiteralsAndValuesOfOtherColumns()
        {
            string path;
            SQLExecute sql = Schema.Played(out path);

            // nick = name copies the row's own name, so bob gets nick bob, while team takes the
            // literal.
            SQLResult result = sql.Ok("update players set team = 'green', nick = name where id = 2");

            Assert.Equal("1 row(s) updated", result.message);
            Assert.Equal("ann:red:, bob:green:bob, cid:red:", sql.Ok("select name, team, nick from players").Rows());
        }

        [Fact]
        public void UpdatesQuotedAndBracedValuesHoldingCommas()
        {
            SQLExecute sql = Items();
            sql.Ok("insert into items (label) values ('sword')");

            // Commas inside quotes belong to the value and do not separate assignments.
            sql.Ok("update items set label = 'a, b', note = 'c, d'");
            Assert.Equal("a, b:c, d", sql.Ok("select label, note from items").Rows());
            // Commas inside braces are not separators either: pos gets all three numbers and note
            // still gets 'y, z'.
            sql.Ok("update items set label = 'x', pos = {1, 2, 3}, note = 'y, z'");
            Assert.Equal("x:y, z", sql.Ok("select label, note from items").Rows());
            Assert.Equal(new UnityEngine.Vector3(1, 2, 3), sql.Ok("select pos from items").Get(0, "pos"));
        }

        [Fact]
        public void RefusesUpdatesThatBreakAUniqueIndexOrTheColumnRules()
        {
            string path;
            SQLExecute sql = Schema.Played(out path);

            // byname is a unique index on name: renaming bob to ann clashes with ann, and setting
            // all three rows to zed makes them clash with each other.
            Assert.Equal("Update refused: it would break unique index byname", sql.Fails("update players set name = 'ann' where id = 2"));
            Assert.Equal("Update refused: it would break unique index byname", sql.Fails("update players set name = 'zed'"));
            // The other refusals cover NOT NULL on update, a value for an auto-increment column,
            // and a column assigned twice.
            Assert.Equal("Column name cannot be set to NULL", sql.Fails("update players set name = null"));
            Assert.Equal("Column id is auto-increment and takes no value", sql.Fails("update players set id = 7"));
            Assert.Equal("Column team is set twice", sql.Fails("update players set team = 'a', team = 'b'"));
            // None of the refused updates changed a name.
            Assert.Equal("ann, bob, cid", sql.Ok("select name from players").Rows());
        }

        [Fact]
        public void UpdatesRefreshTimestamps()
        {
            SQLExecute sql = Items();
            sql.Ok("insert into items (label) values ('sword')");
            double inserted = ((SQLDate)sql.Ok("select stamp from items").Get(0, "stamp")).raw();
            // The pause lets the clock move on, so the refreshed stamp can be strictly greater.
            Thread.Sleep(20);

            // The update names only qty, yet the timestamp column is refreshed.
            sql.Ok("update items set qty = 2");

            Assert.True(((SQLDate)sql.Ok("select stamp from items").Get(0, "stamp")).raw() > inserted);
        }

        [Fact]
        public void DeletesWithAndWithoutWhere()
        {
            string path;
            SQLExecute sql = Schema.Played(out path);

            // Player 1 has three scores, so only player 2's 80 is left.
            Assert.Equal("3 row(s) deleted", sql.Ok("delete from scores where player = 1").message);
            Assert.Equal("2:80", sql.Ok("select player, points from scores").Rows());
            Assert.Empty(sql.Ok("select points from scores where player = 1").Get());
            Assert.Equal("3 row(s) deleted", sql.Ok("delete from players").message);
            // A new executor confirms that the delete without where reached the file.
            Assert.Equal("0", new SQLExecute(path).Ok("select count(*) from players").Rows());
            // Update and delete on an empty table report zero rows instead of failing.
            Assert.Equal("0 row(s) updated", sql.Ok("update players set team = 'x' where id > 1").message);
            Assert.Equal("0 row(s) deleted", sql.Ok("delete from players where id between (1,5)").message);
        }

        [Fact]
        public void TruncateEmptiesTheTableAndRestartsAutoIncrement()
        {
            string path;
            SQLExecute sql = Schema.Played(out path);

            // Truncate clears the rows and restarts the counter, so the next insert gets id 1,
            // which is checked through a reopened file.
            Assert.Equal("Table truncated", sql.Ok("truncate players").message);
            Assert.Equal("0", sql.Ok("select count(*) from players").Rows());
            sql.Ok("insert into players (name) values ('ann')");

            Assert.Equal("1:ann", new SQLExecute(path).Ok("select id, name from players").Rows());
        }
    }
}
