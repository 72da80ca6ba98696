// Stand-in for SQL Server (System.Data.SqlClient) over SQLite: SQL Server's value rules. Dates are
// stored as text 'yyyy-MM-dd HH:mm:ss.fff'; declared column types map back to the CLR types that
// SqlClient returns; the SQL functions and the date collation registered into SQLite live here.
namespace System.Data.SqlClient
{
    using System.Globalization;
    using Mono.Data.Sqlite;

    /// <summary>
    /// Parameter values pass through ToSqlite before binding and values read back pass through
    /// ToClr, which is chosen by the declared column type, while the registered mf_ functions and
    /// the mf_date collation do their work inside SQLite. Cast, ToDate and TryParseDate do the
    /// conversions for all of these paths, so text, numbers and dates follow one set of rules.
    /// Register guards with a lock and a flag, so a second call registers nothing. ValueKind sorts
    /// parameters and declared types into text, number, date or unknown.
    /// </summary>
    internal enum ValueKind
    {
        Unknown,
        Text,
        Number,
        Date
    }

    internal static class TSqlValues
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public const string NowSql = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";

        public const string UtcNowSql = "strftime('%Y-%m-%d %H:%M:%f','now')";

        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        private static readonly CultureInfo UsCulture = CultureInfo.GetCultureInfo("en-US");

        private static readonly string[] DateFormats =
        {
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd", "yyyyMMdd HH:mm:ss",
            "yyyyMMdd HH:mm:ss.FFF", "M/d/yyyy", "M/d/yyyy H:mm:ss", "M/d/yyyy H:mm:ss.FFF", "M/d/yyyy H:mm",
            "M/d/yyyy h:mm:ss tt", "M/d/yyyy h:mm tt", "M/d/yy", "M-d-yyyy", "yyyy/M/d", "yyyy/M/d H:mm:ss",
            "MMM d yyyy", "MMM d yyyy h:mmtt", "MMM d yyyy h:mm tt", "d MMM yyyy", "MMMM d, yyyy", "H:mm:ss", "H:mm"
        };

        private static readonly object RegisterLock = new object();
        private static bool registered;

        // Registers the SQL functions and the date collation; SQLite connections opened later get them.
        public static void Register()
        {
            lock (RegisterLock)
            {
                if (registered)
                {
                    return;
                }
                Type[] types =
                {
                    typeof(DateCollation), typeof(CastFunction), typeof(ConvertFunction), typeof(DateAddFunction),
                    typeof(DateDiffFunction), typeof(DatePartFunction), typeof(LenFunction), typeof(SubstringFunction),
                    typeof(LeftFunction), typeof(RightFunction), typeof(CharIndexFunction), typeof(NewIdFunction),
                    typeof(IsDateFunction), typeof(ConcatFunction), typeof(TypeNameFunction), typeof(TypeLengthFunction)
                };
                foreach (Type type in types)
                {
                    SqliteFunction.RegisterFunction(type);
                }
                registered = true;
            }
        }

        public static bool IsNull(object value)
        {
            return value == null || value is DBNull;
        }

