using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
namespace SQL4Unity
{
	/// <summary>
	/// Persisted description of one index; the lookup data itself lives in the DataIndex stored on
	/// the page numbered by dataIndex.
	/// </summary>
	[Serializable] 
	public class Index : ISerializable
	{
		public ushort id;
		public ushort tabId;
		public ushort dbId;
		public string indexName = "newindex";
		public string displayName = "NewIndex";
		public string type = "Sorted";
		public bool unique = true;
		public bool hidden;
		public bool dropped;
		public bool created;
		public uint dataIndex;
		/// <summary>
		/// Column ids in key order; more than one column makes every key a Multi built from the
		/// values in this same order.
		/// </summary>
		public List<ushort> columns = new List<ushort>();
		public string dataType = "string";
		
		/// <summary>
		/// Not serialized: rebuilt from the page file by Init or Open before any Add, Find or
		/// Commit.
		/// </summary>
		[NonSerialized]
		public DataIndex dataindex;
		[NonSerialized]
		private PageManager pm;
		
		// When a serialized Index is read back, setDefaults runs first.
		[OnDeserializing()]
		private void setDefaults(StreamingContext sc) 
		{
			
		}
		// Default constructor does nothing.
		public Index()
		{
			
		}
		
		//	Custom Deserialization constructor.
		public Index(SerializationInfo si, StreamingContext sc)
		{
			//	Deserialize attributes from the SerializationInfo Collection.
			id = (ushort) si.GetValue("id", typeof(ushort));
			tabId = (ushort) si.GetValue("tabId", typeof(ushort));
			dbId = (ushort) si.GetValue("dbId", typeof(ushort));
			indexName = (string) si.GetValue("indexName", typeof(string));
			displayName = (string) si.GetValue("displayName", typeof(string));
			type = (string) si.GetValue("type", typeof(string));
			unique = (bool) si.GetValue("unique", typeof(bool));
			hidden = (bool) si.GetValue("hidden", typeof(bool));
			dropped = (bool) si.GetValue("dropped", typeof(bool));
			created = (bool) si.GetValue("created", typeof(bool));
			columns = (List<ushort>) si.GetValue("columns", typeof(List<ushort>));
			dataType = (string) si.GetValue("dataType", typeof(string));
			dataIndex = (uint) si.GetValue("dataIndex", typeof(uint));
		}
		//	Custom serialization method called by the serializer.
		public void GetObjectData(SerializationInfo si, StreamingContext sc)
		{
			//	Add an entry to the Collection of each attribtue of the object to be serialized.
			si.AddValue("id", id);
			si.AddValue("tabId", tabId);
			si.AddValue("dbId", dbId);
			si.AddValue("indexName", indexName);
			si.AddValue("displayName", displayName);
			si.AddValue("type", type);
			si.AddValue("unique", unique);
			si.AddValue("hidden", hidden);
			si.AddValue("dropped", dropped);
			si.AddValue("created", created);
			si.AddValue("columns", columns, typeof(List<ushort>));
			si.AddValue("dataType", dataType);
			si.AddValue("dataIndex", dataIndex);
		}
	
		//	The following functions run by the SQL4Unity Engine add and remove index
		
		// Initialize the index
		public void Init( FileManager fm ) 
		{
			pm = new PageManager();
			dataindex = DataIndex.Create(this);
			// The index is written once at creation, so dataIndex holds a real page number before
			// created is set.
			pm.ObjectToPage(dataindex, fm.head);
			dataIndex = pm.Write( fm );
			created = true;
		}
		
		// load the index
		public void Open( FileManager fm ) 
		{
			// Only the first call reads the page; later calls keep the in-memory copy and its
			// unsaved changes.
			if (dataindex == null) 
			{
				pm = new PageManager();
				pm.Read( fm.file, dataIndex );
				DataIndex.Create(this);
				dataindex = pm.PageToObject<DataIndex>(fm.head);
			}
		}
		
		// Drop the index
		public void Drop( FileManager fm ) 
		{
			// Open first so pm refers to the index's own pages before they are deleted.
			Open( fm );
			pm.Delete( fm );
			dataindex = null;
			dataIndex = 0;
			created = false;
		}
		
		// Commit the index if dirty
		public void Commit( FileManager fm ) 
		{
			// Clean or unopened indexes cause no write.
			if (dataindex != null && dataindex.isDirty) 
			{
				// Cleared before the object is paged out so the stored copy is marked clean when
				// read back.
				dataindex.isDirty = false;
				pm.ObjectToPage( dataindex, fm.head );
				pm.Write( fm );
			}
		}
		
		// Add a new index entry
		public bool Add( object[] keys, ushort rowId )
		{
			// keys must hold at least one value; a single value is used bare, so single-column
			// keys must match the index type T directly.
			if (keys.Length > 1) 
			{
				Multi mKey = new Multi(keys);
				return dataindex.Add( mKey, rowId, unique );
			}
			else
				return dataindex.Add( keys[0], rowId, unique );
		}

		// Update an index reference
		public bool Update( object[] oldKeys, object[] newKeys, ushort rowId )
		{
			bool neq = false;
			for( int ix = 0; ix < oldKeys.Length; ix++ )
			{
				if (oldKeys[ix] != newKeys[ix]) {
					neq = true;
					break;
				}
			}
			// Unchanged keys return true without touching the index.
			if (!neq)
				return true; //no change in index

			if ( oldKeys.Length > 1 ) 
			{
				Multi mOldKey = new Multi(oldKeys);
				Multi mNewKey = new Multi(newKeys);
				return dataindex.Upd( mOldKey, mNewKey, rowId, unique );
			}
			return dataindex.Upd( oldKeys[0], newKeys[0], rowId, unique );
		}
		
		// delete an index reference
		public void Delete( object[] keys, ushort rowId )
		{
			if (keys.Length > 1) 
			{
				Multi mKey = new Multi(keys);
				dataindex.Delete( mKey, rowId );
			}
			else
				dataindex.Delete( keys[0], rowId );
		}
		
		// check to see if a key exists
		public bool CheckKey( object[] keys )
		{
			if (keys.Length > 1) 
			{
				Multi mKey = new Multi(keys);
				return dataindex.CheckKey( mKey );
			}
			else
				return dataindex.CheckKey( keys[0] );
		}
		
		
		// Index Retrieval Functions
		public object GetByID( ushort rowid) 
		{
			return dataindex.GetByID( rowid );
		}
		
		public Dictionary<ushort, object> GetKeyVals()
		{
			return dataindex.GetKeyVals();
		}

		/// <summary>
		/// For multi-column indexes the prepared key values in the where clause's SQLIndex are used
		/// instead of where.value.
		/// </summary>
		public List<ushort> Find( SQLwhere where, int indIx )
		{
			SQLIndex ii = where.index[indIx];
			object val;
			if (ii.columns.Length > 1) 
			{
				val = new Multi(ii.oldKeys);
				// A key given in part matches every key that equals it on the parts it holds.
				if (Array.IndexOf(ii.oldKeys, DBNull.Value) >= 0)
				{
					List<ushort> rows = new List<ushort>();
					foreach (KeyValuePair<ushort, object> kv in GetKeyVals())
						if (kv.Value.Equals(val))
							rows.Add(kv.Key);
					return rows;
				}
			}
			else
				val = where.value;
			return dataindex.Find( where.operand, val );
		}
	}
	
}
