/*
 * Pairs a table name with its column list built by ColumnSchemaList. The connection-string
 * overloads open and dispose their own connection, while the connection overloads use the caller's
 * connection, which must already be open. RowGuidColumnName is not filled when the object is
 * built: GetRowGuidColumnName is a separate lookup whose result the caller assigns. Clone
 * delegates to ObjectCloner.
 */
using System;
using CoreLibrary;

namespace ReplicacaoLibrary.Schema
{
    /// <summary>
    /// Classe que representa o schema da tabela
    /// </summary>
    [Serializable]
    public class TableSchema
    {
        private string _name = string.Empty;
        private ColumnSchemaList _columns = new ColumnSchemaList();
        private string _rowGuidColumnName;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public ColumnSchemaList Columns
        {
            get { return _columns; }
            set { _columns = value; }
        }

        public string RowGuidColumnName
        {
            get { return _rowGuidColumnName; }
            set { _rowGuidColumnName = value; }
        }

        private TableSchema(CytatorSqlConnection connection, string tableName)
        {
            // The name is kept exactly as the caller gave it, not in the bracketed form used for
            // the schema query.
            _name = tableName;
            _columns = ColumnSchemaList.GetColumnSchemaList(connection, tableName);
        }

        public static TableSchema GetTableSchema(string connectionString, string tableName)
        {
            TableSchema tableSchema = null;

            using (CytatorSqlConnection cn = new CytatorSqlConnection(connectionString))
            {
                // Opened before the schema is read, because both column queries run on this
                // connection.
                cn.Open();
                tableSchema = GetTableSchema(cn, tableName);
            }
            return tableSchema;
        }

        public static TableSchema GetTableSchema(CytatorSqlConnection connection, string tableName)
        {
            return new TableSchema(connection, tableName);
        }


        public TableSchema Clone()
        {
            return Talberia.Serialization.ObjectCloner.Clone<TableSchema>(this);
        }

        public TableSchema()
        { }

        public static string GetRowGuidColumnName(string connectionString, string tableName)
        {
            string columnName = string.Empty;

            using (CytatorSqlConnection cn = new CytatorSqlConnection(connectionString))
            {
                cn.Open();
                columnName = GetRowGuidColumnName(cn, tableName);
            }

            return columnName;
        }

        public static string GetRowGuidColumnName(CytatorSqlConnection connection, string tableName)
        {
            string columnName = string.Empty;

            using (CytatorSqlCommand cm = connection.CreateCommand())
            {
                cm.CommandType = System.Data.CommandType.Text;
                // OBJECT_ID accepts qualified and bracketed names, so only single quotes are
                // escaped. A missing table, for which OBJECT_ID gives NULL, or a table without a
                // ROWGUIDCOL column matches no row, and the result then stays an empty string.
                cm.CommandText = string.Format("SELECT name FROM sys.columns WHERE object_id = OBJECT_ID('{0}') AND is_rowguidcol = 1", (tableName ?? string.Empty).Replace("'", "''"));

                object result = cm.ExecuteScalar();

                if (result != null)
                    columnName = (string)result;
            }

            return columnName;
        }
    }
}
