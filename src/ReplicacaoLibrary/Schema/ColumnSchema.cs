/*
 * Describes one column of a query result. ColumnSchemaList builds each instance from one row of a
 * data reader's schema table through the internal GetColumn factory. The public constructor and
 * setters let instances be built by hand as well. CollationName is not read from the schema row:
 * it stays empty until ColumnSchemaList fills it from a second query. The hash code depends on the
 * name alone.
 */
using System;
using System.Data;
using Csla.Data;

namespace ReplicacaoLibrary.Schema
{
    /// <summary>
    /// Classe que representa o schema da coluna
    /// </summary>
    [Serializable]
    public class ColumnSchema
    {
        private string _name = string.Empty;
        private int _ordinal;
        private int _size;
        private short _precision;
        private short _scale;
        private bool _isUnique;
        private bool _isPrimaryKeyMember;
        private string _dataTypeName;
        private bool _allowDBNull;
        private bool _isIdentity;
        private bool _isAutoIncrement;
        private bool _isRowVersion;
        private bool _isReadOnly;
        private string _nativeTypeName = string.Empty;
        private string _memberTypeName = string.Empty;
        private string _collationName = string.Empty;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int Ordinal
        {
            get { return _ordinal; }
            set { _ordinal = value; }
        }

        public int Size
        {
            get { return _size; }
            set { _size = value; }
        }

        public short Precision
        {
            get { return _precision; }
            set { _precision = value; }
        }

        public short Scale
        {
            get { return _scale; }
            set { _scale = value; }
        }

        public bool IsUnique
        {
            get { return _isUnique; }
            set { _isUnique = value; }
        }

        public bool IsPrimaryKeyMember
        {
            get { return _isPrimaryKeyMember; }
            set { _isPrimaryKeyMember = value; }
        }

        public string DataTypeName
        {
            get { return _dataTypeName; }
            set { _dataTypeName = value; }
        }

        public bool AllowDBNull
        {
            get { return _allowDBNull; }
            set { _allowDBNull = value; }
        }

        public bool IsIdentity
        {
            get { return _isIdentity; }
            set { _isIdentity = value; }
        }

        public bool IsAutoIncrement
        {
            get { return _isAutoIncrement; }
            set { _isAutoIncrement = value; }
        }

        public bool IsRowVersion
        {
            get { return _isRowVersion; }
            set { _isRowVersion = value; }
        }

        public bool IsReadOnly
        {
            get { return _isReadOnly; }
            set { _isReadOnly = value; }
        }

        public string NativeTypeName
        {
            get { return _nativeTypeName; }
            set { _nativeTypeName = value; }
        }

        public string MemberTypeName
        {
            get { return _memberTypeName; }
            set { _memberTypeName = value; }
        }

        public string CollationName
        {
            get { return _collationName; }
            set { _collationName = value; }
        }

        public ColumnSchema()
        { }

        /// <summary>
        /// Private, so instances built from a schema row are created only through GetColumn.
        /// </summary>
        private ColumnSchema(DataRow row)
        {
            FetchObject(row);
        }

        internal static ColumnSchema GetColumn(DataRow row)
        {
            return new ColumnSchema(row);
        }

        /// <summary>
        /// Every value is taken with a direct cast, so DBNull in any of these schema columns throws
        /// InvalidCastException. NumericPrecision and NumericScale must arrive as boxed shorts and
        /// ColumnSize as a boxed int.
        /// </summary>
        private void FetchObject(DataRow row)
        {
            _name = (string)row["ColumnName"];
            _ordinal = (int)row["ColumnOrdinal"];
            _size = (int)row["ColumnSize"];
            _precision = (short)row["NumericPrecision"];
            _scale = (short)row["NumericScale"];
            _isUnique = (bool)row["IsUnique"];
            _isPrimaryKeyMember = (bool)row["IsKey"];
            // Holds the short CLR type name, so an int column gives "Int32". The database type
            // name goes into _nativeTypeName below.
            _dataTypeName = ((Type)row["DataType"]).Name;
            _allowDBNull = (bool)row["AllowDBNull"];
            _isIdentity = (bool)row["IsIdentity"];
            _isAutoIncrement = (bool)row["IsAutoIncrement"];
            _isRowVersion = (bool)row["IsRowVersion"];
            _isReadOnly = (bool)row["IsReadOnly"];
            _nativeTypeName = (string)row["DataTypeName"];
            // Derived from the native type name, so it must run after _nativeTypeName has been
            // assigned.
            _memberTypeName = DbObjects.GetMemberType(_nativeTypeName);
        }

        public override string ToString()
        {
            return _name;
        }

        /// <summary>
        /// The hash follows Name, so changing Name after the object is placed in a hash-based
        /// collection makes it unreachable there, and a null Name throws here.
        /// </summary>
        public override int GetHashCode()
        {
            return _name.GetHashCode();
        }

        #region IsTimeStamp

        public bool IsTimeStamp
        {
            // The comparison is made after lowercasing, so "TIMESTAMP" also counts. A null
            // NativeTypeName, which the setter allows, throws.
            get { return NativeTypeName.ToLower() == "timestamp"; }
        }

        #endregion
    }
}
