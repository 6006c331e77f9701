/*
 * Holds database-wide header values (identity, names, version text, three unsigned counters, and
 * dirty and compression flags) and saves and loads them through custom serialization. Instances
 * are handed to PageManager's ObjectToPage and PageToObject calls by the row and table code. The
 * dirty flag is only ever set here, never cleared.
 */
using System;
using System.Runtime.Serialization;

namespace SQL4Unity
{
    [Serializable()]
    public class DataBase : System.Runtime.Serialization.ISerializable
    {
        public string origin = "SQL4Unity Copyright PeldaTro.SoftWare 2018. All Rights Reserved";
        public UInt16 id;
        public string databaseName = "newdatabase";
        public string displayName = "NewDatabase";
        public string version = "V.1.0.1";
        public UInt32 stack = 2;
        public UInt32 sys = 3;
        public UInt32 lastPage = 1;
        public bool isDirty;
        public bool isCompressed = true;

        /// <summary>
        /// Resets the two flags that the deserialization constructor below also reads from the
        /// stream.
        /// </summary>
        [OnDeserializing]
        private void SetDefault(StreamingContext sc)
        {
            isDirty = false;
            isCompressed = true;
        }

        public DataBase() { }

        /* for Serializable interface */
        public DataBase(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext sc)
        {
            origin = (string)si.GetValue("origin", typeof(string));
            id = (UInt16)si.GetValue("id", typeof(UInt16));
            databaseName = (string)si.GetValue("databaseName", typeof(string));
            displayName = (string)si.GetValue("displayName", typeof(string));
            version = (string)si.GetValue("version", typeof(string));
            stack = (UInt32)si.GetValue("stack", typeof(UInt32));
            sys = (UInt32)si.GetValue("sys", typeof(UInt32));
            lastPage = (UInt32)si.GetValue("lastPage", typeof(UInt32));
            // The stored dirty state is restored as saved, so a header written while dirty loads
            // dirty.
            isDirty = (bool)si.GetValue("isDirty", typeof(bool));
            isCompressed = (bool)si.GetValue("isCompressed", typeof(bool));
        }

        public void GetObjectData(SerializationInfo si, StreamingContext sc)
        {
            si.AddValue("origin", origin, typeof(string));
            si.AddValue("id", id, typeof(UInt16));
            si.AddValue("databaseName", databaseName, typeof(string));
            si.AddValue("displayName", displayName, typeof(string));
            si.AddValue("version", version, typeof(string));
            si.AddValue("stack", stack, typeof(UInt32));
            si.AddValue("sys", sys, typeof(UInt32));
            si.AddValue("lastPage", lastPage, typeof(UInt32));
            si.AddValue("isDirty", isDirty, typeof(bool));
            si.AddValue("isCompressed", isCompressed, typeof(bool));
        }

        /// <summary>
        /// Only raises the flag; no method in this class lowers it again.
        /// </summary>
        public void setDirty()
        {
            isDirty = true;
        }
    }
}
