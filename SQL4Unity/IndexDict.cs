/*
 * Keeps an unordered index from key values of type T to the row ids that hold them, stored in a
 * Dictionary. The object-typed overrides cast their keys to T and pass them to AddToDict,
 * UpdateDict and DeleteFromDict, each of which calls setDirty after a change. Find answers each
 * where operand either by direct lookup or by scanning every key. Serialization writes the id, the
 * key count and one entry per key named row0, row1 and so on, and the constructor reads them back
 * in that order.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
namespace SQL4Unity
{
	[Serializable] 
	public class IndexDict<T> : DataIndex, ISerializable
	{
		public Dictionary<T, List<ushort>> rows;
		
		
		
		//	Custom Deserialization constructor.
		public IndexDict(SerializationInfo si, StreamingContext sc)
		{
			// rows stays null here until Init runs.
			if (si == null) 
				return;		// used for testing only
			
			
			try 
			{
				rows = new Dictionary<T, List<ushort>>();
				//	Deserialize attributes by looping through SerializationInfo Collection.
				id = (int) si.GetValue("id", typeof(int));
				isDirty = false;
				int rowCount = (int) si.GetValue("rowCount", typeof(int));
				for (int ix = 0; ix < rowCount; ix++) 
				{
					KeyValuePair<T,List<ushort>> row = (KeyValuePair<T,List<ushort>>) si.GetValue("row"+ix, typeof(KeyValuePair<T,List<ushort>>));
					rows.Add(row.Key, row.Value);
				}
				
			} 
			catch (Exception e) 
			{	// log the error.
				// A failure while reading is only logged, and rows keeps whatever entries were
				// read before it.
				ErrMsg.Log(e.Message);
			}
		}
		
		
		
		
		//	Custom serialization method called by the serializer.
		public void GetObjectData(SerializationInfo si, StreamingContext sc)
		{
			//	Add an entry to the Collection of each attribtue of the object to be serialized.
			si.AddValue("id", id);
			// The count goes first so the constructor knows how many row entries to read back.
			si.AddValue("rowCount", rows.Count);
			int ix = 0;
			foreach (KeyValuePair<T,List<ushort>> row in rows) 
			{
				si.AddValue("row"+ix, row);
				ix++;
			}
					
		}
	
		public override void Init() 
		{
			rows = new Dictionary<T, List<ushort>>();
		}
		
		public override bool Add(object key, ushort rowid, bool unique) 
		{
			if (AddToDict((T)key, rowid, unique)) 
				return true;
			return false;
		}
		
		public override bool Upd( object oldKey, object newKey, ushort rowid, bool unique ) 
		{
			if (UpdateDict((T)oldKey, (T)newKey, rowid, unique)) 
				return true;
			return false;
		}
		
		public override void Delete(object key, ushort rowid) 
		{
			DeleteFromDict((T) key, rowid);
		}
		
		public override bool CheckKey(object key) 
		{
			return rows.ContainsKey((T) key);
		}

		/// <summary>
		/// This is a linear scan over every key. It returns the first key whose list holds the row
		/// id, or DBNull.Value when none does.
		/// </summary>
		public override object GetByID(ushort rowid ) 
		{
			foreach (KeyValuePair<T, List<ushort>> kv in rows) 
			{
				if (kv.Value.Contains( rowid )) 
				{
					return kv.Key;
				}
			}
			return DBNull.Value;
		}
		
		public override Dictionary<ushort, object> GetKeyVals()
		{
			Dictionary<ushort, object> keyvals = new Dictionary<ushort, object>();
			foreach (KeyValuePair<T, List<ushort>> kv in rows) 
			{
				for (int ix = 0; ix < kv.Value.Count; ix++) 
				{
					// Inverts the index into row id to key; Dictionary.Add throws if the same row
					// id sits under two keys.
					keyvals.Add( kv.Value[ix], kv.Key );
				}
			}
			return keyvals;
		}
		// add a row ID to a given entry
		public bool AddToDict(T key, ushort rowid, bool unique )  
		{
			// A missing key is added with an empty list. So on a unique index the first row id for
			// a new key is always accepted, while a second one is refused.
			if (!rows.ContainsKey(key)) 
			{
				rows.Add(key, new List<ushort>() );
			} 
			else if (unique && rows[key].Count > 0) 
			{
				return false;
			}
			rows[key].Add(rowid);
			setDirty();
			return true;
		}

		// Update an key 
		public bool UpdateDict(T oldKey, T newKey, ushort rowid, bool unique  ) 
		{
			if (!rows.ContainsKey(oldKey)) 
				return false; 
			List<ushort> l = rows[oldKey];
			if (!l.Contains(rowid)) 
				return false;
			// The new key is added before the old one is removed. When a unique clash refuses the
			// new key, the row keeps its old entry and false is returned.
			if (AddToDict(newKey, rowid, unique )) 
			{// add the new entry
				
				DeleteFromDict(oldKey, rowid);
				return true;
			} 
			else // can't add new key
				return false;
		}
		
		public void DeleteFromDict(T key, ushort id) 
		{
			if (rows.ContainsKey(key)) 
			{
				List<ushort> l = rows[key];
				l.Remove( id );
				// Keys whose list empties are removed, so CheckKey and the != and range scans do
				// not meet a key left with no rows by a delete.
				if (l.Count == 0) 
				{
					rows.Remove( key );
				}
				setDirty();
			}			
		}

		public override List<ushort> Find( string whereOperand, object value )
		{
			List<ushort> rowids = new List<ushort>();
			switch (whereOperand) 
			{
			case "=":
				if (rows.ContainsKey((T)value)) 
				{ 
					for (int ix = 0; ix < rows[(T)value].Count; ix++) 
					{
						rowids.Add( rows[(T)value][ix] );
					}
				}
				break;
			case "!=":
				foreach (T key in rows.Keys) 
				{
					if (!key.Equals(value)) 
					{ 
						for (int ix = 0; ix < rows[key].Count; ix++) 
						{
							rowids.Add( rows[key][ix] );
						}
					}
				}
				break;
			case "in":
				// "in" expects value as a List<object> of T values; missing members are skipped.
				List<T> set = ((List<object>) value).ConvertAll(v => (T) v);
				for (int ix = 0; ix < set.Count; ix++) 
				{
					if (rows.ContainsKey(set[ix])) 
					{ 
						for (int ix2 = 0; ix2 < rows[set[ix]].Count; ix2++) 
						{
							rowids.Add( rows[set[ix]][ix2] );
						}
					}
				}
				break;
			case ">":
			case "<":
			case ">=":
			case "<=":
				// A dictionary keeps no key order, so range operands test every key through
				// Utility.compare and the row ids come back in enumeration order.
				foreach (T key in rows.Keys) 
				{
					if (Utility.compare( whereOperand, key, value )) 
					{ 
						for (int ix2 = 0; ix2 < rows[key].Count; ix2++) 
						{
							rowids.Add( rows[key][ix2] );
						}
					}
				}
				break;
			case "between":
				// "between" expects a List<object> of two T bounds, both inclusive: bounds 3 and 5
				// match keys 3, 4 and 5.
				List<T> pair = ((List<object>) value).ConvertAll(v => (T) v);
				foreach (T key in rows.Keys) 
				{
					if (Utility.compare( ">=", key, pair[0] ) && Utility.compare( "<=", key, pair[1] )) 
					{ 
						for (int ix2 = 0; ix2 < rows[key].Count; ix2++) 
						{
							rowids.Add( rows[key][ix2] );
						}
					}
				}
				break;
			default:
				throw new ArgumentOutOfRangeException();
			}
			return rowids;
		}
	}	
}
