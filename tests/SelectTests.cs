/*
 * Checks select queries against a small seeded game database: each test gets a fresh executor from
 * Played and runs queries through Ok, which yields a result, or through Fails, which yields the
 * error text. Expected strings join a row's values with ':' and rows with ', ', so an empty nick
 * shows as a trailing colon. The tests cover column lists, where operators with and without
 * indexes, and/or precedence, ordering, aggregates, grouping, empty tables and joins.
 */
using SQL4Unity;
using Xunit;

namespace SQL4Unity.Tests
{
    public class SelectTests
    {
        /// <summary>
        /// Builds a fresh seeded executor on each call, so a query never sees rows that another
        /// test changed; the out path is dropped because these tests never reopen the file.
        /// </summary>
        static SQLExecute Played()
        {
            string path;
            return Schema.Played(out path);
        }

        [Fact]
        public void SelectsStarAndColumnLists()
        {
            SQLExecute sql = Played();

            SQLResult all = sql.Ok("select * from players");

            // select * also yields rowid, ahead of the declared columns, and every name carries
            // the game and table prefix.
            Assert.Equal(new[] { "game.players.rowid", "game.players.id", "game.players.name", "game.players.team", "game.players.nick" }, all.GetColumnNames());
            // Rows are expected in insertion order here; rowid and id are both 1 for ann, and the
            // empty nick leaves a trailing colon.
            Assert.Equal("1:1:ann:red:, 2:2:bob:blue:, 3:3:cid:red:", all.Rows());
            Assert.Equal("ann:red, bob:blue, cid:red", sql.Ok("select name, team from players").Rows());
        }

        /// <summary>
        /// between includes both bounds, so id between (2,3) keeps ids 2 and 3, and points between
        /// (90,300) keeps 100 and 250 but not 80 or 999; the last two cases show and binding
        /// tighter than or, since team = 'red' and id = 1 gives ann and or name = 'bob' adds bob
        /// whichever side comes first.
        /// </summary>
        [Theory]
        // indexed: Sorted (players.id), Dict (players.name, scores.level)
        [InlineData("select name from players where id = 2", "bob")]
        [InlineData("select name from players where id != 2", "ann, cid")]
        [InlineData("select name from players where id < 2", "ann")]
        [InlineData("select name from players where id > 2", "cid")]
        [InlineData("select name from players where id <= 2", "ann, bob")]
        [InlineData("select name from players where id >= 2", "bob, cid")]
        [InlineData("select name from players where id in (1,3)", "ann, cid")]
        [InlineData("select name from players where id between (2,3)", "bob, cid")]
        [InlineData("select name from players where name = 'bob'", "bob")]
        [InlineData("select name from players where name != 'bob'", "ann, cid")]
        [InlineData("select name from players where name in ('bob','cid')", "bob, cid")]
        [InlineData("select points from scores where level > 1", "250, 999")]
        [InlineData("select points from scores where level between (2,3)", "250, 999")]
        // without an index
        [InlineData("select name from players where team = 'red'", "ann, cid")]
        [InlineData("select name from players where team != 'red'", "bob")]
        [InlineData("select name from players where team in ('blue', 'green')", "bob")]
        [InlineData("select points from scores where points < 100", "80")]
        [InlineData("select points from scores where points between (90,300)", "100, 250")]
        // and, or, parentheses
        [InlineData("select name from players where team = 'red' and id > 1", "cid")]
        [InlineData("select name from players where id in (1,3) and team = 'red'", "ann, cid")]
        [InlineData("select name from players where team = 'red' or id = 1", "ann, cid")]
        [InlineData("select name from players where (team = 'red' and id > 1) or name = 'bob'", "bob, cid")]
        [InlineData("select name from players where team = 'red' and (id = 1 or name = 'bob')", "ann")]
        [InlineData("select name from players where team = 'red' and id = 1 or name = 'bob'", "ann, bob")]
        [InlineData("select name from players where name = 'bob' or team = 'red' and id = 1", "ann, bob")]
        public void WhereSelectsTheMatchingRows(string query, string rows)
        {
            // Sorting the rendered rows makes the expected text independent of whether an index or
            // a scan found them.
            Assert.Equal(rows, Played().Ok(query).Rows(sorted: true));
        }

