using System;
using System.IO;
using UnityEngine;

namespace SQL4Unity
{
    /// <summary>
    /// User of SQL4Unity should never access the system directly.
    /// They should always call using SQLExecute() and work through
    /// this class. It checks all the calls, dispatches to various
    /// handlers and performs commits where appropriate
    /// 
    /// </summary>
    public class SQLExecute
    {
        public SQLParse parse;
        public SQLEngine engine;
        private Action<bool> callBack;
        
        public string version = "V.1.0.1";
        public string hash = "$HASH$";
        public string path = "";
        private string language = "EN";
        private bool autoCommit = true;
        private string parm = string.Empty;
        /// <summary>
        /// Initialize settings and check the error file exists
        /// </summary>
        public SQLExecute()
        {
            init(string.Empty);
        }
        /// <summary>
        /// The MonoBehaviour is stored for Utility, which is given the job of calling back when an
        /// open completes asynchronously.
        /// </summary>
        public SQLExecute(MonoBehaviour mono)
        {
            Utility.mono = mono;
            init(string.Empty);
        }

        /// <summary>
        /// Start as usual
        /// </summary>
        /// <param name="Database"></param>
        public SQLExecute(string Database)
        {
            // A name containing a path separator is used as given. Otherwise it is joined to the
            // platform database path.
            if (Database.Contains("/") || Database.Contains("\\"))
            {
                init(Database);
            }
            else
            {
                path = Utility.GetDBPath(Database);
                init(Path.Combine(path,Database));
            }
        }
        /// <summary>
        /// Initialize the system and check it is all working
        /// </summary>
        /// <param name="Database"></param>
        private void init(string Database)
        {
            // Messages must be loaded before the parser is built so that its errors resolve.
            // Because loading happens only once, the language is fixed by the first SQLExecute
            // created.
            SQLError.Open(language);
            parse = new SQLParse(Database);

            // Without a matching hash, engine stays null and every Command returns error 36.
            if (parse.hash == hash)
            {
                engine = new SQLEngine(parse);
                return;
            }
            ErrMsg.Log(SQLError.Message(36));
        }
        /// <summary>
        /// This is the execution engine. Always call here
        /// </summary>
        /// <param name="command"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public bool Command(string command, SQLResult result)
        {
            int status = Parse(command, result);
            return Execute(status, result);
        }
        /// <summary>
        /// Until I can get SQL4Unity working all the time
        /// it is necessary to use an async callback
        /// to call the database
        /// </summary>
        /// <param name="name">The name of the database</param>
        /// <param name="callback">The routine to call setup the database</param>

        public bool OpenAsync(string name, string path, bool copy, Action<bool> callback )
        {
           callBack = callback;
           return Open(name,path,copy);
        }
        /// <summary>
        /// With copy set, opening waits for Utility to call OpenCallback when the path is a file or
        /// http URL or the platform is WebGL. Otherwise the database is opened at once. In both
        /// cases the return value is true.
        /// </summary>
        public bool Open(string name, string path, bool copy)
        {
            if (copy)
            {
                parm = name;
                Utility.callBack = OpenCallback;
                this.path = Utility.GetDBPath(name, path);
                if (!(path.StartsWith("file://") || path.StartsWith("http") || Application.platform == RuntimePlatform.WebGLPlayer))
                {
                    OpenCallback(true);
                }
            }
            else
            {
                this.path = path;
                // Without a copy the database is opened at once, and an async caller hears so too.
                bool got = Open(name, this.path);
                if (callBack != null)
                    callBack(got);
                return got;
            }
            return true;
        }
        /// <summary>
        /// Until I can get SQL4Unity working all the time
        /// it is necessary to use an async callback
        /// to call the database
        /// </summary>
        /// <param name="name">The name of the database</param>
        /// <param name="callback">The routine to call setup the database</param>
        
        public bool OpenAsync(string name, Action<bool> callback )
        {
           callBack = callback;
           return Open(name);
        }
        /// <summary>
        /// Open an existing database
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>

        public bool Open(string name)
        {
            parm = name;
            Utility.callBack = OpenCallback;
            path = Utility.GetDBPath(name);
            if (!(path.StartsWith("file://") || path.StartsWith("http") || Application.platform == RuntimePlatform.WebGLPlayer))
            {
                OpenCallback(true);
            }
            return true;
        }

