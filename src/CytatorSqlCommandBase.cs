/*
 * Runs SQL statements against a CytatorSqlConnection and, when allowed, moves on to further
 * connections if a run fails or finds no rows. ExecuteReader, ExecuteNonQuery and ExecuteNonReader
 * build a fresh SqlCommand for each attempt through CreateCommand. They key each successful run by
 * its connection string with the password removed, and after the loop keep only the last run,
 * closing the others. From that run they copy the counts, switching data and output parameters.
 * The SetQuery methods turn positional arguments into named parameters or inline NULLs before
 * execution. The Get*ExecutionQuery and FormatarParametro methods only build readable scripts for
 * trace logging.
 */
using Csla.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

using Csla;
using System.Text;
using System.Text.RegularExpressions;
using Talberia;
using CoreLibrary.Connector.Core;

namespace CoreLibrary
{
	/// <summary>
	/// Command wrapper over CytatorSqlConnection that can move to the next connection when
	/// execution fails or returns nothing. It keeps timing, affected rows and output parameters
	/// from the run it finally keeps.
	/// </summary>
	public class CytatorSqlCommandBase<T> where T : CytatorSqlCommandBase<T>, IDisposable
	{
		#region Private Properties

		/// <summary>
		/// Set once by Dispose(bool) so that a second Dispose call does nothing.
		/// </summary>
		private bool _isDisposed;
		private CytatorSqlConnection _connection;

