/*
 * Generates parameterised SQL text for an entity type from its column schemas and caches it on the
 * type's CytatorSqlSchema.Queries. Each builder checks its slot and, only when the slot is empty,
 * fills a template. It collects the columns whose values must be bound into Parameters and the
 * columns read back into QueryOutputParameters, then stores the result. Placeholders such as
 * {TABLE}, {WHERE}, {ORDERBY} and {TOP} are left in Query for later filling. GetSchemaWithValues
 * then pairs Parameters with an object's current values for binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;

namespace CoreLibrary.Connector.Core
{
	public class CytatorSqlQuerySchema
	{
		private const String SELECT_TEMPLATE = "SELECT {TOP} {COLUMNS} FROM {TABLE}{WHERE}{ORDERBY}";
		
		private const String SELECT_PK_TEMPLATE = "SELECT {PK} FROM {TABLE}{WHERE}{ORDERBY}";

		/// <summary>
		/// Paging template for servers below version 11: ROW_NUMBER over the caller's ORDER BY,
		/// filtered by an inclusive row range.
		/// </summary>
		private const String SELECT_PAGE_TEMPLATE_10 = "SELECT * FROM (SELECT ROW_NUMBER() OVER({ORDERBY}) AS RowNumber, {COLUMNS} FROM {TABLE}{WHERE}) AS T WHERE RowNumber BETWEEN {ROW_START} AND {ROW_END}{ORDERBY}";
		/// <summary>
		/// Paging template for version 11 and above, using OFFSET/FETCH.
		/// </summary>
		private const String SELECT_PAGE_TEMPLATE_11 = "SELECT {COLUMNS} FROM {TABLE}{WHERE}{ORDERBY} OFFSET {OFFSET_ROWS} ROWS FETCH NEXT {ROWS_PER_PAGE} ROWS ONLY";

		private const String SELECT_COUNT_TEMPLATE = "SELECT COUNT(*) FROM {TABLE}{WHERE}";

		private const String GET_TEMPLATE = "SELECT {COLUMNS} FROM {TABLE} WHERE {PKCONDITION}";

		private const String ADD_TEMPLATE = "INSERT INTO {TABLE} ({COLUMNS}) VALUES ({VALUES}){SELECT_ROWCOUNT}{SELECT_OUTPUT}";

		private const String UPDATE_TEMPLATE = "UPDATE {TABLE} SET {COLUMN_VALUES} WHERE {PKCONDITION}{SELECT_ROWCOUNT}{SELECT_OUTPUT}";

		private const String DELETE_TEMPLATE = "DELETE FROM {TABLE} WHERE {PKCONDITION}";

		private const String SELECT_ROWCOUNT = "; SELECT {SCOPE_IDENTITY}@_ROWCOUNT_=@@ROWCOUNT";

        private const String SELECT_OUTPUT_IDENTITY = "; SELECT @_IDENTITY_ AS {IDENTITY_COLUMN}";
        
        /// <summary>
        /// General read-back after Add or Update: selects the output columns from the row matched
        /// by the primary-key condition.
        /// </summary>
        private const String SELECT_OUTPUT = "; SELECT {OUTPUT} FROM {TABLE} WHERE {PKCONDITION}";

		/// <summary>
		/// Process-wide cache of server version per connection string, shared across threads and
		/// guarded by locking the dictionary itself.
		/// </summary>
		private static Dictionary<String, int> _serverVersion = new Dictionary<string, int>();

		public CytatorSqlSchema Schema { get; protected set; }

		public String Query { get; set; }

		/// <summary>
		/// Columns whose values are bound as parameters, in column order; GetSchemaWithValues reads
		/// them.
		/// </summary>
		public List<CytatorSqlColumnSchema> Parameters { get; set; } = new List<CytatorSqlColumnSchema>();

        /// <summary>
        /// Columns the generated statement selects back after it runs.
        /// </summary>
        public List<CytatorSqlColumnSchema> QueryOutputParameters { get; set; } = new List<CytatorSqlColumnSchema>();


        public CytatorSqlQuerySchema(CytatorSqlSchema schema)
		{
			Schema = schema;
		}

		/// <summary>
		/// Builds a SELECT over every column, bracketed and comma-joined: columns A and B give
		/// "SELECT {TOP} [A], [B] FROM {TABLE}{WHERE}{ORDERBY}".
		/// </summary>
		internal static CytatorSqlQuerySchema GetQuerySchemaSelect(Type currentType)
		{
			var sqlSchema = CytatorSqlSchema.GetSchema(currentType);
			if (sqlSchema.Queries.Select == null)
			{
				var querySchema = new CytatorSqlQuerySchema(sqlSchema);

				String columns = String.Empty;

				foreach (CytatorSqlColumnSchema columnSchema in sqlSchema.Columns.Values)
				{
					columns += "[" + columnSchema.Name + "], ";
				}

				// Drops the trailing ", ". This needs at least one column, since Substring with
				// length -2 on an empty string throws.
				columns = columns.Substring(0, columns.Length - 2);

				querySchema.Query = SELECT_TEMPLATE.Replace("{COLUMNS}", columns);

				sqlSchema.Queries.Select = querySchema;
			}
			return sqlSchema.Queries.Select;
		}

		/// <summary>
		/// Builds a SELECT of the primary-key column name only; when several columns are
		/// primary-key members, the loop leaves the last one in column order.
		/// </summary>
		internal static CytatorSqlQuerySchema GetQuerySchemaSelectPk(Type currentType)
		{
			var sqlSchema = CytatorSqlSchema.GetSchema(currentType);
			if (sqlSchema.Queries.SelectPk == null)
			{
				var querySchema = new CytatorSqlQuerySchema(sqlSchema);

				String pk = String.Empty;

				foreach (CytatorSqlColumnSchema columnSchema in sqlSchema.Columns.Values)
				{
					if (columnSchema.IsPrimaryKeyMember)
						pk = columnSchema.Name;
				}

				querySchema.Query = SELECT_PK_TEMPLATE.Replace("{PK}", pk);

				sqlSchema.Queries.SelectPk = querySchema;
			}
			return sqlSchema.Queries.SelectPk;
		}

		/// <summary>
		/// Builds the paging query, picking the template from the lowest server version among the
		/// connection strings. The choice is cached with the query, so later calls with other
		/// connection strings reuse it.
		/// </summary>
		internal static CytatorSqlQuerySchema GetQuerySchemaSelectPage(Type currentType, String[] connectionStrings)
		{
			var sqlSchema = CytatorSqlSchema.GetSchema(currentType);
			if (sqlSchema.Queries.SelectPage == null)
			{
				var querySchema = new CytatorSqlQuerySchema(sqlSchema);

				String columns = String.Empty;

				foreach (CytatorSqlColumnSchema columnSchema in sqlSchema.Columns.Values)
				{
					columns += "[" + columnSchema.Name + "], ";
				}

				columns = columns.Substring(0, columns.Length - 2);

				// Selects OFFSET/FETCH only if every server is version 11 or above. If any server
				// is older or could not be queried (version 0), the ROW_NUMBER form is used.
				if (GetLowerServerVersion(connectionStrings) >= 11)
				{
					querySchema.Query = SELECT_PAGE_TEMPLATE_11;
				}else{
					querySchema.Query = SELECT_PAGE_TEMPLATE_10;
				}

				querySchema.Query = querySchema.Query.Replace("{COLUMNS}", columns);

				sqlSchema.Queries.SelectPage = querySchema;
			}
			return sqlSchema.Queries.SelectPage;
		}

		/// <summary>
		/// Returns the smallest version across connectionStrings, querying each unknown server and
		/// caching its answer. A failed query yields 0 and is not cached, so it is retried on the
		/// next call. An empty array returns Int32.MaxValue.
		/// </summary>
		internal static Int32 GetLowerServerVersion(String[] connectionStrings)
		{
			Int32 lowestVersion = Int32.MaxValue;

			foreach (String connectionString in connectionStrings)
			{
				Int32 version = 0;
				bool known;
				// The lock covers only the lookup, so the database query below runs outside it.
				lock (_serverVersion)
					known = _serverVersion.TryGetValue(connectionString, out version);
				if (!known)
				{
					try
					{
						var connector = new CytatorSqlConnector(connectionString, LogQueryType.LogDisabled, false);
						version = (Int32)connector.ExecuteScalar("SELECT @@MICROSOFTVERSION / 0x01000000");
						lock (_serverVersion)
						{
							// Another thread may have stored this connection string while the
							// query ran; the first stored value wins and is used here.
							if (!_serverVersion.ContainsKey(connectionString)) _serverVersion.Add(connectionString, version);
							else version = _serverVersion[connectionString];
						}
					}
					catch
					{
						// Any failure, including a result that is not an Int32, counts as version
						// 0.
						version = 0;
					}

				}
				if (version < lowestVersion) lowestVersion = version;
			}
			return lowestVersion;
		}

		/// <summary>
		/// Builds the count query. The template takes no columns, so only {TABLE} and {WHERE}
		/// remain for filling.
		/// </summary>
		internal static CytatorSqlQuerySchema GetQuerySchemaSelectCount(Type currentType)
		{
			var sqlSchema = CytatorSqlSchema.GetSchema(currentType);
			if (sqlSchema.Queries.SelectCount == null)
			{
				var querySchema = new CytatorSqlQuerySchema(sqlSchema);

				String columns = String.Empty;

				foreach (CytatorSqlColumnSchema columnSchema in sqlSchema.Columns.Values)
				{
					columns += "[" + columnSchema.Name + "], ";
				}

				columns = columns.Substring(0, columns.Length - 2);

				querySchema.Query = SELECT_COUNT_TEMPLATE;

				sqlSchema.Queries.SelectCount = querySchema;
			}
			return sqlSchema.Queries.SelectCount;
		}

		internal static CytatorSqlQuerySchema GetQuerySchemaGet<T>()
		{
			return GetQuerySchemaGet(typeof(T));
		}
		internal static CytatorSqlQuerySchema GetQuerySchemaGet(Type currentType)
		{
			var sqlSchema = CytatorSqlSchema.GetSchema(currentType);
			if (sqlSchema.Queries.Get == null)
			{
				var querySchema = new CytatorSqlQuerySchema(sqlSchema);

				String columns = String.Empty, pkCondition = String.Empty;

				foreach (CytatorSqlColumnSchema columnSchema in sqlSchema.Columns.Values)
				{
					columns += "[" + columnSchema.Name + "], ";
					if (columnSchema.IsPrimaryKeyMember)
						pkCondition = "[" + columnSchema.Name + "]=" + columnSchema.ParameterName;
				}
				columns = columns.Substring(0, columns.Length - 2);

				querySchema.Query = GET_TEMPLATE
					.Replace("{COLUMNS}", columns)
					.Replace("{PKCONDITION}", pkCondition);

				sqlSchema.Queries.Get = querySchema;
			}
			return sqlSchema.Queries.Get;
		}

		internal static CytatorSqlQuerySchema GetQuerySchemaAdd<T>()
		{
			return GetQuerySchemaAdd(typeof(T));
		}
		internal static CytatorSqlQuerySchema GetQuerySchemaAdd(object obj)
		{
			return GetQuerySchemaAdd(obj.GetType());
		}
		internal static CytatorSqlQuerySchema GetQuerySchemaAdd(Type type)
		{
			var sqlSchema = CytatorSqlSchema.GetSchema(type);
			if (sqlSchema.Queries.Add == null)
			{
				var querySchema = new CytatorSqlQuerySchema(sqlSchema);

				String columns = String.Empty, values = String.Empty, selectRowCount = String.Empty, selectOutput = String.Empty, scopeIdentity = String.Empty, pkCondition = String.Empty, outputs = String.Empty, identityColumn = string.Empty;

				foreach (CytatorSqlColumnSchema columnSchema in sqlSchema.Columns.Values)
				{
					//[Column (<name>)] adicionando coluna de retorno ao SELECT
					if (columnSchema.IsAutoIncrement || columnSchema.OutputQueryType.HasFlag(OutputQueryType.Add))
					{
                        if (columnSchema.IsAutoIncrement)
                        {
                            identityColumn = columnSchema.Name;
                        }

						outputs += (columnSchema.Name + ", ");

						querySchema.QueryOutputParameters.Add(columnSchema);
					}

					// The auto-increment value is captured into @_IDENTITY_ right after the
					// insert. A key that is also auto-increment is matched against that variable
					// instead of a parameter.
					if (columnSchema.IsAutoIncrement)
					{
						scopeIdentity = "@_IDENTITY_ = SCOPE_IDENTITY(), ";
						if (columnSchema.IsPrimaryKeyMember)
							pkCondition += columnSchema.Name + "=" + "@_IDENTITY_" + " AND ";
					}
					else
					{
						// A non-auto-increment primary key is matched by its own parameter; key
						// names in this condition are not bracketed.
						if (columnSchema.IsPrimaryKeyMember)
							pkCondition += columnSchema.Name + "=" + columnSchema.ParameterName + " AND ";

							// This check applies to every non-auto-increment column, key or not,
							// so get-only and row-version columns stay out of the INSERT.
							if (!columnSchema.IsGetOnly && !columnSchema.IsRowVersion)
							{
								querySchema.Parameters.Add(columnSchema);
								columns += "[" + columnSchema.Name + "], ";
								values += columnSchema.ParameterName + ", ";
							}
					}
				}
				//cortando o ultimo AND da PK
				if (!String.IsNullOrEmpty(pkCondition))
					pkCondition = pkCondition.Remove(pkCondition.Length - 5, 5);

				//Verifica se existe saida
				if (!string.IsNullOrEmpty(outputs))
				{
					//Remove ultimo separador (, )
					outputs = outputs.Remove(outputs.Length - 2, 2);

                    // With the identity column as the sole output, the value comes from
                    // @_IDENTITY_ directly. Any other output set rereads the inserted row by
                    // primary key: outputs Id and Created give "; SELECT Id, Created FROM {TABLE}
                    // WHERE Id=@_IDENTITY_".
                    if (!string.IsNullOrEmpty(identityColumn) && querySchema.QueryOutputParameters.Count == 1)
                    {
                        selectOutput = SELECT_OUTPUT_IDENTITY
                            .Replace("{IDENTITY_COLUMN}", identityColumn);
                    }
                    else
                    {
						selectOutput = SELECT_OUTPUT
							.Replace("{OUTPUT}", outputs)
							.Replace("{PKCONDITION}", pkCondition);
					}
					// Row count, and identity when present, is captured only when there is an
					// output to return.
					selectRowCount = SELECT_ROWCOUNT
						.Replace("{SCOPE_IDENTITY}", scopeIdentity);
				}

				//remove a ultima virgula e espaço das colunas e dos valores
				columns = columns.Substring(0, columns.Length - 2);
				// Like columns, this needs at least one inserted column, or Substring throws.
				values = values.Substring(0, values.Length - 2);

				querySchema.Query = ADD_TEMPLATE
					.Replace("{COLUMNS}", columns)
					.Replace("{VALUES}", values)
					.Replace("{SELECT_ROWCOUNT}", selectRowCount)
					.Replace("{SELECT_OUTPUT}", selectOutput);

				sqlSchema.Queries.Add = querySchema;
			}
			return sqlSchema.Queries.Add;
		}

		internal static CytatorSqlQuerySchema GetQuerySchemaUpdate(object obj)
		{
			return GetQuerySchemaUpdate(obj.GetType());
		}
		internal static CytatorSqlQuerySchema GetQuerySchemaUpdate(Type currentType)
		{
			var sqlSchema = CytatorSqlSchema.GetSchema(currentType);
			if (sqlSchema.Queries.Update == null)
			{
				var querySchema = new CytatorSqlQuerySchema(sqlSchema);

				String columnValues = String.Empty, pkCondition = String.Empty, selectRowCount = String.Empty, selectOutput = String.Empty, outputs = String.Empty;

				foreach (CytatorSqlColumnSchema columnSchema in sqlSchema.Columns.Values)
				{
					//[Column (<name>)] adicionando coluna de retorno ao SELECT
					if (columnSchema.OutputQueryType.HasFlag(OutputQueryType.Update))
					{
						outputs += (columnSchema.Name + ", ");
						querySchema.QueryOutputParameters.Add(columnSchema);
					}

					// Get-only, IgnoreUpdate and row-version columns are neither set nor used in
					// the WHERE, even when they are keys.
					if (!columnSchema.IsGetOnly && !columnSchema.IsIgnoreUpdate && !columnSchema.IsRowVersion)
					{
						// An auto-increment column that is not a key is skipped entirely.
						if (!columnSchema.IsPrimaryKeyMember && !columnSchema.IsAutoIncrement)
						{
							querySchema.Parameters.Add(columnSchema);
							columnValues += "[" + columnSchema.Name + "]=" + columnSchema.ParameterName + ", ";
						}
						else if (columnSchema.IsPrimaryKeyMember)
						{
							pkCondition += "[" + columnSchema.Name + "]=" + columnSchema.ParameterName + " AND ";
							querySchema.Parameters.Add(columnSchema);
						}
					}
				}

				//Corta o ultimo separador
				pkCondition = String.IsNullOrEmpty(pkCondition) ? pkCondition : pkCondition.Remove(pkCondition.Length - 5, 5);

				if (!String.IsNullOrEmpty(outputs))
				{
					//Remove ultimo separador (, )
					outputs = outputs.Remove(outputs.Length - 2, 2);

					selectOutput = SELECT_OUTPUT
						.Replace("{OUTPUT}", outputs)
						.Replace("{PKCONDITION}", pkCondition);
					selectRowCount = SELECT_ROWCOUNT
							.Replace("{SCOPE_IDENTITY}", String.Empty);
				}

				// Needs at least one settable non-key column, otherwise Substring throws.
				columnValues = columnValues.Substring(0, columnValues.Length - 2);

				querySchema.Query = UPDATE_TEMPLATE
					.Replace("{COLUMN_VALUES}", columnValues)
					.Replace("{PKCONDITION}", pkCondition)
					.Replace("{SELECT_ROWCOUNT}", selectRowCount)
					.Replace("{SELECT_OUTPUT}", selectOutput);

				sqlSchema.Queries.Update = querySchema;
			}
			return sqlSchema.Queries.Update;
		}

		internal static CytatorSqlQuerySchema GetQuerySchemaDelete<T>()
		{
			return GetQuerySchemaDelete(typeof(T));
		}

		internal static CytatorSqlQuerySchema GetQuerySchemaDelete(object obj)
		{
			return GetQuerySchemaDelete(obj.GetType());
		}
		/// <summary>
		/// Builds a DELETE matching the first primary-key column found. A type with no [PrimaryKey]
		/// column throws before anything is cached, so the next call tries again.
		/// </summary>
		internal static CytatorSqlQuerySchema GetQuerySchemaDelete(Type currentType)
		{
			var sqlSchema = CytatorSqlSchema.GetSchema(currentType);
			if (sqlSchema.Queries.Delete == null)
			{
				var querySchema = new CytatorSqlQuerySchema(sqlSchema);

				CytatorSqlColumnSchema pkSchema = sqlSchema.Columns.Values.FirstOrDefault(s => s.IsPrimaryKeyMember == true);
				if (pkSchema == null)
					throw new Exception("Não foi possível identificar a chave primária a partir da classe. Identifique a propriedade correspondente a chave primária através do atributo [PrimaryKey].");

				String pkCondition = "[" + pkSchema.Name + "]=" + pkSchema.ParameterName;

				querySchema.Query = DELETE_TEMPLATE
						.Replace("{PKCONDITION}", pkCondition);

				sqlSchema.Queries.Delete = querySchema;
			}
			return sqlSchema.Queries.Delete;
		}

		/// <summary>
		/// Pairs each bound column with its current value on obj through GetValue, keeping
		/// Parameters order so the values line up with the query's parameters.
		/// </summary>
		public List<CytatorSqlColumnSchemaValue> GetSchemaWithValues(object obj)
		{
			List<CytatorSqlColumnSchemaValue> values = new List<CytatorSqlColumnSchemaValue>();

			foreach(CytatorSqlColumnSchema schema in Parameters)
			{
				values.Add(new CytatorSqlColumnSchemaValue(){
					Schema = schema,
					Value = schema.GetValue(obj)
				});
			}

			return values;
		}
	}
}
