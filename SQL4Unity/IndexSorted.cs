/*
 * Keeps an ordered index from key values of type T to their row ids in a SortedList, with the same
 * add, update, delete and serialization steps as the dictionary form. Because the keys stay
 * sorted, the range operands and between find a start position with BinaryChop and walk the values
 * list from there instead of testing each key. BinaryChop returns the position of the key equal to
 * the searched value, or of a key next to it. It reports through its out operand whether that key
 * is equal, above or below.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
namespace SQL4Unity
{
	[Serializable] 
	public class IndexSorted<T> : DataIndex, ISerializable
	{
		public SortedList<T, List<ushort>> rows;
		//	Custom Deserialization constructor.
		public IndexSorted(SerializationInfo si, StreamingContext sc)
		{
			if (si == null) 
				return;	// Used for testing
			// Entries are read back in the order GetObjectData wrote them; unlike the dictionary
			// form, a read failure is not caught here.
			rows = new SortedList<T, List<ushort>>();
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
		//	Custom serialization method called by the serializer.
		public void GetObjectData(SerializationInfo si, StreamingContext sc)
		{
			//	Add an entry to the Collection of each attribtue of the object to be serialized.
			si.AddValue("id", id);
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
			rows = new SortedList<T, List<ushort>>();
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
					keyvals.Add( kv.Value[ix], kv.Key );
				}
			}
			return keyvals;
		}
		
		// add a row ID to a given entry
		public bool AddToDict(T key, ushort rowid, bool unique )  
		{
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
			if (AddToDict(newKey, rowid, unique )) 
			{// add the new entry
				
				DeleteFromDict(oldKey, rowid);
				return true;
			} 
			else // can't add new key
				return false;
		}

		
		public void DeleteFromDict(T key, ushort rowid) 
		{
			if (rows.ContainsKey(key)) 
			{
				List<ushort> l = rows[key];
				l.Remove( rowid );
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
			// BinaryChop expects at least one key; with none, nothing matches.
			if (rows.Count == 0)
				return rowids;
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
				string finds;
				// Moves the landing position to the first key inside the range. For keys 10, 20,
				// 30 and >= 25, BinaryChop returns 1 with "<" because 20 lies below. The operand's
				// first character differs and is not "<", so the start moves to 2 and only key 30
				// matches.
				int iipos = BinaryChop( (T) value, out finds);
				if (finds != "=") 
				{
					if (whereOperand.Substring(0,1) == finds) 
					{ // do nothing

					}
					else if (whereOperand.Substring(0,1) == "<") 
					{
						iipos--;	// go back one
					}
					else 
					{
						iipos++;	// go forward one
					}
				} 
				else 
				{
					// On an exact hit, >= and <= keep the key, while > and < step past it.
					if (whereOperand.Length == 1) 
					{
						if (whereOperand == "<") iipos--; else iipos++;
					}
				}
				IList<List<ushort>> vs = rows.Values;

				int inc = 1;
				int end = rows.Count;
				// Less-than operands walk down towards index 0, so their row ids come out in
				// descending key order.
				if (whereOperand.StartsWith("<")) 
				{
					inc = -1;
					end = -1;
				}
				// A start of -1 or rows.Count, reached when no key lies on the wanted side, equals
				// end and gives an empty result.
				for (int ix = iipos; ix != end; ix += inc)  
				{
					List<ushort> lists = vs[ix];
					for (int ix2 = 0; ix2 < lists.Count; ix2++) 
					{ 
						rowids.Add( lists[ix2] );
					}
				}
				break;
			case "between":
				List<object> pair = (List<object>) value;
				// A lower bound that lands below its key moves up one, to the first key not less
				// than it. For keys 10, 20, 30 and between 15 and 25, the start is 1. The upper
				// bound lands on 20 with "<", giving an end of 2, so only key 20 matches.
				int iibeg = BinaryChop( (T) pair[0], out finds);
				if (finds == "<")
					iibeg++;
				IList<List<ushort>> vs2 = rows.Values;
				// The upper bound is searched again each pass; the loop runs up to its key, or to the
				// key before when the search lands on a larger one, and stops at once when that lies
				// below the start key.
				for (int ix = iibeg; ix < BinaryChop( (T)pair[1], out finds) + (finds == ">" ? 0 : 1); ix++) 
				{
						List<ushort> lists = vs2[ix];
						for (int ix2 = 0; ix2 < lists.Count; ix2++) 
						{ 
							rowids.Add( lists[ix2] );
						}
					
				}
				break;
			default:
				throw new ArgumentOutOfRangeException();
			}
			return rowids;
		}

		private int BinaryChop( T value, out string operand ) 
		{
			operand = "=";
			int pos = rows.IndexOfKey(value);
			if (pos != -1)
				return pos;
			
			// Values outside the key range return the first or last position at once. Otherwise
			// the search narrows top and bottom, keeping bottom on a key above the value, until
			// the two meet.
			IList<T> values = rows.Keys;
			int top = 0;
			int bottom = values.Count - 1;
			// quicj exits
			if (Utility.compare( ">", values[0], value)) 
			{
				operand = ">";
				return 0;
			}
			else if (Utility.compare( "<", values[bottom], value)) 
			{	// end of list
				operand = "<";
				return bottom;
			}
			while (bottom != top) 
			{
				pos = (top + bottom) / 2;
				if (Utility.compare( ">", values[pos], value)) 
				{
					bottom = (pos);
				}
				else 
				{		// leave operand on '<' so conditionals still work.
					top = pos + 1;
				}
			}
			// pos holds the last probe, which is the key just below or just above the value, and
			// operand records which. For keys 10, 20, 30, 40 and value 25 the probes are 1 then 2,
			// and 30 is above, so 2 is returned with ">".
			if (Utility.compare( ">", values[pos], value)) 
			{
				operand = ">";
			}
			else 
			{
				operand = "<";
			}
			return pos;
		}
	}	
}
