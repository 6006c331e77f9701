/*
 * Checks the engine-typed columns: values given as braced lists, quoted dates or NAME:/TAG:
 * references are stored and come back as engine objects. Things builds a fresh table with one
 * column per kind, plus a NOT NULL auto timestamp that is filled without being named in the
 * inserts. The last test checks each format's error text and that refused inserts store nothing.
 */
using System;
using System.IO;
using SQL4Unity;
using Xunit;

namespace SQL4Unity.Tests
{
    public class UnityValueTests
    {
        static SQLExecute Things()
        {
            return new SQLExecute(new Schema()
                .Table("things",
                    Schema.Col("v2", "vector2"), Schema.Col("v3", "vector3"), Schema.Col("v4", "vector4"),
                    Schema.Col("q", "quaternion"), Schema.Col("r", "rect"), Schema.Col("c", "color"),
                    Schema.Col("c32", "color32"), Schema.Col("go", "gameobject"), Schema.Col("tex", "texture2d"),
                    Schema.Col("res", "resource"), Schema.Col("at", "datetime"),
                    Schema.Col("stamp", "timestamp", allowNull: false, auto: true))
                .Save());
        }

        [Fact]
        public void StoresEachKindAndReadsBackTheEngineValue()
        {
            // The scene object must exist before the insert, because a reference is resolved when
            // the value is stored and the result must be that same object.
            UnityEngine.GameObject hero = new UnityEngine.GameObject("Hero");
            // A file named stone.png under Resources/Textures beside the test binaries is what
            // NAME:Textures/stone is expected to find, for both the texture2d and the resource
            // column.
            string textures = Path.Combine(AppContext.BaseDirectory, "Resources", "Textures");
            Directory.CreateDirectory(textures);
            File.WriteAllBytes(Path.Combine(textures, "stone.png"), new byte[] { 137, 80, 78, 71 });
            SQLExecute sql = Things();

            sql.Ok("insert into things (v2, v3, v4, q, r, c, c32, go, tex, res, at) values " +
                   "({1,2}, {1,2,3}, {1,2,3,4}, {0,0,0,1}, {0,0,10,20}, {255,0,0}, {1,2,3,4}, {NAME:Hero}, " +
                   "{NAME:Textures/stone}, {NAME:Textures/stone}, '2024-05-01 13:30:00')");
            SQLResult result = sql.Ok("select * from things");

            Assert.Equal(new UnityEngine.Vector2(1, 2), result.Get(0, "v2"));
            Assert.Equal(new UnityEngine.Vector3(1, 2, 3), result.Get(0, "v3"));
            Assert.Equal(new UnityEngine.Vector4(1, 2, 3, 4), result.Get(0, "v4"));
            Assert.Equal(new UnityEngine.Quaternion(0, 0, 0, 1), result.Get(0, "q"));
            Assert.Equal(new UnityEngine.Rect(0, 0, 10, 20), result.Get(0, "r"));
            // Only three colour components are given: 255 comes back as 1, and the missing alpha
            // as 0.
            Assert.Equal(new UnityEngine.Color(1, 0, 0, 0), result.Get(0, "c"));
            // color32 keeps its four values as given.
            Assert.Equal(new UnityEngine.Color32(1, 2, 3, 4), result.Get(0, "c32"));
            Assert.Same(hero, result.Get(0, "go"));
            Assert.Equal("stone", ((UnityEngine.Object)result.Get(0, "tex")).name);
            Assert.Equal("stone", ((UnityEngine.Object)result.Get(0, "res")).name);
            Assert.Equal(new DateTime(2024, 5, 1, 13, 30, 0), ((SQLDate)result.Get(0, "at")).get());
            // stamp was never given; it holds the time of the insert, within a minute of now.
            Assert.True(Math.Abs((((SQLDate)result.Get(0, "stamp")).get() - DateTime.Now).TotalMinutes) < 1);
        }

        [Fact]
        public void ComparesDates()
        {
            SQLExecute sql = Things();
            sql.Ok("insert into things (at) values ('2024-05-01 10:30:00')");
            // A date without a time is accepted.
            sql.Ok("insert into things (at) values ('2023-12-31')");

            SQLResult result = sql.Ok("select at from things where at > '2024-01-01'");

            Assert.Equal(new DateTime(2024, 5, 1, 10, 30, 0), ((SQLDate)result.Get(0, "at")).get());
            // rowsAffected counts the selected rows, and only the 2024 date lies after 2024-01-01.
            Assert.Equal(1, result.rowsAffected);
        }

        [Fact]
        public void FindsGameObjectsByTag()
        {
            // The tag is set before the insert, because {TAG:Enemy} must find an object when the
            // row is stored.
            UnityEngine.GameObject boss = new UnityEngine.GameObject("Boss") { tag = "Enemy" };
            SQLExecute sql = Things();

            sql.Ok("insert into things (go) values ({TAG:Enemy})");

            Assert.Same(boss, sql.Ok("select go from things").Get(0, "go"));
        }

        [Fact]
        public void RefusesValuesThatAreNotOfTheKind()
        {
            SQLExecute sql = Things();

            Assert.Equal("Value 1,2 for column v3 failed validation: A Vector3 must be in the format n,n,n",
                         sql.Fails("insert into things (v3) values ({1,2})"));
            // 400 does not fit in a color32 component.
            Assert.EndsWith("A color32 must be in the format n,n,n,n", sql.Fails("insert into things (c32) values ({1,2,3,400})"));
            Assert.EndsWith("A Date Time must be in the format 'yyyy-mm-dd hh:mm:ss'", sql.Fails("insert into things (at) values ('yesterday')"));
            Assert.EndsWith("texture2d with name Textures/nosuch not found", sql.Fails("insert into things (tex) values ({NAME:Textures/nosuch})"));
            // Only the NAME: and TAG: prefixes are accepted.
            Assert.EndsWith("A GameObject reference must be in the format NAME:name or TAG:tag", sql.Fails("insert into things (go) values ({PATH:Hero})"));
            Assert.EndsWith("GameObject with NAME Nobody not found", sql.Fails("insert into things (go) values ({NAME:Nobody})"));
            Assert.EndsWith("GameObject with TAG Nobody not found", sql.Fails("insert into things (go) values ({TAG:Nobody})"));
            // None of the refused inserts left a row behind.
            Assert.Empty(sql.Ok("select v3 from things").Get());
        }
    }
}
