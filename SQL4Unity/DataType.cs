/*
 * Maps the database's column type names to .NET types and carries values of each type through
 * parsing, checking, literal syntax and copying. isValid turns typed text into a stored value.
 * makeValid and ToString write the literal forms: quotes for strings and dates, braces for
 * composite and reference types. extractData reads those literals back off the front of a
 * statement string, and Copy and convert duplicate or translate stored values. The static methods
 * that take a type name lower-case it first, except isNumeric and isNotNull, and none of them
 * consult the instance list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SQL4Unity
{
    [Serializable]
    public class DataType
    {
        /// <summary>
        /// Known type names for this instance, in the mixed case the constructor uses (for example
        /// DateTime, Color32); ushort, which most static methods handle, is not registered here.
        /// </summary>
        public List<string> dataType = new List<string>();

        /// <summary>
        /// Fills the list with the 24 built-in names: scalar types first, then the composite value
        /// types, then GameObject and the asset reference kinds.
        /// </summary>
        public DataType()
        {
            if (dataType.Count == 0)
            {
                dataType.Add("int");
                dataType.Add("string");
                dataType.Add("bool");
                dataType.Add("short");
                dataType.Add("long");
                dataType.Add("double");
                dataType.Add("float");
                dataType.Add("byte");
                dataType.Add("char");
                dataType.Add("DateTime");
                dataType.Add("TimeStamp");
                dataType.Add("Vector2");
                dataType.Add("Vector3");
                dataType.Add("Vector4");
                dataType.Add("Quaternion");
                dataType.Add("Rect");
                dataType.Add("Color");
                dataType.Add("Color32");
                dataType.Add("GameObject");
                dataType.Add("Resource");
                dataType.Add("Texture2D");
                dataType.Add("Material");
                dataType.Add("Sprite");
                dataType.Add("AudioClip");
            }
        }

        /// <summary>
        /// Returns true after adding a new name, or false if it is already present; List.Contains
        /// compares exactly, so "Int" would be added next to "int".
        /// </summary>
        public bool Add(string type)
        {
            if (!dataType.Contains(type))
            {
                dataType.Add(type);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lower-cases the name and resolves it to the runtime type stored for it: datetime and
        /// timestamp both give DateTime, and every asset kind (resource, texture2d, material,
        /// sprite, audioclip) collapses to Object. Unknown names, including name, return null. A
        /// null name throws inside the try, is passed to Utility.reportError and also yields null.
        /// </summary>
        public static Type typeOf(string dataType)
        {
            try
            {
                switch (dataType.ToLower())
                {
                    case "string":
                        return typeof(string);
                    case "datetime":
                    case "timestamp":
                        return typeof(DateTime);
                    case "short":
                        return typeof(short);
                    case "ushort":
                        return typeof(ushort);
                    case "int":
                        return typeof(int);
                    case "long":
                        return typeof(long);
                    case "double":
                        return typeof(double);
                    case "float":
                        return typeof(float);
                    case "char":
                        return typeof(char);
                    case "byte":
                        return typeof(byte);
                    case "bool":
                        return typeof(bool);
                    case "vector2":
                        return typeof(Vector2);
                    case "vector3":
                        return typeof(Vector3);
                    case "vector4":
                        return typeof(Vector4);
                    case "rect":
                        return typeof(Rect);
                    case "quaternion":
                        return typeof(Quaternion);
                    case "color":
                        return typeof(Color);
                    case "color32":
                        return typeof(Color32);
                    case "gameobject":
                        return typeof(GameObject);
                    case "resource":
                    case "texture2d":
                    case "material":
                    case "sprite":
                    case "audioclip":
                        return typeof(Object);
                    case "multiple":
                        return typeof(Multi);
                }
            }
            catch (Exception ex)
            {
                Utility.reportError(ex);
            }
            return null;
        }

        /// <summary>
        /// Returns true when the text is acceptable for the column type. valid gets DBNull for the
        /// literal null and the parsed value on success. On a failed scalar parse it gets the
        /// type's default (for example 0) even though false is returned, so callers must check the
        /// result. msg holds the reason for a rejection and stays empty on success.
        /// </summary>
        public static bool isValid(string dataType, string value, ref string msg, out object valid)
        {
            msg = string.Empty;
            valid = DBNull.Value;

            // The literal null in any capitalisation is accepted before the type is looked at and
            // stores DBNull; this holds for timestamp columns too, which reject every other value.
            if (value.ToLower() == "null")
                return true;

            try
            {
                bool isValid = true;
                // Only strings keep their surrounding whitespace; every other type is trimmed
                // first, so " 42 " is a valid int.
                if (dataType.ToLower() != "string")
                    value = value.Trim();

                switch (dataType.ToLower())
                {
                    case "string":
                        // Single quotes delimit string literals in extractData and ToString, so
                        // one inside the text is rejected; the text is still placed in valid.
                        if (value.Contains("'"))
                        {
                            isValid = false;
                            msg = "A string may not contain a ' (single quote) use ` (back tick) instead";
                        }
                        valid = value;
                        break;
                    case "datetime":
                        // On success the stored value is an SQLDate built from the parsed
                        // DateTime, not the DateTime itself.
                        DateTime? tmp = SQLDate.validate(value);
                        if (!tmp.HasValue)
                        {
                            isValid = false;
                            msg = "A Date Time must be in the format 'yyyy-mm-dd hh:mm:ss'";
                        }
                        else
                        {
                            SQLDate isd = new SQLDate();
                            isd.set(tmp.Value);
                            valid = isd;
                        }
                        break;
                    case "timestamp":
                        // A TimeStamp column never takes a typed value; only null gets past the
                        // check above.
                        isValid = false;
                        msg = "Cannot supply value for a TimeStamp column";
                        break;
                    // Checks an identifier rather than column data. The three checks run in order
                    // and each failure overwrites msg, so the last failing rule is reported: an
                    // empty value fails both the pattern and the length check and reports the
                    // length message.
                    case "name":
                        if (!rName.IsMatch(value))
                        {
                            isValid = false;
                            msg = "A name may only contain the characters A-Z, a-z, 0-9 and _";
                        }
                        if (Reserved.words.ContainsKey(value.ToLower()))
                        {
                            isValid = false;
                            msg = "A name may not be a reserved word. See documentation for details.";
                        }
                        // A 17-character identifier fails here even when it matches the pattern
                        // and is not reserved.
                        if (value.Length == 0 || value.Length > 16)
                        {
                            isValid = false;
                            msg = "A name must have a length between 1 and 16 characters";
                        }
                        valid = value;
                        break;
                    case "short":
                        short sh;
                        // TryParse also rejects values outside the type's range, so 40000 fails
                        // for short (maximum 32767).
                        if (!short.TryParse(value, out sh))
                        {
                            isValid = false;
                            msg = "A short can only contain + or - and 0-9";
                        }
                        valid = sh;
                        break;
                    case "ushort":
                        ushort us;
                        if (!ushort.TryParse(value, out us))
                        {
                            isValid = false;
                            msg = "An unsigned short can only contain 0-9";
                        }
                        valid = us;
                        break;
                    case "int":
                        int i;
                        if (!int.TryParse(value, out i))
                        {
                            isValid = false;
                            msg = "An integer can only contain + or - and 0-9";
                        }
                        valid = i;
                        break;
                    case "long":
                        long l;
                        if (!long.TryParse(value, out l))
                        {
                            isValid = false;
                            msg = "A long can only contain + or - and 0-9";
                        }
                        valid = l;
                        break;
                    case "double":
                        double d;
                        if (!double.TryParse(value, out d))
                        {
                            isValid = false;
                            msg = "A double can only contain + or - and . 0-9";
                        }
                        valid = d;
                        break;
                    case "float":
                        float f;
                        if (!float.TryParse(value, out f))
                        {
                            isValid = false;
                            msg = "A float can only contain + or - . 0-9 and f";
                        }
                        valid = f;
                        break;
                    case "char":
                        // char.TryParse succeeds only for exactly one character, so after
                        // trimming, "ab", " " and an empty value all fail.
                        char c;
                        if (!char.TryParse(value, out c))
                        {
                            isValid = false;
                            msg = "Invalid  value for type char.";
                        }
                        valid = c;
                        break;
                    case "byte":
                        byte by;
                        if (!byte.TryParse(value, out by))
                        {
                            isValid = false;
                            msg = "Invalid value for type byte";
                        }
                        valid = by;
                        break;
                    case "bool":
                        // bool.TryParse accepts true and false in any capitalisation; 1 and 0 are
                        // rejected.
                        bool b;
                        if (!bool.TryParse(value, out b))
                        {
                            isValid = false;
                            msg = "A bool must be either true or false";
                        }
                        valid = b;
                        break;
                    case "vector2":
                        try
                        {
                            // Too few tokens throw IndexOutOfRangeException and a bad number
                            // throws FormatException, both caught below. Extra tokens are ignored,
                            // so "1,2,3" gives a Vector2 of 1 and 2.
                            string[] tokens = value.Split(',');
                            valid = new Vector2(float.Parse(tokens[0].Trim()), float.Parse(tokens[1].Trim()));
                        }
                        catch
                        {
                            isValid = false;
                            msg = "A Vector2 must be in the format n,n";
                        }
                        break;
                    case "vector3":
                        try
                        {
                            string[] tokens = value.Split(',');
                            valid = new Vector3(float.Parse(tokens[0].Trim()), float.Parse(tokens[1].Trim()), float.Parse(tokens[2].Trim()));
                        }
                        catch
                        {
                            isValid = false;
                            msg = "A Vector3 must be in the format n,n,n";
                        }
                        break;
                    case "vector4":
                    case "rect":
                    case "quaternion":
                        try
                        {
                            // The value is split once, then the four-component type named by the
                            // column is built; each of the three needs at least four tokens, and
                            // any beyond the fourth are ignored.
                            string[] tokens = value.Split(',');
                            switch (dataType.ToLower())
                            {
                                case "vector4":
                                    valid = new Vector4(float.Parse(tokens[0].Trim()), float.Parse(tokens[1].Trim()), float.Parse(tokens[2].Trim()), float.Parse(tokens[3].Trim()));
                                    break;
                                case "rect":
                                    valid = new Rect(float.Parse(tokens[0]), float.Parse(tokens[1].Trim()), float.Parse(tokens[2].Trim()), float.Parse(tokens[3].Trim()));
                                    break;
                                case "quaternion":
                                    valid = new Quaternion(float.Parse(tokens[0]), float.Parse(tokens[1].Trim()), float.Parse(tokens[2].Trim()), float.Parse(tokens[3].Trim()));
                                    break;
                            }
                        }
                        catch
                        {
                            isValid = false;
                            msg = "A " + dataType + " must be in the format n,n,n,n";
                        }
                        break;
                    case "color":
                        try
                        {
                            string[] tokens = value.Split(',');
                            // Three tokens use the three-argument constructor, any other count the
                            // four-argument one, which throws for fewer than four. Each component
                            // must parse as a byte, so 300 or 0.5 is rejected.
                            if (tokens.Length == 3)
                                valid = new Color(byte.Parse(tokens[0]), byte.Parse(tokens[1]), byte.Parse(tokens[2]));
                            else
                                valid = new Color(byte.Parse(tokens[0]), byte.Parse(tokens[1]), byte.Parse(tokens[2]), byte.Parse(tokens[3]));
                        }
                        catch
                        {
                            isValid = false;
                            msg = "A " + dataType + " must be in the format n,n,n or n,n,n,n";
                        }
                        break;
                    case "color32":
                        try
                        {
                            string[] tokens = value.Split(',');
                            // Exactly four byte components are read; a fifth is ignored.
                            valid = new Color32(byte.Parse(tokens[0]), byte.Parse(tokens[1]), byte.Parse(tokens[2]), byte.Parse(tokens[3]));
                        }
                        catch
                        {
                            isValid = false;
                            msg = "A " + dataType + " must be in the format n,n,n,n";
                        }
                        break;
                    case "gameobject":
                        try
                        {
                            // The value is a comma-separated list of KEY:value pairs, for example
                            // NAME:Player or NAME:Player,TAG:Enemy. valid ends up holding the
                            // lookup result for the last pair. Any pair that resolves to null
                            // makes the whole value invalid, and msg names the last such pair.
                            string[] toks = value.Split(',');
                            if (toks.Length == 0)
                                throw new ArgumentException();
                            for (int i1 = 0; i1 < toks.Length; i1++)
                            {
                                string[] tokens = toks[i1].Split(':');
                                // A pair without exactly one colon, or with an empty right side,
                                // throws; the catch turns that into the format message, replacing
                                // any not-found message set earlier.
                                if (tokens.Length != 2)
                                    throw new ArgumentException();
                                if (tokens[1].Length == 0)
                                    throw new ArgumentException();
                                valid = GameObject.isValid(tokens[0], tokens[1]);
                                if (valid == null)
                                {
                                    isValid = false;
                                    msg = "GameObject with " + tokens[0].Trim() + " " + tokens[1].Trim() + " not found";
                                }
                            }
                        }
                        catch
                        {
                            isValid = false;
                            msg = "A GameObject reference must be in the format NAME:name or TAG:tag";
                        }
                        break;
                    case "resource":
                    case "texture2d":
                    case "material":
                    case "sprite":
                    case "audioclip":
                        try
                        {
                            // Uses the same pair syntax as GameObject, but each pair is resolved
                            // by Object.isValid together with the column type, and a not-found
                            // message names the right-hand side only.
                            string[] toks = value.Split(',');
                            if (toks.Length == 0)
                                throw new ArgumentException();
                            for (int i1 = 0; i1 < toks.Length; i1++)
                            {
                                string[] tokens = toks[i1].Split(':');
                                if (tokens.Length != 2)
                                    throw new ArgumentException();
                                if (tokens[1].Length == 0)
                                    throw new ArgumentException();
                                valid = Object.isValid(dataType, tokens[0], tokens[1]);
                                if (valid == null)
                                {
                                    isValid = false;
                                    msg = dataType + " with name " + tokens[1].Trim() + " not found";
                                }
                            }
                        }
                        catch
                        {
                            isValid = false;
                            msg = "A Unity " + dataType + " reference must be in the format NAME:path/name";
                        }
                        break;
                    default:
                        // Any name not handled above, including names registered only through Add,
                        // is rejected.
                        isValid = false;
                        msg = "Unknown datatype " + dataType;
                        break;
                }
                return isValid;
            }
            catch (Exception ex)
            {
                // Exceptions that escape the per-type handlers are reported and the value is
                // treated as invalid.
                Utility.reportError(ex);
            }
            return false;
        }

        /// <summary>
        /// Turns a value into literal syntax for a statement of the given type, or gives a
        /// placeholder template when the value is empty. Strings and dates get single quotes,
        /// composite and reference types get braces, and numbers, chars and bools pass through
        /// unchanged. For example, makeValid("vector3", "1,2,3") gives {1,2,3} and makeValid("int",
        /// "") gives n.
        /// </summary>
        public static string makeValid(string dataType, string value)
        {
            switch (dataType.ToLower())
            {
                case "string":
                    if (!string.IsNullOrEmpty(value))
                        value = "'" + value + "'";
                    else
                        value = "'string value'";
                    break;
                case "datetime":
                    if (!string.IsNullOrEmpty(value))
                        value = "'" + value + "'";
                    else
                        value = "'yyyy-mm-dd hh:mm:ss'";
                    break;
                case "timestamp":
                    // Nothing is emitted for a timestamp column, whatever value was passed.
                    value = string.Empty;
                    break;
                case "ushort":
                case "short":
                case "int":
                case "long":
                case "byte":
                    if (string.IsNullOrEmpty(value))
                        value = "n";
                    break;
                case "double":
                case "float":
                    if (string.IsNullOrEmpty(value))
                        value = "n.n";
                    break;
                case "char":
                    if (string.IsNullOrEmpty(value))
                        value = "'char'";
                    break;
                case "bool":
                    if (string.IsNullOrEmpty(value))
                        value = "true or false";
                    break;
                case "vector2":
                    if (!string.IsNullOrEmpty(value))
                        value = "{" + value + "}";
                    else
                        value = "{n,n}";
                    break;
                case "vector3":
                // Color shares the three-component template, although isValid also accepts four
                // components.
                case "color":
                    if (!string.IsNullOrEmpty(value))
                        value = "{" + value + "}";
                    else
                        value = "{n,n,n}";
                    break;
                case "vector4":
                case "rect":
                case "quaternion":
                case "color32":
                    if (!string.IsNullOrEmpty(value))
                        value = "{" + value + "}";
                    else
                        value = "{n,n,n,n}";
                    break;
                case "gameobject":
                    if (!string.IsNullOrEmpty(value))
                        value = "{" + value + "}";
                    else
                        value = "{ NAME:name } or { TAG:tag }";
                    break;
                case "resource":
                case "texture2d":
                case "material":
                case "sprite":
                case "audioclip":
                    if (!string.IsNullOrEmpty(value))
                        value = "{" + value + "}";
                    else
                        value = "{ NAME:path/name }";
                    break;
                // Unknown names replace the value with UNKNOWN, even when one was given.
                default:
                    value = "UNKNOWN";
                    break;
            }
            return value;
        }

        /// <summary>
        /// Matches exact lowercase names only, because nothing is lower-cased here, so "DateTime"
        /// gives false and "datetime" true. char, datetime and timestamp count as numeric alongside
        /// the integer and floating types; bool does not.
        /// </summary>
        public static bool isNumeric(string dataType)
        {
            switch (dataType)
            {
                case "ushort":
                case "short":
                case "int":
                case "long":
                case "byte":
                case "double":
                case "float":
                case "char":
                case "datetime":
                case "timestamp":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True only for the exact name bool; every other type, including "Bool", returns false.
        /// </summary>
        public static bool isNotNull(string dataType)
        {
            switch (dataType)
            {
                case "bool":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// One or more ASCII letters, digits or underscores with nothing else, so the empty string
        /// does not match.
        /// </summary>
        static Regex rName = new Regex("^[a-zA-Z0-9_]+$");

        /// <summary>
        /// Duplicates a stored cell value. Primitives, strings and DBNull are returned as the same
        /// object, since none of them can be changed through that reference. The listed composite
        /// and reference types are copied through their copy constructors. Any other type, for
        /// example a boxed DateTime or ulong, is logged and returned as the same reference, and a
        /// null value throws on GetType.
        /// </summary>
        public static object Copy(object value)
        {
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.DBNull:
                case TypeCode.Boolean:
                case TypeCode.Char:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.String:
                    return value;
                default:
                    Type t = value.GetType();

                    // Dates are held as SQLDate objects (see isValid), so they arrive here rather
                    // than under TypeCode.DateTime.
                    if (t.Equals(typeof(SQLDate)))
                        return new SQLDate((SQLDate)value);

                    if (t.Equals(typeof(Vector2)))
                        return new Vector2((Vector2)value);
                    if (t.Equals(typeof(Vector3)))
                        return new Vector3((Vector3)value);
                    if (t.Equals(typeof(Vector4)))
                        return new Vector4((Vector4)value);
                    if (t.Equals(typeof(Color)))
                        return new Color((Color)value);
                    if (t.Equals(typeof(Color32)))
                        return new Color32((Color32)value);
                    if (t.Equals(typeof(Rect)))
                        return new Rect((Rect)value);
                    if (t.Equals(typeof(Quaternion)))
                        return new Quaternion((Quaternion)value);
                    if (t.Equals(typeof(GameObject)))
                        return new GameObject((GameObject)value);
                    if (t.Equals(typeof(Object)))
                        return new Object((Object)value);
                    ErrMsg.Log("Unknown Datatype in Row Copy " + value.GetType());
                    return value;
            }
        }

        /// <summary>
        /// Passes each composite or reference value through its type's static Get and returns what
        /// that gives; DBNull and all other types come back unchanged. The cast requires the value
        /// to already be of the column's type, so a Vector3 in a vector2 column throws
        /// InvalidCastException.
        /// </summary>
        public static object convert(string dataType, object value)
        {
            if (value == DBNull.Value)
                return value;
            switch (dataType.ToLower())
            {
                case "vector2":
                    value = Vector2.Get((Vector2)value);
                    break;
                case "vector3":
                    value = Vector3.Get((Vector3)value);
                    break;
                case "vector4":
                    value = Vector4.Get((Vector4)value);
                    break;
                case "rect":
                    value = Rect.Get((Rect)value);
                    break;
                case "quaternion":
                    value = Quaternion.Get((Quaternion)value);
                    break;
                case "color":
                    value = Color.Get((Color)value);
                    break;
                case "color32":
                    value = Color32.Get((Color32)value);
                    break;
                case "gameobject":
                    value = GameObject.Get((GameObject)value);
                    break;
                case "resource":
                case "texture2d":
                case "material":
                case "sprite":
                case "audioclip":
                    value = Object.Get((Object)value);
                    break;
            }
            return value;
        }

        public static bool isAuto(string dataType)
        {
            switch (dataType.ToLower())
            {
                case "ushort":
                case "short":
                case "int":
                case "long":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Casts the ushort counter to the column's integer type, so makeAuto("int", 7) returns a
        /// boxed int 7 rather than a ushort; an unrecognised name returns the ushort as it is.
        /// </summary>
        public static object makeAuto(string dataType, ushort value)
        {
            switch (dataType.ToLower())
            {
                case "ushort":
                    return value;
                case "short":
                    return (short)value;
                case "int":
                    return (int)value;
                case "long":
                    return (long)value;
            }
            return value;
        }

        /// <summary>
        /// Integer, floating, bool and string columns can be indexed; dates, chars, composite and
        /// reference types cannot.
        /// </summary>
        public static bool canIndex(string dataType)
        {
            switch (dataType.ToLower())
            {
                case "ushort":
                case "short":
                case "int":
                case "long":
                case "bool":
                case "double":
                case "byte":
                case "float":
                case "string":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True for columns that refer to a scene object or an asset, and also for timestamp.
        /// </summary>
        public static bool isObject(string dataType)
        {
            switch (dataType.ToLower())
            {
                case "gameobject":
                case "resource":
                case "texture2d":
                case "material":
                case "sprite":
                case "audioclip":
                case "timestamp":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a width, then a colon and a .NET numeric format specifier (N0 groups digits, X3
        /// and X2 give zero-padded hexadecimal, N6 six decimals); dates and all other types return
        /// only a negative width.
        /// </summary>
        public static string getFormat(string dataType)
        {
            switch (dataType.ToLower())
            {
                case "ushort":
                case "short":
                    return "5:N0";
                case "int":
                    return "10:N0";
                case "long":
                    return "19:N0";
                case "byte":
                    return "4:X3";
                case "double":
                case "float":
                    return "8:N6";
                case "char":
                    return "3:X2";
                case "datetime":
                case "timestamp":
                    return "-19";
                default:
                    return "-32";
            }
        }

        /// <summary>
        /// Reads the first value of the given type from the front of source, puts its text in
        /// value, and removes it and the following separator from source, so repeated calls walk a
        /// separated list. Whenever it returns false, source is left untouched.
        /// </summary>
        public static bool extractData(string dataType, ref string source, out string value, string seperator)
        {
            value = string.Empty;
            if (string.IsNullOrEmpty(source))
                return false;

            int start = 0;
            int end = 0;

            // A leading null in any capitalisation is taken for every type, timestamp included,
            // and ends at the next comma rather than at seperator; value then holds the null text
            // itself, such as NULL.
            if (source.ToLower().StartsWith("null"))
            {
                end = source.IndexOf(",");
                if (end < 0)
                    end = source.Length;
            }
            else
            {
                switch (dataType.ToLower())
                {
                    case "string":
                    case "datetime":
                        // A quoted value starts after the opening quote and ends at the next
                        // quote, with no escape for a quote inside it. With seperator "," the
                        // source 'abc', 12 gives start 1 and end 4, so value is abc and source
                        // becomes 12. An unterminated quote or an empty '' literal leaves end no
                        // greater than start, and the method returns false.
                        if (!source.StartsWith("'"))
                            return false;
                        start = 1;
                        end = source.Substring(1).IndexOf("'");
                        end++;
                        break;
                    case "timestamp":
                        // A timestamp can only appear as null, which is handled above.
                        return false;
                    case "ushort":
                    case "short":
                    case "int":
                    case "long":
                    case "byte":
                    case "double":
                    case "float":
                    case "char":
                    case "bool":
                        // Unquoted scalars, including char and bool, run up to the next seperator
                        // or to the end of source.
                        end = source.IndexOf(seperator);
                        if (end < 0)
                            end = source.Length;
                        break;
                    case "vector2":
                    case "vector3":
                    case "color":
                    case "vector4":
                    case "rect":
                    case "quaternion":
                    case "color32":
                    case "gameobject":
                    case "resource":
                    case "texture2d":
                    case "material":
                    case "sprite":
                    case "audioclip":
                        // A braced value ends at the first closing brace, so it cannot contain a
                        // nested one; commas inside the braces stay part of the value.
                        if (!source.StartsWith("{"))
                            return false;
                        start = 1;
                        end = source.Substring(1).IndexOf("}");
                        end++;
                        break;
                    default:
                        // An unknown type leaves value as UNKNOWN with end at 0, so the method
                        // returns false.
                        value = "UNKNOWN";
                        break;
                }
            }
            if (end > start)
            {
                value = source.Substring(start, end - start);
                if (dataType.ToLower() != "string")
                    value = value.Trim();
                // end points at the closing delimiter, or for an unquoted value at the separator
                // itself. The search for seperator starts there, and everything up to and
                // including it is dropped, along with the leading spaces of the next value. If no
                // further separator follows, the rest of source is discarded.
                if (end < source.Length)
                {
                    int i = source.Substring(end).IndexOf(seperator);
                    if (i >= 0)
                        source = source.Substring(end + i + 1).TrimStart();
                    else
                        source = string.Empty;
                }
                else
                    source = string.Empty;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Display widths per type; anything not listed, such as bool, ushort-free composites like
        /// vector2 or color, gets 18.
        /// </summary>
        public static int getCellWidth(string dataType)
        {
            int width = 0;
            switch (dataType.ToLower())
            {
                case "string":
                    width = 32;
                    break;
                case "datetime":
                case "timestamp":
                    width = 19;
                    break;
                case "resource":
                case "gameobject":
                case "texture2d":
                case "material":
                case "sprite":
                case "audioclip":
                    width = 56;
                    break;
                case "ushort":
                case "short":
                case "int":
                    width = 5;
                    break;
                case "byte":
                case "char":
                    width = 3;
                    break;
                case "double":
                case "float":
                case "long":
                    width = 8;
                    break;
                default:
                    width = 18;
                    break;
            }
            return width;
        }

        /// <summary>
        /// For display the outer delimiters are dropped: 'abc' becomes abc and {1, 2} becomes 1, 2.
        /// The last character is removed without being checked, and a one-character string is left
        /// unchanged.
        /// </summary>
        public static string ToString(object value, bool isDisplay)
        {
            string str = ToString(value);
            if (isDisplay)
                if (str.Length > 1 && (str.StartsWith("'") || str.StartsWith("{")))
                    str = str.Substring(1, str.Length - 2);
            return str;
        }

        /// <summary>
        /// Renders a stored value in the literal syntax that extractData reads back. Null and
        /// DBNull give NULL, strings are single-quoted, DateTime goes through SQLDate.ToString, and
        /// the integer, char and floating types use their own ToString. bool and ushort have no
        /// case of their own, so they reach the default branch and end in value.ToString() unless
        /// Object.ToString handles them.
        /// </summary>
        public static string ToString(object value)
        {
            string str = string.Empty;
            if (value == null)
                return "NULL";
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.Char:
                case TypeCode.Double:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Single:
                case TypeCode.Int64:
                    return value.ToString();
                case TypeCode.String:
                    return "'" + value.ToString() + "'";
                case TypeCode.DBNull:
                    return "NULL";
                case TypeCode.DateTime:
                    return SQLDate.ToString((DateTime)value);
                default:
                    if (value.GetType() == typeof(Vector2))
                        str = ((Vector2)value).ToString();
                    else if (value.GetType() == typeof(Vector3))
                        str = ((Vector3)value).ToString();
                    else if (value.GetType() == typeof(Vector4))
                        str = ((Vector4)value).ToString();
                    else if (value.GetType() == typeof(Quaternion))
                        str = ((Quaternion)value).ToString();
                    else if (value.GetType() == typeof(Rect))
                        str = ((Rect)value).ToString();
                    else if (value.GetType() == typeof(Color))
                        str = ((Color)value).ToString();
                    else if (value.GetType() == typeof(Color32))
                        str = ((Color32)value).ToString();
                    else if (value.GetType() == typeof(GameObject))
                    {
                        // A GameObject without a tag is written by path under the NAME key,
                        // otherwise by tag under TAG, the pair syntax that isValid accepts.
                        if (string.IsNullOrEmpty(((GameObject)value).tag))
                            str = "{NAME:" + ((GameObject)value).path + "}";
                        else
                            str = "{TAG:" + ((GameObject)value).tag + "}";
                    }
                    else if (value.GetType() == typeof(Object))
                        str = "{NAME:" + ((Object)value).path + "}";
                    else
                      if (!Object.ToString(value, out str))
                        str = value.ToString();
                    // Every parenthesis of a composite form becomes a brace, so it matches the brace
                    // syntax that extractData expects; a name or path keeps its own.
                    if (!(value is Object))
                        str = str.Replace('(', '{').Replace(')', '}');
                    return str;
            }
        }
    }
}
