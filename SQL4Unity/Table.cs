/*
 * Holds a table's serialized description, namely ids, names, flags, and column and index ids,
 * together with the page number of its row store, which it loads as a DataTable on demand. Init
 * creates and writes a fresh store, and Open reads it once and opens the table's indexes. Commit
 * writes the store back only when it is dirty, then commits each index. Add and Delete keep the
 * indexes in step with the rows, and Find scans rows for one where condition. The store must be
 * opened or initialised before NewRow, Add, Get, Delete or Find.
 */
using System;
using UnityEngine;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace SQL4Unity
{
	[Serializable]
	public class Table : ISerializable
	{
		public ushort id;
		public ushort dbId;	
        public string tableName = "newtable";
        public string displayName = "NewTable";
		public bool hidden = false;
		public bool dropped = false;
		public bool created = false;
        public bool updated = false;
        /// <summary>
        /// Page number where the DataTable is stored; it is 0 after Drop.
        /// </summary>
        public uint dataTable;
    
		/// <summary>
		/// The loaded row store. It is null until Init or Open, and null again after Drop.
		/// </summary>
		[NonSerialized]
		public DataTable datatable = null;

		/// <summary>
		/// Page manager of the row store; Commit and Drop reuse the one set by Init or Open.
		/// </summary>
		[NonSerialized]
		PageManager pm;

		[NonSerialized]
		public SysTable sys;

		public List<ushort> columns = new List<ushort> ();

		public List<ushort> indexes = new List<ushort>();

		[OnDeserializing]
		void setDefaults(StreamingContext sc)
		{
		}

		public Table()
		{
		}

		/// <summary>
		/// Restores only the persistent fields. datatable, pm and sys stay unset, so Open must run
		/// before the rows are used.
		/// </summary>
		public Table(SerializationInfo si, StreamingContext sc )
		{
			id = (ushort)si.GetValue("id", typeof(ushort));
			dbId = (ushort)si.GetValue("dbId", typeof(ushort));
			tableName = (string)si.GetValue("tableName", typeof(string));
			displayName = (string)si.GetValue("displayName", typeof(string));
			hidden = (bool)si.GetValue("hidden", typeof(bool));
			columns = (List<ushort>)si.GetValue("columns", typeof(List<ushort>));
			indexes = (List<ushort>)si.GetValue ("indexes", typeof(List<ushort>));
			dropped = (bool)si.GetValue("dropped", typeof(bool));
			created = (bool)si.GetValue("created", typeof(bool));
			updated = (bool)si.GetValue("updated", typeof(bool));
			dataTable = (uint)si.GetValue("dataTable", typeof(uint));
		}

		public void GetObjectData(SerializationInfo si, StreamingContext sc )
		{
			si.AddValue("id", id, typeof(ushort));
			si.AddValue("dbId", dbId, typeof(ushort));
			si.AddValue("tableName", tableName, typeof(string));
			si.AddValue("displayName", displayName, typeof(string));
			si.AddValue("hidden", hidden, typeof(bool));
			si.AddValue("columns", columns, typeof(List<ushort>));
			si.AddValue ("indexes", indexes, typeof(List<ushort>));
			si.AddValue("dropped", dropped, typeof(bool));
			si.AddValue("created", created, typeof(bool));
			si.AddValue("updated", updated, typeof(bool));
			si.AddValue ("dataTable", dataTable, typeof(uint));		
		}

		/// <summary>
		/// Writes an empty DataTable to a new page and records that page in dataTable. Failures are
		/// logged and not thrown, so created stays false when the write fails.
		/// </summary>
		public void Init(FileManager fm)
		{
			try
			{
				pm = new PageManager ();

				datatable = new DataTable ();
				datatable.id = id;

				pm.ObjectToPage (datatable, fm.head);
				dataTable = pm.Write (fm);
				created = true;
				sys = fm.sys;
				datatable.Open (fm);
			}
			catch (Exception ex)
			{
				ErrMsg.Log (ex.Message);
			}		
		}

		public void Open(FileManager fm)
		{
			// The store is read only once. Later calls do nothing while datatable is loaded, so
			// indexes are opened just on the first call.
			if (datatable == null) 
			{
				pm = new PageManager(); 
				pm.Read(fm.file,dataTable);
				datatable = pm.PageToObject<DataTable>(fm.head);
				datatable.Open(fm);
                sys = fm.sys;
			
				for(int i=0;i<indexes.Count;i++)
				{
					Index x = sys.indexes[indexes[i]];
					x.Open(fm);
				}
			}
		}

		/// <summary>
		/// Frees the old store and its indexes, then writes a fresh empty store and reinitialises
		/// each index. Row and index data go, but the columns and indexes stay defined.
		/// </summary>
		public void Truncate(FileManager fm)
		{
			Drop(fm);
			Init (fm);

			for (int i=0;i<indexes.Count;i++) 
			{
				Index ix = sys.indexes [indexes[i]];
				ix.Init (fm);
			}

			for (int i = 0; i < columns.Count; i++) 
			{
				Column c = sys.columns [columns [i]];
				// Each auto-increment column restarts from 0 in the fresh store, which is marked
				// dirty so Commit writes it.
				if (c.autoIncrement) 
				{
					datatable.lastAI.Add (c.id, 0);
					datatable.setDirty ();
				}
			}			
		}

		public void Drop(FileManager fm)
		{
			// Opening first loads the row page list even if the table was not yet used.
			Open (fm);
			foreach(uint pageIx in datatable.rows.Values)
			{
				// Page 0 is skipped; every other row page is queued in the stack's empty pages for
				// reuse.
				if (pageIx > 0) 
				{
					fm.stack.emptyPages.Enqueue (pageIx);
					fm.stack.setDirty ();
				}
			}

			for(int i=0;i<indexes.Count;i++)
			{
				Index x = sys.indexes[indexes[i]];
				x.Drop(fm);
			}
			// The store's own page is removed only after the row pages and indexes are released.
			pm.Delete(fm);
			datatable = null;
			dataTable = 0;
			created = false;
			sys.setDirty ();
		}

		public void Commit (FileManager fm)
		{
			// Does nothing for a table that was not opened, so its indexes are not committed
			// either.
			if (datatable != null) 
			{
				datatable.Commit ();

				if(datatable.isDirty)
				{
					datatable.isDirty = false;

					pm.ObjectToPage (datatable,fm.head);
					pm.Write (fm);
				}
				for(int i=0;i<indexes.Count;i++)
				{
					Index x = sys.indexes[indexes[i]];
					x.Commit(fm);
				}
			}
		}

		public DataRow NewRow()
		{
			return datatable.NewRow ();
		}

		public bool Add(DataRow row,out string msg)
		{
			msg = String.Empty;

			// The new id is one past lastRowId, cast to ushort, so a sum of 65536 wraps to 0.
			row.rowId = (ushort)(datatable.lastRowId+1);
			for (ushort k = 0; k < indexes.Count; k++) 
			{
				Index index = sys.indexes [indexes [k]];
				// Indexes without columns are skipped. At the first index that refuses the keys,
				// the row is not added to the table and msg holds the refusal.
				if (index.columns.Count > 0) 
				{
					if (! AddtoIndex (k, index, row, out msg))
						return false;
				}
			}

			datatable.Add (row);
			msg = "1 row Inserted";

			return true;
		}

		public DataRow Get(ushort rowId)
		{
			return datatable.Get(rowId);
		}


		public int Count()
		{
			if (datatable != null)
				return datatable.rowIds.Count;
			return -1;
		}

		/// <summary>
		/// k is the position of index among the table's indexes. On refusal, the row's keys are
		/// removed from indexes 0 to k-1, which already took them, so a failed Add leaves no index
		/// entries. The message has the form 204|index display name|keys.
		/// </summary>
		public bool AddtoIndex(ushort k, Index index, DataRow row, out string msg)
		{
			msg = string.Empty;

			SQLIndex sqlIx = new SQLIndex(index,sys);
			sqlIx.fillKeys(null,row);

			if (!index.Add (sqlIx.newKeys, row.rowId))
			{
				msg = "204|" + index.displayName + "|" + sqlIx.showKeys (false);				
				DeleteIndexVals(k,row);
				return false;
			}

			return true;
		}

		public bool Delete(ushort rowId)
		{
			DataRow row = datatable.Get(rowId);

			// Passing the index count removes the row's keys from all of the table's indexes
			// before the row itself is deleted. The result is always true.
			DeleteIndexVals((ushort)indexes.Count, row);

			datatable.Delete(rowId);
			return true;
		}

		/// <summary>
		/// Only the first k of the table's indexes are touched, and the row's current values serve
		/// as the old keys.
		/// </summary>
		private void DeleteIndexVals(ushort k, DataRow row)
		{
			for(ushort i=0;i<k;i++)
			{
				Index index = sys.indexes[indexes[i]];

				SQLIndex sqlIx = new SQLIndex(index,sys);
				sqlIx.fillKeys(row, null);

				index.Delete(sqlIx.oldKeys,row.rowId);
			}
		}

		public List<ushort> Find(SQLwhere where)
		{
			// A join condition is not evaluated here; every row id of the store is returned.
			if (where.join) 
			{
				return datatable.rowIds;
			}

			List<ushort> res = new List<ushort> ();

			ushort colIx = sys.namIx [where.column];
			Column col = sys.columns [colIx];

			List<object> inValues = null;
			// For in and between, value must be a List<object>. between uses its first two entries
			// as inclusive bounds.
			if (where.operand == "in" || where.operand == "between")
				inValues = (List<object>)where.value;

			foreach (ushort rowId in datatable.rows.Keys) 
			{
				DataRow row = datatable.Get (rowId);
				// Dropped rows never match. Results follow the order of rows.Keys.
				if (!row.dropped) 
				{
					object data = row.GetValue (col.id);

					switch (where.operand) 
					{
						case "=":
							{
								// Equals is type-sensitive, so a stored int 5 does not equal a
								// boxed long 5.
								if (data.Equals (where.value))
									res.Add (row.rowId);
							}
							break;

						case "!=":
							{
								if (! data.Equals (where.value))
									res.Add (row.rowId);
							}
							break;

						case "in":
							{
								int i = 0;
								while (i < inValues.Count)
								{
									if (data.Equals (inValues [i]))
									{
										res.Add (row.rowId);
										break;
									}
									i++;
								}
							}
							break;

						case ">":
						case "<":
						case ">=":
						case "<=":
							{
								// Utility.compare gives false when the two runtime types differ.
								if (Utility.compare (where.operand, data, where.value))
									res.Add (row.rowId);
							}
							break;

						case "between":
							{
								if (Utility.compare (">=", data, inValues [0]) && Utility.compare ("<=", data, inValues [1]))
									res.Add (row.rowId);
							}
							break;

						// An unknown operand throws only once a live row is reached, so on a table
						// with no live rows it returns an empty list.
						default: 
							throw new ArgumentOutOfRangeException ();
					}
				}
			}
			return res;
		}
	}
}
