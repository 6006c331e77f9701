/*
 * Catalog of the schema: tables, columns and indexes, each in a dictionary keyed by a UInt16 id,
 * plus namIx mapping every name to its id. All three kinds draw ids from the one counter lastID,
 * so an id is unique across them, and they share namIx, so a name may be used only once among
 * them. Add methods register new entries and Replace methods swap in an edited one under the same
 * id. Every change calls setDirty so the owner knows to save, and a failed Add returns 0.
 */
using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace SQL4Unity
    {
    [Serializable]
    public class SysTable : ISerializable
        {

        public Dictionary<UInt16, Table> tables = new Dictionary<UInt16, Table>();       // tableId, TableInfo
        public Dictionary<UInt16, Column> columns = new Dictionary<UInt16, Column>();     // columnId, ColumnRecInfo
        public Dictionary<UInt16, Index> indexes = new Dictionary<UInt16, Index>();       //  indexId, IndexRecInfo  
        public Dictionary<String, UInt16> namIx = new Dictionary<String, UInt16>();       //  tab name , tableId
                                                                                          //        or   tab.col-name, columnId
                                                                                          //        or   tab.ind-name, tableId+columnId
        public UInt16 lastID = 0;

        public Boolean isDirty = false;

        [OnDeserializing]
        private void setDefaults( StreamingContext sc )
            {
            isDirty = false;
            }

        //========================================================================
        //
        //      Serialize routines
        //
        //========================================================================

        public SysTable() { }

        /// <summary>
        /// Reads back the six entries GetObjectData writes under the same names.
        /// </summary>
        public SysTable( SerializationInfo si, StreamingContext sc )
            {
            this.tables = (Dictionary<UInt16, Table>)si.GetValue("tables",typeof(Dictionary<UInt16, Table>));
            this.columns = (Dictionary<UInt16, Column>)si.GetValue("columns",typeof(Dictionary<UInt16, Column>));
            this.indexes = (Dictionary<UInt16, Index>)si.GetValue("indexes",typeof(Dictionary<UInt16, Index>));
            this.namIx = (Dictionary<String, UInt16>)si.GetValue("namIx",typeof(Dictionary<String, UInt16>));
            this.lastID = (UInt16)si.GetValue("lastID",typeof(UInt16));
            this.isDirty = (Boolean)si.GetValue("isDirty",typeof(Boolean));
            }

        public void GetObjectData( SerializationInfo si, StreamingContext sc )
            {
            si.AddValue("tables",this.tables,typeof(Dictionary<UInt16, Table>));
            si.AddValue("columns",this.columns,typeof(Dictionary<UInt16, Column>));
            si.AddValue("indexes",this.indexes,typeof(Dictionary<UInt16, Index>));
            si.AddValue("namIx",this.namIx,typeof(Dictionary<String, UInt16>));
            si.AddValue("lastID",this.lastID,typeof(UInt16));
            si.AddValue("isDirty",this.isDirty,typeof(Boolean));
            }

        public void setDirty()
            {
            this.isDirty = true;
            }

        //========================================================================
        //
        //      Table routines
        //
        //========================================================================

        public UInt16 AddTable( Table table )
            {
            try {
                if (table.id == 0)
                    table.id = ++lastID;         // new table (insert)
                if (namIx.ContainsKey(table.tableName))
                    return 0;
                namIx.Add(table.tableName, table.id);
                tables.Add(table.id, table);

                // Example: with lastID at 5, adding a table that already carries id 9 sets lastID
                // to 9, so the next new entry gets 10.
                if (table.id > lastID)
                    lastID = table.id;

                setDirty();
                return table.id;
                }
            catch (Exception err)
                {
                Utility.reportError( err );
                return 0;
                }
            }

        /// <summary>
        /// Needs an existing table with the same id; otherwise the lookup throws and the error is
        /// reported with nothing changed.
        /// </summary>
        public void ReplaceTable( Table table ) // replace existing table
            {
            try
                {
                Table oldTab = tables[table.id];
                if (oldTab.tableName != table.tableName)
                    {
                    // The new name is added before the old one is removed, so if the new name is
                    // taken Add throws and the old name stays mapped.
                    namIx.Add( table.tableName, table.id );
                    namIx.Remove( oldTab.tableName );
                    }
                // The new definition takes over the old one's dataTable, so the loaded rows
                // survive the schema change.
                table.dataTable = oldTab.dataTable;
                tables[table.id] = table;
                setDirty();
                }
            catch (Exception err)
                {
                Utility.reportError( err );
                }
            }

        //========================================================================
        //
        //      Index routines
        //
        //========================================================================

        public UInt16 AddIndex( Index index )
            {
            try {
                if (index.id == 0)
                    index.id = ++lastID;         // new index (insert)
                if (namIx.ContainsKey(index.indexName))
                    return 0;
                namIx.Add( index.indexName, index.id );
                indexes.Add( index.id, index );

                if (index.id > lastID)
                    lastID = index.id;

                setDirty();
                return index.id;
                }
            catch (Exception err)
                {
                Utility.reportError( err );
                return 0;
                }
            }

        public void ReplaceIndex( Index index ) // replace existing index
            {
            try
                {
                Index oldIndex = indexes[index.id];
                if (oldIndex.indexName != index.indexName)
                    {
                    namIx.Add( index.indexName, index.id );
                    namIx.Remove( oldIndex.indexName );
                    }
                // Keeps the existing dataIndex, so the new definition holds the index contents
                // already loaded.
                index.dataIndex = oldIndex.dataIndex;
                indexes[index.id] = index;
                setDirty();
                }
            catch (Exception err)
                {
                Utility.reportError( err );
                }
            }
        //========================================================================
        //
        //      Column routines
        //
        //========================================================================

        public UInt16 AddColumn( Column column )
            {
            try {
                if (column.id == 0)
                    column.id = ++lastID;         // new column (insert)
                if (namIx.ContainsKey(column.columnName))
                    return 0;
                namIx.Add(column.columnName, column.id);
                columns.Add(column.id, column);

                if (column.id > lastID)
                    lastID = column.id;

                setDirty();
                return column.id;
                }
            catch (Exception err)
                {
                Utility.reportError( err );
                return 0;
                }
            }

        /// <summary>
        /// Unlike ReplaceTable and ReplaceIndex, an unknown id is not an error: the column is added
        /// through AddColumn, which keeps its id if nonzero.
        /// </summary>
        public void ReplaceColumn( Column column ) // replace existing column
            {
            try
                {
                if (columns.ContainsKey( column.id ))
                    {
                    Column oldCol = columns[column.id];
                    if (oldCol.columnName != column.columnName)
                        {
                        namIx.Add( column.columnName, column.id );
                        namIx.Remove( oldCol.columnName );
                        }
                    columns[column.id] = column;
                    setDirty();
                    }
                else
                    AddColumn( column );
                }
            catch (Exception err)
                {
                Utility.reportError( err );
                }
            }

        }
    }
