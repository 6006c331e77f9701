/*
 * Reads back a two-row select through SQLResult's accessors: by short, full or differently cased
 * column name, by column number, as row dictionaries, and into SQLRow subclasses. The second
 * player has no team, which shows how a stored null differs from a miss.
 */
using System;
using System.Collections.Generic;
using SQL4Unity;
using Xunit;

namespace SQL4Unity.Tests
{
    public class ResultTests
    {
        /// <summary>
        /// Get receives one row keyed by full column names; team is object because a stored null
        /// arrives as DBNull.Value.
        /// </summary>
        class PlayerRow : SQLRow
        {
            public string name;
            public object team;

            public override void Get(Dictionary<string, object> row)
            {
                name = (string)row["game.players.name"];
                team = row["game.players.team"];
            }
        }

        static SQLResult TwoPlayers()
        {
            SQLExecute sql = new SQLExecute(Schema.Game().Save());
            sql.Ok("insert into players (name, team) values ('ann', 'red')");
            sql.Ok("insert into players (name) values ('bob')");
            return sql.Ok("select name, team from players");
        }

        [Fact]
        public void ReadsValuesByShortAndFullNameAndByIndex()
        {
            SQLResult result = TwoPlayers();

            Assert.Equal("ann", result.Get(0, "name"));
            // Column names match regardless of case, and also when only partly qualified.
            Assert.Equal("ann", result.Get(0, "PLAYERS.NAME"));
            Assert.Equal("bob", result.Get(1, "game.players.name"));
            Assert.Equal("red", result.Get(0, 1));
            Assert.Equal(new List<string> { "game.players.name", "game.players.team" }, result.GetColumnNames());
            Assert.Equal(2, result.Get().Count);
            Assert.Equal("bob", result.Get(1)["game.players.name"]);
        }

        [Fact]
        public void NullsAndMissesAreTold()
        {
            SQLResult result = TwoPlayers();

            // A stored null comes back as DBNull.Value; an unknown column, row or column number
            // gives null instead.
            Assert.Equal(DBNull.Value, result.Get(1, "team"));
            Assert.True(result.isNull(1, "team"));
            Assert.False(result.isNull(0, "team"));
            Assert.Null(result.Get(0, "points"));
            Assert.Null(result.Get(2, 0));
            Assert.Null(result.Get(0, 2));
            Assert.Null(result.Get(2));
            // A miss also leaves a message containing "not found".
            Assert.Contains("not found", result.message);
        }

        [Fact]
        public void FillsSQLRowSubclasses()
        {
            SQLResult result = TwoPlayers();

            // Get<T>(row) fills one object; Get<T>() fills one per row, in row order.
            PlayerRow first = result.Get<PlayerRow>(0);
            PlayerRow[] all = result.Get<PlayerRow>();

            Assert.Equal("ann", first.name);
            Assert.Equal("red", first.team);
            Assert.Equal(new[] { "ann", "bob" }, Array.ConvertAll(all, p => p.name));
            Assert.Equal(DBNull.Value, all[1].team);
        }
    }
}
