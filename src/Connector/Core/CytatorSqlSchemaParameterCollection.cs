using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CoreLibrary.Connector.Core
{
    /// <summary>
    /// Coleção de parâmetros de esquema
    /// </summary>
    public class CytatorSqlSchemaParameterCollection : IEnumerable<CytatorSqlSchemaParameter>
    {
        #region Private members
        /// <summary>
        /// Parameters are keyed by column name. Every Add throws on a name that is already present,
        /// so each column appears at most once.
        /// </summary>
        Dictionary<string, CytatorSqlSchemaParameter> _list = new Dictionary<string, CytatorSqlSchemaParameter>();
        #endregion

        #region Iterators

        public System.Collections.Generic.IEnumerator<CytatorSqlSchemaParameter> GetEnumerator()
        {
            // Enumeration follows the dictionary's value order. That order is not guaranteed to
            // match insertion order once items have been removed, but this class never removes
            // items.
            return _list.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _list.Values.GetEnumerator();
        }

        #endregion

        #region Methods        

        /// <summary>
        /// Adiciona parâmetro com esquema e valor associado.
        /// </summary>
        /// <param name="schema">Esquema do parâmetro.</param>
        /// <param name="value">Valor do parâmetro.</param>
        public void Add(CytatorSqlColumnSchema schema, object value = null)
        {
            CytatorSqlSchemaParameter schemaParamter = new CytatorSqlSchemaParameter(schema, value);
            // The key comes from schema.Name, so two schemas with the same name cannot both be
            // added.
            _list.Add(schema.Name, schemaParamter);
        }

        /// <summary>
        /// Adiciona parâmetro de acordo com nome da coluna e valor.
        /// </summary>
        /// <param name="columnName">Nome da coluna.</param>
        /// <param name="value">Valor da coluna.</param>
        public void Add(string columnName, object value = null)
        {
            CytatorSqlSchemaParameter schemaParamter = new CytatorSqlSchemaParameter(columnName, value);
            _list.Add(columnName, schemaParamter);
        }

        /// <summary>
        /// Adiciona parâmetro de acordo com nome da coluna e valor.
        /// </summary>
        /// <param name="columnName">Nome da coluna.</param>
        /// <param name="value">Valor da coluna.</param>
        public void Add(string columnName, SqlDbType dataType, object value = null)
        {
            CytatorSqlSchemaParameter schemaParamter = new CytatorSqlSchemaParameter(columnName, dataType, value);
            _list.Add(columnName, schemaParamter);
        }

        /// <summary>
        /// Adiciona parâmetro de acordo com nome da coluna e valor.
        /// </summary>
        /// <param name="columnName">Nome da coluna.</param>
        /// <param name="value">Valor da coluna.</param>
        public void Add(string columnName, SqlDbType dataType, int size, object value = null)
        {
            CytatorSqlSchemaParameter schemaParamter = new CytatorSqlSchemaParameter(columnName, dataType, size, value);
            _list.Add(columnName, schemaParamter);
        }

        /// <summary>
        /// Adiciona esquema de parâmetro.
        /// </summary>
        /// <param name="item">Parâmetro do esquema.</param>
        public void Add(CytatorSqlSchemaParameter item)
        {
            // item and its ColumnSchema must not be null.
            _list.Add(item.ColumnSchema.Name, item);
        }

        /// <summary>
        /// Obtém parâmetro pelo nome da coluna.
        /// </summary>
        /// <param name="columnName">Nome da coluna.</param>
        /// <returns>Retorna obtém esquema a partir do nome da coluna.</returns>
        public CytatorSqlSchemaParameter this[string columnName]
        {
            get
            {
                // Throws KeyNotFoundException for an unknown name. Use Contains first when the
                // column may be absent.
                return _list[columnName];
            }
        }

        /// <summary>
        /// Obtém parâmetro pelo indice na lista
        /// </summary>
        /// <param name="index">Indice na lista de parametros.</param>
        /// <returns>Retorna parametro com indice desejado</returns>
        public CytatorSqlSchemaParameter this[int index]
        {
            get
            {
                // ElementAt walks the collection, so each lookup is O(n), and an index out of
                // range throws.
                return _list.ElementAt(index).Value;
            }
        }

        /// <summary>
        /// Verifica se contém parâmetro de acordo com nome da coluna.
        /// </summary>
        /// <param name="columnName">Nome da coluna.</param>
        /// <returns>Retorna true caso o nome da coluna exista no esquema.</returns>
        public bool Contains(string columnName)
        {
            return _list.ContainsKey(columnName);
        }

        public int Count
        {
            get
            {
                return _list.Count;
            }
        }
        #endregion
    }
}
