/*
 * Creates, opens and commits a .s4u database file through PageManager objects held in a fixed
 * order: index 0 is the DataBase header, 1 the SQLStack and 2 the SysTable, and Commit reaches
 * them by those indices. TimeStamp keeps the header timestamp from the last read or write. Commit
 * compares it with the one on disk and refuses to write if another process has changed the file
 * since. Failures in Create, Refresh and Commit close the file instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SQL4Unity
{
  public class FileManager
  {
    public DataBase head;
    public SQLStack stack;
    public SysTable sys;
    public FileStream file;
    public double TimeStamp = 0;
    /// <summary>
    /// Create and Refresh add the header, stack and system pages in that order; Read appends
    /// further pages after them.
    /// </summary>
    List<PageManager> objects = new List<PageManager>();
    /// <summary>
    /// Turned off by Check, so probing for a missing file logs nothing.
    /// </summary>
    bool trace = true;

    /// <summary>
    /// Writes the header first with lastPage 0, then the stack and system table pages, then
    /// serializes the header again and rewrites it in place. On any exception the file is closed
    /// and nothing is thrown or returned.
    /// </summary>
    public void Create(string name, DataBase database, SysTable sys)
    {
      try
      {
        if (!name.ToLower().EndsWith(".s4u"))
          name = name + ".s4u";

        name = Path.Combine(name, string.Empty);
        if (File.Exists(name))
          File.Delete(name);
        file = File.Create(name, Page.size);

        stack = new SQLStack();
        head = database;
        head.lastPage = 0;

        PageManager pm = new PageManager();
        pm.ObjectToPage(head, head);
        pm.Write(this);

        PageManager pq = new PageManager();
        pq.ObjectToPage(stack, database);
        pq.Write(this);

        this.sys = sys;
        PageManager pg = new PageManager();
        pg.ObjectToPage(sys, head);
        pg.Write(this);

        this.sys = sys;
        pm.ObjectToPage(head, head);
        pm.Update(file);
        TimeStamp = pm.pages[0].pageHeader.TimeStamp;
        // Reopened with shared read and write access so that other processes can use the file.
        file.Close();
        file = File.Open(name, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

        objects.Add(pm);
        objects.Add(pq);
        objects.Add(pg);
      }
      catch
      {
        Close();
      }
    }

    public bool Open(string path, string name)
    {
      try
      {
        if (!name.ToLower().EndsWith(".s4u"))
          name = name + ".s4u";

        if (file != null)
          Close();

        try
        {
          // Unbuffered (buffer size 1), so that every page read sees what another writer has saved.
          file = new FileStream(Path.Combine(path, name), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }
        catch
        {
        }
        if (file == null)
        {
          if (trace)
            ErrMsg.Log("Database " + Path.Combine(path, name) + " not found");
          return false;
        }
        return Refresh();
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Rebuilds objects from disk: the header is always page 1, and the stack and system table are
    /// found through head.stack and head.sys. Returns false when no file is open, or closes the
    /// file and returns false when a read fails.
    /// </summary>
    public bool Refresh()
    {
      try
      {
        objects.Clear();
        if (file != null)
        {
          PageManager pm = new PageManager();
          pm.Read(file, 1);
          objects.Add(pm);
          head = pm.PageToObject<DataBase>(new DataBase());
          TimeStamp = pm.pages[0].pageHeader.TimeStamp;

          PageManager pq = new PageManager();
          pq.Read(file, head.stack);
          stack = pq.PageToObject<SQLStack>(head);
          objects.Add(pq);

          PageManager pg = new PageManager();
          pg.Read(file, head.sys);
          sys = pg.PageToObject<SysTable>(head);
          objects.Add(pg);
          return true;
        }
      }
      catch
      {
        Close();
      }
      return false;
    }

    public bool Check(string path, string name)
    {
      try
      {
        trace = false;
        if (Open(path, name))
        {
          Close();
          trace = true;
          return true;
        }
      }
      catch
      {
      }
      trace = true;
      return false;
    }

    public void Close()
    {
      try
      {
        if (file != null)
        {
          file.Flush();
          file.Close();
          file.Dispose();
          file = null;
        }
      }
      catch
      {
      }
    }
    public void Delete(string path, string name)
    {
      try
      {
        if (!name.ToLower().EndsWith(".s4u"))
          name = name + ".s4u";

        // Closes whichever file this manager has open, even if it belongs to another database.
        Close();
        if (File.Exists(Path.Combine(path, name)))
          File.Delete(Path.Combine(path, name));
      }
      catch
      { }
    }

    public void Read(uint pageNr)
    {
      PageManager pm = new PageManager();
      pm.Read(file, pageNr);
      objects.Add(pm);
    }

    public void Write()
    {
      for (int i = 0; i < objects.Count; i++)
      {
        PageManager pm = objects[i];
        pm.Write(this);
      }
    }

    public bool ShouldRefresh()
    {
      PageManager pm = new PageManager();
      pm.Read(file, 1);//head
      if (TimeStamp < pm.pages[0].pageHeader.TimeStamp)//if the file has been modifed by another process
        return true;
      return false;
    }


    /// <summary>
    /// Commits each table, then the system table and the stack if they are dirty, and always the
    /// header last. The header's new timestamp becomes TimeStamp, so this manager's own commit is
    /// not mistaken for an outside change. A stale file throws an IOException, which the catch
    /// turns into a closed file and false.
    /// </summary>
    public bool Commit()
    {
      try
      {
        if (file != null)
        {
          if (ShouldRefresh())
            throw new IOException("SQL4Unity Cannot Commit. The current data has expired");

          foreach (Table t in sys.tables.Values)
            t.Commit(this);

          if (sys.isDirty)
          {
            PageManager pm = objects[2]; // syspage = objects[2]
            sys.isDirty = false;
            pm.ObjectToPage(sys, head);
            pm.Write(this);
          }

          if (stack.isDirty)
          {
            PageManager pq = objects[1]; // stackpage = objects[1]
            stack.isDirty = false;
            stack.emptyPages.TrimToSize();
            pq.ObjectToPage(stack, head);
            pq.Write(this);

            // Writing the stack pages can mark the stack dirty again, so it is serialized once
            // more and updated in place.
            if (stack.isDirty)
            {
              stack.isDirty = false;
              pq.ObjectToPage(stack, head);
              pq.Update(file);
            }
          }

          PageManager p = objects[0];
          head.isDirty = false;
          p.ObjectToPage(head, head);
          p.Update(file); // update the header page
          TimeStamp = p.pages[0].pageHeader.TimeStamp;

          file.Flush();
        }
        return true;
      }
      catch
      {
        Close();
      }
      return false;
    }

    ~FileManager()
    {
      Close();
    }
  }
}
