/*
 * Defines the common contract for key-to-row-id indexes and a factory that builds the concrete
 * generic index from an Index description. Create chooses IndexDict or IndexSorted from
 * index.type, and the key type from index.dataType. It calls a constructor directly when the index
 * name is "WebGL" and uses reflection otherwise. Each created index then receives the
 * description's id, is marked dirty and has Init called, in that order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SQL4Unity
{
    /// <summary>
    /// Base for typed lookup indexes mapping a key value to row ids; Create picks the generic form
    /// from the Index description.
    /// </summary>
    [Serializable()]
    abstract public class DataIndex
    {
        /// <summary>
        /// Set from index.id by Create before Init runs, so Init can rely on it.
        /// </summary>
        public int id;
        /// <summary>
        /// Set to true by setDirty, which Create calls for every new index; nothing in this class
        /// clears it.
        /// </summary>
        public bool isDirty;
        abstract public void Init();
        abstract public bool Add(object key, UInt16 rowId, bool unique);
        abstract public bool Upd(object oldKey, object newKey, UInt16 rowId, bool unique);
        abstract public void Delete(object key, UInt16 rowId);
        abstract public bool CheckKey(object key);
        abstract public object GetByID(UInt16 rowid);
        abstract public Dictionary<UInt16, object> GetKeyVals();
        abstract public List<UInt16> Find(string whereOperand, object value);

        /* create correct generic based on parameters */
        public static DataIndex Create(Index index)
        {
            DataIndex ret = null;
            // An object built in this branch is kept; otherwise the type is made below by reflection.
            if (index.indexName == "WebGL")
            {
                // A default StreamingContext and a null SerializationInfo are passed to the
                // two-argument constructors. These run as ordinary constructors, so unlike the
                // reflection path below, their field initializers do run.
                StreamingContext sc = new StreamingContext();
                switch (index.type)
                {
                    // Dictionary
                    case "Dict":
                        // A dataType or index.type with no case here leaves ret null, so the
                        // object is built by the reflection path below. An unknown index.type
                        // there yields an IndexDict<int>.
                        switch (index.dataType)
                        {
                            case "string":
                                ret = new IndexDict<string>(null, sc);
                                break;
                            case "short":
                                ret = new IndexDict<short>(null, sc);
                                break;
                            // The names follow C# keywords, so "ushort" gives UInt16 keys, and
                            // "multiple" gives keys of type Multi.
                            case "ushort":
                                ret = new IndexDict<UInt16>(null, sc);
                                break;
                            case "int":
                                ret = new IndexDict<int>(null, sc);
                                break;
                            case "long":
                                ret = new IndexDict<long>(null, sc);
                                break;
                            case "double":
                                ret = new IndexDict<double>(null, sc);
                                break;
                            case "float":
                                ret = new IndexDict<float>(null, sc);
                                break;
                            case "byte":
                                ret = new IndexDict<byte>(null, sc);
                                break;
                            case "bool":
                                ret = new IndexDict<bool>(null, sc);
                                break;
                            case "multiple":
                                ret = new IndexDict<Multi>(null, sc);
                                break;
                        }
                        break;
                    case "Sorted":
                        switch (index.dataType)
                        {
                            case "string":
                                ret = new IndexSorted<string>(null, sc);
                                break;
                            case "short":
                                ret = new IndexSorted<short>(null, sc);
                                break;
                            case "ushort":
                                ret = new IndexSorted<UInt16>(null, sc);
                                break;
                            case "int":
                                ret = new IndexSorted<int>(null, sc);
                                break;
                            case "long":
                                ret = new IndexSorted<long>(null, sc);
                                break;
                            case "double":
                                ret = new IndexSorted<double>(null, sc);
                                break;
                            case "float":
                                ret = new IndexSorted<float>(null, sc);
                                break;
                            case "byte":
                                ret = new IndexSorted<byte>(null, sc);
                                break;
                            case "bool":
                                ret = new IndexSorted<bool>(null, sc);
                                break;
                            case "multiple":
                                ret = new IndexSorted<Multi>(null, sc);
                                break;
                        }
                        break;
                }
            }

            // Fallback type when index.type is neither "Dict" nor "Sorted".
            Type type = typeof(IndexDict<int>);

            // This switch runs even when ret was already built, but its result is used only when
            // ret is still null.
            switch (index.type)
            {
                case "Dict":
                    // DataType.typeOf maps the stored type name to a CLR type used as the key
                    // type.
                    type = typeof(IndexDict<>).MakeGenericType(DataType.typeOf(index.dataType));
                    break;
                case "Sorted":
                    type = typeof(IndexSorted<>).MakeGenericType(DataType.typeOf(index.dataType));
                    break;
            }
            // The object is made without running any constructor, so field initializers are
            // skipped and Init must set up all state.
            if (ret == null)
                ret = (DataIndex)FormatterServices.GetUninitializedObject(type);

            // The id is assigned on both paths after construction, so any value set during
            // construction is replaced.
            ret.id = index.id;
            // A new index is marked dirty so it is written on the next save.
            ret.setDirty();
            // Init runs last, after id and isDirty are set, on both construction paths, so in the
            // WebGL path it also runs after the constructor.
            ret.Init();
            return ret;
        }

        public void setDirty()
        {
            isDirty = true;
        }

        /// <summary>
        /// Protected so only subclasses can construct an index; the reflection path in Create
        /// bypasses this constructor entirely.
        /// </summary>
        protected DataIndex() { } // stop instantiation

    }
}
