/*
 * Serializable record of freed page numbers waiting for reuse, kept first-in first-out, with a
 * dirty flag telling the owner it must be saved. PageManager dequeues from it before growing the
 * file, enqueues pages it releases and calls setDirty after each change.
 */
using System;
using System.IO.Compression;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace SQL4Unity
    {
    [Serializable]
    public class SQLStack : ISerializable
        {
        public Boolean isDirty = false;
        public Queue emptyPages = new Queue();  // queue of pages to use

        [OnDeserializing]
        private void SetDefault( StreamingContext sc )  // not serialize
            {
            isDirty = false;
            }

        //========================================================================
        //
        //      Serialize routines
        //
        //========================================================================

        public SQLStack() { }

        /// <summary>
        /// Restores the flag and the queue from the entries GetObjectData writes under the same
        /// names.
        /// </summary>
        public SQLStack( SerializationInfo si, StreamingContext sc )
            {
            this.isDirty = (Boolean)si.GetValue("isDirty",typeof(Boolean));
            this.emptyPages = (Queue)si.GetValue("emptyPages",typeof(Queue));
            }

        public void GetObjectData( SerializationInfo si, StreamingContext sc )
            {
            si.AddValue("isDirty",this.isDirty,typeof(Boolean));
            si.AddValue("emptyPages",this.emptyPages,typeof(Queue));
            }

        public void setDirty()
            {
            this.isDirty = true;
            }
        }
    }
