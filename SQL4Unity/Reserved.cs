/*
 * Holds the fixed set of reserved words in one static dictionary used as a set: SQL keywords, some
 * C# keywords, names of this library's own types, and every data type name from DataType. The
 * static constructor fills it once, on first use of the class, so the set is complete before any
 * lookup.
 */
using System;
using System.Collections.Generic;

namespace SQL4Unity
{
    public static class Reserved
    {
        /// <summary>
        /// Keys are all lower case and the dictionary uses the default case-sensitive comparer, so
        /// a lookup matches only if the caller lowers the word first; every value is true and only
        /// the presence of a key matters.
        /// </summary>
        public static Dictionary<String, Boolean> words;
        static Reserved()
        {
            words = new Dictionary<string, Boolean>();
            words.Add( "insert", true );
            words.Add( "select", true );
            words.Add( "update", true );
            words.Add( "delete", true );
            words.Add( "create", true );
            words.Add( "drop", true );
            words.Add( "alter", true );
            words.Add( "from", true );
            words.Add( "into", true );
            words.Add( "set", true );
            words.Add( "where", true );
            words.Add( "order", true );
            words.Add( "by", true );
            words.Add( "group", true );
            words.Add( "having", true );
            words.Add( "join", true );
            words.Add( "left", true );
            words.Add( "right", true );
            words.Add( "null", true );
            words.Add( "not", true );
            words.Add( "primarykey", true );
            words.Add( "count", true );
            words.Add( "sum", true );
            words.Add( "min", true );
            words.Add( "max", true );
            words.Add( "public", true );
            words.Add( "private", true );
            words.Add( "class", true );
            words.Add( "list", true );
            words.Add( "dictionary", true );
            words.Add( "using", true );
            words.Add( "true", true );
            words.Add( "false", true );
            words.Add( "if", true );
            words.Add( "else", true );
            words.Add( "for", true );
            words.Add( "foreach", true );
            words.Add( "do", true );
            words.Add( "while", true );
            words.Add( "until", true );
            words.Add( "hashtable", true );
            words.Add( "hashset", true );
            words.Add( "object", true );
            words.Add( "schema", true );
            words.Add( "database", true );
            words.Add( "table", true );
            words.Add( "column", true );
            words.Add( "index", true );
            words.Add( "indexdict", true );
            words.Add( "indexlist", true );
            words.Add( "indexmixed", true );
            words.Add( "indextree", true );
            words.Add( "indexrow", true );
            words.Add( "datarow", true );
            words.Add( "datatable", true );
            words.Add( "systable", true );
            words.Add( "workbench", true );
            words.Add( "datatype", true );
            words.Add( "utility", true );
            words.Add( "rowid", true );
            words.Add( "rowidix", true );
            words.Add( "dropped", true );
            words.Add( "btree", true );
            words.Add( "compare", true );
            words.Add( "reserved", true );
            words.Add( "name", true );

            // Data type names are lowered and added last; Add throws on a duplicate key, so none
            // may equal a word above or another type name, or the static constructor fails and the
            // class becomes unusable.
            DataType dataType = new DataType();
            for (int i = 0; i < dataType.dataType.Count; ++i)
                words.Add(dataType.dataType[i].ToLower(), true );
            }
        }
    }
