/*
 * Reads and writes one fixed 1024-byte block of the database file, made of a PageHeader followed
 * by page data. Page numbers start at 1, so page n begins at byte (n - 1) * 1024.
 */
using System;
namespace SQL4Unity 
{
	public class Page 
	{
		
		public PageHeader pageHeader = new PageHeader();
		public const ushort size = 1024;
		public byte[] page = new byte[size];
		static DateTime ubase = new DateTime(1970, 1, 1, 0, 0, 0).ToUniversalTime();
		public Page()
		{
		}
		
		public void Read(System.IO.FileStream file, uint pageNr) 
		{
			file.Position = 
				(pageNr - 1) * size;
			byte[] buff = new byte[PageHeader.size];
			file.Read( buff, 0, PageHeader.size);
			pageHeader.Set( buff );
			file.Read(page, 0, pageHeader.Length );
		}
		
		public void Write(System.IO.FileStream file, uint pageNr) 
		{
			if (pageHeader.isDirty) 
			{
				// A page read earlier keeps its stored timestamp. If the file now holds a later
				// one, the write is refused with an IOException.
				if (pageHeader.TimeStamp > 0D) 
				{
					
					file.Position = 
						(pageNr - 1) * size;
					byte[] timecheck = new byte[8];
					file.Read( timecheck, 0, 8 );
					double ts = pageHeader.GetTime( timecheck );
					if (ts > pageHeader.TimeStamp) 
						throw new System.IO.IOException("SQL4Unity Database Page Write Error Timestamp expired on Page Nr:" + (pageNr - 1));
				}
					
					pageHeader.TimeStamp = setDateTime();
					pageHeader.isDirty = false;
					file.Position = 
						(pageNr - 1) * size;
					file.Write( pageHeader.Get(), 0, PageHeader.size );
					// Writing 1009 data bytes after the 15-byte header keeps the block at exactly
					// 1024 bytes.
					file.Write(page, 0, size - PageHeader.size );
			}
		}
	
		public double setDateTime() {
			DateTime dt = DateTime.Now.ToUniversalTime();
			TimeSpan span = dt - ubase;
			return span.TotalSeconds;
		}
	}
}
