/*
 * Checks that a database made through the schema calls reopens through FileManager with the same
 * tables, columns and indexes, and that Check and Delete work on a folder plus a database name.
 */
using System.IO;
using SQL4Unity;
using Xunit;

namespace SQL4Unity.Tests
{
    public class SchemaTests
    {
        [Fact]
        public void SchemaCallsMakeAFileThatReopensWithItsTablesColumnsAndIndexes()
        {
            Schema schema = Schema.Game();
            string path = schema.Save();
            FileManager fm = new FileManager();

            Assert.True(fm.Open(schema.folder, "game"));
            Assert.Equal("game", fm.head.databaseName);
            Assert.Equal(3, fm.sys.tables.Count);
            Table players = fm.sys.tables[fm.sys.namIx["game.players"]];
            // Five columns: the hidden rowid plus id, name, team and nick.
            Assert.Equal(5, players.columns.Count);
            // The indexes pk and byname.
            Assert.Equal(2, players.indexes.Count);
            Assert.Equal("int", fm.sys.columns[fm.sys.namIx["game.players.id"]].dataType);
            Assert.Equal("Dict", fm.sys.indexes[fm.sys.namIx["game.players.byname"]].type);
            fm.Close();
            Assert.True(File.Exists(path));
        }

        [Fact]
        public void CheckTellsWhetherADatabaseOpensAndDeleteRemovesIt()
        {
            Schema schema = Schema.Game();
            string path = schema.Save();
            FileManager fm = new FileManager();

            // Check takes the folder and the name without extension, and fails for a missing file
            // or for a file not in database form.
            Assert.True(fm.Check(schema.folder, "game"));
            Assert.False(fm.Check(schema.folder, "nosuch"));
            File.WriteAllText(Path.Combine(schema.folder, "broken.s4u"), "not a database");
            Assert.False(fm.Check(schema.folder, "broken"));

            // Delete takes the file name with its extension.
            fm.Delete(schema.folder, "game.s4u");
            Assert.False(File.Exists(path));
            Assert.False(fm.Check(schema.folder, "game"));
        }
    }
}
