using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace CoreLibrary.Connector.Core
{
    /// <summary>
    /// Classe de esquema de uma tabela.
    /// </summary>
    public class CytatorSqlSchema
    {
        #region Private members

        /// <summary>
        /// Nome tabela.
        /// </summary>
        private string _tableName = string.Empty;

        /// <summary>
        /// Nome da visualização.
        /// </summary>
        private string _viewName = string.Empty;

        #endregion

        #region Public members

        /// <summary>
        /// Table name as used in SQL. The setter maps null to empty and wraps any name not already
        /// starting with "[" in brackets, so "Cliente" is stored as "[Cliente]" and "[Cliente]"
        /// stays unchanged.
        /// </summary>
        public string TableName
        {
            get { return _tableName; }
            protected set
            {
                if (value == null)
                {
                    value = string.Empty;
                }

                // Armazena valor
                _tableName = value;

                // Formatar nome da tabela
                if (!_tableName.StartsWith("["))
                {
                    _tableName = "[" + _tableName + "]";
                }
            }
        }

        /// <summary>
        /// View name, with the same null and bracket rules as TableName. When the type has no view
        /// attribute, GetSchema sets it to the table name.
        /// </summary>
        public string ViewName
        {
            get { return _viewName; }
            protected set
            {
                if (value == null)
                {
                    value = string.Empty;
                }

                // Armazena valor
                _viewName = value;

                // Formatar nome da view
                if (!_viewName.StartsWith("["))
                {
                    _viewName = "[" + _viewName + "]";
                }
            }
        }

        /// <summary>
        /// Dicionário de colunas.
        /// </summary>
        /// <value>
        /// Chave - Nome da coluna
        /// Valor - Schema da coluna
        /// </value>
        public Dictionary<string, CytatorSqlColumnSchema> Columns { get; protected set; }

        /// <summary>
        /// Lista de colunas chave primária.
        /// </summary>
        public List<CytatorSqlColumnSchema> PrimaryKeyColumns { get; protected set; }

        /// <summary>
        /// Lista de colunas de saída para view e procedures
        /// </summary>
        public List<CytatorSqlColumnSchema> QueryOutputColumns { get; protected set; }

        public CytatorSqlProceduresSchema Procedures { get; internal set; }

        public CytatorSqlQueriesSchema Queries { get; internal set; }


        #endregion

        #region Static Methods

        /// <summary>
        /// Returns the cached schema for T and builds it on the first request.
        /// </summary>
        public static CytatorSqlSchema GetSchema<T>()
        {
            return GetSchema(typeof(T));
        }

        public static CytatorSqlSchema GetSchema(object obj)
        {
            // obj must not be null, because only its runtime type is used.
            return GetSchema(obj.GetType());            
        }

        /// <summary>
        /// Builds or fetches the schema for a type. A type that implements IEnumerable is first
        /// reduced to its IEnumerable&lt;T&gt; element type, so List&lt;Cliente&gt; and Cliente
        /// share one schema.
        /// </summary>
        public static CytatorSqlSchema GetSchema(Type currentType)
        {
            // Se for enumerable, retorna o schema do tipo genérico
            if (typeof(IEnumerable).IsAssignableFrom(currentType))
            {
                // A non-generic IEnumerable type has no IEnumerable<> interface, so GetInterface
                // returns null and this line throws. A string also implements IEnumerable<char>
                // and would resolve to char.
                currentType = currentType.GetInterface(typeof(IEnumerable<>).Name).GetGenericArguments()[0];
            }

            // Verifica se já existe um esquema gerado para o tipo atual
            lock (_schemaManager)
                if (_schemaManager.ContainsKey(currentType))
                {
                    // This read takes the same lock as the add. Two threads can both miss here and
                    // build the schema; the locked check below keeps the first one stored.
                    return _schemaManager[currentType];
                }

            // Obtém esquemas de parametros
            PropertyInfo[] properties = currentType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            // Cria novo esquema
            CytatorSqlSchema newSchema = new CytatorSqlSchema();
            // The table name is set first because the view name falls back to it.
            newSchema.TableName = GetTableName(currentType);
            newSchema.ViewName = GetViewName(currentType, newSchema.TableName);
            newSchema.PrimaryKeyColumns = new List<CytatorSqlColumnSchema>();
            newSchema.QueryOutputColumns = new List<CytatorSqlColumnSchema>();
            newSchema.Columns = new Dictionary<string, CytatorSqlColumnSchema>();
            newSchema.Queries = new CytatorSqlQueriesSchema(newSchema);

            // Non-public instance properties are mapped too, so only IgnoreAttribute keeps a
            // property out of the schema.
            foreach (PropertyInfo property in properties)
            {
                // Verifica se propriedade deve ser ignorada
                if (IsIgnoredColumn(property))
                {
                    continue;
                }

                // Obtém esquema da coluna
                CytatorSqlColumnSchema columnSchema = CytatorSqlColumnSchema.GetColumnSchema(property);

                // Adiciona coluna no esquema
                newSchema.Columns.Add(columnSchema.Name, columnSchema);

                // Adiciona coluna na lista de primary key caso seja definido como primary key
                if (columnSchema.IsPrimaryKeyMember)
                {
                    newSchema.PrimaryKeyColumns.Add(columnSchema);
                }

                // Caso possua permissão de retorno, adiciona a lista QueryOutputColumns
                if (columnSchema.OutputQueryType != OutputQueryType.None)
                {
                    newSchema.QueryOutputColumns.Add(columnSchema);
                }
            }

            // Caso não possua nenhuma chave primária especificada verifica se existe alguma coluna com o nome id (pesquisa não case-sensitive)
            if (newSchema.PrimaryKeyColumns.Count == 0)
            {
                // Used only when no column is marked as a key. The comparison with
                // CytatorSqlConnector.PrimaryKeyDefaultName is culture-sensitive and ignores case.
                CytatorSqlColumnSchema defaultPrimaryKeyColumn = newSchema.Columns.Values.FirstOrDefault(s => s.Name.Equals(CytatorSqlConnector.PrimaryKeyDefaultName, StringComparison.CurrentCultureIgnoreCase));

                if (defaultPrimaryKeyColumn != null)
                {
                    // This changes the shared column schema object, so the key flag is visible to
                    // every user of the cached schema.
                    defaultPrimaryKeyColumn.IsPrimaryKeyMember = true;
                    newSchema.PrimaryKeyColumns.Add(defaultPrimaryKeyColumn);
                }
            }

            // Verifica se o schema já existe no dicionário e salva novo schema caso não exista
            lock (_schemaManager)
            {
                // A second check is made under the lock. If another thread stored a schema first,
                // that instance is returned and this one is discarded, so every caller gets the
                // same object.
                if (!_schemaManager.ContainsKey(currentType))
                {
                    _schemaManager.Add(currentType, newSchema);
                }
                else
                {
                    newSchema = _schemaManager[currentType];
                }
            }

            return newSchema;
        }

        /// <summary>
        /// Verifica se uma propriedade deve ser ignorada.
        /// </summary>
        /// <param name="property">Informações sobre a propriedade.</param>
        /// <returns>Retorna true caso propriedade deva ser ignorada.</returns>
        private static bool IsIgnoredColumn(PropertyInfo property)
        {            
            return Attribute.IsDefined(property, typeof(IgnoreAttribute));
        }

        /// <summary>
        /// Retorna nome da tabela do objeto.
        /// </summary>
        /// <param name="type">Tipo da classe.</param>
        /// <returns>Retorna nome da tabela associada ao objeto.</returns>
        public static string GetTableName(Type type)
        {
            // Nome da tabela é obrigatório
            string tableName = "[" + type.Name + "]";

            // ... caso possua um atributo indicando o nome da tabela, utiliza este valor
            Type tableAttributeType = typeof(TableAttribute);
            if (Attribute.IsDefined(type, tableAttributeType))
            {
                // GetCustomAttributes returns an object[], and the cast to
                // IEnumerable<TableAttribute> relies on array covariance for the real
                // TableAttribute[] element type. Only the first attribute is used.
                tableName = ((IEnumerable<TableAttribute>)(type.GetCustomAttributes(tableAttributeType, true)))
                        .ToList()[0].Name;

                // Formatar nome da tabela, cada parte entre colchetes
                tableName = string.Join(".", tableName.Split('.').Select(p => p.StartsWith("[") ? p : "[" + p + "]"));
            }

            return tableName;
        }

        /// <summary>
        /// Retorna nome da view do objeto
        /// </summary>
        /// <param name="type">Tipo da classe.</param>
        /// <returns>Retorna nome da view associada ao objeto.</returns>
        public static string GetViewName(Type type, string defaultName)
        {
            // ... caso possua um atributo indicando o nome da view, utiliza este valor
            string viewName = defaultName;
            Type viewAttributeType = typeof(ViewAttribute);
            if (Attribute.IsDefined(type, viewAttributeType))
            {
                // The same first-attribute rule and bracket wrapping as the table name.
                viewName = ((IEnumerable<ViewAttribute>)(type.GetCustomAttributes(viewAttributeType, true)))
                        .ToList()[0].Name;

                // Formatar nome da view
                if (!viewName.StartsWith("["))
                {
                    viewName = "[" + viewName + "]";
                }
            }

            return viewName;
        }

        #endregion

        #region Schema Manager

        /// <summary>
        /// Process-wide cache keyed by type. Entries are never removed, and writes happen only
        /// under a lock on this dictionary.
        /// </summary>
        private static Dictionary<Type, CytatorSqlSchema> _schemaManager = new Dictionary<Type, CytatorSqlSchema>();        

        #endregion
    }
}
