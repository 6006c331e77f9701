/*
 * Holds a composite key made of several column values, so an index over more than one column can
 * store it as a single key. Equality and the ordering operators treat a DBNull.Value in the second
 * key as matching any value in that column. This lets a partly given key find every full key that
 * shares its other columns. CompareTo builds on Equals and the < operator and orders Multi keys in
 * a sorted list, while most IConvertible members refuse conversion.
 */
using System;
using System.Linq;

namespace SQL4Unity {
	[Serializable]
	public class Multi  :  IComparable <Multi>, IConvertible {
		public object[] keys;
		public Multi() {
			keys = new object[0];
		}
		public Multi(object[] keys) {
			// The array is copied element by element, so later changes to the caller's array do
			// not alter this key.
			this.keys = new object[keys.Length];
			for (int ix = 0; ix < keys.Length; ix++) 
			{
				this.keys[ix] = keys[ix];
			}
		}
		public static bool operator == (Multi obj1, Multi obj2)	
		{
			return obj1.Equals(obj2);
		}
		
		public static bool operator != (Multi obj1, Multi obj2)	
		{
			return !obj1.Equals(obj2);
		}
		
		public static bool operator > (Multi obj1, Multi obj2)	
		{ 
			// Lesser results are ordered first, hence all future from bottom to start
			// First test different as DBNull always is small
			// Each key is checked from last column to first; a DBNull in obj2 matches any value in
			// that position, and the first column that differs decides.
			for (int ix = (obj1.keys.Length - 1); ix >= 0; ix--) 
			{
				if (obj2.keys[ix] != DBNull.Value && !obj1.keys[ix].Equals(obj2.keys[ix]) ) 
				{ 
					// The last column weighs most. Comparing {1, 5} with {2, 3}, column 1 differs
					// first, and 5 above 3 makes the first key greater even though its first
					// column is smaller.
					return Utility.compare("<", obj2.keys[ix], obj1.keys[ix] );
				}
			}
			return false;				// equal keys are not greater.
		}

		public static bool operator >= (Multi obj1, Multi obj2)	
		{
			return (obj1.Equals(obj2) || obj1 > obj2);
		}
		
		public static bool operator < (Multi obj1, Multi obj2)	
		{ 
			// Lesser results are ordered first, hence all future from bottom to start
			for (int ix = (obj1.keys.Length - 1); ix >= 0; ix--) 
			{
				
				// Mirrors the > operator with the comparison reversed, so the same
				// last-column-first order and DBNull wildcard apply.
				if (obj2.keys[ix] != DBNull.Value && !obj1.keys[ix].Equals(obj2.keys[ix]) ) 
				{ 
					return Utility.compare(">", obj2.keys[ix], obj1.keys[ix] );
				}
			}
			return false;				// equal keys are not lesser.
		}

		public static bool operator <= (Multi obj1, Multi obj2)	
		{
			return (obj1.Equals(obj2) || obj1 < obj2);
		}
		
		public override bool Equals(object obj)
		{
			// standard checks
			if (obj == null || GetType() != obj.GetType()) return false;

			Multi other = (Multi) obj;
			if (other.keys.Length != keys.Length) return false;
			for (int ix = 0; ix < keys.Length; ix++) 
			{
				// Only the argument's DBNull counts as a wildcard, so a.Equals(b) can be true
				// while b.Equals(a) is false.
				if (other.keys[ix] != DBNull.Value && !keys[ix].Equals(other.keys[ix])) { 
					return false;
				}
			}
			return true;
		}

		public override int GetHashCode()
		{
			// again, not really.. but close 
			// see http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-an-overridden-system-object-gethashcode/263416#263416
			if (keys.Length == 0) 
				return 0;
			// Hashes are combined by XOR, so column order does not change the hash: |1|2| and
			// |2|1| hash alike.
			int hash = keys[0].GetHashCode();
			for (int ix = 1; ix < keys.Length; ix++) 
			{
				hash = hash ^ keys[ix].GetHashCode();
			}
			return hash;
		}
		
		//	Used to support sorted list
		public int CompareTo(Multi multi) //Note:  IComparable
		{
			//	value equal
			if ((object)multi == null) return 1;
			// Anything neither equal nor less ranks as greater, so a SortedList of Multi keys is
			// ordered last column first, as the operators are.
			if (Equals(multi)) return 0;
			if (this < multi) 
				return -1;
			else
				return 1;
					
		}
		
		#region IConvertible implementation
		public ushort ToUInt16( IFormatProvider p ) 			
		{
			throw new InvalidCastException();
		}
		
		public short ToInt16( IFormatProvider p ) 
		{
			throw new InvalidCastException();
		}
		
		public uint ToUInt32( IFormatProvider p ) 
		{
			throw new InvalidCastException();
		}
		
		public int ToInt32( IFormatProvider p ) 
		{
			throw new InvalidCastException();
		}
		public ulong ToUInt64( IFormatProvider p ) 
		{
			throw new InvalidCastException();
		}
		
		public long ToInt64( IFormatProvider p ) 
		{
			throw new InvalidCastException();
		}
		
		public float ToSingle( IFormatProvider p ) 
		{
			throw new InvalidCastException();
		}
		
		public sbyte ToSByte( IFormatProvider p ) 
		{
			throw new InvalidCastException();
		}
		public Double ToDouble( IFormatProvider p ) 
		{
			throw new InvalidCastException();
		}
		
		public decimal ToDecimal( IFormatProvider p ) 
		{
			throw new InvalidCastException();
		}
		
		public DateTime ToDateTime( IFormatProvider p ) 
		{
			throw new InvalidCastException();
		}
		
		public char ToChar( IFormatProvider p ) 
		{
			throw new InvalidCastException();
		}
		
		public byte ToByte( IFormatProvider p ) 
		{
			throw new InvalidCastException();
		}
		
		public bool ToBoolean( IFormatProvider p ) 
		{
			throw new InvalidCastException();
		}
		
		public override string ToString() 
		{
			string keyStr = "|";
			for (int ix = 0; ix < keys.Length; ix++) 
			{
				// Each key is followed by a bar after a leading one, so keys 1 and "x" give |1|x|.
				keyStr += keys[ix].ToString() + "|";
			}
			return keyStr;
		}
		
		public string ToString( IFormatProvider p ) 
		{
			return ToString();
		}
		
		public object ToType( Type t, IFormatProvider p ) 
		{
			if (typeof(Multi).Equals(t))
				return this;
			else
				return null;
		}
		
		/// <summary>
		/// Converting to object[] hands back the key array itself; any other type but Multi gives
		/// null.
		/// </summary>
		public object ChangeType( object value, Type t, IFormatProvider p )
		{
			if (typeof(Multi).Equals(t))
				return value;
			else if (typeof(object[]).Equals(t))
				return ((Multi)value).keys;
			else
				return null;
		}
		
		public TypeCode GetTypeCode() {
			return TypeCode.Object;
		}
		#endregion
		
	
	
	}
}
