/*
 * Maps SQL Server rows to objects and objects to SQL commands, driven by per-type schemas
 * (CytatorSqlSchema, CytatorSqlQuerySchema, CytatorSqlProcedureSchema) that describe columns,
 * keys, views, tables and procedures. Most operations come as a chain of overloads. One takes no
 * connection and passes null ConnectionOptions. One takes ConnectionOptions, builds a connection
 * through CreateConnection, marks it internal, opens it and disposes it on return. The last takes
 * an open CytatorSqlConnection and does the work, and in many cases falls back to the options
 * overload when given null. The CRUD entry points run the type's stored procedure when its
 * procedure schema names one, and otherwise a generated query. Merge stages rows in a temporary
 * table with a bulk copy and then runs one MERGE statement.
 */
using CoreLibrary.Connector.Core;
using Talberia;
using Talberia.Reflection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace CoreLibrary.Connector
{
    /// <summary>
    /// Holds only default connection settings (connection strings, log mode, connection-change
    /// flag); each call gets its own CytatorSqlConnection from CreateConnection unless the caller
    /// passes one.
    /// </summary>
    [Serializable]
    public class CytatorSqlConnector
    {
        /// <summary>
        /// Static, so assigning it changes the value for every connector in the process, not just
        /// this instance.
        /// </summary>
        public static string PrimaryKeyDefaultName { get; set; } = "Id";

        /// <summary>
        /// Default list of connection strings handed to every connection built by CreateConnection;
        /// a non-null ConnectionOptions.ConnectionStrings replaces it for one call. The index of
        /// the string a connection used is copied onto ISqlConnection objects it loads.
        /// </summary>
        public string[] ConnectionStrings { get; protected set; }
        /// <summary>
        /// Passed through to each CytatorSqlConnection; a non-null
        /// ConnectionOptions.ChangeConnectionIfNoRows overrides it for a single call.
        /// </summary>
        public bool ChangeConnectionIfNoRows { get; protected set; }

        /// <summary>
        /// Logging mode passed to each new connection; ConnectionOptions.LogQuery, when it has a
        /// value, takes its place for that call.
        /// </summary>
        public LogQueryType LogQuery { get; protected set; }

        /// <summary>
        /// The log mode and the connection-change flag are read from CoreParameters once, here, so
        /// changing CoreParameters later does not alter this instance.
        /// </summary>
        public CytatorSqlConnector(string[] connectionStrings)
        {
            this.ConnectionStrings = connectionStrings;
            this.LogQuery = CoreParameters.RegistrarLogSql;
            this.ChangeConnectionIfNoRows = CoreParameters.AlterarConexaoQuandoRegistroNaoAfetado;
        }

        /// <summary>
        /// Wraps the single string in a one-element array, so the rest of the class only ever deals
        /// with ConnectionStrings as an array.
        /// </summary>
        public CytatorSqlConnector(string connectionString)
        {
            this.ConnectionStrings = new string[] { connectionString };
            this.LogQuery = CoreParameters.RegistrarLogSql;
            this.ChangeConnectionIfNoRows = CoreParameters.AlterarConexaoQuandoRegistroNaoAfetado;
        }

        /// <summary>
        /// Takes the connection-change flag from the caller but still reads the log mode from
        /// CoreParameters.
        /// </summary>
        public CytatorSqlConnector(String[] connectionStrings, bool changeConnectionIfNoRows)
        {
            this.ConnectionStrings = connectionStrings;
            this.LogQuery = CoreParameters.RegistrarLogSql;
            this.ChangeConnectionIfNoRows = changeConnectionIfNoRows;
        }

        /// <summary>
        /// Sets all three settings explicitly; CoreParameters is not consulted.
        /// </summary>
        public CytatorSqlConnector(string[] connectionStrings, LogQueryType logQuery, bool changeConnectionIfNoRows)
        {
            this.ConnectionStrings = connectionStrings;
            this.LogQuery = logQuery;
            this.ChangeConnectionIfNoRows = changeConnectionIfNoRows;
        }

        /// <summary>
        /// Same as the array form with all settings, with the string wrapped in a one-element
        /// array.
        /// </summary>
        public CytatorSqlConnector(string connectionString, LogQueryType logQuery, bool changeConnectionIfNoRows)
        {
            this.ConnectionStrings = new string[] { connectionString };
            this.LogQuery = logQuery;
            this.ChangeConnectionIfNoRows = changeConnectionIfNoRows;
        }

        /// <summary>
        /// Takes the log mode from the caller and the connection-change flag from CoreParameters.
        /// </summary>
        public CytatorSqlConnector(string[] connectionStrings, LogQueryType logQuery)
        {
            this.ConnectionStrings = connectionStrings;
            this.LogQuery = logQuery;
            this.ChangeConnectionIfNoRows = CoreParameters.AlterarConexaoQuandoRegistroNaoAfetado;
        }

        #region Query

        /// <summary>
        /// Uses the instance defaults, because the null options leave every setting of
        /// CreateConnection unchanged.
        /// </summary>
        public List<T> Query<T>(string query, params object[] args)
        {
            return Query<T>((ConnectionOptions)null, query, args);
        }

        /// <summary>
        /// The connection is created, opened and disposed here, so objects returned never hold a
        /// live connection from this call.
        /// </summary>
        public List<T> Query<T>(ConnectionOptions connOptions, string query, params object[] args)
        {
            List<T> businessList = new List<T>();

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                // IsInternal tells the mapping loop in the connection overload not to give this
                // connection to ISqlConnection objects, since it is disposed as soon as this
                // method returns.
                cn.IsInternal = true;
                cn.Open();
                businessList = Query<T>(cn, query, args);
            }

            return businessList;
        }

        /// <summary>
        /// Runs the query on the given open connection and builds one T per row; a null cn routes
        /// back through the options overload, which opens its own connection.
        /// </summary>
        public List<T> Query<T>(CytatorSqlConnection cn, string query, params object[] args)
        {
            if (cn == null)
                return Query<T>((ConnectionOptions)null, query, args);

            List<T> businessList = new List<T>();
            // Every column in T's schema is looked up by name in the result set, so the query must
            // return all of them; a missing one makes GetOrdinal throw inside the try below and
            // surfaces as a DataReaderException.
            CytatorSqlSchema schema = CytatorSqlSchema.GetSchema<T>();

            using (CytatorSqlCommand cmd = cn.CreateCommand())
            {
                // Binds args into the command's parameters; how placeholders in the text are
                // matched to args is decided by CytatorSqlCommand.SetQuery.
                cmd.SetQuery(query, args);

                using (IDataReader dataReader = cmd.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        // The nonPublic flag lets T use a private or protected parameterless
                        // constructor; a type without any parameterless constructor fails here for
                        // each row.
                        T businessObject = (T)Activator.CreateInstance(typeof(T), true);

                        // Runs the optional IDataPortalFetch hook before any property is filled,
                        // so the object can prepare state that setters rely on.
                        OnBeforeDataPortalFetch(businessObject);

                        if (businessObject is ISqlConnection)
                        {
                            // Only a caller-owned connection is stored on the object, since an
                            // internal one is disposed on return; ConnectionStringIndex is copied
                            // either way so the object knows which connection string produced it.
                            if (!cn.IsInternal)
                            {
                                ((ISqlConnection)businessObject).CurrentConnection = cn;
                            }
                            ((ISqlConnection)businessObject).ConnectionStringIndex = cn.ConnectionStringIndex;
                        }

                        try
                        {
                            foreach (CytatorSqlColumnSchema columnSchema in schema.Columns.Values)
                            {
                                // Columns are located by schema Name, which may differ from the
                                // property name; SetValue then writes to columnSchema.Property.
                                int readerFieldIndex = dataReader.GetOrdinal(columnSchema.Name);
                                object dbValue = dataReader.GetValue(readerFieldIndex);

                                //desconsidera a verificação de IsDBNull para enum por virar null
                                if ((typeof(Enum).IsAssignableFrom(columnSchema.Property.PropertyType)))
                                {
                                    // For an enum, DBNull goes on to SetPropertyValue, where
                                    // DBNull.ToString() gives an empty string, and
                                    // EnumKeyValue.GetEnum decides what an empty key becomes.
                                    SetValue(columnSchema, businessObject, dbValue);                                    
                                }
                                else if (!dataReader.IsDBNull(readerFieldIndex))
                                {
                                    // For any other type a NULL column leaves the property at
                                    // whatever value the constructor gave it.
                                    SetValue(columnSchema, businessObject, dbValue);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only one level is unwrapped, so the exception thrown inside a
                            // property setter, which reflection wraps in a
                            // TargetInvocationException, is the one reported rather than the
                            // wrapper.
                            if (ex.InnerException != null)
                                ex = ex.InnerException;

                            throw new Csla.DataReaderException(ex);
                        }

                        // Runs after every column is set and before the object is added to the
                        // list, so the hook sees a fully loaded object.
                        OnDataPortalFetch(businessObject);

                        businessList.Add(businessObject);
                    }
                }
            }

            return businessList;
        }

        /// <summary>
        /// Returns rows as Dynamic objects keyed by column name, so no schema or target type is
        /// needed.
        /// </summary>
        public List<dynamic> DynamicQuery(string query, params object[] args)
        {
            return DynamicQuery((ConnectionOptions)null, query, args);
        }

        /// <summary>
        /// Same open, run and dispose sequence as Query, but with no object mapping that would care
        /// about IsInternal.
        /// </summary>
        public List<dynamic> DynamicQuery(ConnectionOptions connOptions, string query, params object[] args)
        {
            List<dynamic> businessList = new List<dynamic>();

            using (CytatorSqlConnection cn = CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                businessList = DynamicQuery(cn, query, args);
            }
            return businessList;
        }

        /// <summary>
        /// Static, so with no instance it cannot build a fallback connection; a null cn throws
        /// instead of opening one as the instance overloads do.
        /// </summary>
        public static List<dynamic> DynamicQuery(CytatorSqlConnection cn, string query, params object[] args)
        {
            if(cn == null)
            {
                throw new ArgumentNullException("cn", "O parâmetro cn não pode ser nulo");
            }

            List<dynamic> businessList = new List<dynamic>();

            using (CytatorSqlCommand cmd = cn.CreateCommand())
            {
                cmd.SetQuery(query, args);

                using (IDataReader dataReader = cmd.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        // The IDataPortalFetch hooks run on the Dynamic object too, so they only
                        // take effect if Dynamic implements that interface.
                        dynamic businessObject = new Dynamic();

                        OnBeforeDataPortalFetch(businessObject);

                        try
                        {
                            for (int i = 0; i < dataReader.FieldCount; i++)
                            {
                                // Every result column is copied, NULLs included as DBNull.Value,
                                // under the name the reader reports for it.
                                businessObject[dataReader.GetName(i)] = dataReader.GetValue(i);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Unlike Query, the caught exception is wrapped as it is, without
                            // unwrapping its inner exception.
                            throw new Csla.DataReaderException(ex);
                        }

                        OnDataPortalFetch(businessObject);

                        businessList.Add(businessObject);
                    }

                }
            }

            return businessList;
        }

        #endregion

        #region Execute

        /// <summary>
        /// Without output columns the connection overload takes the ExecuteNonQuery path, so the
        /// result carries no output data.
        /// </summary>
        public ExecuteResult Execute(string query, params object[] args)
        {
            return Execute((ConnectionOptions)null, query, null, args);
        }

        /// <summary>
        /// Opens a connection for this one statement and disposes it after; queryOutputColumns
        /// decides whether row count and identity output parameters are added.
        /// </summary>
        public ExecuteResult Execute(ConnectionOptions connOptions, string query, List<CytatorSqlColumnSchema> queryOutputColumns, params object[] args)
        {
            ExecuteResult result = null;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                result = Execute(cn, query, queryOutputColumns, args);
            }

            return result;
        }


        /// <summary>
        /// Executes a non-query statement and returns the affected row count plus any output
        /// values; a null cn is redirected to the options overload.
        /// </summary>
        public ExecuteResult Execute(CytatorSqlConnection cn, string query, List<CytatorSqlColumnSchema> queryOutputColumns, params object[] args)
        {
            if (cn == null)
                return Execute((ConnectionOptions)null, query, queryOutputColumns, args);

            int rowsAfected = 0;
            Dictionary<string, object> outputData = null;

            using (CytatorSqlCommand cmd = cn.CreateCommand())
            {
                SqlParameter pRowCountParameter = null;
                // With output columns the command gets an @_ROWCOUNT_ output parameter, and an
                // @_IDENTITY_ one when a column is auto-increment; these come back with values
                // only if the SQL text itself assigns them.
                if (queryOutputColumns != null && queryOutputColumns.Count > 0)
                {
                    pRowCountParameter = cmd.Parameters.Add("@_ROWCOUNT_", SqlDbType.Int);
                    pRowCountParameter.Direction = ParameterDirection.Output;
                    // Only the first auto-increment column gets an @_IDENTITY_ parameter, typed
                    // with that column's SqlDbType.
                    CytatorSqlColumnSchema autoIncrementColumn = queryOutputColumns.Where(s => s.IsAutoIncrement).FirstOrDefault();
                    if (autoIncrementColumn != null)
                    {
                        SqlParameter pIdentityColumn = cmd.Parameters.Add("@_IDENTITY_", autoIncrementColumn.DataType);
                        pIdentityColumn.Direction = ParameterDirection.Output;
                    }
                }

                // The output parameters are added before SetQuery binds args, so by execution time
                // the command holds both.
                cmd.SetQuery(query, args);

                if (pRowCountParameter != null)
                {
                    // ExecuteNonReader returns a name-to-value dictionary that
                    // CopyOutputDataToObject later matches against column names; its affected
                    // count is read from RegistrosAfetados.
                    outputData = cmd.ExecuteNonReader();
                    rowsAfected = cmd.RegistrosAfetados;
                }
                else
                {
                    rowsAfected = cmd.ExecuteNonQuery();
                }

                // A value the SQL assigned to @_ROWCOUNT_ replaces the count reported by
                // execution; for example, if the text sets it to 1 while three rows changed, 1 is
                // returned. Left unassigned, it stays DBNull and the reported count stands.
                if (pRowCountParameter != null && pRowCountParameter.Value != DBNull.Value)
                {
                    rowsAfected = (int)pRowCountParameter.Value;
                }
            }

            return new ExecuteResult(rowsAfected, outputData);
        }

        /// <summary>
        /// Same flow as Execute, but values are bound as typed column-schema values through
        /// SetQueryWithSchema; cn is used directly, with no null fallback, so it must be an open
        /// connection.
        /// </summary>
        public ExecuteResult ExecuteWithSchema(CytatorSqlConnection cn, string query, List<CytatorSqlColumnSchema> queryOutputColumns, List<CytatorSqlColumnSchemaValue> columns)
        {
            int rowsAfected = 0;
            Dictionary<string, object> outputData = null;

            using (CytatorSqlCommand cmd = cn.CreateCommand())
            {
                SqlParameter pRowCountParameter = null;
                if (queryOutputColumns != null && queryOutputColumns.Count > 0)
                {
                    pRowCountParameter = cmd.Parameters.Add("@_ROWCOUNT_", SqlDbType.Int);
                    pRowCountParameter.Direction = ParameterDirection.Output;

                    var autoIncrementColumn = queryOutputColumns
                        .Where(s => s.IsAutoIncrement).FirstOrDefault();

                    if (autoIncrementColumn != null)
                    {
                        SqlParameter pIdentityColumn = cmd.Parameters.Add("@_IDENTITY_", autoIncrementColumn.DataType);
                        pIdentityColumn.Direction = ParameterDirection.Output;
                    }
                }

                // Each CytatorSqlColumnSchemaValue carries the column schema with its value, so
                // the parameter type comes from the schema, not from the runtime value.
                cmd.SetQueryWithSchema(query, columns);

                if (pRowCountParameter != null)
                {
                    outputData = cmd.ExecuteNonReader();
                    rowsAfected = cmd.RegistrosAfetados;
                }
                else
                {
                    rowsAfected = cmd.ExecuteNonQuery();
                }

                if (pRowCountParameter != null && pRowCountParameter.Value != DBNull.Value)
                {
                    rowsAfected = (int)pRowCountParameter.Value;
                }
            }

            return new ExecuteResult(rowsAfected, outputData);
        }


        /// <summary>
        /// Uses the instance defaults to open a connection for one scalar read.
        /// </summary>
        public object ExecuteScalar(string query, params object[] args)
        {
            return ExecuteScalar((ConnectionOptions)null, query, args);
        }

        /// <summary>
        /// Opens, runs and disposes a connection; the scalar is whatever
        /// CytatorSqlCommand.ExecuteScalar returns.
        /// </summary>
        public object ExecuteScalar(ConnectionOptions connOptions, string query, params object[] args)
        {
            object obj = null;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                obj = ExecuteScalar(cn, query, args);
            }

            return obj;
        }

        /// <summary>
        /// A null cn falls back to the options overload; otherwise the query runs on the caller's
        /// connection.
        /// </summary>
        public object ExecuteScalar(CytatorSqlConnection cn, string query, params object[] args)
        {
            if (cn == null)
                return ExecuteScalar((ConnectionOptions)null, query, args);

            object obj = null;

            using (CytatorSqlCommand cmd = cn.CreateCommand())
            {
                cmd.SetQuery(query, args);
                obj = cmd.ExecuteScalar();
            }

            return obj;
        }
        #endregion

        #region Procedure

        /// <summary>
        /// Runs a stored procedure and maps its first result set to T; parametersOut receives
        /// output values after the call.
        /// </summary>
        public List<T> ProcedureQuery<T>(string procedureName, CytatorSqlSchemaParameterCollection parametersIn = null, CytatorSqlSchemaParameterCollection parametersOut = null)
        {
            return ProcedureQuery<T>((ConnectionOptions)null, procedureName, parametersIn, parametersOut);
        }

        /// <summary>
        /// Opens a private connection for the procedure call, so loaded objects never keep it.
        /// </summary>
        public List<T> ProcedureQuery<T>(ConnectionOptions connOptions, string procedureName, CytatorSqlSchemaParameterCollection parametersIn = null, CytatorSqlSchemaParameterCollection parametersOut = null)
        {
            List<T> businessList = new List<T>();

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                businessList = ProcedureQuery<T>(cn, procedureName, parametersIn, parametersOut);
            }

            return businessList;
        }

        /// <summary>
        /// Name validation happens after the null-connection fallback, so for a null cn it is done
        /// once, inside the nested call.
        /// </summary>
        public List<T> ProcedureQuery<T>(CytatorSqlConnection cn, string procedureName, CytatorSqlSchemaParameterCollection parametersIn = null, CytatorSqlSchemaParameterCollection parametersOut = null)
        {
            if (cn == null)
                return ProcedureQuery<T>((ConnectionOptions)null, procedureName, parametersIn, parametersOut);

            // A null or empty name fails before any command is built.
            if (String.IsNullOrEmpty(procedureName))
            {
                throw new ArgumentException("ProcedureQuery possui argumento inválido", "procedureName");
            }

            List<T> businessList = new List<T>();

            using (CytatorSqlCommand cmd = cn.CreateCommand())
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = procedureName;

                // Input parameters get an explicit size only for VarChar and VarBinary; other
                // types, NVarChar included, are left for SqlClient to size from the value.
                if (parametersIn != null)
                {
                    foreach (CytatorSqlSchemaParameter parameter in parametersIn)
                    {
                        SqlDbType dataType = parameter.ColumnSchema.DataType;
                        int size = parameter.ColumnSchema.Size;
                        SqlParameter p = null;
                        if (dataType == SqlDbType.VarChar || dataType == SqlDbType.VarBinary)
                        {
                            p = cmd.Parameters.Add(parameter.ColumnSchema.ParameterName, dataType, size);
                        }
                        else
                        {
                            p = cmd.Parameters.Add(parameter.ColumnSchema.ParameterName, dataType);
                        }
                        p.Direction = ParameterDirection.Input;
                        // GetDbValue sends null, DateTime.MinValue or MaxValue, and empty Guids or
                        // ShortGuids as DBNull.
                        p.Value = GetDbValue(parameter.Value);
                    }
                }

                // An output name that is already an input is switched to InputOutput and keeps its
                // input value; any other name becomes a new Output parameter.
                if (parametersOut != null)
                {
                    foreach (CytatorSqlSchemaParameter parameter in parametersOut)
                    {
                        SqlParameter p = null;
                        if (cmd.Parameters.Contains(parameter.ColumnSchema.ParameterName))
                        {
                            p = cmd.Parameters[parameter.ColumnSchema.ParameterName];
                            p.Direction = ParameterDirection.InputOutput;
                        }
                        else
                        {
                            SqlDbType dataType = parameter.ColumnSchema.DataType;
                            int size = parameter.ColumnSchema.Size;
                            // Variable-length output parameters need a size, since SqlClient
                            // rejects a string or binary output parameter of size zero, so all six
                            // string and binary types take the schema size here.
                            if (dataType == SqlDbType.VarChar || dataType == SqlDbType.NVarChar || dataType == SqlDbType.Char || dataType == SqlDbType.NChar || dataType == SqlDbType.VarBinary || dataType == SqlDbType.Binary)
                            {
                                p = cmd.Parameters.Add(parameter.ColumnSchema.ParameterName, dataType, size);
                            }
                            else
                            {
                                p = cmd.Parameters.Add(parameter.ColumnSchema.ParameterName, dataType);
                            }
                            p.Direction = ParameterDirection.Output;
                        }
                    }
                }

                // Same schema-driven mapping as Query, except that a missing column and a failed
                // assignment raise separate messages naming the property and class.
                CytatorSqlSchema schema = CytatorSqlSchema.GetSchema<T>();

                using (IDataReader dataReader = cmd.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        T businessObject = (T)Activator.CreateInstance(typeof(T), true);

                        OnBeforeDataPortalFetch(businessObject);

                        if (businessObject is ISqlConnection)
                        {
                            if (!cn.IsInternal)
                            {
                                ((ISqlConnection)businessObject).CurrentConnection = cn;
                            }
                            ((ISqlConnection)businessObject).ConnectionStringIndex = cn.ConnectionStringIndex;
                        }

                        // Declared outside the try blocks so the ordinal found in the first can be
                        // used in the second.
                        int readerFieldIndex = 0;
                        foreach (CytatorSqlColumnSchema columnSchema in schema.Columns.Values)
                        {
                            try
                            {
                                readerFieldIndex = dataReader.GetOrdinal(columnSchema.Name);
                            }
                            catch (Exception ex)
                            {
                                throw new Csla.DataReaderException(new Exception(string.Format("A propriedade '{0}' da classe '{1}' não foi retornada pelo DataReader", columnSchema.Name, typeof(T).Name), ex));
                            }

                            try
                            {
                                // Here NULL is skipped for every type, enums included, so a NULL
                                // enum column leaves the property unchanged, unlike Query.
                                if (!dataReader.IsDBNull(readerFieldIndex))
                                {
                                    SetValue(columnSchema, businessObject, dataReader.GetValue(readerFieldIndex));
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new Csla.DataReaderException(new Exception(string.Format("Falha ao atribuir a propriedade '{0}' da classe '{1}' o valor lido pelo DataReader", columnSchema.Name, typeof(T).Name), ex));

                            }
                        }

                        OnDataPortalFetch(businessObject);

                        businessList.Add(businessObject);
                    }
                }

                // Output values are read only after the reader's using block ends, because
                // SqlClient fills output parameters once the reader is closed; DBNull values are
                // copied through as they are.
                if (parametersOut != null)
                {
                    foreach (CytatorSqlSchemaParameter parameter in parametersOut)
                    {
                        parameter.Value = cmd.Parameters[parameter.ColumnSchema.ParameterName].Value;
                    }
                }
            }

            return businessList;
        }

        /// <summary>
        /// Assumes the procedure returns no query output, so ExecuteNonQuery is used.
        /// </summary>
        public ExecuteResult ProcedureExecute(string procedureName, CytatorSqlSchemaParameterCollection parametersIn = null, CytatorSqlSchemaParameterCollection parametersOut = null)
        {
            return ProcedureExecute((ConnectionOptions)null, procedureName, false, parametersIn, parametersOut);
        }
        /// <summary>
        /// hasQueryOutput picks between ExecuteNonReader, which gathers returned values into
        /// OutputData, and ExecuteNonQuery, which returns just the count.
        /// </summary>
        public ExecuteResult ProcedureExecute(string procedureName, bool hasQueryOutput, CytatorSqlSchemaParameterCollection parametersIn = null, CytatorSqlSchemaParameterCollection parametersOut = null)
        {
            return ProcedureExecute((ConnectionOptions)null, procedureName, hasQueryOutput, parametersIn, parametersOut);
        }

        /// <summary>
        /// Opens and disposes a connection around the procedure call.
        /// </summary>
        public ExecuteResult ProcedureExecute(ConnectionOptions connOptions, string procedureName, bool hasQueryOutput, CytatorSqlSchemaParameterCollection parametersIn = null, CytatorSqlSchemaParameterCollection parametersOut = null)
        {
            ExecuteResult result = null;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                result = ProcedureExecute(cn, procedureName, hasQueryOutput, parametersIn, parametersOut);
            }

            return result;
        }

        /// <summary>
        /// Same parameter building as ProcedureQuery, but the procedure is executed as a non-query
        /// and only counts and output values come back.
        /// </summary>
        public ExecuteResult ProcedureExecute(CytatorSqlConnection cn, string procedureName, bool hasQueryOutput, CytatorSqlSchemaParameterCollection parametersIn = null, CytatorSqlSchemaParameterCollection parametersOut = null)
        {
            if (cn == null)
                return ProcedureExecute((ConnectionOptions)null, procedureName, hasQueryOutput, parametersIn, parametersOut);

            ExecuteResult result = null;

            // Checked after the null-connection fallback, so the nested call performs it when cn
            // is null.
            if (String.IsNullOrEmpty(procedureName))
            {
                throw new ArgumentException("ProcedureQuery possui argumento inválido", "procedureName");
            }

            using (CytatorSqlCommand cmd = cn.CreateCommand())
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = procedureName;

                if (parametersIn != null)
                {
                    foreach (CytatorSqlSchemaParameter parameter in parametersIn)
                    {
                        SqlDbType dataType = parameter.ColumnSchema.DataType;
                        int size = parameter.ColumnSchema.Size;
                        SqlParameter p = null;
                        if (dataType == SqlDbType.VarChar || dataType == SqlDbType.VarBinary)
                        {
                            p = cmd.Parameters.Add(parameter.ColumnSchema.ParameterName, dataType, size);
                        }
                        else
                        {
                            p = cmd.Parameters.Add(parameter.ColumnSchema.ParameterName, dataType);
                        }

                        p.Direction = ParameterDirection.Input;
                        p.Value = GetDbValue(parameter.Value);
                    }
                }

                if (parametersOut != null)
                {
                    foreach (CytatorSqlSchemaParameter parameter in parametersOut)
                    {
                        SqlParameter p = null;
                        if (cmd.Parameters.Contains(parameter.ColumnSchema.ParameterName))
                        {
                            p = cmd.Parameters[parameter.ColumnSchema.ParameterName];
                            p.Direction = ParameterDirection.InputOutput;
                        }
                        else
                        {
                            SqlDbType dataType = parameter.ColumnSchema.DataType;
                            int size = parameter.ColumnSchema.Size;
                            if (dataType == SqlDbType.VarChar || dataType == SqlDbType.NVarChar || dataType == SqlDbType.Char || dataType == SqlDbType.NChar || dataType == SqlDbType.VarBinary || dataType == SqlDbType.Binary)
                            {
                                p = cmd.Parameters.Add(parameter.ColumnSchema.ParameterName, dataType, size);
                            }
                            else
                            {
                                p = cmd.Parameters.Add(parameter.ColumnSchema.ParameterName, dataType);
                            }

                            p.Direction = ParameterDirection.Output;
                        }
                    }
                }

                Dictionary<string, object> outputData = null;
                int rowsAfected = 0;
                // With query output, both the output dictionary and RegistrosAfetados come from
                // ExecuteNonReader; without it, only the count from ExecuteNonQuery.
                if (hasQueryOutput)
                {
                    outputData = cmd.ExecuteNonReader();
                    rowsAfected = cmd.RegistrosAfetados;
                }
                else
                {
                    rowsAfected = cmd.ExecuteNonQuery();
                }

                result = new ExecuteResult(rowsAfected, outputData);

                // Output parameters that came back DBNull are skipped, so parameter.Value keeps
                // its earlier value; CreateParameters starts schema outputs at null, which
                // ProcedureAdd and ProcedureUpdate then skip.
                if (parametersOut != null)
                {
                    foreach (CytatorSqlSchemaParameter parameter in parametersOut)
                    {
                        if (cmd.Parameters[parameter.ColumnSchema.ParameterName].Value != DBNull.Value)
                        {
                            parameter.Value = cmd.Parameters[parameter.ColumnSchema.ParameterName].Value;
                        }
                    }
                }
            }

            return result;
        }
        #endregion

        #region Bulk Insert
        /// <summary>
        /// Bulk-copies the items of obj into tableName using the instance's default connection
        /// settings.
        /// </summary>
        public int BulkInsert(SqlBulkCopyOptions options, string tableName, IEnumerable obj, int bulkCopyTimeout = 0)
        {
            return BulkInsert((ConnectionOptions)null, options, tableName, obj, bulkCopyTimeout);
        }
        /// <summary>
        /// Opens a dedicated connection for the copy and returns the count from cmd.BulkCopy.
        /// </summary>
        public int BulkInsert(ConnectionOptions connOptions, SqlBulkCopyOptions options, string tableName, IEnumerable obj, int bulkCopyTimeout = 0)
        {
            int rowsAfected = 0;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();

                rowsAfected = BulkInsert(cn, options, tableName, obj, bulkCopyTimeout);
            }

            return rowsAfected;
        }


        /// <summary>
        /// The element type comes from the IEnumerable&lt;T&gt; that obj's runtime type implements;
        /// a collection with no generic IEnumerable makes GetInterface return null and this line
        /// fail.
        /// </summary>
        public int BulkInsert(CytatorSqlConnection cn, SqlBulkCopyOptions options, string tableName, IEnumerable obj, int bulkCopyTimeout = 0)
        {
            if (cn == null)
                return BulkInsert((ConnectionOptions)null, options, tableName, obj, bulkCopyTimeout);


            int rowsAfected = 0;

            using (CytatorSqlCommand cmd = cn.CreateCommand())
            {
                // Items are exposed through an IDataReader so the bulk copy can stream them
                // instead of building a DataTable.
                IDataReader rdr = new ObjectDataReader(obj, true);

                //Cria lista de mapeamento; colunas de auto-incremento não irão ter o valor setado
                CytatorSqlSchema schema = CytatorSqlSchema.GetSchema(obj.GetType().GetInterface(typeof(IEnumerable<>).Name).GetGenericArguments()[0]);
                // Each mapping pairs the reader field, named by property, with the destination
                // column, named by schema Name, so the two names may differ.
                List<SqlBulkCopyColumnMapping> columnMappingList = new List<SqlBulkCopyColumnMapping>();
                foreach (CytatorSqlColumnSchema columnSchema in schema.Columns.Values)
                {
                    // Identity and get-only columns are left out so the database generates their
                    // values. This means BulkInsert cannot preserve existing key values. The reader
                    // names its fields by property.
                    if (!columnSchema.IsAutoIncrement && !columnSchema.IsGetOnly)
                    {
                        columnMappingList.Add(new SqlBulkCopyColumnMapping(columnSchema.Property.Name, columnSchema.Name));
                    }
                }
                rowsAfected = cmd.BulkCopy(options, tableName, rdr, columnMappingList, bulkCopyTimeout);
            }

            return rowsAfected;
        }


        #endregion        

        /// <summary>
        /// Builds procedure parameters for obj: schema inputs take their values from obj, schema
        /// outputs start at null, and custom parameters are added only when no schema parameter has
        /// the same column name.
        /// </summary>
        private static void CreateParameters(CytatorSqlProcedureSchema procedureSchema, object obj, CytatorSqlSchemaParameterCollection customParametersIn, CytatorSqlSchemaParameterCollection customParametersOut, out CytatorSqlSchemaParameterCollection parametersIn, out CytatorSqlSchemaParameterCollection parametersOut)
        {
            parametersIn = new CytatorSqlSchemaParameterCollection();
            parametersOut = new CytatorSqlSchemaParameterCollection();

            foreach (CytatorSqlColumnSchema columnSchema in procedureSchema.In)
            {
                parametersIn.Add(columnSchema, columnSchema.GetValue(obj));
            }

            if (customParametersIn != null)
            {
                foreach (CytatorSqlSchemaParameter parameter in customParametersIn)
                {
                    // A custom input whose column name matches a schema input is dropped, so the
                    // value read from obj always wins; for example, a custom Id is ignored when
                    // the schema already has Id.
                    if (!parametersIn.Contains(parameter.ColumnSchema.Name))
                    {
                        parametersIn.Add(parameter);
                    }
                }
            }

            foreach (CytatorSqlColumnSchema columnSchema in procedureSchema.Out)
            {
                // Outputs start as null so callers can tell a value the procedure returned from
                // one it left as DBNull, which ProcedureExecute does not copy.
                parametersOut.Add(columnSchema, null);
            }

            if (customParametersOut != null)
            {
                foreach (CytatorSqlSchemaParameter parameter in customParametersOut)
                {
                    if (!parametersOut.Contains(parameter.ColumnSchema.Name))
                    {
                        parametersOut.Add(parameter);
                    }
                }
            }
        }

        #region ProcedureGet
        /// <summary>
        /// Passes a null procedure name, so the name in T's Get procedure schema is used.
        /// </summary>
        public T ProcedureGet<T>(object pk, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            return ProcedureGet<T>((ConnectionOptions)null, null, pk, customParametersIn, customParametersOut);
        }

        /// <summary>
        /// A non-empty procedureName overrides the schema's Get procedure name.
        /// </summary>
        public T ProcedureGet<T>(string procedureName, object pk, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            return ProcedureGet<T>((ConnectionOptions)null, procedureName, pk, customParametersIn, customParametersOut);
        }

        /// <summary>
        /// Opens a connection for a single keyed read and disposes it afterwards.
        /// </summary>
        public T ProcedureGet<T>(ConnectionOptions connOptions, string procedureName, object pk, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            T obj;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                obj = this.ProcedureGet<T>(cn, procedureName, pk, customParametersIn, customParametersOut);
            }

            return obj;
        }

        /// <summary>
        /// Looks up one T by key through its Get procedure and returns the first row, or default(T)
        /// when there is none.
        /// </summary>
        public T ProcedureGet<T>(CytatorSqlConnection cn, string procedureName, object pk, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            if (cn == null)
                return ProcedureGet<T>((ConnectionOptions)null, procedureName, pk, customParametersIn, customParametersOut);


            // The schema is taken from T, so the key parameter names come from T's procedure
            // metadata.
            CytatorSqlProcedureSchema procedureSchema = CytatorSqlProcedureSchema.GetProcedureSchema<T>().Get;

            if (string.IsNullOrEmpty(procedureName))
            {
                procedureName = procedureSchema.ProcedureName;
            }

            // A single pk value can fill only one key parameter, so a Get procedure with two or
            // more inputs is refused.
            if (procedureSchema.In.Count > 1)
                throw new Exception("Apenas permitido para chave primária única");

            CytatorSqlSchemaParameterCollection paramIn = new CytatorSqlSchemaParameterCollection();
            // With no schema inputs the key is never sent and the procedure runs with only the
            // custom parameters.
            foreach (CytatorSqlColumnSchema col in procedureSchema.In)
            {
                paramIn.Add(col, pk);
            }

            if (customParametersIn != null)
            {
                foreach (CytatorSqlSchemaParameter parameter in customParametersIn)
                {
                    if (!paramIn.Contains(parameter.ColumnSchema.Name))
                    {
                        paramIn.Add(parameter);
                    }
                }
            }

            // Runs on the same cn; when more than one row comes back, all are loaded but only the
            // first is returned.
            List<T> businessList = ProcedureQuery<T>(cn, procedureName, paramIn, customParametersOut);
            if (businessList.Count == 0)
                return default(T);

            return businessList[0];
        }
        #endregion

        #region ProcedureAdd

        /// <summary>
        /// Uses the Add procedure named in obj's schema and the instance's default connection.
        /// </summary>
        public int ProcedureAdd(object obj, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            return ProcedureAdd((ConnectionOptions)null, null, obj, customParametersIn, customParametersOut);
        }

        /// <summary>
        /// A non-empty procedureName overrides the schema's Add procedure.
        /// </summary>
        public int ProcedureAdd(string procedureName, object obj, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            return ProcedureAdd((ConnectionOptions)null, procedureName, obj, customParametersIn, customParametersOut);
        }

        /// <summary>
        /// A null cn still works, because ProcedureExecute redirects a null connection to a freshly
        /// opened one.
        /// </summary>
        public int ProcedureAdd(CytatorSqlConnection cn, string procedureName, object obj, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            // The schema comes from obj's runtime type, so a derived object uses the derived
            // type's procedures.
            CytatorSqlProcedureSchema procedureSchema = CytatorSqlProcedureSchema.GetProcedureSchema(obj).Add;

            if (string.IsNullOrEmpty(procedureName))
            {
                procedureName = procedureSchema.ProcedureName;
            }

            CytatorSqlSchemaParameterCollection paramIn;
            CytatorSqlSchemaParameterCollection paramOut;

            CreateParameters(procedureSchema, obj, customParametersIn, customParametersOut, out paramIn, out paramOut);

            // Query output is expected whenever the type declares any output columns, which makes
            // ProcedureExecute collect OutputData.
            bool hasQueryOutput = CytatorSqlSchema.GetSchema(obj).QueryOutputColumns.Count() > 0;
            ExecuteResult exeResult = ProcedureExecute(cn, procedureName, hasQueryOutput, paramIn, paramOut);
            foreach (CytatorSqlSchemaParameter parameter in paramOut)
            {
                // Null outputs are skipped, so the property keeps its value.
                if (parameter.Value != null)
                {
                    // Output values are written straight to the property through SetPropertyValue,
                    // without the setter check and DateTime handling that SetValue applies.
                    SetPropertyValue(parameter.ColumnSchema.Property, obj, parameter.Value);
                }
            }

            if (exeResult.OutputData != null)
            {
                // Only output columns flagged for Add are copied back, so those flagged for Update
                // alone are not touched.
                CopyOutputDataToObject(exeResult.OutputData, OutputQueryType.Add, obj);
            }

            return exeResult.RowsAffected;
        }

        /// <summary>
        /// Copies returned column values onto obj. With OutputQueryType.All every output column is
        /// eligible; otherwise only columns whose OutputQueryType has that flag. Keys match column
        /// names ignoring case, so a key "ID" fills column "Id"; unmatched keys and DBNull values
        /// are skipped.
        /// </summary>
        private void CopyOutputDataToObject(Dictionary<string, object> outputData, OutputQueryType queryOutputType, object obj)
        {
            if (outputData == null)
                return;

            List<CytatorSqlColumnSchema> columnList = null;
            if (queryOutputType == OutputQueryType.All)
            {
                columnList = CytatorSqlSchema.GetSchema(obj).QueryOutputColumns;
            }
            else
            {
                columnList = CytatorSqlSchema.GetSchema(obj).QueryOutputColumns
                    .Where(p => p.OutputQueryType.HasFlag(queryOutputType))
                    .ToList();
            }

            foreach (KeyValuePair<string, object> item in outputData)
            {
                CytatorSqlColumnSchema column = columnList.FirstOrDefault(s => s.Name.Equals(item.Key, StringComparison.CurrentCultureIgnoreCase));
                if (column != null)
                {
                    object dbValue = item.Value;
                    if (dbValue != DBNull.Value)
                    {
                        SetValue(column, obj, dbValue);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a connection around ProcedureAdd and returns its affected row count.
        /// </summary>
        public int ProcedureAdd(ConnectionOptions connOptions, string procedureName, object obj, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            int rowsAfected = 0;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                rowsAfected = ProcedureAdd(cn, procedureName, obj, customParametersIn, customParametersOut);
            }

            return rowsAfected;
        }

        #endregion

        #region ProcedureUpdate

        /// <summary>
        /// Uses obj's Update procedure and the default connection settings.
        /// </summary>
        public int ProcedureUpdate(object obj, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            return ProcedureUpdate((ConnectionOptions)null, null, obj, customParametersIn, customParametersOut);
        }

        public int ProcedureUpdate(string procedureName, object obj, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            return ProcedureUpdate((ConnectionOptions)null, procedureName, obj, customParametersIn, customParametersOut);
        }

        /// <summary>
        /// Wraps ProcedureUpdate in a connection created, opened and disposed here.
        /// </summary>
        public int ProcedureUpdate(ConnectionOptions connOptions, string procedureName, object obj, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            int rowsAfected = 0;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                rowsAfected = ProcedureUpdate(cn, procedureName, obj, customParametersIn, customParametersOut);
            }
            return rowsAfected;
        }

        /// <summary>
        /// Same flow as ProcedureAdd with the Update schema; a null cn is handled inside
        /// ProcedureExecute.
        /// </summary>
        public int ProcedureUpdate(CytatorSqlConnection cn, string procedureName, object obj, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            CytatorSqlProcedureSchema procedureSchema = CytatorSqlProcedureSchema.GetProcedureSchema(obj).Update;

            if (string.IsNullOrEmpty(procedureName))
            {
                procedureName = procedureSchema.ProcedureName;
            }

            CytatorSqlSchemaParameterCollection paramIn;
            CytatorSqlSchemaParameterCollection paramOut;

            CreateParameters(procedureSchema, obj, customParametersIn, customParametersOut, out paramIn, out paramOut);

            bool hasQueryOutput = CytatorSqlSchema.GetSchema(obj).QueryOutputColumns.Count() > 0;
            ExecuteResult exeResult = ProcedureExecute(cn, procedureName, hasQueryOutput, paramIn, paramOut);
            foreach (CytatorSqlSchemaParameter parameter in paramOut)
            {
                // Null outputs are skipped, as in ProcedureAdd.
                if (parameter.Value != null)
                {
                    SetPropertyValue(parameter.ColumnSchema.Property, obj, parameter.Value);
                }
            }

            if (exeResult.OutputData != null)
            {
                // Only output columns flagged for Update are copied back.
                CopyOutputDataToObject(exeResult.OutputData, OutputQueryType.Update, obj);
            }
            return exeResult.RowsAffected;
        }
        #endregion

        #region ProcedureDeleteSelf

        /// <summary>
        /// Uses the Delete procedure from obj's schema with the default connection.
        /// </summary>
        public int ProcedureDeleteSelf(object obj, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            return ProcedureDeleteSelf((ConnectionOptions)null, null, obj, customParametersIn, customParametersOut);
        }

        public int ProcedureDeleteSelf(string procedureName, object obj, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            return ProcedureDeleteSelf((ConnectionOptions)null, procedureName, obj, customParametersIn, customParametersOut);
        }

        /// <summary>
        /// Opens and disposes a connection for one delete.
        /// </summary>
        public int ProcedureDeleteSelf(ConnectionOptions connOptions, string procedureName, object obj, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            int rowsAfected = 0;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                rowsAfected = ProcedureDeleteSelf(cn, procedureName, obj, customParametersIn, customParametersOut);
            }
            return rowsAfected;
        }

        /// <summary>
        /// Key and other input values are read from obj by CreateParameters; only the affected row
        /// count is returned, so output values are not written back to obj.
        /// </summary>
        public int ProcedureDeleteSelf(CytatorSqlConnection cn, string procedureName, object obj, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            CytatorSqlProcedureSchema procedureSchema = CytatorSqlProcedureSchema.GetProcedureSchema(obj).Delete;

            if (string.IsNullOrEmpty(procedureName))
            {
                procedureName = procedureSchema.ProcedureName;
            }

            CytatorSqlSchemaParameterCollection paramIn;
            CytatorSqlSchemaParameterCollection paramOut;

            CreateParameters(procedureSchema, obj, customParametersIn, customParametersOut, out paramIn, out paramOut);

            bool hasQueryOutput = CytatorSqlSchema.GetSchema(obj).QueryOutputColumns.Count() > 0;
            return ProcedureExecute(cn, procedureName, hasQueryOutput, paramIn, paramOut).RowsAffected;
        }
        #endregion

        #region ProcedureDelete

        /// <summary>
        /// Deletes the T row with this key through T's Delete procedure, using the default
        /// connection.
        /// </summary>
        public int ProcedureDelete<T>(object pk, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            return ProcedureDelete<T>((ConnectionOptions)null, null, pk, customParametersIn, customParametersOut);
        }

        public int ProcedureDelete<T>(string procedureName, object pk, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            return ProcedureDelete<T>((ConnectionOptions)null, procedureName, pk, customParametersIn, customParametersOut);
        }

        /// <summary>
        /// Same as the full connection overload with no custom parameters; CRUD Delete calls this
        /// one.
        /// </summary>
        public int ProcedureDelete<T>(CytatorSqlConnection cn, string procedureName, object pk)
        {
            return ProcedureDelete<T>(cn, procedureName, pk, null, null);
        }

        /// <summary>
        /// Opens a connection, deletes by key, disposes the connection.
        /// </summary>
        public int ProcedureDelete<T>(ConnectionOptions connOptions, string procedureName, object pk, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            int rowsAfected = 0;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                rowsAfected = ProcedureDelete<T>(cn, procedureName, pk, customParametersIn, customParametersOut);
            }
            return rowsAfected;
        }

        /// <summary>
        /// The schema comes from T because only the key value, not an object, is available.
        /// </summary>
        public int ProcedureDelete<T>(CytatorSqlConnection cn, string procedureName, object pk, CytatorSqlSchemaParameterCollection customParametersIn = null, CytatorSqlSchemaParameterCollection customParametersOut = null)
        {
            CytatorSqlProcedureSchema procedureSchema = CytatorSqlProcedureSchema.GetProcedureSchema<T>().Delete;

            if (string.IsNullOrEmpty(procedureName))
            {
                procedureName = procedureSchema.ProcedureName;
            }

            // As in ProcedureGet, the single pk value cannot bind more than one key column.
            if (procedureSchema.In.Count > 1)
                throw new Exception("Apenas permitido para chave primária única");

            CytatorSqlSchemaParameterCollection paramIn = new CytatorSqlSchemaParameterCollection();
            foreach (CytatorSqlColumnSchema col in procedureSchema.In)
            {
                paramIn.Add(col, pk);
            }

            if (customParametersIn != null)
            {
                foreach (CytatorSqlSchemaParameter parameter in customParametersIn)
                {
                    if (!paramIn.Contains(parameter.ColumnSchema.Name))
                    {
                        paramIn.Add(parameter);
                    }
                }
            }

            // Always runs as a plain non-query with no query output, whatever output columns T
            // declares.
            return ProcedureExecute(cn, procedureName, false, paramIn, customParametersOut).RowsAffected;
        }
        #endregion


        #region PRIVATE CORE

        /// <summary>
        /// Generic form that forwards typeof(T).
        /// </summary>
        protected static string BuildBaseQuery<T>(string[] connectionStrings, QueryOptions queryOptions, string where, bool selectCount = false, bool selectPk = false)
        {
            return BuildBaseQuery(typeof(T), connectionStrings, queryOptions, where, selectCount, selectPk);
        }

        /// <summary>
        /// Chooses a SELECT template from the type's query schema and replaces its placeholders
        /// {ORDERBY}, {TOP}, {ROW_START}, {ROW_END}, {OFFSET_ROWS}, {ROWS_PER_PAGE}, {COUNT},
        /// {WHERE} and {TABLE}. Paging needs RowsPerPage above zero, and any page past the first
        /// needs OrderBy.
        /// </summary>
        protected static string BuildBaseQuery(Type currentType, string[] connectionStrings, QueryOptions queryOptions, string where, bool selectCount = false, bool selectPk = false)
        {
            string query = string.Empty;

            if (queryOptions != null)
            {
                if (queryOptions.PageNumber > 0 && queryOptions.RowsPerPage == 0)
                    throw new Exception("RowsPerPage deve ser maior que zero");

                if (queryOptions.PageNumber > 1 && String.IsNullOrEmpty(queryOptions.OrderBy))
                    throw new Exception("Para efetuar paginação a clausula OrderBy deve ser informada");

            }

            // Order of choice: count, then primary-key select, then the paging template (only for
            // pages past the first when connection strings are given), then the plain select.
            if (selectCount)
            {
                query = CytatorSqlQuerySchema.GetQuerySchemaSelectCount(currentType).Query;
            }
            else if (selectPk)
            {
                query = CytatorSqlQuerySchema.GetQuerySchemaSelectPk(currentType).Query;
            }
            else if (queryOptions != null && queryOptions.PageNumber > 1 && connectionStrings != null)
            {
                query = CytatorSqlQuerySchema.GetQuerySchemaSelectPage(currentType, connectionStrings).Query;
            }
            else
            {
                query = CytatorSqlQuerySchema.GetQuerySchemaSelect(currentType).Query;
            }

            // OrderBy text goes into the SQL as written; counts never get an ORDER BY.
            if (!selectCount && queryOptions != null && !String.IsNullOrEmpty(queryOptions.OrderBy))
            {
                query = query.Replace("{ORDERBY}", " ORDER BY " + queryOptions.OrderBy);
            }
            else
            {
                query = query.Replace("{ORDERBY}", string.Empty);
            }

            // Page 1 is served by the plain template with TOP set to RowsPerPage; for example,
            // PageNumber 1 and RowsPerPage 20 give TOP 20. Counts ignore Top and ViewName from the
            // options.
            int top = 0;
            string viewName = string.Empty;

            if (!selectCount && queryOptions != null)
            {
                viewName = queryOptions.ViewName;
                top = queryOptions.Top;

                if (queryOptions.PageNumber == 1)
                {
                    top = queryOptions.RowsPerPage;
                }
            }
            // An empty ViewName from options, or a count, falls back to the schema's view.
            if (String.IsNullOrEmpty(viewName))
            {
                viewName = CytatorSqlSchema.GetSchema(currentType).ViewName;
            }

            // With no Top from the options, the global SqlConnectorQueryLimit applies; if that is
            // zero or less, no TOP clause is written.
            if (top == 0)
            {
                top = CoreParameters.SqlConnectorQueryLimit;
            }


            if (top > 0)
            {
                query = query.Replace("{TOP}", "TOP " + top.ToString());
            }
            else
            {
                query = query.Replace("{TOP}", string.Empty);
            }


            // For page 3 with 20 rows per page: rowStart = 2*20+1 = 41, rowEnd = 60, offset = 40.
            // Outside paging, only ROW_START and ROW_END are blanked, and {OFFSET_ROWS} and
            // {ROWS_PER_PAGE} are left as they are.
            if (!selectCount && queryOptions != null && queryOptions.PageNumber > 1)
            {
                int rowStart = (queryOptions.PageNumber - 1) * queryOptions.RowsPerPage + 1;
                int rowEnd = (queryOptions.PageNumber) * queryOptions.RowsPerPage;
                int offsetRows = (rowStart - 1);

                query = query.Replace("{ROW_START}", rowStart.ToString());
                query = query.Replace("{ROW_END}", rowEnd.ToString());
                query = query.Replace("{OFFSET_ROWS}", offsetRows.ToString());
                query = query.Replace("{ROWS_PER_PAGE}", queryOptions.RowsPerPage.ToString());
            }
            else
            {
                query = query.Replace("{ROW_START}", string.Empty);
                query = query.Replace("{ROW_END}", string.Empty);
            }

            if (selectCount)
            {
                query = query.Replace("{COUNT}", "COUNT(*)");
            }
            else
            {
                query = query.Replace("{COUNT}", string.Empty);
            }

            // The where text is inserted verbatim after " WHERE "; the values it refers to are
            // bound separately through args by the caller.
            if (!String.IsNullOrEmpty(where))
            {
                query = query.Replace("{WHERE}", " WHERE " + where);
            }
            else
            {
                query = query.Replace("{WHERE}", string.Empty);
            }

            // {TABLE} is filled with the view name, so reads go through the view, while the add,
            // update and delete paths use the table name.
            query = query.Replace("{TABLE}", viewName);

            return query;
        }
        /// <summary>
        /// Accepts only schemas with exactly one primary key column, as the key-based paths below
        /// bind a single pk value to PrimaryKeyColumns[0].
        /// </summary>
        private void CheckPrimaryKeySchema<T>(CytatorSqlSchema schema)
        {
            //verificação para regras de chave primária
            if (schema.PrimaryKeyColumns.Count == 0)
            {
                throw new Exception(string.Format("Não foi identificada a chave primária para a classe {0}.", typeof(T).Name));
            }
            else if (schema.PrimaryKeyColumns.Count > 1)
            {
                throw new Exception(string.Format("Não é possível operar com mais de uma chave primária para a classe {0}.", typeof(T).Name));
            }
        }

        #endregion

        #region Select
        /// <summary>
        /// Uses default connection and query options, so the row limit comes from
        /// SqlConnectorQueryLimit.
        /// </summary>
        public List<T> Select<T>(string where, params object[] args)
        {
            return this.Select<T>((ConnectionOptions)null, null, where, args);
        }

        public List<T> Select<T>(ConnectionOptions connOptions, string where, params object[] args)
        {
            return this.Select<T>(connOptions, null, where, args);
        }

        public List<T> Select<T>(QueryOptions queryOptions, string where, params object[] args)
        {
            return this.Select<T>((ConnectionOptions)null, queryOptions, where, args);
        }

        public List<T> Select<T>(CytatorSqlConnection cn, string where, params object[] args)
        {
            return Select<T>(cn, null, where, args);
        }

        /// <summary>
        /// Opens a connection for the select and disposes it, so ISqlConnection objects get only
        /// the ConnectionStringIndex.
        /// </summary>
        public List<T> Select<T>(ConnectionOptions connOptions, QueryOptions queryOptions, string where, params object[] args)
        {
            List<T> businessList;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                businessList = this.Select<T>(cn, queryOptions, where, args);
            }

            return businessList;
        }

        /// <summary>
        /// Builds the SELECT with BuildBaseQuery and maps it with Query; a null cn is redirected to
        /// the options overload.
        /// </summary>
        public List<T> Select<T>(CytatorSqlConnection cn, QueryOptions queryOptions, string where, params object[] args)
        {
            if (cn == null)
                return Select<T>((ConnectionOptions)null, queryOptions, where, args);

            // The connection's own strings go to BuildBaseQuery, so the paging template follows
            // the connection actually used.
            String query = BuildBaseQuery<T>(cn.ConnectionStrings.ToArray(), queryOptions, where, false, false);

            return Query<T>(cn, query, args);
        }

        /// <summary>
        /// Returns the scalar produced by the type's primary-key select template.
        /// </summary>
        public object SelectPk<T>(string where, params object[] args)
        {
            return SelectPk<T>((ConnectionOptions)null, null, where, args);
        }

        public object SelectPk<T>(QueryOptions queryOptions, string where, params object[] args)
        {
            return this.SelectPk<T>((ConnectionOptions)null, queryOptions, where, args);
        }

        public object SelectPk<T>(CytatorSqlConnection cn, string where, params object[] args)
        {
            return SelectPk<T>(cn, null, where, args);
        }

        /// <summary>
        /// The options' connection strings, when set, are used both to build the template here and
        /// to open the connection inside ExecuteScalar.
        /// </summary>
        public object SelectPk<T>(ConnectionOptions connOptions, QueryOptions queryOptions, string where, params object[] args)
        {
            string[] connectionStrings = this.ConnectionStrings;

            if (connOptions != null)
            {
                if (connOptions.ConnectionStrings != null)
                    connectionStrings = connOptions.ConnectionStrings;
            }

            string query = BuildBaseQuery<T>(connectionStrings, queryOptions, where, false, true);

            return ExecuteScalar(connOptions, query, args);
        }

        /// <summary>
        /// Same as the options overload but runs on the caller's connection.
        /// </summary>
        public object SelectPk<T>(CytatorSqlConnection cn, QueryOptions queryOptions, string where, params object[] args)
        {
            if (cn == null)
                return SelectPk<T>((ConnectionOptions)null, queryOptions, where, args);

            String query = BuildBaseQuery<T>(cn.ConnectionStrings.ToArray(), queryOptions, where, false, true);

            return ExecuteScalar(cn, query, args);
        }

        /// <summary>
        /// Counts rows matching where with the default connection.
        /// </summary>
        public int SelectCount<T>(string where, params object[] args)
        {
            return SelectCount<T>((ConnectionOptions)null, where, args);
        }

        /// <summary>
        /// Opens a connection for the count and disposes it.
        /// </summary>
        public int SelectCount<T>(ConnectionOptions connOptions, string where, params object[] args)
        {
            int count = 0;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                count = SelectCount<T>(cn, where, args);
            }

            return count;
        }

        /// <summary>
        /// Built with no connection strings or query options, so only the count template and the
        /// where text shape the query; a null cn is handled by ExecuteScalar's fallback.
        /// </summary>
        public int SelectCount<T>(CytatorSqlConnection cn, string where, params object[] args)
        {
            String query = BuildBaseQuery<T>(null, null, where, true, false);

            // The unboxing cast needs the scalar to be an Int32, which COUNT(*) returns; a null or
            // other type would throw here.
            return (int)ExecuteScalar(cn, query, args);
        }
        #endregion

        #region QueryGet

        /// <summary>
        /// Loads one T by key with a generated query; viewName overrides the schema view.
        /// </summary>
        public T QueryGet<T>(object pk, string viewName = null)
        {
            return QueryGet<T>((ConnectionOptions)null, pk, viewName);
        }

        /// <summary>
        /// Opens and disposes a connection for a single keyed read.
        /// </summary>
        public T QueryGet<T>(ConnectionOptions connOptions, object pk, string viewName = null)
        {
            T obj;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                obj = this.QueryGet<T>(cn, pk, viewName);
            }

            return obj;
        }

        /// <summary>
        /// Requires exactly one primary key column, reads the row through T's view (or viewName),
        /// and maps it like Query; returns default(T) when no row matches.
        /// </summary>
        public T QueryGet<T>(CytatorSqlConnection cn, object pk, string viewName = null)
        {
            if (cn == null)
                return QueryGet<T>((ConnectionOptions)null, pk, viewName);

            CytatorSqlQuerySchema querySchema = CytatorSqlQuerySchema.GetQuerySchemaGet<T>();

            if (querySchema.Schema.PrimaryKeyColumns.Count == 0)
            {
                throw new Exception(string.Format("Não foi identificada a chave primária para a classe {0}.", typeof(T).Name));
            }
            else if (querySchema.Schema.PrimaryKeyColumns.Count > 1)
            {
                throw new Exception(string.Format("Não é possível operar com mais de uma chave primária para a classe {0}.", typeof(T).Name));
            }

            if (string.IsNullOrEmpty(viewName))
            {
                viewName = querySchema.Schema.ViewName;
            }

            // Only {TABLE} is replaced here; the Get template is used without the TOP, ORDER BY or
            // WHERE placeholders of BuildBaseQuery.
            string query = querySchema.Query.Replace("{TABLE}", viewName);

            List<CytatorSqlColumnSchemaValue> args = new List<CytatorSqlColumnSchemaValue>();
            // The key is bound through the key column's schema, so its SQL type comes from that
            // column rather than from pk's runtime type.
            args.Add(new CytatorSqlColumnSchemaValue
            {
                Schema = querySchema.Schema.PrimaryKeyColumns[0],
                Value = pk
            });


            List<T> businessList = new List<T>();
            CytatorSqlSchema schema = CytatorSqlSchema.GetSchema<T>();

            using (CytatorSqlCommand cmd = cn.CreateCommand())
            {
                cmd.SetQueryWithSchema(query, args);

                using (IDataReader dataReader = cmd.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        T businessObject = (T)Activator.CreateInstance(typeof(T), true);

                        OnBeforeDataPortalFetch(businessObject);

                        if (businessObject is ISqlConnection)
                        {
                            if (!cn.IsInternal)
                            {
                                ((ISqlConnection)businessObject).CurrentConnection = cn;
                            }
                            ((ISqlConnection)businessObject).ConnectionStringIndex = cn.ConnectionStringIndex;
                        }

                        try
                        {
                            foreach (CytatorSqlColumnSchema columnSchema in schema.Columns.Values)
                            {
                                int readerFieldIndex = dataReader.GetOrdinal(columnSchema.Name);
                                object dbValue = dataReader.GetValue(readerFieldIndex);

                                //desconsidera a verificação de IsDBNull para enum por virar null
                                if ((typeof(Enum).IsAssignableFrom(columnSchema.Property.PropertyType)))
                                {
                                    // As in Query, an enum column is set even when NULL, which
                                    // passes DBNull on to the enum conversion.
                                    SetValue(columnSchema, businessObject, dbValue);
                                }
                                else if (!dataReader.IsDBNull(readerFieldIndex))
                                {
                                    SetValue(columnSchema, businessObject, dbValue);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ex.InnerException != null)
                                ex = ex.InnerException;

                            throw new Csla.DataReaderException(ex);
                        }

                        OnDataPortalFetch(businessObject);

                        businessList.Add(businessObject);
                    }
                }
            }

            // FirstOrDefault returns null for reference types when the key matches no row.
            return businessList.FirstOrDefault();
        }
        #endregion

        #region QueryAdd
        /// <summary>
        /// Inserts obj with a generated statement; tableName overrides the schema table.
        /// </summary>
        public int QueryAdd(object obj, string tableName = null)
        {
            return QueryAdd((ConnectionOptions)null, obj, tableName);
        }

        /// <summary>
        /// Opens a connection for the insert and disposes it.
        /// </summary>
        public int QueryAdd(ConnectionOptions connOptions, object obj, string tableName = null)
        {
            int rowsAfected = 0;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                rowsAfected = QueryAdd(cn, obj, tableName);
            }
            return rowsAfected;
        }

        /// <summary>
        /// Builds the insert from obj's runtime type, binds obj's values and copies any output
        /// columns back onto obj.
        /// </summary>
        public int QueryAdd(CytatorSqlConnection cn, object obj, string tableName = null)
        {
            if (cn == null)
                return QueryAdd((ConnectionOptions)null, obj, tableName);

            CytatorSqlQuerySchema querySchema = CytatorSqlQuerySchema.GetQuerySchemaAdd(obj);

            List<CytatorSqlColumnSchema> queryOutputColumns = CytatorSqlSchema.GetSchema(obj).QueryOutputColumns;

            if (string.IsNullOrEmpty(tableName))
            {
                tableName = querySchema.Schema.TableName;
            }

            string query = querySchema.Query.Replace("{TABLE}", tableName);
            // Passing the output columns adds @_ROWCOUNT_ and possibly @_IDENTITY_ to the command,
            // so a generated key can come back in OutputData.
            ExecuteResult exeResult = ExecuteWithSchema(cn, query, queryOutputColumns, querySchema.GetSchemaWithValues(obj));

            if (exeResult.OutputData != null)
            {
                // OutputQueryType.All copies every output column back, whereas ProcedureAdd copies
                // only those flagged for Add.
                CopyOutputDataToObject(exeResult.OutputData, OutputQueryType.All, obj);
            }

            return exeResult.RowsAffected;
        }
        #endregion

        #region QueryUpdate
        /// <summary>
        /// Updates obj with a generated statement on the default connection.
        /// </summary>
        public int QueryUpdate(object obj, string tableName = null)
        {
            return QueryUpdate((ConnectionOptions)null, obj, tableName);
        }

        /// <summary>
        /// Opens and disposes a connection for the update.
        /// </summary>
        public int QueryUpdate(ConnectionOptions connOptions, object obj, string tableName = null)
        {
            int rowsAfected = 0;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                rowsAfected = QueryUpdate(cn, obj, tableName);
            }
            return rowsAfected;
        }

        /// <summary>
        /// Same flow as QueryAdd using the Update template; output values are copied back onto obj.
        /// </summary>
        public int QueryUpdate(CytatorSqlConnection cn, object obj, string tableName = null)
        {
            if (cn == null)
                return QueryUpdate((ConnectionOptions)null, obj, tableName);

            CytatorSqlQuerySchema querySchema = CytatorSqlQuerySchema.GetQuerySchemaUpdate(obj);

            List<CytatorSqlColumnSchema> queryOutputColumns = CytatorSqlSchema.GetSchema(obj).QueryOutputColumns;

            if (string.IsNullOrEmpty(tableName))
            {
                tableName = querySchema.Schema.TableName;
            }

            string query = querySchema.Query.Replace("{TABLE}", tableName);

            ExecuteResult exeResult = ExecuteWithSchema(cn, query, queryOutputColumns, querySchema.GetSchemaWithValues(obj));

            if (exeResult.OutputData != null)
            {
                CopyOutputDataToObject(exeResult.OutputData, OutputQueryType.All, obj);
            }

            return exeResult.RowsAffected;
        }
        #endregion

        #region QueryDeleteSelf

        /// <summary>
        /// Deletes obj's row, reading the key from obj.
        /// </summary>
        public int QueryDeleteSelf(object obj, string tableName = null)
        {
            return QueryDeleteSelf((ConnectionOptions)null, obj, tableName);
        }

        /// <summary>
        /// Opens and disposes a connection for the delete.
        /// </summary>
        public int QueryDeleteSelf(ConnectionOptions connOptions, object obj, string tableName = null)
        {
            int rowsAfected = 0;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                rowsAfected = QueryDeleteSelf(cn, obj, tableName);
            }
            return rowsAfected;
        }

        /// <summary>
        /// Needs exactly one primary key column; its current value on obj is the only bound
        /// argument.
        /// </summary>
        public int QueryDeleteSelf(CytatorSqlConnection cn, object obj, string tableName = null)
        {
            if (cn == null)
                return QueryDeleteSelf((ConnectionOptions)null, obj, tableName);

            CytatorSqlQuerySchema querySchema = CytatorSqlQuerySchema.GetQuerySchemaDelete(obj);

            if (querySchema.Schema.PrimaryKeyColumns.Count != 1)
            {
                throw new Exception("PrimaryKey não definida ou não é unica. Operação não permitida.");
            }

            List<CytatorSqlColumnSchemaValue> args = new List<CytatorSqlColumnSchemaValue>();
            args.Add(new CytatorSqlColumnSchemaValue
            {
                Schema = querySchema.Schema.PrimaryKeyColumns[0],
                Value = querySchema.Schema.PrimaryKeyColumns[0].GetValue(obj)
            });

            if (string.IsNullOrEmpty(tableName))
            {
                tableName = querySchema.Schema.TableName;
            }

            string query = querySchema.Query.Replace("{TABLE}", tableName);

            // No output columns are passed, so the count comes straight from ExecuteNonQuery.
            return ExecuteWithSchema(cn, query, null, args).RowsAffected;
        }

        #endregion

        /// <summary>
        /// Deletes the T row with the given key through a generated statement.
        /// </summary>
        public int QueryDelete<T>(object pk, string tableName = null)
        {
            return QueryDelete<T>((ConnectionOptions)null, pk, tableName);
        }

        /// <summary>
        /// Opens and disposes a connection for the delete.
        /// </summary>
        public int QueryDelete<T>(ConnectionOptions connOptions, object pk, string tableName = null)
        {
            int rowsAfected = 0;

            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();
                rowsAfected = QueryDelete<T>(cn, pk, tableName);
            }
            return rowsAfected;
        }

        /// <summary>
        /// Checks for a single key column before binding pk to it; tableName overrides the schema
        /// table.
        /// </summary>
        public int QueryDelete<T>(CytatorSqlConnection cn, object pk, string tableName = null)
        {
            if (cn == null)
                return QueryDelete<T>((ConnectionOptions)null, pk, tableName);

            CytatorSqlQuerySchema querySchema = CytatorSqlQuerySchema.GetQuerySchemaDelete<T>();
            CheckPrimaryKeySchema<T>(querySchema.Schema);

            if (string.IsNullOrEmpty(tableName))
            {
                tableName = querySchema.Schema.TableName;
            }

            string query = querySchema.Query.Replace("{TABLE}", tableName);

            List<CytatorSqlColumnSchemaValue> args = new List<CytatorSqlColumnSchemaValue>();
            args.Add(new CytatorSqlColumnSchemaValue
            {
                Schema = querySchema.Schema.PrimaryKeyColumns[0],
                Value = pk
            });

            return ExecuteWithSchema(cn, query, null, args).RowsAffected;
        }

        #region CRUD

        /// <summary>
        /// Default-connection form of Get.
        /// </summary>
        public T Get<T>(object pk)
        {
            return Get<T>((ConnectionOptions)null, pk);
        }

        /// <summary>
        /// Uses the Get procedure when T's schema names one and a generated query otherwise; both
        /// targets handle a null cn by opening their own connection.
        /// </summary>
        public T Get<T>(CytatorSqlConnection cn, object pk)
        {

            CytatorSqlProcedureSchema procedureSchema = CytatorSqlProcedureSchema.GetProcedureSchema<T>().Get;

            if (!String.IsNullOrEmpty(procedureSchema.ProcedureName))
            {
                return ProcedureGet<T>(cn, procedureSchema.ProcedureName, pk, null);
            }
            else
            {
                return QueryGet<T>(cn, pk);
            }
        }

        /// <summary>
        /// Same choice as the connection overload; each target opens and disposes its own
        /// connection from connOptions.
        /// </summary>
        public T Get<T>(ConnectionOptions connOptions, object pk)
        {

            CytatorSqlProcedureSchema procedureSchema = CytatorSqlProcedureSchema.GetProcedureSchema<T>().Get;

            if (!String.IsNullOrEmpty(procedureSchema.ProcedureName))
            {
                return ProcedureGet<T>(connOptions, procedureSchema.ProcedureName, pk, null);
            }
            else
            {
                return QueryGet<T>(connOptions, pk);
            }
        }

        /// <summary>
        /// Default-connection form of Add.
        /// </summary>
        public int Add(object obj)
        {
            return Add((ConnectionOptions)null, obj);
        }

        /// <summary>
        /// A non-empty Add procedure name selects ProcedureAdd; otherwise QueryAdd builds an
        /// INSERT.
        /// </summary>
        public int Add(CytatorSqlConnection cn, object obj)
        {
            CytatorSqlProcedureSchema procedureSchema = CytatorSqlProcedureSchema.GetProcedureSchema(obj).Add;

            if (!String.IsNullOrEmpty(procedureSchema.ProcedureName))
            {
                return ProcedureAdd(cn, procedureSchema.ProcedureName, obj);
            }
            else
            {
                return QueryAdd(cn, obj);
            }
        }

        /// <summary>
        /// Same choice, with the target opening a connection from connOptions.
        /// </summary>
        public int Add(ConnectionOptions connOptions, object obj)
        {
            CytatorSqlProcedureSchema procedureSchema = CytatorSqlProcedureSchema.GetProcedureSchema(obj).Add;

            if (!String.IsNullOrEmpty(procedureSchema.ProcedureName))
            {
                return ProcedureAdd(connOptions, procedureSchema.ProcedureName, obj);
            }
            else
            {
                return QueryAdd(connOptions, obj);
            }
        }

        /// <summary>
        /// Default-connection form of Update.
        /// </summary>
        public int Update(object obj)
        {
            return Update((ConnectionOptions)null, obj);
        }

        /// <summary>
        /// A non-empty Update procedure name selects ProcedureUpdate; otherwise QueryUpdate is
        /// used.
        /// </summary>
        public int Update(ConnectionOptions connOptions, object obj)
        {
            CytatorSqlProcedureSchema procedureSchema = CytatorSqlProcedureSchema.GetProcedureSchema(obj).Update;

            if (!String.IsNullOrEmpty(procedureSchema.ProcedureName))
            {
                return ProcedureUpdate(connOptions, procedureSchema.ProcedureName, obj);
            }
            else
            {
                return QueryUpdate(connOptions, obj);
            }
        }

        /// <summary>
        /// Same choice on a caller-supplied connection.
        /// </summary>
        public int Update(CytatorSqlConnection cn, object obj)
        {
            CytatorSqlProcedureSchema procedureSchema = CytatorSqlProcedureSchema.GetProcedureSchema(obj).Update;

            if (!String.IsNullOrEmpty(procedureSchema.ProcedureName))
            {
                return ProcedureUpdate(cn, procedureSchema.ProcedureName, obj);
            }
            else
            {
                return QueryUpdate(cn, obj);
            }
        }

        /// <summary>
        /// Default-connection form of DeleteSelf.
        /// </summary>
        public int DeleteSelf(object obj)
        {
            return DeleteSelf((ConnectionOptions)null, obj);
        }

        /// <summary>
        /// A non-empty Delete procedure name selects ProcedureDeleteSelf; otherwise
        /// QueryDeleteSelf, which reads the key from obj.
        /// </summary>
        public int DeleteSelf(CytatorSqlConnection cn, object obj)
        {
            CytatorSqlProcedureSchema procedureSchema = CytatorSqlProcedureSchema.GetProcedureSchema(obj).Delete;

            if (!String.IsNullOrEmpty(procedureSchema.ProcedureName))
            {
                return ProcedureDeleteSelf(cn, procedureSchema.ProcedureName, obj);
            }
            else
            {
                return QueryDeleteSelf(cn, obj);
            }
        }

        /// <summary>
        /// Same choice, opening a connection from connOptions.
        /// </summary>
        public int DeleteSelf(ConnectionOptions connOptions, object obj)
        {
            CytatorSqlProcedureSchema procedureSchema = CytatorSqlProcedureSchema.GetProcedureSchema(obj).Delete;

            if (!String.IsNullOrEmpty(procedureSchema.ProcedureName))
            {
                return ProcedureDeleteSelf(connOptions, procedureSchema.ProcedureName, obj);
            }
            else
            {
                return QueryDeleteSelf(connOptions, obj);
            }
        }

        /// <summary>
        /// Default-connection form of Delete.
        /// </summary>
        public int Delete<T>(object pk)
        {
            return Delete<T>((ConnectionOptions)null, pk);
        }

        /// <summary>
        /// Uses the procedure when T's schema names one, otherwise a generated DELETE by key.
        /// </summary>
        public int Delete<T>(CytatorSqlConnection cn, object pk)
        {
            CytatorSqlProcedureSchema procedureSchema = CytatorSqlProcedureSchema.GetProcedureSchema<T>().Delete;

            if (!String.IsNullOrEmpty(procedureSchema.ProcedureName))
            {
                return ProcedureDelete<T>(cn, procedureSchema.ProcedureName, pk);
            }
            else
            {
                return QueryDelete<T>(cn, pk);
            }
        }

        /// <summary>
        /// Same choice, each target opening its own connection from connOptions.
        /// </summary>
        public int Delete<T>(ConnectionOptions connOptions, object pk)
        {
            CytatorSqlProcedureSchema procedureSchema = CytatorSqlProcedureSchema.GetProcedureSchema<T>().Delete;

            if (!String.IsNullOrEmpty(procedureSchema.ProcedureName))
            {
                return ProcedureDelete<T>(connOptions, procedureSchema.ProcedureName, pk);
            }
            else
            {
                return QueryDelete<T>(connOptions, pk);
            }
        }

        #endregion

        #region Helper



        /// <summary>
        /// Nullable types are unwrapped first. Enums map to VarChar because they are stored by
        /// their key text. Unsigned types map to the signed type of the same size, so values above
        /// the signed maximum do not fit. double maps to Float.
        /// </summary>
        internal static SqlDbType GetSqlDbType(Type nativeType)
        {
            //se o tipo for Nullable
            Type nullableUnderlyingType = Nullable.GetUnderlyingType(nativeType);
            if (nullableUnderlyingType != null)
            {
                nativeType = nullableUnderlyingType;
            }

            // Checked before the name switch because enum type names are arbitrary and would
            // otherwise hit the default case.
            if (typeof(Enum).IsAssignableFrom(nativeType))
            {
                return SqlDbType.VarChar;
            }

            // Types are matched by simple name in lower case, so the namespace is ignored; any
            // type not listed, such as TimeSpan or DateTimeOffset, throws.
            switch (nativeType.Name.ToLower())
            {
                //NET
                case "boolean":
                    return SqlDbType.Bit;
                case "byte":
                    return SqlDbType.TinyInt;
                case "byte[]":
                    return SqlDbType.VarBinary;
                case "char":
                    return SqlDbType.VarChar;
                case "datetime":
                    return SqlDbType.DateTime;
                case "decimal":
                    return SqlDbType.Decimal;
                case "double":
                    return SqlDbType.Float;
                case "shortguid":
                    return SqlDbType.UniqueIdentifier;
                case "guid":
                    return SqlDbType.UniqueIdentifier;
                case "int16":
                    return SqlDbType.SmallInt;
                case "int32":
                    return SqlDbType.Int;
                case "int64":
                    return SqlDbType.BigInt;
                case "single":
                    return SqlDbType.Float;
                case "string":
                    return SqlDbType.VarChar;
                case "uint16":
                    return SqlDbType.SmallInt;
                case "uint32":
                    return SqlDbType.Int;
                case "uint64":
                    return SqlDbType.BigInt;

                default:
                    throw new Exception(string.Format("Não foi possivel identificar o SqlDbType a partir do tipo '{0}'", nativeType));
            }
        }

        /// <summary>
        /// Converts a CLR value for use as a parameter value. Null becomes DBNull, and so do
        /// DateTime.MinValue, DateTime.MaxValue, Guid.Empty and a ShortGuid whose Guid is empty; a
        /// non-empty ShortGuid becomes its Guid, and anything else passes through unchanged. A
        /// boxed nullable holding a value boxes as its underlying type, so it follows the same
        /// cases.
        /// </summary>
        public static object GetDbValue(object nativeValue)
        {
            object DbValue = DBNull.Value;

            if (nativeValue != null)
            {
                switch (nativeValue.GetType().Name.ToLower())
                {
                    case "datetime":
                        if (nativeValue.Equals(DateTime.MinValue) || nativeValue.Equals(DateTime.MaxValue))
                        {
                            DbValue = DBNull.Value;
                        }
                        else
                        {
                            DbValue = nativeValue;
                        }
                        break;
                    case "shortguid":
                        // Sent as a plain Guid, the form SqlClient uses for UniqueIdentifier
                        // parameters.
                        ShortGuid shortGuid = (ShortGuid)nativeValue;
                        if (shortGuid.ToGuid().Equals(Guid.Empty))
                        {
                            DbValue = DBNull.Value;
                            break;
                        }
                        DbValue = shortGuid.ToGuid();
                        break;
                    case "guid":
                        if (nativeValue.Equals(Guid.Empty))
                        {
                            DbValue = DBNull.Value;
                        }
                        else
                        {
                            DbValue = nativeValue;
                        }

                        break;
                    default:
                        DbValue = nativeValue;
                        break;
                }

            }

            return DbValue;
        }

        /// <summary>
        /// Used by every reader path to set a property from a database value; a property without a
        /// setter is an error rather than being skipped.
        /// </summary>
        private static void SetValue(CytatorSqlColumnSchema columnSchema, object obj, object dbValue)
        {
            if (!columnSchema.Property.CanWrite)
            {
                throw new Exception(String.Format("Propriedade '{0}' não possui acesso SET", columnSchema.Name));
            }

            //Date com tipos DateTime estavam ficando diferente entre o banco e a camada de aplicação
            if (dbValue is DateTime)
            {
                // SpecifyKind changes only the Kind flag: a database value of 10:00 stays 10:00,
                // now marked Local, with no time-zone shift.
                dbValue = DateTime.SpecifyKind((DateTime)dbValue, DateTimeKind.Local);
            }

            SetPropertyValue(columnSchema.Property, obj, dbValue);
        }

        /// <summary>
        /// Sets a property by reflection, converting enums from their key text and other values
        /// with Convert.ChangeType when the runtime type differs. A null property is ignored. A
        /// null value is accepted only for enum properties, since other types call value.GetType().
        /// </summary>
        public static void SetPropertyValue(System.Reflection.PropertyInfo property, object obj, object value)
        {
            if (property == null)
            {
                return;
            }

            // A Nullable property converts to its underlying type, so a nullable enum is read as
            // its enum.
            Type propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

            if (typeof(Enum).IsAssignableFrom(propertyType))
            {
                if (value == null)
                {
                    // A null enum value is looked up as an empty key, the same text DBNull
                    // produces through ToString.
                    value = string.Empty;
                }

                value = Talberia.EnumKeyValue.GetEnum(propertyType, value.ToString());
            }


            // For example, an Int16 read from the database into an Int32 property is converted
            // here; ChangeType needs the value to implement IConvertible, so DBNull or an
            // unconvertible type throws.
            if (value.GetType() != propertyType)
            {
                //Ajuste para diferença de tipos entre o que retorna do banco (Int16 para enum)
                value = Convert.ChangeType(value, propertyType);
            }

            property.SetValue(obj, value, null);
        }

        /// <summary>
        /// Reads each column's value from obj, in the same order as the list.
        /// </summary>
        private static List<object> GetValue(List<CytatorSqlColumnSchema> columnSchemaList, object obj)
        {
            List<object> objList = new List<object>();

            foreach (CytatorSqlColumnSchema columnSchema in columnSchemaList)
            {
                objList.Add(columnSchema.GetValue(obj));
            }

            return objList;
        }

        /// <summary>
        /// Calls the object's pre-fetch hook only when it implements IDataPortalFetch; other
        /// objects are left alone.
        /// </summary>
        private static void OnBeforeDataPortalFetch(object obj)
        {
            if (obj is IDataPortalFetch)
            {
                ((IDataPortalFetch)obj).OnBeforeDataPortalFetch();
            }
        }

        /// <summary>
        /// Calls the post-fetch hook only for IDataPortalFetch objects, after all columns are
        /// loaded.
        /// </summary>
        private static void OnDataPortalFetch(object obj)
        {
            if (obj is IDataPortalFetch)
            {
                ((IDataPortalFetch)obj).OnDataPortalFetch();
            }
        }
        #endregion

        /// <summary>
        /// Merges the instance defaults with per-call options, each option applying only when not
        /// null. The connection is returned unopened; callers open it and dispose it.
        /// </summary>
        public CytatorSqlConnection CreateConnection(ConnectionOptions connOptions = null)
        {
            string[] _connectionStrings = ConnectionStrings;
            LogQueryType _logQuery = LogQuery;
            bool _changeConnectionIfNoRows = ChangeConnectionIfNoRows;
            
            if (connOptions != null)
            {
                if (connOptions.ConnectionStrings != null)
                    _connectionStrings = connOptions.ConnectionStrings;

                if (connOptions.LogQuery != null)
                    _logQuery = connOptions.LogQuery.Value;

                if (connOptions.ChangeConnectionIfNoRows != null)
                    _changeConnectionIfNoRows = connOptions.ChangeConnectionIfNoRows.Value;
            }

            return new CytatorSqlConnection(_connectionStrings, _logQuery, _changeConnectionIfNoRows);
        }

        /// <summary>
        /// criado para melhorar performance de SELECT / UPDATE / INSERT
        /// </summary>
        public MergeResult Merge(ConnectionOptions connOptions, string tableName, MergeOptionsEnum mergeOptions, IEnumerable obj, int bulkCopyTimeout = 0)
        {
            MergeResult mergeResult;

            // One connection is used for the whole merge, so table creation, bulk copy and MERGE
            // all run through the same cn.
            using (CytatorSqlConnection cn = this.CreateConnection(connOptions))
            {
                cn.IsInternal = true;
                cn.Open();

                mergeResult = Merge(cn, tableName, mergeOptions, obj, bulkCopyTimeout);
            }

            return mergeResult;
        }

        /// <summary>
        /// A null connection and empty table name make the main overload open a connection and use
        /// the schema's table.
        /// </summary>
        public MergeResult Merge(MergeOptionsEnum mergeOptions, IEnumerable obj)
        {
            return Merge((CytatorSqlConnection)null, string.Empty, mergeOptions, obj);
        }

        /// <summary>
        /// Uses the schema table name on the caller's connection.
        /// </summary>
        public MergeResult Merge(CytatorSqlConnection cn, MergeOptionsEnum mergeOptions, IEnumerable obj, int bulkCopyTimeout = 0)
        {
            return Merge(cn, string.Empty, mergeOptions, obj, bulkCopyTimeout);
        }

        /// <summary>
        /// Upserts the items of obj into tableName: it creates a temp table shaped like the target,
        /// bulk-copies the items into it, runs a MERGE whose clauses follow mergeOptions, and
        /// returns the counts of each action.
        /// </summary>
        public MergeResult Merge(CytatorSqlConnection cn, string tableName, MergeOptionsEnum mergeOptions, IEnumerable obj, int bulkCopyTimeout = 0)
        {
            if (cn == null)
                return Merge((ConnectionOptions)null, tableName, mergeOptions, obj, bulkCopyTimeout);

            // The element type comes from obj's IEnumerable<T> interface, the same way BulkInsert
            // finds it.
            CytatorSqlSchema schema = CytatorSqlSchema.GetSchema(obj.GetType().GetInterface(typeof(IEnumerable<>).Name).GetGenericArguments()[0]);
            if (String.IsNullOrEmpty(tableName))
            {
                tableName = schema.TableName;
            }

            // A qualified name keeps its prefix; for "sales.[Order]" the temp name is "##Order_"
            // plus a random suffix, and the full name is "sales." followed by it.
            string[] tableNameParts = tableName.Split('.');

            // The suffix comes from a new Guid with underscores and hyphens removed, so each call
            // gets its own table name; the "##" prefix makes it a global temporary table in SQL
            // Server.
            string localName = new ShortGuid(Guid.NewGuid()).ToString().Replace("_", "").Replace("-", "");
            string tempTableName = string.Format("##{0}_{1}", tableNameParts.Last().Replace("[", string.Empty).Replace("]", string.Empty), localName);
            string tempTableNameFull = tempTableName;
            if (tableNameParts.Length > 1)
            {
                tempTableNameFull = string.Join(".", tableNameParts.Take(tableNameParts.Length - 1)) + "." + tempTableNameFull;
            }


            // Merge keys are kept with their order index so the ON clause and the index list both
            // follow attribute order.
            List<KeyValuePair<int, string>> colunasMerge = new List<KeyValuePair<int, string>>();
            List<string> colunasInsert = new List<string>();
            List<string> colunasUpdate = new List<string>();
            List<string> colunasUpdateCondition = new List<string>();

            foreach (CytatorSqlColumnSchema col in schema.Columns.Values)
            {
                // Identity and get-only columns are never copied to the temp table or merged.
                // Merge-key columns are inserted but never updated, and primary-key and
                // ignore-update columns that are not merge keys are also excluded from the update
                // set.
                if (!col.IsAutoIncrement && !col.IsGetOnly)
                {
                    if (col.IsMergeKey)
                    {
                        // The order index sorts the keys below; two keys with the same index keep
                        // their column order, since OrderBy is stable.
                        int order = col.GetMergeOrderIndex();
                        colunasMerge.Add(new KeyValuePair<int, string>(order, col.Name));
                    }
                    else if (!col.IsPrimaryKeyMember && !col.IsIgnoreUpdate)
                    {
                        colunasUpdate.Add(col.Name);
                    }

                    colunasInsert.Add(col.Name);

                    if (col.IsMergeUpdateCondition)
                    {
                        colunasUpdateCondition.Add(col.Name);
                    }
                }
            }

            string strMerge = string.Empty;
            string strMergeKeys = string.Empty;
            // At least one merge key is required because it forms the ON condition of the MERGE.
            if (colunasMerge.Count == 0)
            {
                throw new Exception("O atributo [MergeKey] não foi localizado. Pelo menos um identificador deve ser atribuido na classe.");
            }
            {
                // For keys A with order 2 and B with order 1, the join becomes TARGET.B = SOURCE.B
                // AND TARGET.A = SOURCE.A and the index keys become "B, A".
                var orderedMergeKeys = colunasMerge.OrderBy(s => s.Key);
                //adicionado order do atributo, pois se criar índices com ordens diferente vai dar erro dizendo que não pode haver uma chave com a mesma coluna duplicada
                strMerge = string.Join(" AND\r\n", orderedMergeKeys.Select(s => "TARGET." + s.Value + " = SOURCE." + s.Value).ToList());
                strMergeKeys = string.Join(", ", orderedMergeKeys.Select(s => s.Value).ToList());
            }


            string strInsertColumns = string.Empty;
            string strInsertColumnsSource = string.Empty;
            // The same column list defines the temp table's columns and the INSERT branch of the
            // MERGE.
            if (colunasInsert.Count > 0)
            {
                strInsertColumns = string.Join(",\r\n", colunasInsert);
                List<string> colunasComPrefixSource = colunasInsert.Select(s => "SOURCE." + s).ToList();
                strInsertColumnsSource = string.Join(",\r\n", colunasComPrefixSource);
            }

            string strUpdateColumns = string.Empty;
            if (colunasUpdate.Count > 0)
            {
                // Each updatable column becomes a TARGET.col = SOURCE.col assignment.
                List<string> colunasUpdateSET = colunasUpdate.Select(s => "TARGET." + s + " = SOURCE." + s).ToList();
                strUpdateColumns = string.Join(",\r\n", colunasUpdateSET);
            }

            string strUpdateCondition = string.Empty;
            // A matched row is updated only if some condition column is greater in the source;
            // with Rev 5 in the source and 4 in the target it updates, with equal values it does
            // not. A NULL on either side makes that comparison not true.
            if (colunasUpdateCondition.Count > 0)
            {
                List<string> colunasUpdateConditionSET = colunasUpdateCondition.Select(s => "SOURCE." + s + " > TARGET." + s).ToList();
                strUpdateCondition = "AND (" + string.Join(" OR ", colunasUpdateConditionSET) + ")";
            }

            // SELECT TOP 0 ... INTO copies the target's column definitions for the listed columns
            // without copying any rows.
            string strCreateQuery = "SELECT TOP 0 {COLUMNS} INTO {TempTableFullName} FROM {TableName};";
            if (colunasMerge.Count > 0)
            { // nonclustered unique cria uma constraint, havendo constraint não é possível fazer INSERT INTO  
                strCreateQuery += "\r\nCREATE NONCLUSTERED INDEX IX_{TempTableName} ON {TempTableFullName}({MERGEKEYS});";
            }
            strCreateQuery = strCreateQuery
                .Replace("{COLUMNS}", strInsertColumns)
                .Replace("{TempTableFullName}", tempTableNameFull)
                .Replace("{TempTableName}", tempTableName)
                .Replace("{TableName}", tableName)
                .Replace("{MERGEKEYS}", strMergeKeys);
            // The temp table must exist before the bulk copy, so this statement runs first.
            Execute(cn, strCreateQuery, null);
            // BulkInsert maps the same non-identity, non-get-only columns that make up
            // colunasInsert, so the copied fields line up with the temp table.
            BulkInsert(cn, SqlBulkCopyOptions.Default, tempTableName, obj, bulkCopyTimeout);

            // The table variable collects one row per action taken, so the result can be counted
            // after the MERGE.
            string strMergeQuery =
                "DECLARE @Result TABLE (\r\n" +
                "Action varchar(50)\r\n" +
                ");\r\n" +
                "MERGE {TableName} as TARGET\r\n" +
                "USING {TempTableFullName} as SOURCE\r\n" +
                "ON {MERGE_JOIN}\r\n";
            // Each flag in mergeOptions adds one WHEN clause. With only Delete set, every target
            // row that has no match in the source is deleted, so the source list must be complete
            // for that table.
            // With no column to update there is no WHEN MATCHED clause.
            if (mergeOptions.HasFlag(MergeOptionsEnum.Update) && colunasUpdate.Count > 0)
            {
                // UPDATE_CONDITION is empty when no column is marked as an update condition,
                // leaving a plain WHEN MATCHED.
                strMergeQuery += "WHEN MATCHED {UPDATE_CONDITION} THEN\r\n" +
                    "UPDATE SET\r\n" +
                    "{UPDATE_COLUMNS}\r\n";
            }
            if (mergeOptions.HasFlag(MergeOptionsEnum.Insert))
            {
                strMergeQuery += "WHEN NOT MATCHED BY TARGET THEN\r\n" +
                    "INSERT(\r\n" +
                    "{INSERT_COLUMNS}\r\n" +
                    ")\r\n" +
                    "VALUES(\r\n" +
                    "{INSERT_COLUMNS_VALUES}\r\n" +
                    ")\r\n";
            }
            if (mergeOptions.HasFlag(MergeOptionsEnum.Delete))
            {
                strMergeQuery += "WHEN NOT MATCHED BY SOURCE THEN\r\nDELETE\r\n";
            }
            // $action yields INSERT, UPDATE or DELETE for each affected row; grouping gives, for
            // example, rows (UPDATE, 3) and (INSERT, 2).
            strMergeQuery += "OUTPUT $action INTO @Result;\r\n" +
                "SELECT\r\n" +
                "Action,\r\n" +
                "count(Action) AS Qty\r\n" +
                "FROM @Result GROUP BY Action";

            // Placeholders are filled after all clauses are appended, so ones from clauses that
            // were not added have nothing to replace.
            strMergeQuery = strMergeQuery
                .Replace("{TableName}", tableName)
                .Replace("{TempTableFullName}", tempTableNameFull)
                .Replace("{TempTableName}", tempTableName)
                .Replace("{MERGE_JOIN}", strMerge)
                .Replace("{UPDATE_COLUMNS}", strUpdateColumns)
                .Replace("{INSERT_COLUMNS}", strInsertColumns)
                .Replace("{INSERT_COLUMNS_VALUES}", strInsertColumnsSource)
                .Replace("{UPDATE_CONDITION}", strUpdateCondition);

            MergeResult mergeResult = new MergeResult();

            // Read through the static DynamicQuery, so Action and Qty are resolved at run time
            // from the result's column names.
            List<dynamic> resultList = DynamicQuery(cn, strMergeQuery);
            // An action that never happened has no row, so its count in MergeResult is left at
            // whatever MergeResult starts with.
            var update = resultList.FirstOrDefault(s => s.Action == "UPDATE");
            if (update != null)
            {
                mergeResult.Update = update.Qty;
            }
            var insert = resultList.FirstOrDefault(s => s.Action == "INSERT");
            if (insert != null)
            {
                mergeResult.Insert = insert.Qty;
            }
            var delete = resultList.FirstOrDefault(s => s.Action == "DELETE");
            if (delete != null)
            {
                mergeResult.Delete = delete.Qty;
            }

            return mergeResult;
        }

        #region TrySelect
        /// <summary>
        /// Catches any exception from Select and records it in the returned Mensagem through
        /// CatchGetBlock; businessList stays null when the select fails.
        /// </summary>
        public TalberiaCoreSF.Mensagem TrySelect<T>(out List<T> businessList, CytatorSqlConnection cn, QueryOptions queryOptions, string where, params object[] args)
        {
            businessList = null;
            var ret = new TalberiaCoreSF.Mensagem();

            try
            {
                businessList = Select<T>(cn, queryOptions, where, args);
            }
            catch (Exception exception)
            {
                TalberiaCoreSF.ExceptionHandlerBlock.CatchGetBlock(exception, ref ret);
            }

            return ret;
        }
        /// <summary>
        /// Same as the connection overload but on the default connection with the given query
        /// options.
        /// </summary>
        public TalberiaCoreSF.Mensagem TrySelect<T>(out List<T> businessList, QueryOptions queryOptions, string where, params object[] args)
        {
            businessList = null;
            var ret = new TalberiaCoreSF.Mensagem();

            try
            {
                businessList = Select<T>(queryOptions, where, args);
            }
            catch (Exception exception)
            {
                TalberiaCoreSF.ExceptionHandlerBlock.CatchGetBlock(exception, ref ret);
            }

            return ret;
        }
        /// <summary>
        /// Same error capture, with default connection and query options.
        /// </summary>
        public TalberiaCoreSF.Mensagem TrySelect<T>(out List<T> businessList, string where, params object[] args)
        {
            businessList = null;
            var ret = new TalberiaCoreSF.Mensagem();

            try
            {
                businessList = Select<T>(where, args);
            }
            catch (Exception exception)
            {
                TalberiaCoreSF.ExceptionHandlerBlock.CatchGetBlock(exception, ref ret);
            }

            return ret;
        }
        #endregion

        #region TrySelectPk
        /// <summary>
        /// pk stays null when SelectPk throws; the error is recorded in the returned Mensagem.
        /// </summary>
        public TalberiaCoreSF.Mensagem TrySelectPk<T>(out object pk, CytatorSqlConnection cn, QueryOptions queryOptions, string where, params object[] args)
        {
            pk = null;
            var ret = new TalberiaCoreSF.Mensagem();

            try
            {
                pk = SelectPk<T>(cn, queryOptions, where, args);
            }
            catch (Exception exception)
            {
                TalberiaCoreSF.ExceptionHandlerBlock.CatchGetBlock(exception, ref ret);
            }

            return ret;
        }
        /// <summary>
        /// Same capture around SelectPk with query options on the default connection.
        /// </summary>
        public TalberiaCoreSF.Mensagem TrySelectPk<T>(out object pk, QueryOptions queryOptions, string where, params object[] args)
        {
            pk = null;
            var ret = new TalberiaCoreSF.Mensagem();

            try
            {
                pk = SelectPk<T>(queryOptions, where, args);
            }
            catch (Exception exception)
            {
                TalberiaCoreSF.ExceptionHandlerBlock.CatchGetBlock(exception, ref ret);
            }

            return ret;
        }
        /// <summary>
        /// Same capture with default connection and query options.
        /// </summary>
        public TalberiaCoreSF.Mensagem TrySelectPk<T>(out object pk, string where, params object[] args)
        {
            pk = null;
            var ret = new TalberiaCoreSF.Mensagem();

            try
            {
                pk = SelectPk<T>(where, args);
            }
            catch (Exception exception)
            {
                TalberiaCoreSF.ExceptionHandlerBlock.CatchGetBlock(exception, ref ret);
            }

            return ret;
        }
        #endregion

        #region TrySelectCount
        /// <summary>
        /// count stays 0 on failure, which matches an empty result, so the returned Mensagem is
        /// what tells the two apart.
        /// </summary>
        public TalberiaCoreSF.Mensagem TrySelectCount<T>(out int count, CytatorSqlConnection cn, string where, params object[] args)
        { 
            count = 0;
            var ret = new TalberiaCoreSF.Mensagem();

            try
            {
                count = SelectCount<T>(cn, where, args);
            }
            catch (Exception exception)
            {
                TalberiaCoreSF.ExceptionHandlerBlock.CatchGetBlock(exception, ref ret);
            }

            return ret;
        }
        /// <summary>
        /// Same as the connection overload, using the default connection.
        /// </summary>
        public TalberiaCoreSF.Mensagem TrySelectCount<T>(out int count, string where, params object[] args)
        {
            count = 0;
            var ret = new TalberiaCoreSF.Mensagem();

            try
            {
                count = SelectCount<T>(where, args);
            }
            catch (Exception exception)
            {
                TalberiaCoreSF.ExceptionHandlerBlock.CatchGetBlock(exception, ref ret);
            }

            return ret;
        }
        #endregion
    }

}
