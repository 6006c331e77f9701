/*
 * Checks that unique and non-unique indexes of both kinds keep correct keys when every command
 * runs on a newly opened file. Inserts, updates and deletes must add, refuse, move or drop keys so
 * that later lookups, range selects and duplicate checks still agree with the rows. Each test
 * builds its own database through Schema, then drives it only through the Ok and Fails helpers.
 */
using SQL4Unity;
using Xunit;

namespace SQL4Unity.Tests
{
    public class IndexTests
    {
        /// <summary>
        /// entries with a unique and a non-unique index of each kind, and a unique index over two
        /// columns; the file is reopened before every command. Indexed columns are always given.
        /// </summary>
        static string Entries()
        {
            return new Schema()
                .Table("entries", Schema.Col("a", "int"), Schema.Col("b", "string"), Schema.Col("c", "int"),
                       Schema.Col("d", "string"), Schema.Col("e", "int"), Schema.Col("f", "int"))
                .Index("entries", "ua", "Sorted", true, "a")
                .Index("entries", "ub", "Dict", true, "b")
                .Index("entries", "nc", "Sorted", false, "c")
                .Index("entries", "nd", "Dict", false, "d")
                .Index("entries", "uef", "Dict", true, "e", "f")
                .Save();
        }

        static SQLResult Ok(string path, string command)
        {
            // A new SQLExecute on each call, so whatever an index holds must survive being written
            // to the file and read back.
            return new SQLExecute(path).Ok(command);
        }

        static string Fails(string path, string command)
        {
            return new SQLExecute(path).Fails(command);
        }

        [Fact]
        public void NonUniqueIndexesTakeRepeatedKeysAfterReopening()
        {
            string path = Entries();

            // Both rows have c = 5 and d = 'p', so each non-unique index must hold two rows under
            // one key.
            Ok(path, "insert into entries (a, b, c, d, e, f) values (1, 'x', 5, 'p', 1, 1)");
            Ok(path, "insert into entries (a, b, c, d, e, f) values (2, 'y', 5, 'p', 1, 2)");

            Assert.Equal("1, 2", Ok(path, "select a from entries where c = 5").Rows(sorted: true));
            Assert.Equal("1, 2", Ok(path, "select a from entries where d = 'p'").Rows(sorted: true));
        }

        [Fact]
        public void UniqueIndexesRefuseRepeatedKeysAfterReopening()
        {
            string path = Entries();
            Ok(path, "insert into entries (a, b, c, d, e, f) values (1, 'x', 5, 'p', 1, 1)");

            // The message names the index and lists each key value followed by a space, so the
            // pair (e, f) = (1, 1) reads "1 1 ".
            Assert.Equal("Duplicate key in index ua: 1 ", Fails(path, "insert into entries (a, b, c, d, e, f) values (1, 'y', 5, 'p', 2, 2)"));
            Assert.Equal("Duplicate key in index ub: x ", Fails(path, "insert into entries (a, b, c, d, e, f) values (2, 'x', 5, 'p', 2, 2)"));
            Assert.Equal("Duplicate key in index uef: 1 1 ", Fails(path, "insert into entries (a, b, c, d, e, f) values (2, 'y', 5, 'p', 1, 1)"));
            // Accepted: e repeats, but the pair (1, 2) is new to uef, and a and b are new too.
            Ok(path, "insert into entries (a, b, c, d, e, f) values (2, 'y', 5, 'p', 1, 2)");

            // Setting f = 5 on both rows would give the pair (1, 5) twice.
            Assert.Equal("Update refused: it would break unique index uef", Fails(path, "update entries set f = 5"));
            // Row a = 2 would take the pair (1, 1), which row a = 1 holds.
            Assert.Equal("Update refused: it would break unique index uef", Fails(path, "update entries set f = 1 where a = 2"));
            // After the refused updates both rows are unchanged.
            Assert.Equal("1:x, 2:y", Ok(path, "select a, b from entries").Rows(sorted: true));
            Assert.Equal("2", Ok(path, "select a from entries where b = 'y'").Rows());
            Assert.Equal("2", Ok(path, "select a from entries where e = 1 and f = 2").Rows());
        }

        [Fact]
        public void ARefusedRowLeavesNoKeyInTheOtherIndexes()
        {
            string path = Entries();
            Ok(path, "insert into entries (a, b, c, d, e, f) values (1, 'x', 5, 'p', 1, 1)");

            // Refused only by ub, because 'x' is taken; the key a = 2 that ua would accept must
            // not stay behind.
            Fails(path, "insert into entries (a, b, c, d, e, f) values (2, 'x', 5, 'p', 2, 2)");

            // Succeeds only if the refused row left no 2 in ua.
            Ok(path, "insert into entries (a, b, c, d, e, f) values (2, 'y', 5, 'p', 2, 2)");
            Assert.Equal("2", Ok(path, "select a from entries where a = 2").Rows());
        }