        public static string FormatDate(DateTime value)
        {
            return value.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        public static bool IsStoredDate(string s)
        {
            return s.Length == 23 && s[4] == '-' && s[7] == '-' && s[10] == ' ' && s[13] == ':' && s[19] == '.';
        }

        public static bool TryParseDate(string s, out DateTime value)
        {
            s = (s ?? string.Empty).Trim();
            if (IsStoredDate(s) && DateTime.TryParseExact(s, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                return true;
            }
            if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out value))
            {
                return true;
            }
            if (s.Length < 6)
            {
                return false;
            }
            return DateTime.TryParse(s, UsCulture, DateTimeStyles.AllowWhiteSpaces, out value)
                || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out value);
        }

        // A SQLite value as a date, the way SQL Server converts to datetime: text is parsed (an empty
        // string is 1900-01-01) and a number counts days from 1900-01-01.
        public static DateTime ToDate(object value)
        {
            if (value is DateTime)
            {
                return (DateTime)value;
            }
            if (value is long || value is int || value is double)
            {
                return BaseDate.AddDays(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            }
            string s = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (s.Trim().Length == 0)
            {
                return BaseDate;
            }
            DateTime result;
            if (!TryParseDate(s, out result))
            {
                throw new FormatException("Conversion failed when converting date and/or time from character string.");
            }
            return result;
        }

        // The value a parameter is bound with in SQLite.
        public static object ToSqlite(object value, SqlDbType? type)
        {
            if (IsNull(value))
            {
                return DBNull.Value;
            }
            if (type.HasValue)
            {
                switch (type.Value)
                {
                    case SqlDbType.DateTime:
                    case SqlDbType.SmallDateTime:
                    case SqlDbType.DateTime2:
                        return FormatDate(ToDate(value is string ? value : ToSqlite(value, null)));
                    case SqlDbType.Date:
                        return FormatDate(ToDate(value is string ? value : ToSqlite(value, null)).Date);
                    case SqlDbType.Int:
                    case SqlDbType.BigInt:
                    case SqlDbType.SmallInt:
                    case SqlDbType.TinyInt:
                    case SqlDbType.Bit:
                        return value is string ? Cast(value, "bigint") : ToSqlite(value, null);
                    case SqlDbType.Decimal:
                    case SqlDbType.Money:
                    case SqlDbType.SmallMoney:
                    case SqlDbType.Float:
                    case SqlDbType.Real:
                        return value is string ? Cast(value, "float") : ToSqlite(value, null);
                    case SqlDbType.Char:
                    case SqlDbType.VarChar:
                    case SqlDbType.NChar:
                    case SqlDbType.NVarChar:
                    case SqlDbType.Text:
                    case SqlDbType.NText:
                        return value is DateTime ? FormatDate((DateTime)value) : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
            if (value is DateTime)
            {
                return FormatDate((DateTime)value);
            }
            if (value is DateTimeOffset)
            {
                return FormatDate(((DateTimeOffset)value).DateTime);
            }
            if (value is bool)
            {
                return (bool)value ? 1L : 0L;
            }
            if (value is string || value is byte[] || value is long || value is double)
            {
                return value;
            }
            if (value is Guid)
            {
                return value.ToString().ToUpperInvariant();
            }
            if (value is char)
            {
                return value.ToString();
            }
            if (value is Enum)
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            if (value is TimeSpan)
            {
                return ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static ValueKind KindOf(SqlParameter p)
        {
            if (p.HasExplicitType)
            {
                switch (p.SqlDbType)
                {
                    case SqlDbType.Char:
                    case SqlDbType.VarChar:
                    case SqlDbType.NChar:
                    case SqlDbType.NVarChar:
                    case SqlDbType.Text:
                    case SqlDbType.NText:
                        return ValueKind.Text;
                    case SqlDbType.DateTime:
                    case SqlDbType.SmallDateTime:
                    case SqlDbType.DateTime2:
                    case SqlDbType.Date:
                        return ValueKind.Date;
                    default:
                        return ValueKind.Number;
                }
            }
            object value = p.Value;
            if (IsNull(value))
            {
                return ValueKind.Unknown;
            }
            if (value is string || value is char || value is Guid)
            {
                return ValueKind.Text;
            }
            if (value is DateTime || value is DateTimeOffset)
            {
                return ValueKind.Date;
            }
            return value is byte[] ? ValueKind.Unknown : ValueKind.Number;
        }

        // The T-SQL type name a declared SQLite column type stands for: "varchar(20)" gives varchar,
        // "datetime text" gives datetime, and an identity column's INTEGER gives int.
        public static string BaseType(string declared)
        {
            string t = (declared ?? string.Empty).Trim().ToLowerInvariant();
            int cut = t.IndexOfAny(new[] { ' ', '(' });
            if (cut >= 0)
            {
                t = t.Substring(0, cut);
            }
            return t == "integer" ? "int" : t;
        }

        public static ValueKind KindOfType(string declared)
        {
            switch (BaseType(declared))
            {
                case "":
                    return ValueKind.Unknown;
                case "char":
                case "varchar":
                case "nchar":
                case "nvarchar":
                case "text":
                case "ntext":
                case "xml":
                case "sysname":
                case "uniqueidentifier":
                    return ValueKind.Text;
                case "datetime":
                case "smalldatetime":
                case "date":
                case "datetime2":
                case "datetimeoffset":
                    return ValueKind.Date;
                case "binary":
                case "varbinary":
                case "image":
                case "time":
                    return ValueKind.Unknown;
                default:
                    return ValueKind.Number;
            }
        }

        public static Type ClrType(string declared)
        {
            switch (BaseType(declared))
            {
                case "int": return typeof(int);
                case "bigint": return typeof(long);
                case "smallint": return typeof(short);
                case "tinyint": return typeof(byte);
                case "bit": return typeof(bool);
                case "decimal":
                case "numeric":
                case "money":
                case "smallmoney": return typeof(decimal);
                case "float": return typeof(double);
                case "real": return typeof(float);
                case "datetime":
                case "smalldatetime":
                case "date":
                case "datetime2": return typeof(DateTime);
                case "datetimeoffset": return typeof(DateTimeOffset);
                case "time": return typeof(TimeSpan);
                case "uniqueidentifier": return typeof(Guid);
                case "binary":
                case "varbinary":
                case "image":
                case "timestamp":
                case "rowversion": return typeof(byte[]);
                case "": return null;
                default: return typeof(string);
            }
        }

        // A value read from SQLite as the CLR value SqlClient gives for the declared column type. A
        // computed column (no declared type) gives Int32 for an integer that fits, DateTime for text in
        // the stored date form, and otherwise what SQLite holds.
        public static object ToClr(object raw, string declared)
        {
            if (IsNull(raw))
            {
                return DBNull.Value;
            }
            Type type = ClrType(declared);
            try
            {
                if (type == null)
                {
                    if (raw is long && (long)raw >= int.MinValue && (long)raw <= int.MaxValue)
                    {
                        return (int)(long)raw;
                    }
                    string s = raw as string;
                    DateTime date;
                    if (s != null && IsStoredDate(s) && TryParseDate(s, out date))
                    {
                        return date;
                    }
                    return raw;
                }
                if (type == typeof(string))
                {
                    return raw is DateTime ? FormatDate((DateTime)raw) : Convert.ToString(raw, CultureInfo.InvariantCulture);
                }
                if (type == typeof(DateTime))
                {
                    return ToDate(raw);
                }
                if (type == typeof(DateTimeOffset))
                {
                    return new DateTimeOffset(ToDate(raw));
                }
                if (type == typeof(TimeSpan))
                {
                    return raw is string ? TimeSpan.Parse((string)raw, CultureInfo.InvariantCulture) : raw;
                }
                if (type == typeof(Guid))
                {
                    return raw is Guid ? raw : new Guid(Convert.ToString(raw, CultureInfo.InvariantCulture));
                }
                if (type == typeof(byte[]))
                {
                    return raw is byte[] ? raw : System.Text.Encoding.UTF8.GetBytes(Convert.ToString(raw, CultureInfo.InvariantCulture));
                }
                if (type == typeof(int) && raw is long && ((long)raw > int.MaxValue || (long)raw < int.MinValue))
                {
                    return raw;
                }
                if (type == typeof(bool) && raw is string)
                {
                    return Convert.ToInt64(Cast(raw, "bit"), CultureInfo.InvariantCulture) != 0;
                }
                return Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return raw;
            }
            catch (InvalidCastException)
            {
                return raw;
            }
            catch (OverflowException)
            {
                return raw;
            }
        }

        // CAST(value AS type), and the implicit conversion SQL Server makes when a value is stored in a
        // column of that type. Throws FormatException with SQL Server's message when it cannot convert.
        public static object Cast(object value, string type, int? style = null)
        {
            if (IsNull(value))
            {
                return DBNull.Value;
            }
            string t = (type ?? string.Empty).Trim().ToLowerInvariant();
            string baseType = BaseType(t);
            int? length = null;
            int? scale = null;
            int open = t.IndexOf('(');
            if (open >= 0)
            {
                string[] args = t.Substring(open + 1).TrimEnd(')', ' ').Split(',');
                int n;
                if (int.TryParse(args[0].Trim(), out n))
                {
                    length = n;
                }
                if (args.Length > 1 && int.TryParse(args[1].Trim(), out n))
                {
                    scale = n;
                }
            }
            switch (baseType)
            {
                // No integer type is range-checked here, so CAST(3000000000 AS int) or CAST(300 AS
                // tinyint) gives the long back unchanged. SQL Server raises an arithmetic overflow
                // error in both cases.
                case "int":
                case "bigint":
                case "smallint":
                case "tinyint":
                    return ToInteger(value, baseType);
                case "bit":
                    if (value is string)
                    {
                        string s = ((string)value).Trim();
                        if (s.Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            return 1L;
                        }
                        if (s.Equals("false", StringComparison.OrdinalIgnoreCase))
                        {
                            return 0L;
                        }
                    }
                    return ToInteger(value, "bit") != 0 ? 1L : 0L;
                // The precision in decimal(p,s) is read but never checked, and the result is a
                // double rounded to the scale. A value too large for decimal(5,2) therefore comes
                // back rounded, whereas SQL Server raises an arithmetic overflow error.
                case "decimal":
                case "numeric":
                    return Math.Round(ToNumber(value, baseType), scale ?? 0, MidpointRounding.AwayFromZero);
                case "money":
                case "smallmoney":
                    return Math.Round(ToNumber(value, baseType), 4, MidpointRounding.AwayFromZero);
                case "float":
                case "real":
                    return ToNumber(value, baseType);
                // Dates are kept to the exact millisecond here. SQL Server's datetime rounds to
                // .000, .003 or .007 seconds and smalldatetime rounds to the minute, so a value
                // read back here can differ from what SQL Server would return.
                case "datetime":
                case "smalldatetime":
                case "datetime2":
                    return FormatDate(ToDate(value));
                case "date":
                    return FormatDate(ToDate(value).Date);
                case "uniqueidentifier":
                    Guid guid;
                    if (!Guid.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out guid))
                    {
                        throw new FormatException("Conversion failed when converting from a character string to uniqueidentifier.");
                    }
                    return guid.ToString().ToUpperInvariant();
                case "char":
                case "varchar":
                case "nchar":
                case "nvarchar":
                case "text":
                case "ntext":
                case "sysname":
                    string text = ToText(value, style);
                    int max = length ?? (open < 0 && (baseType == "char" || baseType == "varchar" || baseType == "nchar" || baseType == "nvarchar") ? 30 : int.MaxValue);
                    return text.Length > max ? text.Substring(0, max) : text;
                // An unrecognised type name gives the value back unchanged. SQL Server rejects a
                // type that is not defined with an error.
                default:
                    return value;
            }
        }

        private static string ToText(object value, int? style)
        {
            if (value is double)
            {
                return ((double)value).ToString("0.0#####", CultureInfo.InvariantCulture);
            }
            string s = Convert.ToString(value, CultureInfo.InvariantCulture);
            DateTime date;
            if (!(value is string) || !IsStoredDate(s) || !TryParseDate(s, out date))
            {
                return s;
            }
            switch (style ?? 0)
            {
                case 1: return date.ToString("MM/dd/yy", CultureInfo.InvariantCulture);
                case 101: return date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                case 3: return date.ToString("dd/MM/yy", CultureInfo.InvariantCulture);
                case 103: return date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                case 10: return date.ToString("MM-dd-yy", CultureInfo.InvariantCulture);
                case 110: return date.ToString("MM-dd-yyyy", CultureInfo.InvariantCulture);
                case 11: return date.ToString("yy/MM/dd", CultureInfo.InvariantCulture);
                case 111: return date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                case 12: return date.ToString("yyMMdd", CultureInfo.InvariantCulture);
                case 112: return date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                case 8:
                case 108: return date.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                case 20:
                case 120: return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case 21:
                case 121: return FormatDate(date);
                case 23: return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case 126: return date.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
                default:
                    return date.ToString("MMM ", CultureInfo.InvariantCulture) + date.Day.ToString(CultureInfo.InvariantCulture).PadLeft(2)
                        + date.ToString(" yyyy h:mmtt", CultureInfo.InvariantCulture).PadLeft(13);
            }
        }

        private static long ToInteger(object value, string type)
        {
            if (value is long)
            {
                return (long)value;
            }
            if (value is double)
            {
                return (long)Math.Truncate((double)value);
            }
            string s = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            long result;
            if (s.Length == 0)
            {
                return 0;
            }
            if (!long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result))
            {
                throw new FormatException("Conversion failed when converting the varchar value '" + s + "' to data type " + type + ".");
            }
            return result;
        }

        private static double ToNumber(object value, string type)
        {
            if (value is long || value is double)
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            string s = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            double result;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                throw new FormatException("Error converting data type varchar to " + type + ".");
            }
            return result;
        }

        public static DateTime AddPart(string part, double amount, DateTime date)
        {
            int n = (int)Math.Truncate(amount);
            switch (Part(part))
            {
                case "year": return date.AddYears(n);
                case "quarter": return date.AddMonths(3 * n);
                case "month": return date.AddMonths(n);
                case "week": return date.AddDays(7 * n);
                case "hour": return date.AddHours(n);
                case "minute": return date.AddMinutes(n);
                case "second": return date.AddSeconds(n);
                case "millisecond": return date.AddMilliseconds(n);
                case "arith": return date.AddDays(amount);
                default: return date.AddDays(n);
            }
        }

        public static long DiffPart(string part, DateTime a, DateTime b)
        {
            switch (Part(part))
            {
                case "year": return b.Year - a.Year;
                case "quarter": return (b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3;
                case "month": return (b.Year - a.Year) * 12 + b.Month - a.Month;
                case "week": return (long)((b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7);
                case "hour": return (long)(Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)).TotalHours;
                case "minute": return (long)(Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)).TotalMinutes;
                case "second": return (long)(Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)).TotalSeconds;
                case "millisecond": return (long)(b - a).TotalMilliseconds;
                default: return (long)(b.Date - a.Date).TotalDays;
            }
        }

        public static long DatePart(string part, DateTime date)
        {
            switch (Part(part))
            {
                case "year": return date.Year;
                case "quarter": return (date.Month - 1) / 3 + 1;
                case "month": return date.Month;
                case "dayofyear": return date.DayOfYear;
                // The week number and weekday are fixed to Sunday as the first day of the week,
                // which is SQL Server's U.S. default. SQL Server itself follows SET DATEFIRST,
                // which this code ignores.
                case "week": return (date.DayOfYear + (int)new DateTime(date.Year, 1, 1).DayOfWeek - 1) / 7 + 1;
                case "weekday": return (int)date.DayOfWeek + 1;
                case "hour": return date.Hour;
                case "minute": return date.Minute;
                case "second": return date.Second;
                case "millisecond": return date.Millisecond;
                default: return date.Day;
            }
        }

        private static DateTime Trunc(DateTime d, long ticks)
        {
            return new DateTime(d.Ticks - d.Ticks % ticks);
        }

        private static string Part(string part)
        {
            switch ((part ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return "year";
                case "quarter": case "qq": case "q": return "quarter";
                case "month": case "mm": case "m": return "month";
                case "dayofyear": case "dy": case "y": return "dayofyear";
                case "week": case "wk": case "ww": return "week";
                case "weekday": case "dw": case "w": return "weekday";
                case "hour": case "hh": return "hour";
                case "minute": case "mi": case "n": return "minute";
                case "second": case "ss": case "s": return "second";
                case "millisecond": case "ms": return "millisecond";
                // "arith" is accepted here even though SQL Server has no such datepart. AddPart
                // uses it to add a fractional number of days.
                case "arith": return "arith";
                case "day": case "dd": case "d": return "day";
                default: throw new FormatException("'" + part + "' is not a recognized datepart option.");
            }
        }

        // Order of two datetime column values: by the date each one stands for, whatever text form it
        // was written in; text that is no date sorts after every date.
        public static int CompareDates(string a, string b)
        {
            if (IsStoredDate(a) && IsStoredDate(b))
            {
                return string.CompareOrdinal(a, b);
            }
            return string.CompareOrdinal(DateKey(a), DateKey(b));
        }

        private static string DateKey(string s)
        {
            DateTime date;
            return TryParseDate(s, out date) ? "0" + FormatDate(date) : "1" + s.ToUpperInvariant();
        }
    }

    // The collation of datetime columns: compares the dates that two texts stand for, so a column in
    // the stored form matches '01/02/2020', '2020-01-02' or a DateTime parameter.
    [SqliteFunction(Name = "mf_date", FuncType = FunctionType.Collation)]
    internal sealed class DateCollation : SqliteFunction
    {
        public override int Compare(string param1, string param2)
        {
            return TSqlValues.CompareDates(param1, param2);
        }
    }

    // Base of the scalar functions: NULL in gives NULL out, and an exception becomes a SQLite error.
    internal abstract class TSqlFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            try
            {
                return Run(args) ?? DBNull.Value;
            }
            catch (Exception e)
            {
                return e is FormatException || e is ArgumentException || e is OverflowException ? e : new FormatException(e.Message);
            }
        }

        protected abstract object Run(object[] args);

        protected static bool AnyNull(object[] args, int count)
        {
            for (int i = 0; i < count && i < args.Length; i++)
            {
                if (TSqlValues.IsNull(args[i]))
                {
                    return true;
                }
            }
            return false;
        }

        protected static string Text(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        protected static long Integer(object value)
        {
            return Convert.ToInt64(TSqlValues.Cast(value, "bigint"), CultureInfo.InvariantCulture);
        }
    }

    [SqliteFunction(Name = "mf_cast", Arguments = 2, FuncType = FunctionType.Scalar)]
    internal sealed class CastFunction : TSqlFunction
    {
        protected override object Run(object[] args)
        {
            return TSqlValues.Cast(args[0], Text(args[1]));
        }
    }

    [SqliteFunction(Name = "mf_convert", Arguments = -1, FuncType = FunctionType.Scalar)]
    internal sealed class ConvertFunction : TSqlFunction
    {
        protected override object Run(object[] args)
        {
            int? style = args.Length > 2 && !TSqlValues.IsNull(args[2]) ? (int?)Integer(args[2]) : null;
            return TSqlValues.Cast(args[1], Text(args[0]), style);
        }
    }

    [SqliteFunction(Name = "mf_dateadd", Arguments = 3, FuncType = FunctionType.Scalar)]
    internal sealed class DateAddFunction : TSqlFunction
    {
        protected override object Run(object[] args)
        {
            if (AnyNull(args, 3))
            {
                return null;
            }
            double amount = Convert.ToDouble(TSqlValues.Cast(args[1], "float"), CultureInfo.InvariantCulture);
            return TSqlValues.FormatDate(TSqlValues.AddPart(Text(args[0]), amount, TSqlValues.ToDate(args[2])));
        }
    }

    [SqliteFunction(Name = "mf_datediff", Arguments = 3, FuncType = FunctionType.Scalar)]
    internal sealed class DateDiffFunction : TSqlFunction
    {
        protected override object Run(object[] args)
        {
            if (AnyNull(args, 3))
            {
                return null;
            }
            return TSqlValues.DiffPart(Text(args[0]), TSqlValues.ToDate(args[1]), TSqlValues.ToDate(args[2]));
        }
    }

    [SqliteFunction(Name = "mf_datepart", Arguments = 2, FuncType = FunctionType.Scalar)]
    internal sealed class DatePartFunction : TSqlFunction
    {
        protected override object Run(object[] args)
        {
            return AnyNull(args, 2) ? null : (object)TSqlValues.DatePart(Text(args[0]), TSqlValues.ToDate(args[1]));
        }
    }

    [SqliteFunction(Name = "mf_len", Arguments = 1, FuncType = FunctionType.Scalar)]
    internal sealed class LenFunction : TSqlFunction
    {
        protected override object Run(object[] args)
        {
            return AnyNull(args, 1) ? null : (object)(long)Text(args[0]).TrimEnd(' ').Length;
        }
    }

    [SqliteFunction(Name = "mf_substring", Arguments = 3, FuncType = FunctionType.Scalar)]
    internal sealed class SubstringFunction : TSqlFunction
    {
        protected override object Run(object[] args)
        {
            if (AnyNull(args, 3))
            {
                return null;
            }
            string s = Text(args[0]);
            long start = Integer(args[1]);
            long length = Integer(args[2]);
            if (length < 0)
            {
                throw new ArgumentException("Invalid length parameter passed to the substring function.");
            }
            long first = Math.Max(start, 1);
            long end = Math.Min(start + length, s.Length + 1);
            return end <= first ? string.Empty : s.Substring((int)first - 1, (int)(end - first));
        }
    }

    [SqliteFunction(Name = "mf_left", Arguments = 2, FuncType = FunctionType.Scalar)]
    internal sealed class LeftFunction : TSqlFunction
    {
        protected override object Run(object[] args)
        {
            if (AnyNull(args, 2))
            {
                return null;
            }
            string s = Text(args[0]);
            return s.Substring(0, (int)Math.Max(0, Math.Min(Integer(args[1]), s.Length)));
        }
    }

    [SqliteFunction(Name = "mf_right", Arguments = 2, FuncType = FunctionType.Scalar)]
    internal sealed class RightFunction : TSqlFunction
    {
        protected override object Run(object[] args)
        {
            if (AnyNull(args, 2))
            {
                return null;
            }
            string s = Text(args[0]);
            int n = (int)Math.Max(0, Math.Min(Integer(args[1]), s.Length));
            return s.Substring(s.Length - n);
        }
    }

    [SqliteFunction(Name = "mf_charindex", Arguments = -1, FuncType = FunctionType.Scalar)]
    internal sealed class CharIndexFunction : TSqlFunction
    {
        protected override object Run(object[] args)
        {
            if (AnyNull(args, 2))
            {
                return null;
            }
            string s = Text(args[1]);
            int start = args.Length > 2 && !TSqlValues.IsNull(args[2]) ? (int)Math.Max(1, Integer(args[2])) : 1;
            if (start > s.Length)
            {
                return 0L;
            }
            // The search always ignores case, using ordinal rules. In SQL Server, CHARINDEX
            // follows the collation of its arguments, so under a case-sensitive collation it would
            // not match "ABC" against "abc".
            return (long)(s.IndexOf(Text(args[0]), start - 1, StringComparison.OrdinalIgnoreCase) + 1);
        }
    }

    [SqliteFunction(Name = "mf_newid", Arguments = 0, FuncType = FunctionType.Scalar)]
    internal sealed class NewIdFunction : TSqlFunction
    {
        protected override object Run(object[] args)
        {
            return Guid.NewGuid().ToString().ToUpperInvariant();
        }
    }

    [SqliteFunction(Name = "mf_isdate", Arguments = 1, FuncType = FunctionType.Scalar)]
    internal sealed class IsDateFunction : TSqlFunction
    {
        protected override object Run(object[] args)
        {
            DateTime date;
            return !AnyNull(args, 1) && TSqlValues.TryParseDate(Text(args[0]), out date) ? 1L : 0L;
        }
    }

    [SqliteFunction(Name = "mf_concat", Arguments = -1, FuncType = FunctionType.Scalar)]
    internal sealed class ConcatFunction : TSqlFunction
    {
        protected override object Run(object[] args)
        {
            var sb = new System.Text.StringBuilder();
            foreach (object arg in args)
            {
                if (!TSqlValues.IsNull(arg))
                {
                    sb.Append(Text(arg));
                }
            }
            return sb.ToString();
        }
    }

    // DATA_TYPE of INFORMATION_SCHEMA.COLUMNS from a declared SQLite column type.
    [SqliteFunction(Name = "mf_typename", Arguments = 1, FuncType = FunctionType.Scalar)]
    internal sealed class TypeNameFunction : TSqlFunction
    {
        protected override object Run(object[] args)
        {
            return TSqlValues.BaseType(Text(args[0]));
        }
    }

    // CHARACTER_MAXIMUM_LENGTH of INFORMATION_SCHEMA.COLUMNS: the length of a character type, -1 for max.
    [SqliteFunction(Name = "mf_typelength", Arguments = 1, FuncType = FunctionType.Scalar)]
    internal sealed class TypeLengthFunction : TSqlFunction
    {
        protected override object Run(object[] args)
        {
            string declared = Text(args[0]).ToLowerInvariant();
            if (TSqlValues.KindOfType(declared) != ValueKind.Text || declared.StartsWith("uniqueidentifier", StringComparison.Ordinal))
            {
                return null;
            }
            string baseType = TSqlValues.BaseType(declared);
            if (baseType == "text" || baseType == "ntext" || baseType == "xml")
            {
                return 2147483647L;
            }
            int open = declared.IndexOf('(');
            long n;
            return open >= 0 && long.TryParse(declared.Substring(open + 1).TrimEnd(')', ' '), out n) ? n : -1L;
        }
    }
}
