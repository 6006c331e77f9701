/*
 * Evaluates the ordering operators >, <, >= and <= on two boxed values whose type is known only at
 * run time. The static compare method turns an operator string into a call of the matching
 * overloaded operator on two Compare wrappers. Each operator reads the left value's TypeCode,
 * unboxes both values to that type and compares them. Missing values (DBNull), SQLDate and Multi
 * get their own cases, and a left type with no case is logged through ErrMsg and yields false.
 */
using System;

namespace SQL4Unity
{
    /// <summary>
    /// Wraps a boxed value so query operators can be applied without knowing its type at compile
    /// time.
    /// </summary>
    public class Compare
    {
        /// <summary>
        /// The wrapped value, read only by the operators. A C# null here makes GetType throw
        /// NullReferenceException in each of them, so missing values must arrive as DBNull.Value.
        /// </summary>
        private object arg;
        public Compare(object arg)
        {
            this.arg = arg;
        }

        /// <summary>
        /// Only the four ordering operators are handled; any other operand string returns false.
        /// </summary>
        public static bool compare(string operand, object arg1, object arg2)
        {
            // The operator string must match exactly, with no spaces. For example compare(">=", 4,
            // 4) reaches the Int32 case and returns true, while "=" or "==" fall through to false.
            switch (operand)
            {
                case ">":
                    return new Compare(arg1) > new Compare(arg2);
                case "<":
                    return new Compare(arg1) < new Compare(arg2);
                case ">=":
                    return new Compare(arg1) >= new Compare(arg2);
                case "<=":
                    return new Compare(arg1) <= new Compare(arg2);
            }
            return false;
        }


        /// <summary>
        /// Returns true only when the left value sorts strictly after the right. The other three
        /// operators use the same dispatch, so a newly supported type must be added to all four
        /// switches to keep them consistent.
        /// </summary>
        public static bool operator >(Compare arg1, Compare arg2)
        {
            // The type of the left argument picks the cast, so both arguments must hold the same
            // boxed type or the cast throws InvalidCastException.
            switch (Type.GetTypeCode(arg1.arg.GetType()))
            {
                case TypeCode.UInt16:
                    return (UInt16)arg1.arg > (UInt16)arg2.arg;
                case TypeCode.Int16:
                    return (Int16)arg1.arg > (Int16)arg2.arg;
                case TypeCode.Int32:
                    return (Int32)arg1.arg > (Int32)arg2.arg;
                case TypeCode.Int64:
                    return (Int64)arg1.arg > (Int64)arg2.arg;
                // If either value is NaN, each of the four operators returns false for this pair,
                // since IEEE comparisons involving NaN are false.
                case TypeCode.Double:
                    return (Double)arg1.arg > (Double)arg2.arg;
                case TypeCode.Single:
                    return (Single)arg1.arg > (Single)arg2.arg;
                case TypeCode.Byte:
                    return (Byte)arg1.arg > (Byte)arg2.arg;
                // Characters compare by their UTF-16 code unit value, so 'a' > 'B' is true because
                // 97 > 66.
                case TypeCode.Char:
                    return (char)arg1.arg > (Char)arg2.arg;
                // A null reference on the right is accepted here and sorts before every string, so
                // "a" > null is true.
                case TypeCode.String:
                    // string.Compare uses culture-sensitive ordering, so results can differ
                    // between cultures.
                    return string.Compare((String)arg1.arg, (String)arg2.arg) > 0;
                // A missing value on the left counts as greater and less than any non-null right
                // value, and as neither when both are null.
                case TypeCode.DBNull:
                    if (arg2.arg != DBNull.Value)
                    {
                        return true;
                    }
                    // For example DBNull.Value > 0 is true, while DBNull.Value > DBNull.Value is
                    // false.
                    return false;
                // Reached by SQLDate and Multi values and by any type code with no case above,
                // such as Boolean, SByte, UInt32, UInt64, Decimal and DateTime.
                default:
                    Type kind = arg1.arg.GetType();
                    // Type equality is exact, so a subclass of SQLDate or Multi is not matched and
                    // ends in the logged false.
                    if (kind.Equals(typeof(SQLDate)))
                    {
                        // Dates are ordered by the values returned from raw(). The right value is
                        // cast to SQLDate too, so it must also be a SQLDate.
                        return ((SQLDate)arg1.arg).raw() > ((SQLDate)arg2.arg).raw();
                    }
                    if (kind.Equals(typeof(Multi)))
                    {
                        // Ordering of Multi values is handed to Multi's own > operator.
                        return ((Multi)arg1.arg) > ((Multi)arg2.arg);
                    }
                    // Unknown types are logged and compare as false rather than throwing.
                    ErrMsg.Log("Unknown data type " + arg1.arg.GetType().ToString() + " in compare");
                    return false;
            }
        }