        [Fact]
        public void SortedRangesWithBoundsBetweenKeys()
        {
            string path = Entries();
            foreach (string row in new[] { "1, 'w', 1, 'p', 1, 1", "3, 'x', 1, 'p', 1, 2", "5, 'y', 1, 'p', 1, 3", "7, 'z', 1, 'p', 1, 4" })
                Ok(path, "insert into entries (a, b, c, d, e, f) values (" + row + ")");

            // Keys are 1, 3, 5 and 7, and no bound in these selects equals a key: (2,4) holds only
            // 3, (0,4) holds 1 and 3, (8,9) holds nothing.
            Assert.Equal("3", Ok(path, "select a from entries where a between (2,4)").Rows());
            Assert.Equal("1, 3", Ok(path, "select a from entries where a between (0,4)").Rows(sorted: true));
            Assert.Equal("3, 5, 7", Ok(path, "select a from entries where a between (2,9)").Rows(sorted: true));
            Assert.Equal("", Ok(path, "select a from entries where a between (8,9)").Rows());
            // Strict > drops the key 3 itself, leaving 5 and 7.
            Assert.Equal("5, 7", Ok(path, "select a from entries where a > 3").Rows(sorted: true));
            Assert.Equal("1, 3", Ok(path, "select a from entries where a <= 4").Rows(sorted: true));
        }

        [Fact]
        public void UpdatesAndDeletesMoveTheKeys()
        {
            string path = Entries();
            Ok(path, "insert into entries (a, b, c, d, e, f) values (1, 'x', 5, 'p', 1, 1)");

            // The update frees 'x' in ub, so the next insert may reuse it.
            Ok(path, "update entries set b = 'z' where a = 1");
            Ok(path, "insert into entries (a, b, c, d, e, f) values (2, 'x', 5, 'p', 2, 2)");
            // The delete frees a = 1 and the pair (1, 1), which the next insert takes again.
            Ok(path, "delete from entries where a = 1");
            Ok(path, "insert into entries (a, b, c, d, e, f) values (1, 'z', 5, 'p', 1, 1)");

            Assert.Equal("1:z, 2:x", Ok(path, "select a, b from entries").Rows(sorted: true));
            // 'z' must lead only to the newly inserted row, not to the deleted one.
            Assert.Equal("1", Ok(path, "select a from entries where b = 'z'").Rows());
        }

        /// <summary>
        /// items with a non-unique index over (kind, price), orders joined on kind; every command
        /// runs on the reopened file, after an update and a delete have moved keys.
        /// </summary>
        [Theory]
        [InlineData("Sorted")]
        [InlineData("Dict")]
        public void ColumnsOfATwoColumnIndexAnswerAlone(string type)
        {
            // Runs once for each index type; the one index covers kind and then price, and sku
            // auto-increments.
            string path = new Schema("shop")
                .Table("items", Schema.Col("sku", "int", auto: true), Schema.Col("title", "string"), Schema.Col("price", "float"), Schema.Col("kind", "string"))
                .Index("items", "byKindPrice", type, false, "kind", "price")
                .Table("orders", Schema.Col("sku", "int"), Schema.Col("qty", "int"), Schema.Col("kind", "string"))
                .Save();
            foreach (string row in new[] { "'sword', 12.5, 'weapon'", "'shield', 8, 'armor'", "'bow', 20.25, 'weapon'", "'helmet', 5.5, 'armor'", "'boots', 20.25, 'armor'", "'dagger', 5.5, 'armor'", "'junk', 1, 'junk'" })
                Ok(path, "insert into items (title, price, kind) values (" + row + ")");
            // Before any update or delete, both index columns together find the single junk row.
            Assert.Equal("junk", Ok(path, "select title from items where kind = 'junk' and price = 1").Rows());
            // Moves dagger's key from armor to weapon, and the delete drops junk's key.
            Ok(path, "update items set kind = 'weapon' where title = 'dagger'");
            Ok(path, "delete from items where title = 'junk'");
            // Two orders have a null kind, so they can match no item in the join.
            foreach (string row in new[] { "1, 2, null", "2, 1, null", "3, 4, 'weapon'", "2, 6, 'armor'" })
                Ok(path, "insert into orders (sku, qty, kind) values (" + row + ")");

            // kind alone, the first column of the index, finds bow and sword plus the moved
            // dagger.
            Assert.Equal("bow, dagger, sword", Ok(path, "select title from items where kind = 'weapon'").Rows(sorted: true));
            // price alone, the second column, finds both items at 5.5 whatever their kind.
            Assert.Equal("dagger, helmet", Ok(path, "select title from items where price = 5.5").Rows(sorted: true));
            Assert.Equal("helmet", Ok(path, "select title from items where kind = 'armor' and price = 5.5").Rows());
            // Among the armor items, shield at 8 and boots at 20.25 pass; helmet at 5.5 does not,
            // and dagger is now a weapon.
            Assert.Equal("boots, shield", Ok(path, "select title from items where kind = 'armor' and price > 6").Rows(sorted: true));
            // junk was deleted, so only armor items are returned.
            Assert.Equal("boots, helmet, shield", Ok(path, "select title from items where kind in ('armor','junk')").Rows(sorted: true));
            // The range 5 to 9 takes the two items at 5.5 and shield at 8.
            Assert.Equal("dagger, helmet, shield", Ok(path, "select title from items where price between (5, 9)").Rows(sorted: true));
            Assert.Equal("bow, dagger, sword", Ok(path, "select title from items where kind != 'armor'").Rows(sorted: true));
            // Only the order (2, 6, 'armor') has qty > 5, and joining on kind pairs it with each
            // of the three armor items.
            Assert.Equal("boots:6, helmet:6, shield:6", Ok(path, "select title, qty from orders, items where orders.kind = items.kind and qty > 5").Rows(sorted: true));
        }
    }
}
