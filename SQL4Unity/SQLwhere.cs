/*
 * Plain data holder for one where-clause condition: column, operator, value, usable indexes, join
 * flag and involved tables.
 */
using System;

namespace SQL4Unity
{
    public class SQLwhere
    {
        public String column;       // tableAlias.columnname
        public String operand;
        public object value;
        public SQLIndex[] index;    // indexes to use
        public Boolean join;        // join with other (sub)tabel
        public UInt16[] tabIds;     // involved tables
    }
}
