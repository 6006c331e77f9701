/*
 * Checks the page layer: rows spread over many pages survive reopening, pages freed by a delete
 * are taken again by later inserts, and an object overwritten by a shorter one reads back as the
 * shorter one. The first test works through SQL, with autocommit off and Close(true) writing each
 * batch; the second drives FileManager and PageManager directly.
 */
using System.IO;
using SQL4Unity;
using Xunit;

namespace SQL4Unity.Tests
{
    public class StorageTests
    {
        [Fact]
        public void RowsSpanManyPagesAndFreedPagesAreUsedAgain()
        {
            string path = Schema.Game().Save();
            SQLExecute sql = new SQLExecute(path);
            sql.AutoCommit(false);
            for (int i = 0; i < 300; i++)
                sql.Ok("insert into players (name, team) values ('p" + i + "', 'team" + (i % 7) + "')");
            sql.Close(true);
            long full = new FileInfo(path).Length;

            sql = new SQLExecute(path);
            Assert.Equal("300", sql.Ok("select count(*) from players").Rows());
            // Teams cycle over i % 7, so team3 gets i = 3, 10, ..., 297, which is 43 rows.
            Assert.Equal("43", sql.Ok("select count(*) from players where team = 'team3'").Rows());
            // Ids run from 1 to 300, so id > 100 removes 200 rows.
            Assert.Equal("200 row(s) deleted", sql.Ok("delete from players where id > 100").message);
            sql.AutoCommit(false);
            for (int i = 0; i < 150; i++)
                sql.Ok("insert into players (name) values ('q" + i + "')");
            sql.Close(true);

            Assert.Equal("250", new SQLExecute(path).Ok("select count(*) from players").Rows());
            // Ids are not reused: the 150 new rows get ids 301 to 450, so id 450 is q149.
            Assert.Equal("q149", new SQLExecute(path).Ok("select name from players where id = 450").Rows());
            // With 250 rows where 300 stood before, the file must not grow if freed pages are
            // taken again.
            Assert.True(new FileInfo(path).Length <= full);
        }

        [Fact]
        public void AnObjectStoredOverALongerOneLeavesNoOldPages()
        {
            string path = Schema.Game().Save();
            FileManager fm = new FileManager();
            Assert.True(fm.Open(Path.GetDirectoryName(path), "game"));
            byte[] noise = new byte[3000];
            // A fixed seed keeps the 3000 bytes the same on every run.
            new System.Random(1).NextBytes(noise);
            PageManager pm = new PageManager();
            pm.ObjectToPage(noise, fm.head);
            uint pageNr = pm.Write(fm);

            // null goes through the same PageManager to the page number the noise got, and reading
            // that page back must give null, not leftover noise.
            pm.ObjectToPage(null, fm.head);
            pm.Write(fm);

            PageManager back = new PageManager();
            back.Read(fm.file, pageNr);
            Assert.Null(back.PageToObject<byte[]>(fm.head));
            fm.Close();
        }
    }
}