		/// <summary>
		/// The setter subscribes to OnConnectionClosed, so closures are routed to RegistrarLog; it
		/// needs a non-null value, since it dereferences it right away.
		/// </summary>
		internal CytatorSqlConnection Connection
		{
			get { return _connection; }
			set
			{
				_connection = value;
				_connection.OnConnectionClosed += _connection_ConnectionClosed;
			}
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// CreateCommand copies this only when it is not empty, so an empty value leaves the
		/// SqlCommand's own text untouched.
		/// </summary>
		public string CommandText { get; set; } = string.Empty;

		public int CommandTimeout { get; set; } = CoreParameters.CytatorSqlCommandTimeout;

		public CommandType CommandType { get; set; } = CommandType.Text;

		/// <summary>
		/// Set only by the BulkCopy overloads.
		/// </summary>
		public string DestinationTableName { get; protected set; } = string.Empty;

		internal SqlCommand Command { get; set; }

		/// <summary>
		/// Holds the reader from the run ExecuteReader kept; the reader remains open for the
		/// caller.
		/// </summary>
		internal SafeDataReader DataReader { get; set; }

		public ExecuteType ExecuteType { get; protected set; }

		public CytatorSqlParameterCollection Parameters { get; protected set; } = new CytatorSqlParameterCollection();

		public SqlTransaction Transaction { get; set; }

		/// <summary>
		/// The execute methods set SolicitacaoDataHora before the first attempt. They refresh
		/// RespostaDataHora and TempoExecucao after every attempt, so the final values span all
		/// attempts.
		/// </summary>
		public DateTime SolicitacaoDataHora { get; protected set; }

		public DateTime RespostaDataHora { get; protected set; }

		public TimeSpan TempoExecucao { get; protected set; }

		/// <summary>
		/// Meaning depends on the method: reader RecordsAffected, 0 or 1 for a scalar, the NonQuery
		/// count, changed rows from statistics, filled rows or copied rows.
		/// </summary>
		public int RegistrosAfetados { get; internal set; }

		/// <summary>
		/// Set only by ExecuteReader and Fill.
		/// </summary>
		public bool RetornouDados { get; protected set; }

		/// <summary>
		/// SwitchingCounter and SwithingErrorCodes are copied from the ConnectionData of the kept
		/// run, not read live from the connection.
		/// </summary>
		public byte SwitchingCounter { get; protected set; }

		public string SwithingErrorCodes { get; protected set; } = string.Empty;

		#endregion

		#region Constructors
		
		/// <summary>
		/// Goes through the Connection setter so the closed-connection handler is attached.
		/// </summary>
		internal CytatorSqlCommandBase(CytatorSqlConnection connection)
		{
			Connection = connection;
		}

		#endregion

		#region Protected Methods

		/// <summary>
		/// Called once per attempt because OpenNext may have changed Connection.SqlConnection; each
		/// command is bound to whatever connection is current at that moment.
		/// </summary>
		protected SqlCommand CreateCommand()
		{
			// A missing or non-open connection fails before any command exists, which the execute
			// methods then treat like any other execution failure.
			if (Connection.SqlConnection == null ||
				Connection.SqlConnection.State != ConnectionState.Open)
			{
				throw new DatabaseConnectionException(ErrorCoreLibrary.DatabaseConnectionException);
			}

			var command = Connection.SqlConnection.CreateCommand();

			if (Transaction != null)
			{
				command.Transaction = Transaction;
			}

			command.CommandType = CommandType;

			if (!string.IsNullOrEmpty(CommandText))
			{
				command.CommandText = CommandText;
			}

			command.CommandTimeout = CommandTimeout;

			// Parameters are copied into the new command, so the same collection serves every
			// retry on a different connection.
			Parameters.CopyToSqlCommand(command);

			LogarQueryNoConsole();

			return command;
		}

		

		/// <summary>
		/// Only when ConsoleLogQuery is on, and before execution, it traces a procedure as a
		/// DECLARE/EXEC script, parameterized text as an sp_executesql script and anything else as
		/// the raw text.
		/// </summary>
		private void LogarQueryNoConsole()
		{
			if (CoreParameters.ConsoleLogQuery)
			{
				var query = CommandText;
				if (CommandType == CommandType.StoredProcedure)
				{
					query = GetProcedureExecutionQuery();
					
				} else if (CommandType == CommandType.Text && Parameters.Count > 0)
				{
					query = GetTextExecutionQuery();					
				}
				Trace.WriteLine(query);
			}
		}
		#endregion

		#region Public Methods

		public SafeDataReader ExecuteReader()
		{
			return ExecuteReader(CommandBehavior.Default, null);
		}

		public SafeDataReader ExecuteReader(CommandBehavior behaviour)
		{
			return ExecuteReader(behaviour, null);
		}

		/// <summary>
		/// A null changeConnectionIfNoRows in these overloads means the connection's
		/// ChangeConnectionIfNoRows setting applies.
		/// </summary>
		public SafeDataReader ExecuteReader(bool changeConnectionIfNoRows)
		{
			return ExecuteReader(CommandBehavior.Default, changeConnectionIfNoRows);
		}

		/// <summary>
		/// Loops over connections until a run returns rows, switching is not wanted or OpenNext
		/// refuses. Each successful run is stored in list with its command and open reader, and the
		/// last entry wins.
		/// </summary>
		public SafeDataReader ExecuteReader(CommandBehavior behaviour, bool? changeConnectionIfNoRows)
		{
			SolicitacaoDataHora = DateTime.Now;
			ExecuteType = ExecuteType.Reader;
			Exception lastException = null;
			var continueExecution = false;            
			// An explicit argument overrides the connection default; from here on the value is
			// never null, so .Value below is safe to read.
			changeConnectionIfNoRows = changeConnectionIfNoRows ?? Connection.ChangeConnectionIfNoRows;
			// Keyed by the password-stripped connection string, so one server is executed at most
			// once per call.
			var list = new Dictionary<string, ConnectionData>();

			SqlCommand cm;
			string connectionStringSemSenha;
			SafeDataReader sdr;

			do
			{
				try
				{
					cm = CreateCommand();

					connectionStringSemSenha = ObterConnectionStringSemSenha(cm.Connection.ConnectionString);

					// If this connection string already ran, nothing executes and the flag left
					// from the previous attempt decides whether OpenNext is tried again.
					if (!list.ContainsKey(connectionStringSemSenha))
					{
						sdr = new SafeDataReader(cm.ExecuteReader(behaviour));
						
						list.Add(ObterConnectionStringSemSenha(cm.Connection.ConnectionString), new ConnectionData
						{
							Connection = Connection.SqlConnection,
							ConnectionString = Connection.ConnectionString,
							ConnectionStringIndex = Connection.ConnectionStringIndex,
							Command = cm,
							DataReader = sdr,
							SwitchingCounter = Connection.SwitchingCounter,
							SwithingErrorCodes = Connection.SwitchingErrorCodes,
						});

						// Switching on no rows is skipped inside a transaction, since the
						// transaction is tied to the current connection.
						continueExecution = changeConnectionIfNoRows.Value && !Connection.InTransaction ? !sdr.HasRows : false;
					}

					// OpenNext's return value decides whether another attempt follows; false ends
					// the loop with the results gathered so far.
					if (continueExecution)
					{
						continueExecution = Connection.OpenNext(LastError.NotFound);
					}
				}
				catch (Exception ex)
				{
					lastException = ex;

					var connectionString = (Connection.SqlConnection != null ?
							Connection.SqlConnection.ConnectionString :
							Connection.ConnectionString);

					// Each failure is logged with the connection string in use at that moment,
					// before deciding whether to go on.
					RegistrarQuery(ex, connectionString);

					// With RetornarUltimoResultadoValido off, the first failure ends the call and
					// no other connection is tried.
					if (!CoreParameters.RetornarUltimoResultadoValido)
					{
						throw ex;
					}

					// Failures are reported to OpenNext as ConnectionFailure, empty results as
					// NotFound.
					continueExecution = Connection.OpenNext(LastError.ConnectionFailure);
				}
				finally
				{
					// Runs on success, failure and rethrow alike, so timing is always updated.
					RespostaDataHora = DateTime.Now;
					TempoExecucao = RespostaDataHora.Subtract(SolicitacaoDataHora);
				}
			} while (continueExecution);

			// An empty list means no attempt succeeded; the last exception is raised then, even
			// with fallback enabled.
			if (list.Count == 0 && lastException != null)
			{
				throw lastException;
			}

			#region Montar retorno

			// Example: server A returned no rows and server B returned rows; B's entry is kept and
			// becomes the connection's current data, while A's reader is closed and its connection
			// handed to Connection.Close.
			var lastConnection = list.LastOrDefault();

			foreach (var current in list)
			{
				if (lastConnection.Equals(current))
				{
					Connection.SetConnection(current.Value);
					Command = current.Value.Command;
					DataReader = current.Value.DataReader;
					RegistrosAfetados = DataReader.RecordsAffected;
					RetornouDados = DataReader.HasRows;
					SwitchingCounter = current.Value.SwitchingCounter;
					SwithingErrorCodes = current.Value.SwithingErrorCodes;

					// Output values copied here may not be final yet while the reader is open;
					// DataReader_AfterClose copies them again.
					foreach (SqlParameter param in Command.Parameters)
					{
						if (param.Direction.HasFlag(ParameterDirection.Output))
						{
							Parameters[param.ParameterName].Value = param.Value;
						}
					}
				}
				else
				{
					// Every reader other than the kept one is closed before its connection, so no
					// other connection is left with an open reader.
					if (current.Value.DataReader.IsClosed == false)
					{
						current.Value.DataReader.Close();
					}

					Connection.Close(current.Value.Command.Connection);
				}
			}

			#endregion

			// Hooks the close of the returned reader to refresh output parameters once the caller
			// closes it.
			DataReader.AfterClose += DataReader_AfterClose;

			return DataReader;
		}

		/// <summary>
		/// SqlClient fills output parameters only after the reader closes, so this copies them into
		/// Parameters then. It unsubscribes first so the copy happens once per ExecuteReader.
		/// </summary>
		private void DataReader_AfterClose(object sender, EventArgs e)
		{
			DataReader.AfterClose -= DataReader_AfterClose;

			foreach (SqlParameter param in Command.Parameters)
			{
				if (param.Direction.HasFlag(ParameterDirection.Output))
				{
					Parameters[param.ParameterName].Value = param.Value;
				}
			}
		}

		public object ExecuteScalar()
		{
			return ExecuteScalar(null);
		}

		/// <summary>
		/// Only a null result triggers the next connection, and only outside a transaction; the
		/// connection left is closed. A DBNull returned by the server does not. Any exception is
		/// logged and rethrown, with no fallback.
		/// </summary>
		public object ExecuteScalar(bool? changeConnectionIfNoRows)
		{
			SolicitacaoDataHora = DateTime.Now;
			ExecuteType = ExecuteType.Scalar;
			object value = null;
			var continueExecution = false;
            changeConnectionIfNoRows = changeConnectionIfNoRows ?? Connection.ChangeConnectionIfNoRows;
            
			do
			{
				try
				{
					Command = CreateCommand();

					value = Command.ExecuteScalar();

					// Only a C# null counts as empty. Example: a query with no rows returns null
					// and triggers switching, but a row holding SQL NULL returns DBNull and does
					// not.
					continueExecution = changeConnectionIfNoRows.Value && !Connection.InTransaction && value == null;

					if (continueExecution)
					{
						continueExecution = Connection.OpenNext(LastError.NotFound);

						// The connection just used is closed only once OpenNext agrees to
						// continue; otherwise it stays the current one.
						if (continueExecution)
						{
							Connection.Close(Command.Connection);
						}
					}
				}
				catch (Exception ex)
				{
					var connectionString = (Connection.SqlConnection != null ?
							Connection.SqlConnection.ConnectionString :
							Connection.ConnectionString);

					RegistrarQuery(ex, connectionString);

					throw;
				}
				finally
				{
					RespostaDataHora = DateTime.Now;
					TempoExecucao = RespostaDataHora.Subtract(SolicitacaoDataHora);
				}
			} while (continueExecution);

            // Output parameters come from the command of the final attempt, which is the one whose
            // value is returned.
            foreach (SqlParameter param in Command.Parameters)
            {
                if (param.Direction.HasFlag(ParameterDirection.Output))
                {
                    Parameters[param.ParameterName].Value = param.Value;
                }
            }

			// Example: any non-null result, including DBNull or 0, gives RegistrosAfetados 1; null
			// gives 0.
			RegistrosAfetados = value == null ? 0 : 1;
			
			return value;
        }

		public int ExecuteNonQuery()
		{
			return ExecuteNonQuery(null);
		}

		/// <summary>
		/// Same retry and selection rules as ExecuteReader. Here only a result of zero counts as
		/// "no rows"; the -1 that SqlClient returns for statements that report no count does not.
		/// </summary>
		public int ExecuteNonQuery(bool? changeConnectionIfNoRows)
		{
			SolicitacaoDataHora = DateTime.Now;
			ExecuteType = ExecuteType.NonQuery;
			Exception lastException = null;
			var continueExecution = false;
            changeConnectionIfNoRows = changeConnectionIfNoRows ?? Connection.ChangeConnectionIfNoRows;
            
			var list = new Dictionary<string, ConnectionData>();
			var registrosAfetados = 0;

			do
			{
				try
				{
					var cm = CreateCommand();
					
					// As in ExecuteReader, a connection string already in the list is not executed
					// again, so reaching the same server twice cannot run the statement twice.
					if (list.ContainsKey(ObterConnectionStringSemSenha(cm.Connection.ConnectionString)))
					{
						// The continue jumps to the loop condition, so the value OpenNext returned
						// decides whether another attempt follows.
						continueExecution = Connection.OpenNext(LastError.NotFound);
						continue;
					}

					// The count from this call is kept in the entry's Result and later returned if
					// this entry is the last one.
					var rowsAffected = cm.ExecuteNonQuery();

					list.Add(ObterConnectionStringSemSenha(cm.Connection.ConnectionString), new ConnectionData
					{
						Connection = Connection.SqlConnection,
						ConnectionString = Connection.ConnectionString,
						ConnectionStringIndex = Connection.ConnectionStringIndex,
						Command = cm,
						Result = rowsAffected,
						SwitchingCounter = Connection.SwitchingCounter,
						SwithingErrorCodes = Connection.SwitchingErrorCodes
					});
					
					// Example: 0 rows on server A switches to B; 3 rows on B stops the loop, and
					// the method returns 3.
					continueExecution = changeConnectionIfNoRows.Value && !Connection.InTransaction ? rowsAffected == 0 : false;

					if (continueExecution)
					{
						continueExecution = Connection.OpenNext(LastError.NotFound);
					}
				}
				catch (Exception ex)
				{
					lastException = ex;

					var connectionString = (Connection.SqlConnection != null ?
							Connection.SqlConnection.ConnectionString :
							Connection.ConnectionString);

					RegistrarQuery(ex, connectionString);

					if (!CoreParameters.RetornarUltimoResultadoValido)
					{
						throw ex;
					}

					continueExecution = Connection.OpenNext(LastError.ConnectionFailure);
				}
				finally
				{
					RespostaDataHora = DateTime.Now;
					TempoExecucao = RespostaDataHora.Subtract(SolicitacaoDataHora);
				}
			} while (continueExecution);

			if (list.Count == 0 && lastException != null)
			{
				throw lastException;
			}

			#region Montar retorno

			foreach (var current in list)
			{
				// The last entry in the list is kept; every other entry has its connection passed
				// to Connection.Close.
				if (list.Last().Equals(current))
				{
					Connection.SetConnection(current.Value);
					Command = current.Value.Command;
					registrosAfetados = current.Value.Result; //ExecuteNonQuery retornou um count
					RegistrosAfetados = registrosAfetados;
					SwitchingCounter = current.Value.SwitchingCounter;
					SwithingErrorCodes = current.Value.SwithingErrorCodes;

					foreach (SqlParameter param in Command.Parameters)
					{
						if (param.Direction.HasFlag(ParameterDirection.Output))
						{
							Parameters[param.ParameterName].Value = param.Value;
						}
					}
				}
				else
				{
					Connection.Close(current.Value.Connection);
				}
			}

			#endregion

			return registrosAfetados;
		}

		/// <summary>
		/// Runs the statement through a reader, keeps the first result row as a name-to-value map
		/// and measures changed rows from connection statistics. It uses the same retry, skip and
		/// selection rules as ExecuteNonQuery, and returns null when the kept run produced no row.
		/// </summary>
		public Dictionary<string, object> ExecuteNonReader(bool? changeConnectionIfNoRows = null)
		{
			SolicitacaoDataHora = DateTime.Now;
			ExecuteType = ExecuteType.NonQuery;
			Exception lastException = null;
			var continueExecution = false;
            changeConnectionIfNoRows = changeConnectionIfNoRows ?? Connection.ChangeConnectionIfNoRows;

			var list = new Dictionary<string, ConnectionData>();
			Dictionary<string, object> output = null;

			do
			{
				try
				{
					var cm = CreateCommand();

					// As in ExecuteReader, a connection string already in the list is not executed
					// again, so reaching the same server twice cannot run the statement twice.
					if (list.ContainsKey(ObterConnectionStringSemSenha(cm.Connection.ConnectionString)))
					{
						continueExecution = Connection.OpenNext(LastError.NotFound);
						continue;
					}

					// Takes a statistics snapshot before execution; the difference after execution
					// gives the rows inserted, deleted or updated by this run.
					var iduRows = (int)Connection.RetrieveStatistics().IduRows;

					using (var r = cm.ExecuteReader())
					{
						// Only the first row is read; a row with two columns of the same name
						// makes Add throw, which the catch treats like any other failure.
						if (r.Read())
						{
							output = new Dictionary<string, object>();

							for (var i = 0; i < r.FieldCount; i++)
							{
								output.Add(r.GetName(i), r.GetValue(i));
							}
						}
					}

					// Example: IduRows 120 before and 125 after gives 5 changed rows for this run.
					iduRows = (int)Connection.RetrieveStatistics().IduRows - iduRows;

					list.Add(ObterConnectionStringSemSenha(cm.Connection.ConnectionString), new ConnectionData
					{
						Connection = Connection.SqlConnection,
						ConnectionString = Connection.ConnectionString,
						ConnectionStringIndex = Connection.ConnectionStringIndex,
						Command = cm,
						Result = iduRows,
						SwitchingCounter = Connection.SwitchingCounter,
						SwithingErrorCodes = Connection.SwitchingErrorCodes,
						OutputQuery = output
					});

					// Unlike ExecuteNonQuery, a negative difference also counts as no rows and can
					// trigger switching.
					continueExecution = changeConnectionIfNoRows.Value && !Connection.InTransaction ? iduRows <= 0 : false;

					if (continueExecution)
					{
						continueExecution = Connection.OpenNext(LastError.NotFound);
					}
				}
				catch (Exception ex)
				{
					lastException = ex;

					var connectionString = (Connection.SqlConnection != null ?
							Connection.SqlConnection.ConnectionString :
							Connection.ConnectionString);

					RegistrarQuery(ex, connectionString);

					if (!CoreParameters.RetornarUltimoResultadoValido)
					{
						throw ex;
					}

					continueExecution = Connection.OpenNext(LastError.ConnectionFailure);
				}
				finally
				{
					RespostaDataHora = DateTime.Now;
					TempoExecucao = RespostaDataHora.Subtract(SolicitacaoDataHora);
				}
			} while (continueExecution);

			if (list.Count == 0 && lastException != null)
			{
				throw lastException;
			}

			#region Montar output

			foreach (var current in list)
			{
				if (list.Last().Equals(current))
				{
					Connection.SetConnection(current.Value);
					Command = current.Value.Command;
					RegistrosAfetados = current.Value.Result; //ExecuteNonQuery retornou um count
					SwitchingCounter = current.Value.SwitchingCounter;
					SwithingErrorCodes = current.Value.SwithingErrorCodes;

					// The returned map comes from the kept run, not from whichever attempt ran
					// last in the loop.
					output = current.Value.OutputQuery;

					foreach (SqlParameter param in Command.Parameters)
					{
						if (param.Direction.HasFlag(ParameterDirection.Output))
						{
							Parameters[param.ParameterName].Value = param.Value;
						}
					}
				}
				else
				{
					Connection.Close(current.Value.Connection);
				}
			}

			#endregion

			return output;
		}

		/// <summary>
		/// Runs on the current connection only, with no retry. The adapter's row count is returned
		/// and kept in RegistrosAfetados.
		/// </summary>
		public int Fill(DataTable table, bool fillSchema)
		{
			SolicitacaoDataHora = DateTime.Now;
			ExecuteType = ExecuteType.Fill;
			var rowsAffected = 0;
			
			try
			{
				// Uses only the current connection; a failure is logged and rethrown with no
				// switching.
				var command = CreateCommand();

				using (var adapter = new SqlDataAdapter(command))
				{
                    if (fillSchema)
                    {
                        // FillSchema first gives the table the source's column types and keys
                        // before rows are loaded.
                        adapter.FillSchema(table, SchemaType.Source);
                    }

					rowsAffected = adapter.Fill(table);
				}
				
				RegistrosAfetados = rowsAffected;
				RetornouDados = table.Rows.Count > 0;

				// The previous command is disposed only after a successful fill, and the new one
				// replaces it.
				if (Command != null)
				{
					Command.Dispose();
				}

				Command = command;
			}
			catch (Exception ex)
			{
				var connectionString = (Connection.SqlConnection != null ?
						Connection.SqlConnection.ConnectionString :
						Connection.ConnectionString);

				RegistrarQuery(ex, connectionString);

				throw;
			}
			finally
			{
				RespostaDataHora = DateTime.Now;
				TempoExecucao = RespostaDataHora.Subtract(SolicitacaoDataHora);
			}

			return rowsAffected;
		}

		/// <summary>
		/// A timeout of 0 is replaced with the default bulk copy timeout. RegistrosAfetados is the
		/// number of rows copied, counted by SqlRowsCopied, since a reader from a SELECT reports -1
		/// in RecordsAffected.
		/// </summary>
		public int BulkCopy(SqlBulkCopyOptions copyOptions, string destinationTableName, IDataReader reader, List<SqlBulkCopyColumnMapping> ColumnMappings, int bulkCopyTimeout = 0)
		{
			ExecuteType = ExecuteType.BulkCopy;
			DestinationTableName = destinationTableName;
			long rowsCopied = 0;

			try
			{
				// Uses the current connection and Transaction, with no switching. It does not set
				// the timing properties.
				using (var bc = new SqlBulkCopy(Connection.SqlConnection, copyOptions, Transaction))
				{
					// With NotifyAfter at 1, SqlRowsCopied fires after every row, so rowsCopied
					// holds the running total.
					bc.NotifyAfter = 1;
					bc.SqlRowsCopied += (sender, e) => rowsCopied = e.RowsCopied;

					// Example: the default argument 0 becomes CytatorSqlBulkCopyTimeout; any other
					// value is passed through as given.
					if (bulkCopyTimeout == 0)
					{
						bulkCopyTimeout = CoreParameters.CytatorSqlBulkCopyTimeout;
					}

					bc.BulkCopyTimeout = bulkCopyTimeout;
					bc.DestinationTableName = destinationTableName;

					foreach (var mapping in ColumnMappings)
					{
						bc.ColumnMappings.Add(mapping);
					}

					bc.WriteToServer(reader);


				}
				// The long total is cast to int when stored.
				RegistrosAfetados = (int)rowsCopied;
			}
			catch (Exception ex)
			{
				var eventArgs = new ConnectionEventArgs(Connection.SqlConnection != null ?
											Connection.SqlConnection.ConnectionString :
											Connection.ConnectionString);

				eventArgs.ApplicationName = CoreParameters.NomeAplicacao;
				eventArgs.UserName = CoreParameters.UserName;
				eventArgs.ContextId = CoreParameters.ContextId;

				RegistrarLog(ex, eventArgs);

				throw;
			}

			return RegistrosAfetados;
		}

		public void BulkCopy(SqlBulkCopyOptions copyOptions, string destinationTableName, DataTable table, int bulkCopyTimeout = 0)
		{
			ExecuteType = ExecuteType.BulkCopy;
			DestinationTableName = destinationTableName;

			try
			{
				using (var bc = new SqlBulkCopy(Connection.SqlConnection, copyOptions, Transaction))
				{
					// Here the timeout is passed as given; for SqlBulkCopy, 0 means no time limit.
					bc.BulkCopyTimeout = bulkCopyTimeout;
					bc.DestinationTableName = destinationTableName;

					bc.WriteToServer(table);
				}
				// Every row of the table is counted, whatever the copy options.
				RegistrosAfetados = table.Rows.Count;
			}
			catch (Exception ex)
			{
				var eventArgs = new ConnectionEventArgs(Connection.SqlConnection != null ?
													Connection.SqlConnection.ConnectionString :
													Connection.ConnectionString);

				eventArgs.ApplicationName = CoreParameters.NomeAplicacao;
				eventArgs.UserName = CoreParameters.UserName;
				eventArgs.ContextId = CoreParameters.ContextId;

				RegistrarLog(ex, eventArgs);

				throw;
			}
		}

		/// <summary>
		/// Fills the event args with the application, user and context taken from CoreParameters
		/// and hands them to RegistrarLog.
		/// </summary>
		private void RegistrarQuery(Exception ex, string originalConnectionString)
		{
			var e = new ConnectionEventArgs(originalConnectionString);

			e.ApplicationName = CoreParameters.NomeAplicacao;
			e.UserName = CoreParameters.UserName;
			e.ContextId = CoreParameters.ContextId;

			RegistrarLog(ex, e);
		}

		/// <summary>
		/// Empty in this class; overrides receive each failure here and, with a null exception,
		/// each connection-closed event.
		/// </summary>
		protected virtual void RegistrarLog(Exception ex, ConnectionEventArgs e)
		{
			//A classe derivada pode fazer o log ou registrar LastError
		}

		/// <summary>
		/// Gives the list key used by the execute methods. A null or empty input returns an empty
		/// string.
		/// </summary>
		public string ObterConnectionStringSemSenha(string connectionString)
		{
			if (string.IsNullOrEmpty(connectionString))
			{
				return string.Empty;
			}

			try
			{
				// Parsing through the builder lets the password entry be removed by key, wherever
				// it appears in the string.
				var csb = new SqlConnectionStringBuilder(connectionString);
				csb.Remove("Password");
				return csb.ConnectionString;
			}
			catch{ }

			// A string the builder cannot parse is returned unchanged.
			return connectionString;
		}

        

        /// <summary>
        /// Arguments come from each column's schema name and value. A non-null value becomes a
        /// named parameter, while a null-like value is written into the query text as NULL.
        /// </summary>
        public void SetQueryWithSchema(string query, List<CytatorSqlColumnSchemaValue> columns)
        {
            CommandType = CommandType.Text;

            var minPosition = -1;

            if (columns != null)
            {
                for (int i = 0; i < columns.Count; i++)
                {
                    bool isNull;
                    var param = NormalizeParamArg(columns[i].Value, out isNull);

                    if (isNull)
                    {
                        if (minPosition == -1)
                        {
                            var matchesWhere = new Regex("(?i)[\r\n ]+where[\r\n ]+").Matches(query);
                            // The last WHERE marks the start of the filter; with no WHERE it is
                            // int.MaxValue, so no "=" is ever rewritten. It is computed once, on
                            // the first null value.
                            minPosition = matchesWhere.Count > 0 ? matchesWhere[matchesWhere.Count - 1].Index : int.MaxValue;
                        }

                        // The name must follow a non-identifier character and must not be followed
                        // by an identifier character, so that a name such as "@Id" does not match
                        // inside "@IdOther" and still matches at the end of the text.
                        var matches = new Regex($"[=]?[^a-zA-Z0-9-_]({columns[i].Schema.ParameterName})(?![a-zA-Z0-9-_])").Matches(query);
                        foreach (var match in matches)
                        {
                            // Example: with @a and @b both null, "SET A = @a WHERE B = @b" gives
                            // "= NULL" for A and an IS NULL test for B, since only B lies past the
                            // WHERE.
                            var s = (match as Match).Value;
                            if ((match as Match).Index > minPosition)
                            {
                                s = s.Replace("=", " is ");
                            }

                            s = s.Replace((match as Match).Groups[1].Value, "NULL");
                            // The lookahead keeps a longer name that starts with the same text
                            // from being replaced too.
                            query = Regex.Replace(query, Regex.Escape((match as Match).Value) + "(?![a-zA-Z0-9-_])", s);
                        }
                    }
                    else
                    {
                        // Values are added after normalization, so dates and enums reach the
                        // parameter in their converted form.
                        Parameters.AddWithValue(columns[i].Schema.ParameterName, param);
                    }
                }
            }

            CommandText = query;
        }

        public void SetQuery(string query, params object[] args)
		{
			CommandType = CommandType.Text;
			var mustUsePlaceholder = true;
			// Only an explicit null array skips all processing and keeps the query as given.
			if (args != null)
			{
				var matches = new List<Match>();

				// "?" markers take priority; numbered markers are looked for only when the query
				// has no "?" at all.
				var matchesParams = new Regex(@"=?[ \r\n]*\?").Matches(query);
				Int32 paramsCount = 0;

				if (matchesParams.Count > 0)
				{
					foreach (Match match in matchesParams)
					{
						if (IsParameterOutsideQuote(query, match))
						{
							matches.Add(match);
						}
					}

					// For "?" the required count is the number of markers outside quotes.
					paramsCount = matches.Count();
				}
				else
				{
					// For numbered markers the required count is the highest index plus one.
					// Example: "a = @0 and b = @2" needs three arguments, even though @1 never
					// appears.
					matchesParams = new Regex(@"=?[ \r\n]*@[0-9]+").Matches(query);
					var lastParamIndex = -1;
					foreach (Match match in matchesParams)
					{
						if (IsParameterOutsideQuote(query, match))
						{
							matches.Add(match);
							// Trimming the spaces, line breaks, "=" and "@" around the match
							// leaves only the digits of the index.
							var index = Convert.ToInt32(match.Value.Trim(new char[] { ' ', '@', '=', '\r', '\n' }));
							if (index > lastParamIndex)
								lastParamIndex = index;
							paramsCount = lastParamIndex + 1;

							// The numbered path is used only when at least one marker lies outside
							// quotes; otherwise the "?" path runs with no matches.
							mustUsePlaceholder = false;
						}
					}
				}

				// The message reports the required and given counts in singular or plural form.
				if (paramsCount != args.Length)
				{
					var error = "A query requer ";
					if (paramsCount == 1)
					{
						error += "1 parâmetro";
					}
					else
					{
						error += paramsCount.ToString() + " parâmetros";
					}

					error += " mas ";

					if (args.Length == 1)
					{
						error += "foi informado 1";
					}
					else
					{
						error += "foram informados " + args.Length;
					}

					throw new ArgumentException(error);
				}

				if (mustUsePlaceholder)
				{
					query = SetQueryWithPlaceholder(query, matches, args);
				}
				else
				{
					query = SetQueryWithParameters(query, matches, args);
				}
			}

			CommandText = query;
		}

		/// <summary>
		/// Counts single quotes before the match; an even count means outside a literal. Example:
		/// in "x = 'a?' and y = ?" the first "?" has one quote before it and is skipped, while the
		/// second has two and is kept.
		/// </summary>
		protected bool IsParameterOutsideQuote(string query, Match parameter)
		{
			return query.Substring(0, parameter.Index).Count(s => s.Equals('\'')) % 2 == 0;
		}

		/// <summary>
		/// Rebuilds the query by copying the text between matches. The i-th match is paired with
		/// args[i], which is overwritten with its normalized value.
		/// </summary>
		protected string SetQueryWithPlaceholder(string query, List<Match> matches, params object[] args)
		{
			StringBuilder sb = new StringBuilder();

			Int32 lastIndex = 0;
			var minPosition = -1;
			var isNull = false;

			for (int i = 0; i < matches.Count; i++)
			{
				Match match = matches[i];
				// Copies the text between the previous match and this one unchanged.
				if (match.Index > lastIndex)
				{
					sb.Append(query.Substring(lastIndex, match.Index - lastIndex));
				}

				// The normalized value is written back into args, so the caller's array sees
				// converted values.
				args[i] = NormalizeParamArg(args[i], out isNull);

				if (isNull)
				{
					if (minPosition == -1)
					{
						var matchesWhere = new Regex("(?i)[\r\n ]+where[\r\n ]+").Matches(query);
						minPosition = matchesWhere.Count > 0 ? matchesWhere[matchesWhere.Count - 1].Index : int.MaxValue;
					}

					var s = match.Value;
					// As in SetQueryWithSchema, only a match after the last WHERE turns "=" into "
					// is ".
					if (match.Index > minPosition)
					{
						s = s.Replace("=", " is ");
					}
					

					sb.Append(s.Replace("?", "NULL"));
				}
				else
				{
					// Each kept "?" becomes @i for its position, so a NULL earlier in the list
					// leaves a gap in the numbering.
					var placeholder = string.Format("@{0}", i);
					sb.Append(match.Value.Replace("?", placeholder));
					Parameters.AddWithValue(placeholder, args[i]);
				}

				//Atualizando cursor de query
				lastIndex = match.Index + match.Value.Length;
			}

			// Appends whatever follows the last match.
			if (query.Length > lastIndex)
			{
				sb.Append(query.Substring(lastIndex, query.Length - lastIndex));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Maps values to what the query layer expects, and flags the ones that must be written as
		/// NULL.
		/// </summary>
		private object NormalizeParamArg(object arg, out bool isNull)
		{
			isNull = false;
			if (arg == null)
			{
				isNull = true;
			}
			else if (arg is DateTime)
			{
				// DateTime.MinValue and MaxValue count as no value and become NULL.
				if (((DateTime)arg) == DateTime.MinValue || ((DateTime)arg) == DateTime.MaxValue)
				{
					isNull = true;
				}
				else
				{
					// Other dates are converted with SmartDate.ConvertToLocalTime using the
					// default client time zone info.
					arg = SmartDate.ConvertToLocalTime(SmartDate.DefaultTimeZoneClientInfo, ((DateTime)arg));
				}
			}
			else if (arg is ShortGuid)
			{
				// A ShortGuid becomes a Guid first, so an empty one is treated like Guid.Empty.
				arg = ((ShortGuid)arg).ToGuid();
				if (((Guid)arg).Equals(Guid.Empty))
				{
					isNull = true;
				}
			}
			else if (arg is Guid)
			{
				if (((Guid)arg).Equals(Guid.Empty))
				{
					isNull = true;
				}
			}
			else if (arg is Enum)
			{
				// Enums are replaced by their GetKey() result, not by their numeric value.
				arg = ((Enum)arg).GetKey();
			}

			return arg;
		}

		protected string SetQueryWithParameters(string query, List<Match> matches, params object[] args)
		{
			var isNull = false;
			var minPosition = -1;
			
			for (int i = 0; i < args.Length; i++)
			{
				args[i] = NormalizeParamArg(args[i], out isNull);

				var paramName = "@" + i.ToString();

				if (isNull)
				{
					if (minPosition == -1)
					{
						var matchesWhere = new Regex("(?i)[\r\n ]+where[\r\n ]+").Matches(query);
						minPosition = matchesWhere.Count > 0 ? matchesWhere[matchesWhere.Count - 1].Index : int.MaxValue;
					}


					foreach (Match match in matches)
					{
						// One argument can match several markers, since the same @i may appear
						// more than once.
						if (match.Value.EndsWith(paramName))
						{
							var s = match.Value;
							if (match.Index > minPosition)
							{
								s = s.Replace("=", " is ");
							}


							s = s.Replace(paramName, "NULL");
							// The (?![0-9]) lookahead stops "@1" from also replacing the start of
							// "@10".
							query = Regex.Replace(query, Regex.Escape(match.Value) + "(?![0-9])", s);
						}
					}
				}
				else
				{
					Parameters.AddWithValue(paramName, args[i]);
				}
			}
			return query;
		}
		
		#endregion

		#region IDisposable

		/// <summary>
		/// Standard dispose pattern; only the command is released here, while the connection and
		/// reader are left to their owners.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Managed objects are touched only when disposing is true; the finalizer path just marks
		/// the instance as disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (_isDisposed)
			{
				return;
			}

			if (disposing)
			{
				// Dispose dos objetos .Net

				if (Command != null)
				{
					Command.Dispose();
				}
			}

			_isDisposed = true;
		}

		~CytatorSqlCommandBase()
		{
			Dispose(false);
		}

		#endregion
		
		/// <summary>
		/// Builds a readable DECLARE/EXEC/SELECT script for tracing a stored procedure call; it is
		/// never executed by this class.
		/// </summary>
		protected string GetProcedureExecutionQuery()
		{
			var declare = new StringBuilder();
			declare.AppendLine("DECLARE" + "\t" + "@return_value int");
			// The procedure name is placed under [dbo] and inside brackets, whatever CommandText
			// holds.
			declare.AppendLine("EXEC" + "\t" + "@return_value = [dbo].[" + CommandText + "]");

			for (int i = 0; i < Parameters.Count; i++)
			{
				// Example: parameters @Id = 5 and @Nome = 'x' give the lines "@Id = 5," and "@Nome
				// = 'x',", and the comma of the last one is removed below.
				declare.AppendLine($"{Parameters[i].ParameterName} = {FormatarParametro(Parameters[i])},");
			}

			if (Parameters.Count > 0)
			{
				// Removes the trailing comma of the last parameter line. Each line ends with ","
				// followed by the platform's newline, so the comma sits just before it.
				declare = declare.Remove(declare.Length - Environment.NewLine.Length - 1, 1);
			}

			declare.AppendLine("SELECT" + "\t" + "'Return Value' = @return_value");

			return declare.ToString();
		}

		/// <summary>
		/// Builds an sp_executesql script for tracing parameterized text by filling the three
		/// placeholders of QUERY_EXECUTION_TEMPLATE.
		/// </summary>
		protected string GetTextExecutionQuery()
		{
			var sb = new StringBuilder(QUERY_EXECUTION_TEMPLATE);
			var sbDeclarations = new StringBuilder();
			var sbValues = new StringBuilder();

			for (int i = 0; i < Parameters.Count; i++)
			{
				// Types come from the SqlDbType name, such as INT or DATETIME. Any name containing
				// VARCHAR, which also matches NVARCHAR, gets (MAX), since no length is known here.
				var type = Parameters[i].SqlDbType.ToString().ToUpper();
				if (type.Contains("VARCHAR"))
				{
					type += "(MAX)";
				}

				
				sbDeclarations.Append($"{Parameters[i].ParameterName} {type}, ");
				
				sbValues.AppendLine(string.Format("{0}={1},", Parameters[i].ParameterName, FormatarParametro(Parameters[i])));
			}

			// Drops the trailing ", " and the last comma. LogarQueryNoConsole calls this only when
			// Parameters has entries, which these removals rely on.
			sbDeclarations.Remove(sbDeclarations.Length - 2, 2);
			sbValues.Remove(sbValues.Length - Environment.NewLine.Length - 1, 1);


			// Single quotes are doubled because the query is placed inside an N'...' literal.
			sb.Replace("{QUERY}", CommandText.Replace("'", "''"));
			sb.Replace("{PARAMS_DECLARATIONS}", sbDeclarations.ToString());
			sb.Replace("{PARAMS}", sbValues.ToString());
			return sb.ToString();
		}


		/// <summary>
		/// Turns a parameter value into T-SQL literal text for the trace scripts.
		/// </summary>
		public string FormatarParametro(SqlParameter parameter)
		{
			if (parameter.Value == null || parameter.Value == DBNull.Value)
			{
				return "NULL";
			}

			var objValue = parameter.Value;
			var queryFormatada = string.Empty;

			if (objValue is string)
			{
				// Quotes inside strings are doubled. Example: O'Neil becomes 'O''Neil'.
				queryFormatada = string.Format("'{0}'", ((string)objValue).Replace("'", "''"));
			}
			else if (objValue is DateTime)
			{
				var dtv = (DateTime)objValue;
				if (dtv == DateTime.MinValue || dtv == DateTime.MaxValue)
				{
					queryFormatada = "NULL";
				}
				else
				{
					// Dates use a fixed pattern with milliseconds, which does not depend on the
					// current culture.
					queryFormatada = string.Format("'{0}'", ((DateTime)objValue).ToString("yyyy-MM-ddTHH:mm:ss.fff"));
				}
            }
			else if (objValue is bool)
			{
				queryFormatada = ((bool)objValue) ? "1" : "0";
			}
			else if (objValue is byte[])
			{
				// BitConverter gives dash-separated hex pairs, which are passed through RemoveMask
				// before the 0x prefix is added.
				queryFormatada = string.Format("0x{0}", BitConverter.ToString((byte[])objValue).RemoveMask());
			}
			else if (objValue is Guid)
			{
				if(((Guid)objValue).Equals(Guid.Empty))
				{
					queryFormatada = "NULL";
				}
				else
				{
					queryFormatada = $"'{objValue.ToString()}'";
				}				
			}
			else if (objValue is IFormattable)
			{
				var ci = CultureInfo.CreateSpecificCulture("en-US");
				// Numbers are formatted with en-US so that 1234.5 stays 1234.5 instead of using a
				// comma as the decimal separator.
				queryFormatada = string.Format("{0}", ((IFormattable)objValue).ToString(null, ci));
			}
			else
			{
				queryFormatada = string.Format("'{0}'", objValue.ToString());
			}

			return queryFormatada;
		}

		/// <summary>
		/// Holds the placeholders {QUERY}, {PARAMS_DECLARATIONS} and {PARAMS}, which
		/// GetTextExecutionQuery fills.
		/// </summary>
		private static string QUERY_EXECUTION_TEMPLATE = @"EXEC sp_executeSql
N'{QUERY}',
N'{PARAMS_DECLARATIONS}',
{PARAMS}";

		/// <summary>
		/// Returns the first object name after FROM, INSERT INTO, UPDATE or DROP TABLE. Example:
		/// "select * from [dbo].[T1] where x = 1" gives "[dbo].[T1]". It returns an empty string
		/// when nothing matches or when the regex throws, for example on a null query.
		/// </summary>
		public string ObterObjetoNome(string query)
		{
			try
			{
				var match = System.Text.RegularExpressions.Regex.Match(query, @"(?i)(?:\sfrom|\binsert\s+into|\bupdate|\bdrop\s+table)\s+([\[\]a-zA-Z0-9\._-]+)");

				if (match.Groups.Count > 1)
				{
					return match.Groups[1].ToString();
				}
			}
			catch{}
			
			return string.Empty;
		}

		/// <summary>
		/// Forwards the connection's closed event to RegistrarLog with a null exception.
		/// </summary>
		private void _connection_ConnectionClosed(object sender, ConnectionEventArgs e)
		{
			RegistrarLog(null, e);
		}
	}
}