        [Fact]
        public void OrdersByOneOrMoreColumns()
        {
            SQLExecute sql = Played();

            // Sorting on team and then name puts blue before red and, within red, ann before cid.
            Assert.Equal("bob:blue, ann:red, cid:red", sql.Ok("select name, team from players order by team, name").Rows());
            Assert.Equal("80, 100, 250, 999", sql.Ok("select points from scores order by points").Rows());
            // Ordering by team alone, after a where that keeps every row, is still expected to
            // list ann before cid within red.
            Assert.Equal("bob:blue, ann:red, cid:red", sql.Ok("select name, team from players where id != 5 order by team").Rows());
        }

        [Fact]
        public void RefusesUnknownColumnsAndMisplacedValues()
        {
            SQLExecute sql = Played();

            // An unknown column is refused with the same text in the select list and in the where
            // clause.
            Assert.Equal("Column nosuch not found on any table named", sql.Fails("select nosuch from players"));
            Assert.Equal("Column nosuch not found on any table named", sql.Fails("select name from players where nosuch = 1"));
            // Range operators reject string columns, in needs two or more values, between needs
            // the lower bound first, and unbalanced parentheses are counted in the message.
            Assert.Equal("<, >, <=, >= and between need a numeric column", sql.Fails("select name from players where name > 'a'"));
            Assert.Equal("in takes at least two values", sql.Fails("select name from players where id in (1)"));
            Assert.Equal("between: the lower bound must be below the upper bound", sql.Fails("select name from players where id between (3,2)"));
            Assert.Equal("The WHERE clause has 1 opening and 0 closing parentheses", sql.Fails("select name from players where (id = 1"));
        }

        [Fact]
        public void AggregatesWithAndWithoutWhere()
        {
            SQLExecute sql = Played();

            Assert.Equal("3", sql.Ok("select count(*) from players").Rows());
            Assert.Equal("2", sql.Ok("select count(*) from players where team = 'red'").Rows());
            // Player 1 holds the scores 100, 250 and 999, so the sum is 1349.
            Assert.Equal("1349", sql.Ok("select sum(points) from scores where player = 1").Rows());
            Assert.Equal("80", sql.Ok("select min(points) from scores").Rows());
            Assert.Equal("999", sql.Ok("select max(points) from scores where level != 1").Rows());
        }

        [Fact]
        public void GroupsBySelectedColumns()
        {
            SQLExecute sql = Played();

            // Grouping by player gives 1349 for player 1 and 80 for player 2's single score.
            Assert.Equal("1:1349, 2:80", sql.Ok("select player, sum(points) from scores group by player").Rows());
            Assert.Equal("blue:1, red:2", sql.Ok("select team, count(*) from players group by team").Rows());
            // A plain selected column must also appear in group by, and sum is refused on a string
            // column.
            Assert.Equal("Column name is selected but neither aggregated nor grouped", sql.Fails("select name from players group by team"));
            Assert.Equal("Function sum is not valid for column name", sql.Fails("select sum(name) from players"));
        }

        [Fact]
        public void CountsNoRowsAsZero()
        {
            // Game().Save() gives a database with the tables but no rows, so count and sum over
            // nothing are both expected as 0, not as an empty result.
            SQLExecute sql = new SQLExecute(Schema.Game().Save());

            Assert.Equal("0", sql.Ok("select count(*) from scores").Rows());
            Assert.Equal("0", sql.Ok("select sum(points) from scores").Rows());
        }

        [Fact]
        public void JoinsTablesOnIndexedColumns()
        {
            SQLExecute sql = Played();

            // Both joins match players.id to scores.player, so cid, who has no score, drops out;
            // the second query reverses the table order in from and also drops bob's 80 through
            // points > 90.
            Assert.Equal("ann:100, ann:250, ann:999, bob:80",
                         sql.Ok("select name, points from players, scores where players.id = scores.player").Rows(sorted: true));
            Assert.Equal("ann:100, ann:250, ann:999",
                         sql.Ok("select name, points from scores, players where scores.player = players.id and points > 90").Rows(sorted: true));
        }

        [Fact]
        public void JoinsTablesWithoutIndexes()
        {
            SQLExecute sql = Played();

            // teams.tname and players.team are joined without an index; the three-table query
            // chains both conditions, and points < 200 keeps only ann's 100 and bob's 80.
            Assert.Equal("ann:crimson, bob:navy, cid:crimson",
                         sql.Ok("select name, colour from players, teams where players.team = teams.tname").Rows(sorted: true));
            Assert.Equal("ann:100:crimson, bob:80:navy",
                         sql.Ok("select name, points, colour from teams, scores, players where scores.player = players.id and teams.tname = players.team and points < 200").Rows(sorted: true));
            // A where that compares a column with itself is expected to fail; the text of the
            // failure is not compared.
            sql.Fails("select name from players where team = team");
        }
    }
}
