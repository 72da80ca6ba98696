// Stand-in for SQL Server (System.Data.SqlClient) over SQLite: command parameters. Names are
// matched without case and with or without the leading @, as SQL Server does.
namespace System.Data.SqlClient
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.Common;

    public sealed class SqlParameter : DbParameter
    {
        private string name = string.Empty;
        private SqlDbType? sqlDbType;

        public SqlParameter()
        {
        }

        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public SqlParameter(string parameterName, SqlDbType dbType)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
        }

        public SqlParameter(string parameterName, SqlDbType dbType, int size)
            : this(parameterName, dbType)
        {
            Size = size;
        }

        internal SqlParameterCollection Parent { get; set; }

        internal bool HasExplicitType
        {
            get { return sqlDbType.HasValue; }
        }

        public override string ParameterName
        {
            get { return name; }
            set { name = value ?? string.Empty; }
        }

        public override object Value { get; set; }

        public SqlDbType SqlDbType
        {
            get { return sqlDbType ?? Infer(Value); }
            set { sqlDbType = value; }
        }

        public override DbType DbType
        {
            get
            {
                switch (SqlDbType)
                {
                    case SqlDbType.BigInt: return DbType.Int64;
                    case SqlDbType.Int: return DbType.Int32;
                    case SqlDbType.SmallInt: return DbType.Int16;
                    case SqlDbType.TinyInt: return DbType.Byte;
                    case SqlDbType.Bit: return DbType.Boolean;
                    case SqlDbType.Decimal: return DbType.Decimal;
                    case SqlDbType.Money: return DbType.Currency;
                    case SqlDbType.Float: return DbType.Double;
                    case SqlDbType.Real: return DbType.Single;
                    case SqlDbType.Date: return DbType.Date;
                    case SqlDbType.DateTime:
                    case SqlDbType.SmallDateTime: return DbType.DateTime;
                    case SqlDbType.DateTime2: return DbType.DateTime2;
                    case SqlDbType.UniqueIdentifier: return DbType.Guid;
                    case SqlDbType.VarBinary:
                    case SqlDbType.Binary:
                    case SqlDbType.Image: return DbType.Binary;
                    case SqlDbType.Char: return DbType.AnsiStringFixedLength;
                    case SqlDbType.VarChar:
                    case SqlDbType.Text: return DbType.AnsiString;
                    // Time, DateTimeOffset, Variant, NChar, Xml and the other unlisted types all
                    // give DbType.String here, whereas SqlClient gives DbType.Time,
                    // DbType.DateTimeOffset, DbType.Object, DbType.StringFixedLength and
                    // DbType.Xml for those.
                    default: return DbType.String;
                }
            }
            set
            {
                switch (value)
                {
                    case DbType.Int64: sqlDbType = SqlDbType.BigInt; break;
                    case DbType.Int32: sqlDbType = SqlDbType.Int; break;
                    case DbType.Int16: sqlDbType = SqlDbType.SmallInt; break;
                    case DbType.Byte: sqlDbType = SqlDbType.TinyInt; break;
                    case DbType.Boolean: sqlDbType = SqlDbType.Bit; break;
                    case DbType.Decimal: sqlDbType = SqlDbType.Decimal; break;
                    case DbType.Currency: sqlDbType = SqlDbType.Money; break;
                    case DbType.Double: sqlDbType = SqlDbType.Float; break;
                    case DbType.Single: sqlDbType = SqlDbType.Real; break;
                    case DbType.Date: sqlDbType = SqlDbType.Date; break;
                    case DbType.DateTime: sqlDbType = SqlDbType.DateTime; break;
                    case DbType.DateTime2: sqlDbType = SqlDbType.DateTime2; break;
                    case DbType.Guid: sqlDbType = SqlDbType.UniqueIdentifier; break;
                    case DbType.Binary: sqlDbType = SqlDbType.VarBinary; break;
                    case DbType.AnsiString: sqlDbType = SqlDbType.VarChar; break;
                    case DbType.AnsiStringFixedLength: sqlDbType = SqlDbType.Char; break;
                    // Every other DbType becomes NVarChar here; SqlClient maps String to NVarChar,
                    // StringFixedLength to NChar, Object to Variant and Time to Time, and throws
                    // ArgumentException for DbTypes with no mapping, such as UInt16 or SByte.
                    default: sqlDbType = SqlDbType.NVarChar; break;
                }
            }
        }

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; } = string.Empty;

        public override bool SourceColumnNullMapping { get; set; }

        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

        public override void ResetDbType()
        {
            sqlDbType = null;
        }

        public override string ToString()
        {
            return ParameterName;
        }

        private static SqlDbType Infer(object value)
        {
            if (value == null || value is DBNull || value is string)
            {
                return SqlDbType.NVarChar;
            }
            if (value is char)
            {
                throw new ArgumentException("The parameter data type of Char is invalid.");
            }
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Boolean: return SqlDbType.Bit;
                case TypeCode.Byte: return SqlDbType.TinyInt;
                // SByte and the unsigned integer types map to the next wider signed type here,
                // whereas SqlClient rejects them with ArgumentException.
                case TypeCode.SByte:
                case TypeCode.Int16: return SqlDbType.SmallInt;
                case TypeCode.UInt16:
                case TypeCode.Int32: return SqlDbType.Int;
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64: return SqlDbType.BigInt;
                case TypeCode.Single: return SqlDbType.Real;
                case TypeCode.Double: return SqlDbType.Float;
                case TypeCode.Decimal: return SqlDbType.Decimal;
                case TypeCode.DateTime: return SqlDbType.DateTime;
            }
            if (value is Guid)
            {
                return SqlDbType.UniqueIdentifier;
            }
            if (value is byte[])
            {
                return SqlDbType.VarBinary;
            }
            if (value is TimeSpan)
            {
                return SqlDbType.Time;
            }
            if (value is DateTimeOffset)
            {
                return SqlDbType.DateTimeOffset;
            }
            // Any other value type gives Variant here, whereas SqlClient throws ArgumentException
            // saying that no mapping exists from the object type to a known managed provider
            // native type.
            return SqlDbType.Variant;
        }
    }

    public sealed class SqlParameterCollection : DbParameterCollection
    {
        private readonly List<SqlParameter> items = new List<SqlParameter>();

        internal SqlParameterCollection()
        {
        }

        public override int Count
        {
            get { return items.Count; }
        }

        public override object SyncRoot
        {
            get { return ((ICollection)items).SyncRoot; }
        }

        public new SqlParameter this[int index]
        {
            get { return items[index]; }
            set { SetParameter(index, value); }
        }

        public new SqlParameter this[string parameterName]
        {
            get { return (SqlParameter)GetParameter(parameterName); }
            set { SetParameter(parameterName, value); }
        }

        public SqlParameter Add(SqlParameter value)
        {
            // A null parameter fails here with NullReferenceException inside Adopt, whereas
            // SqlClient's Add throws ArgumentNullException.
            Adopt(value);
            items.Add(value);
            return value;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            return Add(new SqlParameter(parameterName, sqlDbType));
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            return Add(new SqlParameter(parameterName, sqlDbType, size));
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            return Add(new SqlParameter(parameterName, value));
        }

        public void AddRange(SqlParameter[] values)
        {
            AddRange((Array)values);
        }

        public override int Add(object value)
        {
            Add(Cast(value));
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }
            foreach (object value in values)
            {
                Add(Cast(value));
            }
        }

        public override void Clear()
        {
            foreach (SqlParameter p in items)
            {
                p.Parent = null;
            }
            items.Clear();
        }

        public override bool Contains(object value)
        {
            return items.Contains(value as SqlParameter);
        }

        public override bool Contains(string value)
        {
            return IndexOf(value) >= 0;
        }

        public override void CopyTo(Array array, int index)
        {
            ((ICollection)items).CopyTo(array, index);
        }

        public override IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public override int IndexOf(object value)
        {
            return items.IndexOf(value as SqlParameter);
        }

        public override int IndexOf(string parameterName)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (string.Equals(items[i].ParameterName, parameterName, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            for (int i = 0; i < items.Count; i++)
            {
                if (string.Equals(items[i].ParameterName, parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        public override void Insert(int index, object value)
        {
            SqlParameter p = Cast(value);
            Adopt(p);
            items.Insert(index, p);
        }

        public override void Remove(object value)
        {
            SqlParameter p = Cast(value);
            if (!items.Remove(p))
            {
                throw new ArgumentException("Attempted to remove an SqlParameter that is not contained by this SqlParameterCollection.");
            }
            p.Parent = null;
        }

        public override void RemoveAt(int index)
        {
            items[index].Parent = null;
            items.RemoveAt(index);
        }

        public override void RemoveAt(string parameterName)
        {
            RemoveAt(CheckedIndex(parameterName));
        }

        protected override DbParameter GetParameter(int index)
        {
            return items[index];
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            return items[CheckedIndex(parameterName)];
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            SqlParameter p = Cast(value);
            if (!ReferenceEquals(items[index], p))
            {
                Adopt(p);
                items[index].Parent = null;
                items[index] = p;
            }
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            SetParameter(CheckedIndex(parameterName), value);
        }

        // Finds the parameter a T-SQL variable reference (@name) stands for, as SQL Server does:
        // without case, and accepting a ParameterName given with or without its @.
        internal SqlParameter Find(string variable)
        {
            string bare = variable.TrimStart('@');
            foreach (SqlParameter p in items)
            {
                if (string.Equals(p.ParameterName.TrimStart('@'), bare, StringComparison.OrdinalIgnoreCase))
                {
                    return p;
                }
            }
            return null;
        }

        private int CheckedIndex(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index < 0)
            {
                throw new IndexOutOfRangeException("An SqlParameter with ParameterName '" + parameterName + "' is not contained by this SqlParameterCollection.");
            }
            return index;
        }

        private void Adopt(SqlParameter p)
        {
            if (p.Parent != null)
            {
                throw new ArgumentException("The SqlParameter is already contained by another SqlParameterCollection.");
            }
            p.Parent = this;
        }

        private static SqlParameter Cast(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value", "The SqlParameterCollection only accepts non-null SqlParameter type objects.");
            }
            SqlParameter p = value as SqlParameter;
            if (p == null)
            {
                throw new InvalidCastException("The SqlParameterCollection only accepts non-null SqlParameter type objects, not " + value.GetType().Name + " objects.");
            }
            return p;
        }
    }
}