        /// <summary>
        /// Mirror of operator &gt;, reporting strictly-before. Its DBNull case also returns true
        /// against any non-null right value, so DBNull &lt; x and DBNull &gt; x both hold.
        /// </summary>
        public static bool operator <(Compare arg1, Compare arg2)
        {
            switch (Type.GetTypeCode(arg1.arg.GetType()))
            {
                case TypeCode.UInt16:
                    return (UInt16)arg1.arg < (UInt16)arg2.arg;
                case TypeCode.Int16:
                    return (Int16)arg1.arg < (Int16)arg2.arg;
                case TypeCode.Int32:
                    return (Int32)arg1.arg < (Int32)arg2.arg;
                case TypeCode.Int64:
                    return (Int64)arg1.arg < (Int64)arg2.arg;
                case TypeCode.Double:
                    return (Double)arg1.arg < (Double)arg2.arg;
                case TypeCode.Single:
                    return (Single)arg1.arg < (Single)arg2.arg;
                case TypeCode.Byte:
                    return (Byte)arg1.arg < (Byte)arg2.arg;
                case TypeCode.Char:
                    return (char)arg1.arg < (Char)arg2.arg;
                case TypeCode.String:
                    return string.Compare((String)arg1.arg, (String)arg2.arg) < 0;
                case TypeCode.DBNull:
                    if (arg2.arg != DBNull.Value)
                    {
                        return true;
                    }
                    return false;
                default:
                    Type kind = arg1.arg.GetType();
                    if (kind.Equals(typeof(SQLDate)))
                    {
                        return ((SQLDate)arg1.arg).raw() < ((SQLDate)arg2.arg).raw();
                    }
                    if (kind.Equals(typeof(Multi)))
                    {
                        return ((Multi)arg1.arg) < ((Multi)arg2.arg);
                    }
                    // Logs the same text as operator >, so a log entry does not show which
                    // operator was applied.
                    ErrMsg.Log("Unknown data type " + arg1.arg.GetType().ToString() + " in compare");
                    return false;
            }
        }

        /// <summary>
        /// Unlike &gt; and &lt;, this operator and &lt;= treat two DBNull values as satisfying the
        /// comparison, so DBNull &gt;= DBNull is true while DBNull &gt; DBNull is false.
        /// </summary>
        public static bool operator >=(Compare arg1, Compare arg2)
        {
            switch (Type.GetTypeCode(arg1.arg.GetType()))
            {
                case TypeCode.UInt16:
                    return (UInt16)arg1.arg >= (UInt16)arg2.arg;
                case TypeCode.Int16:
                    return (Int16)arg1.arg >= (Int16)arg2.arg;
                case TypeCode.Int32:
                    return (Int32)arg1.arg >= (Int32)arg2.arg;
                case TypeCode.Int64:
                    return (Int64)arg1.arg >= (Int64)arg2.arg;
                case TypeCode.Double:
                    return (Double)arg1.arg >= (Double)arg2.arg;
                case TypeCode.Single:
                    return (Single)arg1.arg >= (Single)arg2.arg;
                case TypeCode.Byte:
                    return (Byte)arg1.arg >= (Byte)arg2.arg;
                case TypeCode.Char:
                    return (char)arg1.arg >= (Char)arg2.arg;
                case TypeCode.String:
                    return string.Compare((String)arg1.arg, (String)arg2.arg) >= 0;
                // Null on the left always satisfies >= and <=, whatever the right value is.
                case TypeCode.DBNull:
                    return true;
                default:
                    Type kind = arg1.arg.GetType();
                    if (kind.Equals(typeof(SQLDate)))
                    {
                        return ((SQLDate)arg1.arg).raw() >= ((SQLDate)arg2.arg).raw();
                    }
                    if (kind.Equals(typeof(Multi)))
                    {
                        return ((Multi)arg1.arg) >= ((Multi)arg2.arg);
                    }
                    ErrMsg.Log("Unknown data type " + kind.ToString() + " in compare");
                    return false;
            }
        }
        /// <summary>
        /// For non-NaN values of a supported type, a &lt;= b gives the same result as !(a &gt; b).
        /// For a DBNull left value and a non-null right value, both a &lt;= b and a &gt; b are
        /// true.
        /// </summary>
        public static bool operator <=(Compare arg1, Compare arg2)
        {
            switch (Type.GetTypeCode(arg1.arg.GetType()))
            {
                case TypeCode.UInt16:
                    return (UInt16)arg1.arg <= (UInt16)arg2.arg;
                case TypeCode.Int16:
                    return (Int16)arg1.arg <= (Int16)arg2.arg;
                case TypeCode.Int32:
                    return (Int32)arg1.arg <= (Int32)arg2.arg;
                case TypeCode.Int64:
                    return (Int64)arg1.arg <= (Int64)arg2.arg;
                case TypeCode.Double:
                    return (Double)arg1.arg <= (Double)arg2.arg;
                case TypeCode.Single:
                    return (Single)arg1.arg <= (Single)arg2.arg;
                case TypeCode.Byte:
                    return (Byte)arg1.arg <= (Byte)arg2.arg;
                case TypeCode.Char:
                    return (char)arg1.arg <= (Char)arg2.arg;
                case TypeCode.String:
                    return string.Compare((String)arg1.arg, (String)arg2.arg) <= 0;
                case TypeCode.DBNull:
                    return true;
                default:
                    Type kind = arg1.arg.GetType();
                    if (kind.Equals(typeof(SQLDate)))
                    {
                        return ((SQLDate)arg1.arg).raw() <= ((SQLDate)arg2.arg).raw();
                    }
                    if (kind.Equals(typeof(Multi)))
                    {
                        return ((Multi)arg1.arg) <= ((Multi)arg2.arg);
                    }
                    ErrMsg.Log("Unknown data type " + kind.ToString() + " in compare");
                    return false;
            }
        }

    }
}
