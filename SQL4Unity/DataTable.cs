/*
 * Tracks a table's rows as a directory from row id to page number plus an id list, caches rows
 * that are new or loaded in usedRows, and writes them back on Commit. Open must run first: it
 * supplies the FileManager and creates the cache that NewRow, Add, Get, Update and Delete use. A
 * newly added row has directory entry 0 until its first Commit records the page number it was
 * written to.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SQL4Unity
{
    [Serializable()]
    public class DataTable : System.Runtime.Serialization.ISerializable
    {
        public UInt16 id;
        /// <summary>
        /// Row id to page number; 0 marks a row added but not yet written.
        /// </summary>
        public Dictionary<UInt16, UInt32> rows = new Dictionary<UInt16, UInt32>();
        public List<UInt16> rowIds = new List<UInt16>();
        public UInt16 lastRowId;
        public Dictionary<UInt16, UInt16> lastAI = new Dictionary<UInt16, UInt16>();
        public bool isDirty;
        /// <summary>
        /// Both cache fields are NonSerialized, so after loading they are null until Open sets
        /// them.
        /// </summary>
        [NonSerialized]
        FileManager fm;
        [NonSerialized]
        Dictionary<int, DataRow> usedRows;

        [OnDeserializing]
        private void setDefaults(StreamingContext sc)
        {
            isDirty = false;
        }

        public DataTable() { }

        /* for Serializable interface */
        public DataTable(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext sc)
        {
            id = (UInt16)si.GetValue("id", typeof(UInt16));
            lastRowId = (UInt16)si.GetValue("lastRowId", typeof(UInt16));
            rows = (Dictionary<UInt16, UInt32>)si.GetValue("rows", typeof(Dictionary<UInt16, UInt32>));
            rowIds = (List<UInt16>)si.GetValue("rowIds", typeof(List<UInt16>));
            lastAI = (Dictionary<UInt16, UInt16>)si.GetValue("lastAI", typeof(Dictionary<UInt16, UInt16>));
            isDirty = (bool)si.GetValue("isDirty", typeof(bool));
        }

        public void GetObjectData(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext sc)
        {
            si.AddValue("id", id, typeof(UInt16));
            si.AddValue("lastRowId", lastRowId, typeof(UInt16));
            si.AddValue("rows", rows, typeof(Dictionary<UInt16, UInt32>));
            si.AddValue("rowIds", rowIds, typeof(List<UInt16>));
            si.AddValue("lastAI", lastAI, typeof(Dictionary<UInt16, UInt16>));
            si.AddValue("isDirty", isDirty, typeof(bool));
        }

        public void Open(FileManager fm)
        {
            this.fm = fm;
            usedRows = new Dictionary<int, DataRow>();
        }

        public void setDirty()
        {
            isDirty = true;
        }

        /// <summary>
        /// The returned row has rowId 0 and is not part of the table until Add is called with it.
        /// </summary>
        public DataRow NewRow()
        {
            DataRow row = new DataRow();
            row.Init(fm.head);
            return row;
        }

        /// <summary>
        /// Example: a row added with id 5 has rows[5] = 0; if its Commit writes page 12, rows[5]
        /// becomes 12 and the table is marked dirty. Rows whose entry is already non-zero keep it.
        /// </summary>
        public void Commit()
        {
            if (usedRows == null) { return; }
            /* update rows directory */
            List<UInt16> removeList = new List<UInt16>();
            // Dropped rows are collected and removed after the loop, because removing from a
            // Dictionary while enumerating it throws InvalidOperationException.
            foreach ( DataRow row in usedRows.Values )
            {
                uint pageNo = row.Commit(fm);
                // Testing dropped first avoids indexing rows for ids that Delete has already
                // removed from the directory, which would throw KeyNotFoundException.
                if(row.dropped)
                {
                    removeList.Add(row.rowId);
                } else if (rows[row.rowId] == 0 && pageNo !=0 )
                {
                    rows[row.rowId] = pageNo;
                    setDirty();
                }
            }
            for(int i =0; i < removeList.Count; i++)
            {
                usedRows.Remove(removeList[i]);
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the row's id is already in usedRows or rows,
        /// so each added row needs a distinct rowId.
        /// </summary>
        public void Add(DataRow row)
        {
            row.setDirty(); // add to DataTable flag
            usedRows.Add(row.rowId, row);
            rowIds.Add(row.rowId);
            rows.Add(row.rowId, 0);
            lastRowId++;
            setDirty();
        }

        /// <summary>
        /// Returns the cached instance when present, so repeated calls share one object; otherwise
        /// reads the page at the directory address and rebuilds the row. An id not in the directory
        /// throws KeyNotFoundException.
        /// </summary>
        public DataRow Get(UInt16 id)
        {
            if (usedRows.ContainsKey(id))
            {
                return usedRows[id]; // already loaded
            }
            uint add = rows[id];  //address of row object
            PageManager pm = new PageManager();
            pm.Read(fm.file, add);
            DataRow row = pm.PageToObject<DataRow>(fm.head);
            row.Open(pm);
            // The cache key is the rowId stored in the page, not the id that was requested.
            usedRows.Add(row.rowId, row);
            return row;
        }

        /// <summary>
        /// Replaces the cached instance and marks it dirty without touching the directory, so a row
        /// not yet added gets no directory entry.
        /// </summary>
        public void Update(DataRow row)
        {
            row.setDirty(); 
            usedRows[row.rowId] = row;
        }

        /// <summary>
        /// Loading through Get keeps the row in the cache so the next Commit deletes its page; the
        /// directory and id list lose the id immediately.
        /// </summary>
        public void Delete(UInt16 id)
        {
            DataRow row = Get(id);
            row.dropped= true;
            row.setDirty();
            rows.Remove(id);
            rowIds.Remove(id);
            setDirty();
        }
    }
}
