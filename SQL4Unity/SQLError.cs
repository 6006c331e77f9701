/*
 * Holds the message table used for status and error text. Open loads it once from a Unity
 * Resources text file named SQL4Unity followed by the language code; the Error, Warn, Info and
 * Message methods fetch an entry by number, fill in $1, $2 and so on from the given strings, and
 * optionally log it. Once a table is loaded, later Open calls return at once, whatever language
 * they ask for. When no file is found or nothing was loaded, a single fallback entry answers every
 * number. The int forms of Error return -1, the bool forms return false, and Info returns true.
 */
using System;
using System.IO;
using UnityEngine;

namespace SQL4Unity
{
    public static class SQLError
    {
        /// <summary>
        /// Kept message lines, indexed by message number; null until Open loads them or checkIx
        /// puts the fallback entry in.
        /// </summary>
        public static string[] errorList = null;
        /// <summary>
        /// When true, every lookup returns entry 0.
        /// </summary>
        public static bool quiet = false;

        public static bool Open(string language)
        {
            try
            {
                if (String.IsNullOrEmpty(language))
                {
                    language = "EN";
                }
                bool full = true;
                if (errorList != null)
                {
                    return true;
                }
                quiet = ! full;
                if (!full)
                {
                    errorList = new string[1];
                    errorList[0] = "Quiet mode. No details avaialble";
                    return true;
                }
                string[] seps = new string[1] { "//" };


                // For language EN, the resource asked for is SQL4UnityEN.
                string path = "SQL4Unity" + language;
                TextAsset textFile = Resources.Load(path) as TextAsset;
                if (textFile == null)
                {
                    ErrMsg.Log("Error Message File "+path+" not found");
                    full = false;
                    quiet = true;
                    errorList = new string[1];
                    errorList[0] = "No Error file. No details available";
                    return true;
                }
                string content = textFile.text;

                // An empty file returns false with errorList still null, so a later lookup gets
                // the fallback entry from checkIx.
                if (content.Length == 0)
                {
                    ErrMsg.Log("No data found in Error file "+path);
                    return false;
                }
                content = content.Replace("\r", "");
                content = content.Replace("\t", " ");
                string[] lines = content.Split('\n');
                errorList = new string[lines.Length];
                int i = 0;
                for (int x = 0; x < lines.Length; x++)
                {

                    // Lines that start with * and blank lines are skipped, so message numbers
                    // count kept lines only: with one * line at the top, the second line of the
                    // file becomes entry 0. Each kept line keeps only its first non-empty part
                    // between // separators, so "Row not found // note" gives "Row not found ".
                    if (!lines[x].StartsWith("*") && lines[x].Length > 0)
                    {
                        // A line made only of "//" separators leaves parts empty, and reading
                        // parts[0] then throws. The catch returns false and leaves the list unset.
                        string[] parts = lines[x].Split(seps, StringSplitOptions.RemoveEmptyEntries);
                        errorList[i] = parts[0];
                        i++;

                    }
                }
                // The list holds the kept lines only, so a number past them gets entry 0.
                Array.Resize(ref errorList, i);
                return true;
            }
            catch
            {
                errorList = null;
                return false;
            }
        }

        public static int Error(int ix, ref string msg, bool trace)
        {
            int x = checkIx(ix);
            msg = errorList[x];
            if (trace)
            {
                ErrMsg.Log(ix + ": " + msg);
            }
            return -1;
        }
        public static int Error(int ix, ref string msg, string[] replace, bool trace)
        {
            int x = checkIx(ix);
            msg = errorList[x];
            for (int ix2 = 0; ix2 < replace.Length; ix2++)
            {
                msg = msg.Replace("$" + (ix2 + 1), replace[ix2]);
            }
            if (trace)
            {
                ErrMsg.Log(ix + ": " + msg);
            }
            return -1;
        }
        public static bool Error(int ix, ref string msg)
        {
            int x = checkIx(ix);
            msg = errorList[x];
            return false;
        }
        public static bool Error(int ix, ref string msg, string[] replace)
        {
            int x = checkIx(ix);
            msg = errorList[x];
            for (int ix2 = 0; ix2 < replace.Length; ix2++)
            {
                msg = msg.Replace("$" + (ix2 + 1), replace[ix2]);
            }
            return false;
        }
        public static void Warn(int ix, ref string msg, bool trace)
        {
            int x = checkIx(ix);
            msg = errorList[x];
            if (trace)
            {
                ErrMsg.Log(ix + ": " + msg);
            }
        }
        public static bool Info(int ix, ref string msg, bool trace)
        {
            int x = checkIx(ix);
            msg = errorList[x];
            if (trace)
            {
                ErrMsg.Log(ix + ": " + msg);
            }
            return true;
        }
        public static string Message(int ix)
        {
            int xf = checkIx(ix);
            return errorList[xf];

        }

        /// <summary>
        /// Placeholders are replaced in order, $1 by replace[0] and $2 by replace[1]; a message
        /// without them comes back unchanged.
        /// </summary>
        public static string Message(int ix, params string[] replace)
        {
            int x = checkIx(ix);
            string msg = errorList[x];
            for (int ix2 = 0; ix2 < replace.Length; ix2++)
            {
                msg = msg.Replace("$" + (ix2 + 1), replace[ix2]);
            }
            return msg;
        }
        /// <summary>
        /// Turns a message number into a usable position: 0 in quiet mode or when nothing is
        /// loaded, and 0 with a log line when the number is past the end of the list.
        /// </summary>
        private static int checkIx(int ix)
        {
            if (quiet || errorList == null)
            {
                // An unloaded list gets the quiet entry that a missing file gives, for the callers
                // to read.
                if (errorList == null)
                {
                    quiet = true;
                    errorList = new string[1] { "No Error file. No details available" };
                }
                return 0;
            }
            if (ix >= errorList.Length)
            {
                ErrMsg.Log("SQLError: Unknown message index " + ix);
                ix = 0;
            }
            return ix;
        }

    }
}
