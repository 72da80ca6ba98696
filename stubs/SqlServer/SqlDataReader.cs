// Stand-in for SQL Server (System.Data.SqlClient) over SQLite: reader over the result sets of a
// batch. The batch has already run when the reader is handed out; its rows are held in memory.
namespace System.Data.SqlClient
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Data.SqlTypes;

    internal sealed class ResultSet
    {
        public string[] Names;
        public string[] TypeNames;
        public Type[] Types;
        public List<object[]> Rows = new List<object[]>();
    }

    public class SqlDataReader : DbDataReader
    {
        private readonly List<ResultSet> sets;
        private readonly int recordsAffected;
        private readonly SqlConnection closeOnClose;
        private int setIndex;
        private int rowIndex = -1;
        private bool closed;

        internal SqlDataReader(List<ResultSet> sets, int recordsAffected, SqlConnection closeOnClose)
        {
            this.sets = sets;
            this.recordsAffected = recordsAffected;
            this.closeOnClose = closeOnClose;
        }

        private ResultSet Current
        {
            get
            {
                CheckOpen();
                return setIndex < sets.Count ? sets[setIndex] : null;
            }
        }

        public override int Depth
        {
            get { return 0; }
        }

        public override int FieldCount
        {
            get { return Current == null ? 0 : Current.Names.Length; }
        }

        public override bool HasRows
        {
            get { return Current != null && Current.Rows.Count > 0; }
        }

        public override bool IsClosed
        {
            get { return closed; }
        }

        public override int RecordsAffected
        {
            get { return recordsAffected; }
        }

        public override object this[int ordinal]
        {
            get { return GetValue(ordinal); }
        }

        public override object this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        public override bool Read()
        {
            ResultSet set = Current;
            if (set == null || rowIndex >= set.Rows.Count)
            {
                return false;
            }
            rowIndex++;
            return rowIndex < set.Rows.Count;
        }

        public override bool NextResult()
        {
            CheckOpen();
            if (setIndex >= sets.Count)
            {
                return false;
            }
            setIndex++;
            rowIndex = -1;
            return setIndex < sets.Count;
        }

        public override void Close()
        {
            if (!closed)
            {
                closed = true;
                if (closeOnClose != null)
                {
                    closeOnClose.Close();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        public override string GetName(int ordinal)
        {
            return Set(ordinal).Names[ordinal];
        }

        public override int GetOrdinal(string name)
        {
            ResultSet set = Current;
            if (set != null)
            {
                int index = Array.IndexOf(set.Names, name);
                if (index >= 0)
                {
                    return index;
                }
                for (int i = 0; i < set.Names.Length; i++)
                {
                    if (string.Equals(set.Names[i], name, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }
            throw new IndexOutOfRangeException(name);
        }

        public override string GetDataTypeName(int ordinal)
        {
            return Set(ordinal).TypeNames[ordinal];
        }

        public override Type GetFieldType(int ordinal)
        {
            return Set(ordinal).Types[ordinal];
        }

        public override object GetValue(int ordinal)
        {
            ResultSet set = Set(ordinal);
            if (rowIndex < 0 || rowIndex >= set.Rows.Count)
            {
                throw new InvalidOperationException("Invalid attempt to read when no data is present.");
            }
            return set.Rows[rowIndex][ordinal];
        }

        public override int GetValues(object[] values)
        {
            // A null array fails here with NullReferenceException on values.Length, whereas
            // SqlClient's GetValues throws ArgumentNullException.
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
            {
                values[i] = GetValue(i);
            }
            return count;
        }

        public override bool IsDBNull(int ordinal)
        {
            return GetValue(ordinal) is DBNull;
        }

        public override bool GetBoolean(int ordinal)
        {
            return Get<bool>(ordinal);
        }

        public override byte GetByte(int ordinal)
        {
            return Get<byte>(ordinal);
        }

        public override short GetInt16(int ordinal)
        {
            return Get<short>(ordinal);
        }

        public override int GetInt32(int ordinal)
        {
            return Get<int>(ordinal);
        }

        public override long GetInt64(int ordinal)
        {
            return Get<long>(ordinal);
        }

        public override float GetFloat(int ordinal)
        {
            return Get<float>(ordinal);
        }

        public override double GetDouble(int ordinal)
        {
            return Get<double>(ordinal);
        }

        public override decimal GetDecimal(int ordinal)
        {
            return Get<decimal>(ordinal);
        }

        public override DateTime GetDateTime(int ordinal)
        {
            return Get<DateTime>(ordinal);
        }

        public override Guid GetGuid(int ordinal)
        {
            return Get<Guid>(ordinal);
        }

        public override string GetString(int ordinal)
        {
            return Get<string>(ordinal);
        }

        public override char GetChar(int ordinal)
        {
            throw new NotSupportedException("SqlDataReader.GetChar is not supported; use GetString.");
        }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return Copy(Get<byte[]>(ordinal), dataOffset, buffer, bufferOffset, length);
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            return Copy(Get<string>(ordinal).ToCharArray(), dataOffset, buffer, bufferOffset, length);
        }

        public override IEnumerator GetEnumerator()
        {
            return new DbEnumerator(this);
        }

        private T Get<T>(int ordinal)
        {
            object value = GetValue(ordinal);
            if (value is DBNull)
            {
                throw new SqlNullValueException();
            }
            return (T)value;
        }

        private static long Copy<T>(T[] source, long dataOffset, T[] buffer, int bufferOffset, int length)
        {
            if (buffer == null)
            {
                return source.Length;
            }
            int count = (int)Math.Max(0, Math.Min(length, source.Length - dataOffset));
            Array.Copy(source, dataOffset, buffer, bufferOffset, count);
            return count;
        }

        private ResultSet Set(int ordinal)
        {
            ResultSet set = Current;
            if (set == null || ordinal < 0 || ordinal >= set.Names.Length)
            {
                throw new IndexOutOfRangeException("Index was outside the bounds of the array.");
            }
            return set;
        }

        private void CheckOpen()
        {
            if (closed)
            {
                throw new InvalidOperationException("Invalid attempt to call this method when reader is closed.");
            }
        }
    }
}
