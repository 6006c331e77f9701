/*
 * Represents one table row as a map from column id to value, with dropped and dirty flags and a
 * PageManager holding its page. Columns absent from the map read as DBNull, and writing DBNull
 * removes the entry. Commit acts only on a dirty row: a dropped row deletes its page, and any
 * other row is converted and written through Add, which returns the page number. The PageManager
 * is not serialized, so a row loaded from a page needs Open to reattach one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SQL4Unity
{
    [Serializable()]
    public class DataRow : System.Runtime.Serialization.ISerializable
    {
        public UInt16 rowId;
        /// <summary>
        /// Keyed by column id; a missing key means the column is null, which keeps null columns out
        /// of the stored page.
        /// </summary>
        public Dictionary<UInt16, object> columns = new Dictionary<UInt16, object>();
        public bool dropped;
        public bool isDirty;

        /// <summary>
        /// Null after deserialization until Open is called; Add creates one on demand.
        /// </summary>
        [NonSerialized]
        PageManager pm; // current location of row object

        public DataRow() { }

        [OnDeserializing]
        private void setDefaults(StreamingContext sc)
        {
            isDirty = false;
        }
        /* for Serializable interface */
        public DataRow(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext sc)
        {
            rowId = (UInt16)si.GetValue("rowId", typeof(UInt16));
            dropped = (bool)si.GetValue("dropped", typeof(bool));
            isDirty = (bool)si.GetValue("isDirty", typeof(bool));
            columns = (Dictionary<UInt16, object>)si.GetValue("columns", typeof(Dictionary<UInt16, object>));
        }

        public void GetObjectData(SerializationInfo si, StreamingContext sc)
        {
            si.AddValue("rowId", rowId, typeof(UInt16));
            si.AddValue("dropped", dropped, typeof(bool));
            si.AddValue("isDirty", isDirty, typeof(bool));
            si.AddValue("columns", columns, typeof(Dictionary<UInt16, object>));
        }

        /// <summary>
        /// Copies the id and each value through DataType.Copy; dropped and isDirty keep their false
        /// defaults and pm stays null, so Commit on the copy writes nothing until it is marked
        /// dirty.
        /// </summary>
        public DataRow(DataRow row)
        {
            rowId = row.rowId;
            foreach (var col in row.columns)
            {
                columns.Add(col.Key, DataType.Copy(col.Value));
            }
        }

        /// <summary>
        /// Resets the id to 0, marks the row dirty and converts it to a page at once using the
        /// database header.
        /// </summary>
        public void Init(DataBase db)
        {
            pm = new PageManager();
            rowId = 0;
            dropped = false;
            isDirty = true;
            pm.ObjectToPage(this, db);
        }

        public void Open(PageManager pm)
        {
            this.pm = pm;
        }

        public void setDirty()
        {
            isDirty = true;
        }

        /// <summary>
        /// Returns 0 when nothing was written, either because the row was clean or because it was
        /// dropped; isDirty is cleared before the write is attempted.
        /// </summary>
        public uint Commit(FileManager fm)
        {
            uint pageNo = 0;
            if (isDirty)
            {
                isDirty = false;
                if (dropped)
                {
                    // A dropped row that never had a page manager has no page, so there is nothing
                    // to delete.
                    if (pm != null) pm.Delete(fm);
                }
                else
                {
                    pageNo = Add(fm);
                }
            }
            return pageNo;
        }

        /// <summary>
        /// Reconverts the current state before writing, so changes made since Init or the last load
        /// are included; the result is whatever page number Write returns.
        /// </summary>
        public uint Add(FileManager fm)
        {
            if (pm == null)
            {
                pm = new PageManager();
            }
            pm.ObjectToPage(this, fm.head);
            return pm.Write(fm);
        }

        /// <summary>
        /// An absent column returns DBNull.Value instead of throwing.
        /// </summary>
        public object GetValue(UInt16 column)
        {
            if (columns.ContainsKey(column))
            {
                return columns[column];
            }
            else
            {
                return DBNull.Value;
            }
        }


        /// <summary>
        /// Only DBNull.Value triggers removal; a C# null is stored as a value. Example: SetValue(3,
        /// DBNull.Value) on a row without column 3 leaves isDirty unchanged.
        /// </summary>
        public void SetValue(UInt16 column, object value)
        {
            if (value != DBNull.Value)
            {
                if (columns.ContainsKey(column))
                {
                    columns[column] = value;
                }
                else
                {
                    columns.Add(column, value);
                }
                setDirty();
            }
            else
            {
                if (columns.ContainsKey(column))
                {
                    columns.Remove(column);
                    setDirty();
                }
            }
        }
    }
}
