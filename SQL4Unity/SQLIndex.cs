/*
 * Carries what a statement needs to use one index: the index, its columns resolved from the
 * catalog, and two key buffers holding a row's index key before and after a change. setIndex must
 * run before fillKeys or showKeys, since it creates the arrays they use.
 */
using System;

namespace SQL4Unity
    {
    public class SQLIndex
        {
        public Column column;       // when tryout if key equals 
        public Int32 colIndIx;      // find the equal-part of the key for the table-index
        public Index index;         // index to use
        public Column[] columns;    // index colommns
        public object[] oldKeys;    // keys of old row
        public object[] newKeys;    // keys of new row

        public SQLIndex()
            {
            }

        public SQLIndex( Column column )
            {
            this.column = column;
            }
        public SQLIndex( Index index, SysTable sys )
            {
            this.setIndex( index, sys );
            }

        /// <summary>
        /// If column was set by the constructor, colIndIx records its position among the index
        /// columns; otherwise, or when it is not in the index, colIndIx keeps its earlier value, 0
        /// for a new object.
        /// </summary>
        public void setIndex( Index index, SysTable sys )
            {
            this.index = index;
            //  index columns
            this.columns = new Column[index.columns.Count];
            for (int i = 0; i < index.columns.Count; i++)
                {
                columns[i] = sys.columns[index.columns[i]];
                if (this.column != null && columns[i].id == this.column.id)
                    this.colIndIx = i;
                }

            // create buffers to hold keyvalues old and new
            this.oldKeys = new object[index.columns.Count];
            this.newKeys = new object[index.columns.Count];
            for (int i = 0; i < oldKeys.Length; ++i)
                {
                // Both buffers start as DBNull.Value, so showKeys never calls ToString on null.
                oldKeys[i] = DBNull.Value;
                newKeys[i] = DBNull.Value;
                }
            }

        /// <summary>
        /// Writes only into oldKeys; an index past the end, or a call before setIndex, is silently
        /// ignored.
        /// </summary>
        public void setValue( object value, Int32 ix )
            {
            if (oldKeys != null && oldKeys.Length > ix)
                oldKeys[ix] = value;
            }

        /// <summary>
        /// Values are fetched by column id in index column order, so slot i belongs to columns[i];
        /// a null row leaves its buffer unchanged.
        /// </summary>
        public void fillKeys( DataRow oldRow, DataRow newRow )
            {
            if (oldRow != null)
                {
                for (Int32 i = 0; i < this.columns.Length; i++)
                    {
                    this.oldKeys[i] = oldRow.GetValue( this.columns[i].id );
                    }
                }

            if (newRow != null)
                {
                for (Int32 i = 0; i < this.columns.Length; i++)
                    {
                    this.newKeys[i] = newRow.GetValue( this.columns[i].id );
                    }
                }

            }
        public String showKeys( Boolean old )
            {
            String res = String.Empty;
            for (Int32 i = 0; i < columns.Length; ++i)
                {
                if (old)
                    res += this.oldKeys[i].ToString() + " ";
                else
                    res += this.newKeys[i].ToString() + " ";
                }
            return res;
            }

        }
    }
