/*
 * Checks the exact text that SQLExecute leaves in result.message when a command succeeds and when
 * it is refused. Each test runs on its own newly saved Game database.
 */
using SQL4Unity;
using Xunit;

namespace SQL4Unity.Tests
{
    public class MessageTests
    {
        [Fact]
        public void ResultsAndErrorsReadAsTheMessageList()
        {
            SQLExecute sql = new SQLExecute(Schema.Game().Save());

            Assert.Equal("1 row(s) inserted", sql.Ok("insert into players (name) values ('ann')").message);
            Assert.Equal("1 row(s) selected", sql.Ok("select name from players").message);
            Assert.Equal("Table nosuch not found", sql.Fails("select name from nosuch"));
            Assert.Equal("Unknown command drop", sql.Fails("drop table players"));
        }

        [Fact]
        public void AmbiguousColumnsNameEveryTable()
        {
            SQLExecute sql = new SQLExecute(Schema.Game().Save());

            // rowid is present on every table, so an unqualified rowid across two tables is
            // refused, and the message lists those tables.
            Assert.Equal("Ambiguous column rowid. It exists on tables players, scores", sql.Fails("select rowid from players, scores"));
        }

        [Fact]
        public void DuplicateKeyNamesIndexAndKey()
        {
            SQLExecute sql = new SQLExecute(Schema.Game().Save());
            sql.Ok("insert into players (name) values ('ann')");

            // The key text ends with a space after the value.
            Assert.Equal("Duplicate key in index byname: ann ", sql.Fails("insert into players (name) values ('ann')"));
        }

        [Fact]
        public void BadWhereValueCarriesTheValidationReason()
        {
            SQLExecute sql = new SQLExecute(Schema.Game().Save());

            // level is an int column, so the unquoted x is taken as a value and fails integer
            // validation.
            Assert.Equal("Value x for column level failed validation: An integer can only contain + or - and 0-9",
                         sql.Fails("select level from scores where level = x"));
        }
    }
}
