/*
 * Represents a date and time as a double count of seconds since the Unix epoch, which is the only
 * value it keeps and the only one it serializes. Values come in from a DateTime, a raw count,
 * another SQLDate or a string parsed by validate, and go out as a DateTime or formatted text. No
 * time zone conversion is made, since the epoch is built with an unspecified kind and the
 * difference is stored as is.
 */
using System;
using System.Runtime.Serialization;
using System.Globalization;

namespace SQL4Unity
    {

    [Serializable]
    public class SQLDate : ISerializable
        {
        /// <summary>
        /// Fractional seconds are kept, so one and a half days after the epoch is stored as 129600;
        /// earlier dates give a negative value.
        /// </summary>
        private double Seconds;

        public SQLDate() { }

        /// <summary>
        /// Reads the single "Seconds" entry written by GetObjectData, so both must use the same
        /// name.
        /// </summary>
        public SQLDate( SerializationInfo si, StreamingContext sc )
            {
            this.Seconds = (Double)si.GetValue("Seconds",typeof(Double));
            }

        public void GetObjectData( SerializationInfo si, StreamingContext sc )
            {
            si.AddValue("Seconds",this.Seconds,typeof(Double));
            }

        /// <summary>
        /// An empty or unparsable string leaves Seconds at 0, which get() turns back into the epoch
        /// itself, because the result of set is not checked.
        /// </summary>
        public SQLDate( String date )
            {
            this.set( date );
            }

        public SQLDate( DateTime date )
            {
            this.set( date );
            }

        public SQLDate( SQLDate date )
            {
            this.Seconds = date.raw();
            }

        public Boolean set( DateTime date )
            {
            DateTime UNIX_EPOCH_START = new DateTime( 1970, 1, 1, 0, 0, 0 );
            TimeSpan s = date - UNIX_EPOCH_START;
            this.Seconds = s.TotalSeconds;
            return true;
            }

        /// <summary>
        /// Returns false for null, empty or unparsable input and then keeps the previous value.
        /// </summary>
        public Boolean set( String dateString )
            {
            if (String.IsNullOrEmpty(dateString))
                return false;
            DateTime? d = validate(dateString);
            if (d == null)
            return false;
            return this.set((DateTime)d);
            }

        public Boolean set( Double seconds )
            {
            this.Seconds = seconds;
            return true;
            }

        public DateTime get()
            {
            DateTime date = new DateTime( 1970, 1, 1, 0, 0, 0, 0 );
            return date.AddSeconds( this.Seconds );
            }
        public Double raw()
            {
            return this.Seconds;
            }

        /// <summary>
        /// An invalid format makes DateTime.ToString throw, which is turned into a message string
        /// instead of propagating.
        /// </summary>
        public String ToString( String format )
            {
            var date = get();
            try
                {
                return date.ToString(format);
                }
            catch
                {
                return "Invalid format string " + format;
                }
            }


        public override String ToString()
            {
            return ToString( "yyyy-MM-dd HH:mm:ss" );
            }

        public static String ToString( DateTime date )
            {
            return date.ToString("'yyyy-MM-dd HH:mm:ss'");          // enclose with a ' so that it can be used for comparison
            }
        public static String ToString( DateTime date, String format )
            {
            return date.ToString("'" + format + "'");               // enclose with a ' so that it can be used for comparison
            }

        public static String Now()
            {
            return DateTime.Now.ToString("'yyyy-MM-dd HH:mm:ss'");   // enclose with a ' so that it can be used for comparison
            }

        public static String Today()
            {
            return DateTime.Now.ToString("'yyyy-MM-dd'");            // enclose with a ' so that it can be used for comparison
            }

        [NonSerialized]
        private static readonly String[] fDate = { "yyyy-MM-dd", "yyyy-M-dd", "yyyy-M-d", "yyyy-MM-d" } ;          // can not use year at the end
        [NonSerialized] // not surialized but is a static so ok!
        private static readonly String[] fTime = { "HH\\:mm", "H\\:mm", "HH\\:m", "H\\:m",
                                               "HH\\:mm\\:ss", "HH\\:m\\:ss", "H\\:m\\:ss", "H\\:mm\\:s", "HH\\:m\\:s", "H\\:m\\:s"};
        /// <summary>
        /// Tries the four date-only patterns, then the ten time-only patterns, then every date, one
        /// space and time combination; null means none parsed. A time-only string gets the current
        /// date from ParseExact, and AllowWhiteSpaces lets leading, trailing and extra inner spaces
        /// through.
        /// </summary>
        public static DateTime? validate( String date )
            {
            DateTime? result = null;
            try
                {
                result = DateTime.ParseExact( date, fDate, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces );
                }
            catch
                {
                try
                    {
                    result = DateTime.ParseExact( date, fTime, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces );
                    }
                catch
                    {
                    try
                        {
                        // Index i * fTime.Length + j gives each date pattern fTime.Length
                        // consecutive slots, so all 4 * 10 pairs fill the array without gaps.
                        String[] fcombi = new String[fDate.Length * fTime.Length];
                        for (Int32 i = 0; i < fDate.Length; ++i)
                            {
                            for (Int32 j = 0; j < fTime.Length; ++j)
                                {
                                fcombi[i * fTime.Length + j] = fDate[i] + " " + fTime[j];
                                }
                            }
                        result = DateTime.ParseExact( date, fcombi, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces );
                        }
                    catch { }
                    }
                }
            return result;
            }

        }
    }
