/*
 * Checks commit behaviour: with autocommit on, each command reaches the file, and with it off,
 * changes stay with the executor until commit, rollback or close. Names reads through a new
 * executor, so it sees only what the file holds, while queries on the same executor also see its
 * pending changes. The last two tests open two executors on one file, showing that a commit
 * becomes visible to the other executor and that a commit over the other's newer commit is
 * refused.
 */
using SQL4Unity;
using Xunit;

namespace SQL4Unity.Tests
{
    public class TransactionTests
    {
        /// <summary>
        /// Opens a separate executor on each call, so the result reflects the file and not any
        /// executor's pending changes; the rows are sorted so insertion order does not matter.
        /// </summary>
        static string Names(string path)
        {
            return new SQLExecute(path).Ok("select name from players").Rows(sorted: true);
        }

        [Fact]
        public void AutoCommitWritesEachCommand()
        {
            string path = Schema.Game().Save();
            SQLExecute sql = new SQLExecute(path);

            sql.Ok("insert into players (name) values ('ann')");

            // No commit call is needed, because autocommit is on when an executor is created.
            Assert.Equal("ann", Names(path));
        }

        [Fact]
        public void WithoutAutoCommitChangesWaitForCommit()
        {
            string path = Schema.Game().Save();
            SQLExecute sql = new SQLExecute(path);
            sql.AutoCommit(false);

            sql.Ok("insert into players (name) values ('ann')");
            // The insert is still pending, so a fresh reader sees no rows yet.
            Assert.Equal("", Names(path));
            sql.Commit();
            Assert.Equal("ann", Names(path));
            sql.Ok("insert into players (name) values ('bob')");
            // The SQL commit command does the same as Commit() and reports Done.
            Assert.Equal("Done", sql.Ok("commit").message);
            Assert.Equal("ann, bob", Names(path));
        }

        [Fact]
        public void RollbackDropsWhatWasNotCommitted()
        {
            string path = Schema.Game().Save();
            SQLExecute sql = new SQLExecute(path);
            sql.AutoCommit(false);

            sql.Ok("insert into players (name) values ('ann')");
            sql.Rollback();
            // Rollback drops ann in this executor too, not only for other readers.
            Assert.Equal("", sql.Ok("select name from players").Rows());
            sql.Ok("insert into players (name) values ('bob')");
            sql.Commit();
            sql.Ok("insert into players (name) values ('cid')");
            // The rollback command drops the pending cid but keeps bob, who was already committed.
            sql.Ok("rollback");
            sql.Ok("insert into players (name) values ('dan')");
            sql.Ok("commit");

            Assert.Equal("bob, dan", sql.Ok("select name from players").Rows(sorted: true));
            Assert.Equal("bob, dan", Names(path));
        }

        [Fact]
        public void CloseCommitsOnlyWhenAsked()
        {
            string path = Schema.Game().Save();
            SQLExecute sql = new SQLExecute(path);
            sql.AutoCommit(false);
            sql.Ok("insert into players (name) values ('ann')");
            // Close(false) discards the pending ann; Close(true) below writes bob.
            sql.Close(false);

            sql = new SQLExecute(path);
            sql.AutoCommit(false);
            sql.Ok("insert into players (name) values ('bob')");
            sql.Close(true);

            Assert.Equal("bob", Names(path));
        }

        [Fact]
        public void TwoExecutorsOnOneFileSeeEachOthersCommits()
        {
            string path = Schema.Game().Save();
            SQLExecute one = new SQLExecute(path);
            SQLExecute two = new SQLExecute(path);

            one.Ok("insert into players (name) values ('ann')");
            // two sees the row that one autocommitted without being reopened.
            Assert.Equal("ann", two.Ok("select name from players").Rows());
            two.Ok("insert into players (name) values ('bob')");
            Assert.Equal("ann, bob", one.Ok("select name from players").Rows(sorted: true));
            one.AutoCommit(false);
            one.Ok("insert into players (name) values ('cid')");
            // cid is still pending in one, so two sees only two rows.
            Assert.Equal("ann, bob", two.Ok("select name from players").Rows(sorted: true));
            one.Commit();

            Assert.Equal("ann, bob, cid", two.Ok("select name from players").Rows(sorted: true));
        }

        [Fact]
        public void ACommitOverAnotherWritersNewerCommitIsRefused()
        {
            string path = Schema.Game().Save();
            SQLExecute one = new SQLExecute(path);
            SQLExecute two = new SQLExecute(path);
            one.AutoCommit(false);

            one.Ok("insert into players (name) values ('ann')");
            two.Ok("insert into players (name) values ('bob')");

            // one's pending ann began before two committed bob, so its commit is refused and the
            // file keeps only bob.
            Assert.Equal("Commit failed.", one.Fails("commit"));
            Assert.Equal("bob", Names(path));
        }
    }
}
