/*
 * Packs the fixed 15-byte header at the start of each page: a timestamp double at bytes 0-7, the
 * data Length at 8-9, OverFlowPage at 10-13 and the dirty flag at byte 14. Get builds those bytes
 * and Set reads them back, leaving isDirty untouched. Both go through ObjToByte and ByteToObj,
 * which keep the bytes little-endian whatever the machine.
 */
using System;
namespace SQL4Unity 
{
	public class PageHeader 
	{
		public const byte size = 15;
		public double TimeStamp;
		public ushort Length;
		public uint OverFlowPage;
		public bool isDirty;
		public void Set(byte[] value) 
		{
			TimeStamp = (double) ByteToObj<double>(value, 0);
			Length = (ushort) ByteToObj<ushort>(value, 8);
			OverFlowPage = (uint) ByteToObj<uint>(value, 10);
		}
		
		public byte[] Get() 
		{
			byte[] rt = new byte[size];
			byte[] buff;
			buff = ObjToByte(TimeStamp);
			Buffer.BlockCopy( buff, 0, rt, 0, 8);
			buff = ObjToByte(Length);
			Buffer.BlockCopy( buff, 0, rt, 8, 2);
			buff = ObjToByte(OverFlowPage);
			Buffer.BlockCopy( buff, 0, rt, 10, 4);
			buff = ObjToByte(isDirty);
			rt[14] = buff[0];
			return rt;
		}
		
		/// <summary>
		/// Page.Write uses this on the first 8 bytes read back from disk to get the stored
		/// timestamp.
		/// </summary>
		public double GetTime(byte[] value) 
		{
			return (double) ByteToObj<double>(value, 0);
		}
		
		// Used by page and page manager
		private object ByteToObj<T>(byte[] value, int position) 
		{
			// The byte width for each type is needed first so that, on a big-endian machine, just
			// that slice is reversed before BitConverter reads it.
			int size = 0;
			switch (Type.GetTypeCode(typeof(T))) {
			case TypeCode.UInt16:
			case TypeCode.Int16:
			case TypeCode.Char:
				size = 2;
				break;
			case TypeCode.UInt32:
			case TypeCode.Int32:
			case TypeCode.Single:
				size = 4;
				break;
			case TypeCode.Int64:
			case TypeCode.UInt64:
			case TypeCode.Double:
				size = 8;
				break;
			case TypeCode.Boolean:
			case TypeCode.Byte:
				size = 1;
				break;
			case TypeCode.String:
				// A string is read as a two-byte length followed by that many UTF-8 bytes starting
				// at position + 2.
				size = (ushort) ByteToObj<ushort>( value, position);
				break;
			}
			
			if (!BitConverter.IsLittleEndian) {	// Note Bit converter is LittleEndian not native Little.
				
				// The reversal is made in place, so the caller's array is changed.
				Array.Reverse(value, position, size);
			}
			
			switch (Type.GetTypeCode(typeof(T))) {
			case TypeCode.UInt16:
				return BitConverter.ToUInt16(value, position);
			case TypeCode.UInt32:
				return BitConverter.ToUInt32(value, position);
			case TypeCode.UInt64:
				return BitConverter.ToUInt64(value, position);
			case TypeCode.Int16:
				return BitConverter.ToInt16(value, position);
			case TypeCode.Int32:
				return BitConverter.ToInt32(value, position);
			case TypeCode.Int64:
				return BitConverter.ToInt64(value, position);
			case TypeCode.Double:
				return BitConverter.ToDouble(value, position);
			case TypeCode.Single:
				return BitConverter.ToSingle(value, position);
			case TypeCode.Byte:
				return value[position];
			case TypeCode.Char:
				return BitConverter.ToChar(value, position);
			case TypeCode.Boolean:
				return BitConverter.ToBoolean(value, position);
			case TypeCode.String:
				return System.Text.UTF8Encoding.UTF8.GetString(value, position+2, size);
			default:
				// Types without a case are logged and yield null.
				ErrMsg.Log("Unknown data type " + value.GetType().ToString() + " in compare");
				return null;
			}
		}
		
		// Used by page and page manager
		public static byte[] ObjToByte(object value) 
		{
			// Strings come back as bare UTF-8 bytes with no length prefix, while ByteToObj expects
			// a two-byte length before the text.
			byte[] buff = new byte[0];
			switch (Type.GetTypeCode(value.GetType())) {
			case TypeCode.UInt16:
				buff = BitConverter.GetBytes((ushort)value);
				break;
			case TypeCode.UInt32:
				buff = BitConverter.GetBytes((uint)value);
				break;
			case TypeCode.UInt64:
				buff = BitConverter.GetBytes((ulong)value);
				break;
			case TypeCode.Int16:
				buff = BitConverter.GetBytes((short)value);
				break;
			case TypeCode.Int32:
				buff = BitConverter.GetBytes((int)value);
				break;
			case TypeCode.Int64:
				buff = BitConverter.GetBytes((long)value);
				break;
			case TypeCode.Double:
				buff = BitConverter.GetBytes((double)value);
				break;
			case TypeCode.Single:
				buff = BitConverter.GetBytes((float)value);
				break;
			case TypeCode.Byte:
				buff = new byte[]{(byte) value};
				break;
			case TypeCode.Char:
				buff = BitConverter.GetBytes((char)value);
				break;
			case TypeCode.Boolean:
				buff = BitConverter.GetBytes((bool)value);
				break;
			case TypeCode.String:
				buff = System.Text.UTF8Encoding.UTF8.GetBytes((string) value);
				break;
			// Unsupported types are logged and leave the empty buffer as the result.
			default:
				ErrMsg.Log("Unknown data type " + value.GetType().ToString() + " in compare");
				break;
			}
			if (!BitConverter.IsLittleEndian) {	// Note Bit converter is LittleEndian not native Little.
				Array.Reverse(buff);
			}
			return buff;
		}
		
	}
}
