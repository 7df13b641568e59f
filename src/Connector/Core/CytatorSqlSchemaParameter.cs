using System.Data;

namespace CoreLibrary.Connector.Core
{
    /// <summary>
    /// Parâmetro do esquema.
    /// </summary>
    public class CytatorSqlSchemaParameter
    {
        /// <summary>
        /// Coluna do esquema.
        /// </summary>
        public CytatorSqlColumnSchema ColumnSchema { get; private set; }

        /// <summary>
        /// Valor do parâmetro.
        /// </summary>
        public object Value { get; set; }        

        /// <summary>
        /// Cria instância de CytatorSqlSchemaParameter a partir de um esquema.
        /// </summary>
        /// <param name="schema">Schema da coluna.</param>
        /// <param name="value">Valor da coluna (opcional).</param>
        public CytatorSqlSchemaParameter(CytatorSqlColumnSchema schema, object value = null)
        {
            ColumnSchema = schema;
            Value = value;
        }

        /// <summary>
        /// Cria instância de CytatorSqlSchemaParameter por nome de coluna e valor
        /// </summary>
        /// <param name="columnName">Nome da coluna.</param>
        /// <param name="value">Valor da coluna.</param>
        public CytatorSqlSchemaParameter(string columnName, object value = null)
        {
            // A column schema is built from the name alone. The data type is set only when a value
            // is given.
            ColumnSchema = new CytatorSqlColumnSchema(columnName);
            
            // Converte tipo para DbType, caso valor não seja nulo e contenha conversão para tipo SQL
            if (value != null)
            {
                // With a null value the column keeps the default type from the CytatorSqlColumnSchema
                // constructor.
                ColumnSchema.DataType = CytatorSqlConnector.GetSqlDbType(value.GetType());
            }

            Value = value;
        }

        /// <summary>
        /// Cria instância de CytatorSqlSchemaParameter por nome de coluna e valor
        /// </summary>
        /// <param name="columnName">Nome da coluna.</param>
        public CytatorSqlSchemaParameter(string columnName, SqlDbType dataType, object value = null)
        {
            ColumnSchema = new CytatorSqlColumnSchema(columnName, dataType);            
            Value = value;
        }

        /// <summary>
        /// Cria instância de CytatorSqlSchemaParameter por nome de coluna e valor
        /// </summary>
        /// <param name="columnName">Nome da coluna.</param>
        public CytatorSqlSchemaParameter(string columnName, SqlDbType dataType, int size, object value = null)
        {
            ColumnSchema = new CytatorSqlColumnSchema(columnName, dataType, size);
            Value = value;
        }

        /// <summary>
        /// A null Value is shown as an empty string.
        /// </summary>
        public override string ToString()
        {
            string valueDescription = string.Empty;

            if(Value != null)
            {
                valueDescription = Value.ToString();
            }

            return string.Format("[CytatorSqlSchemaParameter: [ColumnSchema: {0}], Value={1}]", ColumnSchema.ToString(), valueDescription);
        }
    }
}
