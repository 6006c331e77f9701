/*
 * Stores one serialized object as a chain of fixed-size pages in a database file and reads it
 * back. ObjectToPage serializes the object with BinaryFormatter, optionally gzip-compressed, and
 * slices the bytes into the in-memory pages list. Write then lays that list out on disk, linking
 * each page to the next through its header's OverFlowPage and taking page numbers from the shared
 * free queue in file.stack or by raising file.head.lastPage. Read loads a chain by following those
 * links, and PageToObject joins the payloads and deserializes them, while pages freed by shrinking
 * or Delete go back to the free queue.
 */
using UnityEngine;
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;

namespace SQL4Unity
    {
    public class PageManager
        {

        /// <summary>
        /// Payload bytes per page, which is the page size less its header. Every page but the last
        /// of a chain is filled to exactly this length, and that is how Write tells that another
        /// page follows.
        /// </summary>
        private const Int32 dataLen = Page.size - PageHeader.size;
                                                  //====================================================
                                                  //
                                                  //   Load a serieseof related pages
                                                  //
                                                  //====================================================
        public UInt32 pageNr = 0;                   // starting pagenr of pagestream
        public Boolean isDirty = false;

        /// <summary>
        /// Chain pages in order; on disk, pages[i].pageHeader.OverFlowPage holds the page number of
        /// pages[i+1], and 0 ends the chain.
        /// </summary>
        public List<Page> pages = new List<Page>();

        /// <summary>
        /// Replaces the list with the chain starting at pageNr, following each OverFlowPage until
        /// it reads 0; a pageNr of 0 leaves the list empty.
        /// </summary>
        public void Read( FileStream file, UInt32 pageNr )
            {
            pages.Clear();
            this.pageNr = pageNr;
            while (pageNr != 0)
                {
                Page page = new Page();
                page.Read( file, pageNr );
                pages.Add( page );

                pageNr = page.pageHeader.OverFlowPage;
                }
            }

        /// <summary>
        /// Returns the first page number, which the caller must keep to find the chain again.
        /// Example: three new pages of lengths dataLen, dataLen and 30, given page 10, take pages
        /// 11 and 12 as links and are written at 10, 11 and 12.
        /// </summary>
        public UInt32 Write( FileManager file )
            {
            if (!isDirty)
                return pageNr;

            // A chain never written before gets its first page here, reused from the free queue
            // when possible and otherwise appended, and the changed structure is marked dirty so
            // it is saved too.
            if (pageNr == 0)
                {
                if (file.stack.emptyPages.Count > 0)
                    {
                    pageNr = (UInt32)file.stack.emptyPages.Dequeue();
                    file.stack.setDirty();
                    }
                else
                    {
                    pageNr = ++file.head.lastPage;
                    file.head.setDirty();
                    }
                }
            UInt32 curPageNr = pageNr;
            UInt32 newPageNr = 0;
            Int32 pageIx = 0;
            // Each pass handles pages[i - 1], so the last page is left for the step after the
            // loop, where it needs no link of its own.
            for (Int32 i = 1; i < pages.Count; i++)
                {
                Page curPage = pages[i - 1];
                if (curPage.pageHeader.Length == dataLen)
                    {
                    if (curPage.pageHeader.OverFlowPage == 0)
                        {
                        if (file.stack.emptyPages.Count > 0)
                            {
                            newPageNr = (UInt32)file.stack.emptyPages.Dequeue();
                            file.stack.setDirty();
                            }
                        else
                            {
                            newPageNr = ++file.head.lastPage;
                            file.head.setDirty();
                            }
                        curPage.pageHeader.OverFlowPage = newPageNr;
                        }
                    }
                else
                    {
                    // A short page ends the data, so a page it still points to from an earlier,
                    // longer write goes back to the free queue and the link is cut.
                    if (curPage.pageHeader.OverFlowPage != 0)
                        {
                        file.stack.emptyPages.Enqueue( curPage.pageHeader.OverFlowPage );
                        file.stack.setDirty();
                        }
                    curPage.pageHeader.OverFlowPage = 0;
                    }
                // The link is set before writing so the header on disk carries it; pageIx counts
                // the pages written so far.
                curPage.Write( file.file, curPageNr );
                pageIx = i;

                curPageNr = curPage.pageHeader.OverFlowPage;
                if (curPageNr == 0)
                    break;
                }
            // Reached only when every earlier page was full, so the last page goes to the page its
            // predecessor points to.
            if (curPageNr != 0)
                {
                pages[pages.Count - 1].Write( file.file, curPageNr );
                pageIx++;
                }

            // Example: a stream shrunk from three pages to one breaks at i = 1 with pageIx 1 after
            // the first page released its old link; this loop then releases the second page's
            // link, so both later disk pages are freed and list entries 1 and 2 are dropped.
            if (pageIx < pages.Count)
                {
                for (Int32 i = pageIx; i < pages.Count - 1; ++i)
                    {
                    if (pages[i].pageHeader.OverFlowPage != 0)
                        {
                        file.stack.emptyPages.Enqueue( pages[i].pageHeader.OverFlowPage );
                        file.stack.setDirty();
                        }
                    }
                pages.RemoveRange( pageIx, pages.Count - pageIx );
                }

            isDirty = false;
            return pageNr;
            }

        /// <summary>
        /// Rewrites the pages in place along the links they already hold, with no allocating or
        /// freeing, and leaves isDirty set.
        /// </summary>
        public void Update( FileStream file )
            {
            if (!isDirty)
                return;

            UInt32 pageNr = this.pageNr;
            for (Int32 i = 0; i < pages.Count; i++)
                {
                Page page = pages[i];
                page.Write( file, pageNr );
                pageNr = page.pageHeader.OverFlowPage;
                }
            }

        /// <summary>
        /// Queues the first page, then each page linked from the list, stopping at the first 0
        /// link; pageNr and the list stay as they are.
        /// </summary>
        public void Delete( FileManager fm )
            {
            if (this.pageNr != 0)
                {
                fm.stack.emptyPages.Enqueue( this.pageNr );
                fm.stack.setDirty();
                for (int i = 0; i < this.pages.Count; ++i)
                    {
                    if (this.pages[i].pageHeader.OverFlowPage == 0)
                        break;
                    fm.stack.emptyPages.Enqueue( this.pages[i].pageHeader.OverFlowPage );
                    }
                }
            }

        //========================================================================
        //
        //      Serialize routines
        //
        //========================================================================

        public void ObjectToPage( object obj, DataBase db )
            {
            // Nothing reaches the disk until Write. A serialization failure is reported and leaves
            // the list and isDirty as they were.
            try
                {
                Byte[] bytes;
                // A null object yields no bytes, so every page is emptied below and PageToObject
                // later returns default.
                if (obj == null)
                    bytes = new byte[] { };
                else
                    {
                    BinaryFormatter bf = new BinaryFormatter();
                    using (MemoryStream m = new MemoryStream())
                        {
                        // A DataBase object is never compressed, whatever isCompressed says;
                        // PageToObject<T> makes the same exception, and the two must agree.
                        if (!db.isCompressed || obj.GetType() == typeof( DataBase ))
                            {
                            // databasetype doesnot need
                            bf.Serialize( m, obj );
                            }
                        else
                            {
                            using (GZipStream zip = new GZipStream( m, CompressionMode.Compress ))
                                {
                                bf.Serialize( zip, obj );
                                }
                            }
                        // Read after the GZipStream is disposed so its final block is flushed into
                        // m; MemoryStream.ToArray still works once the stream is closed.
                        bytes = m.ToArray();
                        }
                    }
                Int32 SerLen = bytes.Length;
                Int32 bytPos = 0;
                Int32 pageCount = 0;
                // Example: 2 * dataLen + 5 bytes give two full pages and a third holding 5.
                while (SerLen > PageManager.dataLen)
                    {
                    makePage( bytes, bytPos, ref pageCount, (UInt16)PageManager.dataLen );
                    SerLen -= dataLen;
                    bytPos += dataLen;
                    }

                if (SerLen > 0)
                    makePage( bytes, bytPos, ref pageCount, (UInt16)SerLen );
                // Pages past the new end are emptied, so Write ends the chain at them.
                for (Int32 i = pageCount; i < pages.Count; i++)
                    {
                    pages[i].pageHeader.Length = 0;
                    pages[i].pageHeader.isDirty = true;
                    }
                isDirty = true;
                }
            catch (Exception err)
                {
                Utility.reportError( err );
                }
            }

        /// <summary>
        /// Fills slot pageCount, reusing that Page or appending a new one, and advances pageCount;
        /// bytes past length keep old content, and Length tells readers how many count.
        /// </summary>
        private void makePage( Byte[] bytes, Int32 pos, ref Int32 pageCount, UInt16 length )
            {
            // create page to hold pagedata
            Boolean newPage = false;
            Page page;
            if (pageCount >= pages.Count)
                {
                page = new Page();
                newPage = true;
                }
            else
                page = pages[pageCount];
            pageCount++;

            // fill page
            page.pageHeader.Length = length;
            Buffer.BlockCopy( bytes, pos, page.page, 0, length );
            page.pageHeader.isDirty = true;
            // link page to other pages
            if (newPage)
                pages.Add( page );
            }


        /// <summary>
        /// Joins the first Length bytes of every page and deserializes them as T, gunzipping first
        /// unless the database is uncompressed or T is DataBase. An empty list or empty first page
        /// gives default(T), as does any failure, which is logged with the type name.
        /// </summary>
        public T PageToObject<T>( DataBase db )
            {
            T result;
            try
                {
                if (pages.Count == 0 || pages[0].pageHeader.Length == 0)
                    return default( T );
                using (MemoryStream m = new MemoryStream())
                    {
                    BinaryFormatter bf = new BinaryFormatter();
                    for (Int32 i = 0; i < pages.Count; ++i)
                        m.Write( pages[i].page, 0, pages[i].pageHeader.Length );
                    m.Seek( 0, SeekOrigin.Begin );
                    m.Position = 0;
                    if (!db.isCompressed || typeof( T ) == typeof( DataBase ))
                        result = (T)bf.Deserialize( m );
                    else
                        {
                        using (MemoryStream de = new MemoryStream())
                            {
                            using (GZipStream zip = new GZipStream( m, CompressionMode.Decompress ))
                                {
                                Byte[] buffer = new Byte[4096];
                                int nRead;
                                while ((nRead = zip.Read( buffer, 0, buffer.Length )) != 0)
                                    {
                                    de.Write( buffer, 0, nRead );
                                    }
                                }
                            de.Seek( 0, SeekOrigin.Begin );
                            de.Position = 0;
                            result = (T)bf.Deserialize( de );
                            }
                        }
                    }
                }
            catch (Exception err)
                {
                ErrMsg.Log( "Error Deserializing " + typeof( T ).ToString() );
                ErrMsg.Log( err.Message );
                if (err.InnerException != null)
                    ErrMsg.Log( err.InnerException.Message );
                result = default( T );
                }
            return result;
            }

        /// <summary>
        /// Same as PageToObject&lt;T&gt; for a DataIndex, but with no DataBase exception; on an
        /// empty stream or a failure, index keeps what it held before.
        /// </summary>
        public void PageToObject( DataBase db, ref DataIndex index )
            {
            try
                {
                if (pages.Count == 0 || pages[0].pageHeader.Length == 0)
                    return;
                using (MemoryStream m = new MemoryStream())
                    {
                    BinaryFormatter bf = new BinaryFormatter();
                    for (Int32 i = 0; i < pages.Count; ++i)
                        m.Write( pages[i].page, 0, pages[i].pageHeader.Length );
                    m.Seek( 0, SeekOrigin.Begin );
                    m.Position = 0;
                    if (!db.isCompressed)
                        index = (DataIndex)bf.Deserialize( m );
                    else
                    using (MemoryStream de = new MemoryStream())
                        {
                        using (GZipStream zip = new GZipStream( m, CompressionMode.Decompress ))
                            {
                            Byte[] buffer = new Byte[4096];
                            int nRead;
                            while ((nRead = zip.Read( buffer, 0, buffer.Length )) != 0)
                                {
                                de.Write( buffer, 0, nRead );
                                }
                            }
                        de.Seek( 0, SeekOrigin.Begin );
                        de.Position = 0;
                        index = (DataIndex)bf.Deserialize( de );
                        }
                    }
                }
            catch (Exception err)
                {
                ErrMsg.Log( "Error Deserializing Dataindex" );
                ErrMsg.Log( err.Message );
                if (err.InnerException != null)
                    ErrMsg.Log( err.InnerException.Message );
                }
            }


        }

    }
