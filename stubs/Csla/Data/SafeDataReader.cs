// Stand-in for the CSLA .NET library, which no registry here serves: only the members CoreLibrary calls.
using System;
using System.Data;
using System.Data.Common;

namespace Csla.Data
{
	/// <summary>
	/// Wraps a data reader so that NULL reads as the type's empty value, and tells when it closes.
	/// </summary>
	public class SafeDataReader : IDataReader
	{
		public SafeDataReader(IDataReader dataReader)
		{
			DataReader = dataReader;
		}

		protected IDataReader DataReader { get; private set; }

		/// <summary>Raised after Close.</summary>
		public event EventHandler AfterClose;

		public bool HasRows => (DataReader as DbDataReader)?.HasRows ?? false;
		public int RecordsAffected => DataReader.RecordsAffected;
		public bool IsClosed => DataReader.IsClosed;
		public int Depth => DataReader.Depth;
		public int FieldCount => DataReader.FieldCount;
		public object this[int i] => GetValue(i);
		public object this[string name] => GetValue(GetOrdinal(name));

		public bool Read() => DataReader.Read();
		public bool NextResult() => DataReader.NextResult();
		public DataTable GetSchemaTable() => DataReader.GetSchemaTable();

		public void Close()
		{
			DataReader.Close();
			AfterClose?.Invoke(this, EventArgs.Empty);
		}

		public void Dispose()
		{
			if (!DataReader.IsClosed)
				Close();
			DataReader.Dispose();
		}

		public string GetName(int i) => DataReader.GetName(i);
		public int GetOrdinal(string name) => DataReader.GetOrdinal(name);
		public Type GetFieldType(int i) => DataReader.GetFieldType(i);
		public string GetDataTypeName(int i) => DataReader.GetDataTypeName(i);
		public bool IsDBNull(int i) => DataReader.IsDBNull(i);
		public object GetValue(int i) => DataReader.IsDBNull(i) ? null : DataReader.GetValue(i);
		public int GetValues(object[] values) => DataReader.GetValues(values);
		public IDataReader GetData(int i) => DataReader.GetData(i);

		public string GetString(string name) => GetString(GetOrdinal(name));
		public string GetString(int i) => DataReader.IsDBNull(i) ? string.Empty : DataReader.GetString(i);
		public bool GetBoolean(int i) => !DataReader.IsDBNull(i) && DataReader.GetBoolean(i);
		public byte GetByte(int i) => DataReader.IsDBNull(i) ? (byte)0 : DataReader.GetByte(i);
		public char GetChar(int i) => DataReader.IsDBNull(i) ? char.MinValue : DataReader.GetChar(i);
		public DateTime GetDateTime(int i) => DataReader.IsDBNull(i) ? DateTime.MinValue : DataReader.GetDateTime(i);
		public decimal GetDecimal(int i) => DataReader.IsDBNull(i) ? 0 : DataReader.GetDecimal(i);
		public double GetDouble(int i) => DataReader.IsDBNull(i) ? 0 : DataReader.GetDouble(i);
		public float GetFloat(int i) => DataReader.IsDBNull(i) ? 0 : DataReader.GetFloat(i);
		public Guid GetGuid(int i) => DataReader.IsDBNull(i) ? Guid.Empty : DataReader.GetGuid(i);
		public short GetInt16(int i) => DataReader.IsDBNull(i) ? (short)0 : DataReader.GetInt16(i);
		public int GetInt32(int i) => DataReader.IsDBNull(i) ? 0 : DataReader.GetInt32(i);
		public long GetInt64(int i) => DataReader.IsDBNull(i) ? 0 : DataReader.GetInt64(i);
		public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => DataReader.IsDBNull(i) ? 0 : DataReader.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
		public long GetChars(int i, long fieldOffset, char[] buffer, int bufferoffset, int length) => DataReader.IsDBNull(i) ? 0 : DataReader.GetChars(i, fieldOffset, buffer, bufferoffset, length);
	}
}