        /// <summary>
        /// Opens the database named in parm once the copy step reports back. The user callback
        /// receives the open result, or false when the copy failed. Without a callback, only a log
        /// line is written.
        /// </summary>
        private void OpenCallback(bool ok)
        {
            if (ok)
            {
                bool got = Open(parm, path);
                if (callBack != null)
                {
                    callBack(got);
                    return;
                }
            }
            if (callBack != null)
            {
                callBack(false);
                return;
            }
           ErrMsg.Log("Missing Callback in SQLExecute.OpenCallback. Please refer to the SQL4Unity documentation");
        }

        /// <summary>
        /// Closes any open database, then opens the new one with a "use" statement built by plain
        /// concatenation, so path must end with its separator.
        /// </summary>
        private bool Open(string name, string path)
        {
            if (parse != null)
            {
                if (parse.database != null)
                {
                    parse.database.Close();
                }
                SQLResult result = new SQLResult();
                int retcode = parse.Execute("use " + path + name, result);
                if (retcode != 0)
                {
                    // The parser will have alreaedy sent a message
                    return false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Commit a database
        /// </summary>
        public void Commit()
        {
            if (parse != null)
            {
                if (parse.database != null)
                {
                    parse.database.Commit();
                }
            }
        }
        /// <summary>
        /// Rollback the database
        /// Rolls back to the last commit or open
        /// </summary>
        public void Rollback()
        {
            if (parse != null)
            {
                if (parse.database != null)
                {
                    parse.database.Refresh();
                    // The schema objects are read again, so the parser takes the new ones.
                    parse.sys = parse.database.sys;
                }
            }
        }
        /// <summary>
        /// Close the database with or without commit
        /// </summary>
        /// <param name="commit"></param>
        public void Close(bool commit)
        {
            if (parse != null)
            {
                if (parse.database != null)
                {
                    if (commit)
                    {
                        Commit();
                    }
                    parse.database.Close();
                }
            }
        }
        /// <summary>
        /// commit after every command
        /// </summary>
        /// <param name="commit"></param>
        public void AutoCommit(bool commit)
        {
            autoCommit = commit;
        }
        /// <summary>
        /// Set the default language to use in error messages
        /// </summary>
        /// <param name="language"></param>
        public void Language(string language)
        {
            this.language = language;
        }

        private int Parse(string command, SQLResult result)
        {
            if (engine == null)
            {
                return SQLError.Error(36, ref result.message, false);
            }
            result.Clear();
            // The parser returns -1 for an error, 0 for a statement it handled itself, or 1 to 5
            // for INSERT, SELECT, UPDATE, DELETE or TRUNCATE.
            return parse.Execute(command, result);
        }

        private bool Execute(int status, SQLResult result)
        {
            bool isok = false;
            switch (status)
            {
                case -1:
                    return false;
                case 0:
                    result.message = SQLError.Message(39);
                    return true;
                case 1:
                    if (engine.Insert(result))
                    {
                        // With autoCommit on, changes are committed only when at least one row was
                        // affected.
                        if (result.rowsAffected > 0)
                        {
                            if (autoCommit)
                            {
                                parse.database.Commit();
                            }
                        }
                        isok = true;
                    }
                    break;
                case 2:
                    // SELECT returns directly, so its message skips the "|" rewrite below.
                    return engine.Select(result);
                case 3:
                    if (engine.Update(result))
                    {
                        if (result.rowsAffected > 0)
                        {
                            if (autoCommit)
                            {
                                parse.database.Commit();
                            }
                        }
                        isok = true;
                    }
                    break;
                case 4:
                    if (engine.Delete(result))
                    {
                        if (result.rowsAffected > 0)
                        {
                            if (autoCommit)
                            {
                                parse.database.Commit();
                            }
                        }
                        isok = true;
                    }
                    break;
                case 5:
                    if (engine.Truncate(result))
                    {
                        // TRUNCATE always commits, even with autoCommit off, because it reports 0
                        // rows affected.
                        parse.database.Commit();
                        isok = true;
                    }
                    break;
            }
            // A message of the form "n|a|b" is replaced by message n with its placeholders filled.
            // The whole split array is passed, so $1 becomes the number n itself and $2 becomes a.
            if (result.message.Contains("|"))
            {
                string[] parms = result.message.Split('|');
                result.message = SQLError.Message(Convert.ToInt32(parms[0]), parms);
            }
            return isok;
        }

    }
}
