/*
 * Describes one table column (ids, sequence, names, data type and length, constraint and state
 * flags, and a value string) and saves and loads it through custom serialization. GetObjectData
 * writes each field under a string key, and the two-argument constructor reads the same keys back.
 * The two key lists must stay in step: a key renamed on one side only breaks loading.
 */
using System;

namespace SQL4Unity
{
    /// <summary>
    /// Because the class implements ISerializable, the formatter calls GetObjectData to write it
    /// and the (SerializationInfo, StreamingContext) constructor to read it, not field-by-field
    /// reflection.
    /// </summary>
    [Serializable()]
    public class Column : System.Runtime.Serialization.ISerializable
    {

        public UInt16 id;
        public UInt16 tabId;
        public UInt16 dbId;
        public UInt16 seq;
        public string columnName = "newcolumn";
        public string displayName = "NewColumn";
        public string dataType = "string";
        public UInt16 dataLength;
        public bool allowNull;
        public bool primaryKey;
        public bool autoIncrement;
        public bool hidden;
        public bool dropped;
        public bool created;
        public string value = string.Empty;

        /// <summary>
        /// Leaves every field at its initializer default, so a new column starts as a
        /// nullable-false "string" column named "newcolumn".
        /// </summary>
        public Column() { }

        /* for Serializable interface */
        public Column(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext sc)
        {
            // SerializationInfo.GetValue throws a SerializationException when a key is absent, so
            // stored data lacking any of these keys cannot be loaded.
            id = (UInt16)si.GetValue("id", typeof(UInt16));
            tabId = (UInt16)si.GetValue("tabId", typeof(UInt16));
            dbId = (UInt16)si.GetValue("dbId", typeof(UInt16));
            seq = (UInt16)si.GetValue("seq", typeof(UInt16));
            columnName = (string)si.GetValue("columnName", typeof(string));
            displayName = (string)si.GetValue("displayName", typeof(string));
            dataType = (string)si.GetValue("dataType", typeof(string));
            dataLength = (UInt16)si.GetValue("dataLength", typeof(UInt16));
            allowNull = (bool)si.GetValue("allowNull", typeof(bool));
            primaryKey = (bool)si.GetValue("primaryKey", typeof(bool));
            autoIncrement = (bool)si.GetValue("autoIncrement", typeof(bool));
            hidden = (bool)si.GetValue("hidden", typeof(bool));
            dropped = (bool)si.GetValue("dropped", typeof(bool));
            created = (bool)si.GetValue("created", typeof(bool));
            value = (string)si.GetValue("value", typeof(string));
        }

        /// <summary>
        /// Each key and type given here must match the constructor's reads above; a null string is
        /// stored as null and comes back as null.
        /// </summary>
        public void GetObjectData(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext sc)
        {
            si.AddValue("id", id, typeof(UInt16));
            si.AddValue("tabId", tabId, typeof(UInt16));
            si.AddValue("dbId", dbId, typeof(UInt16));
            si.AddValue("seq", seq, typeof(UInt16));
            si.AddValue("columnName", columnName, typeof(string));
            si.AddValue("displayName", displayName, typeof(string));
            si.AddValue("dataType", dataType, typeof(string));
            si.AddValue("dataLength", dataLength, typeof(UInt16));
            si.AddValue("allowNull", allowNull, typeof(bool));
            si.AddValue("primaryKey", primaryKey, typeof(bool));
            si.AddValue("autoIncrement", autoIncrement, typeof(bool));
            si.AddValue("hidden", hidden, typeof(bool));
            si.AddValue("dropped", dropped, typeof(bool));
            si.AddValue("created", created, typeof(bool));
            si.AddValue("value", value, typeof(string));
        }
    }
}
