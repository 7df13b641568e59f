/*
 * Wraps an ADO.NET SqlConnection with a list of alternative connection strings, so that a failed
 * open falls over to the next one. Opening starts at the marked entry of ConnectionStrings, probes
 * each candidate with ConnectionWatchDog and opens it. On failure it moves on, counting each
 * switch and appending the reason code to SwitchingErrorCodes, and the public path throws only
 * when the whole loop fails. CreateCommand and the BeginTransaction overloads open the connection
 * lazily, and new commands join a live transaction. Failed attempts are written to SqlLog unless
 * logging is disabled, and Dispose rolls back, closes the current connection and raises
 * OnConnectionClosed with its statistics.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using CoreLibrary.CytatorSqlLog;
using Csla;
using Otimiza;

namespace CoreLibrary
{
    [Serializable]
    public class CytatorSqlConnection : IDisposable
    {
        /// <summary>
        /// Initializers run before any constructor body, and every constructor assigns LogQuery, so
        /// this default is always overwritten; ChangeConnectionIfNoRows keeps its configured
        /// default except in the array overload that takes it explicitly.
        /// </summary>
        public LogQueryType LogQuery { get; set; } = CoreParameters.RegistrarLogSql;
        public bool ChangeConnectionIfNoRows { get; set; } = CoreParameters.AlterarConexaoQuandoRegistroNaoAfetado;
        /// <summary>
        /// The index and string of the candidate last tried are updated on every attempt, even a
        /// failing one.
        /// </summary>
        public int ConnectionStringIndex { get; protected set; }
        public ConnectionStringCollection ConnectionStrings { get; protected set; } = new ConnectionStringCollection();
        public SqlConnection SqlConnection { get; protected set; }
        public bool IsOpen { get; protected set; }
        public DateTime SolicitacaoDataHora { get; protected set; } = DateTime.Now;
        public string ConnectionString { get; protected set; } = string.Empty;

        public bool IsInternal { get; internal set; } = false;

        /// <summary>
        /// Every SqlConnection successfully opened by this instance, with the string and index it
        /// used; entries leave only through Close(SqlConnection). The field is excluded from
        /// serialization.
        /// </summary>
        [NonSerialized]
        private List<ConnectionData> _internalConnectionList = new List<ConnectionData>();

        /// <summary>
        /// Identificador único da conexão
        /// </summary>
        public Guid ConnectionId { get; protected set; } = Guid.NewGuid();
        public SqlTransaction SqlTransaction { get; protected set; }

        /// <summary>
        /// Indica se a conexão está iniciada alguma transação
        /// </summary>
        public bool InTransaction
        {
            // SqlTransaction.Connection becomes null after a commit or rollback, so a finished
            // transaction still stored in the property counts as not being in a transaction.
            get { return SqlTransaction != null && SqlTransaction.Connection != null; }
        }

        /// <summary>
        /// Contador de chaveamentos de conexão em caso de problemas
        /// </summary>
        public byte SwitchingCounter { get; protected set; } = 0;
        /// <summary>
        /// Reason codes are appended as digits with no separator, one per switch and in order; read
        /// them together with SwitchingCounter.
        /// </summary>
        public string SwitchingErrorCodes { get; protected set; } = string.Empty;

        public CytatorSqlConnection(string connectionString) : this(connectionString, CoreParameters.RegistrarLogSql) { }

        [Obsolete("Método obsoleto. Usar o construtor CytatorSqlConnection(string, LogQueryType)")]
        public CytatorSqlConnection(string connectionString, bool logQuery) : this(connectionString, logQuery ? CoreParameters.RegistrarLogSql : LogQueryType.LogDisabled) { }
        /// <summary>
        /// ChangeConnectionIfNoRows keeps its configured default here, because only the array
        /// overload with three arguments sets it.
        /// </summary>
        public CytatorSqlConnection(string connectionString, LogQueryType logQuery)
        {
            ConnectionStrings.Add(connectionString);
            LogQuery = logQuery;
        }

        /// <summary>
        /// Cria uma nova instancia de conexão através de um agrupamento de várias connectionStrings, para haver redundância
        /// </summary>
        /// <param name="connectionStrings"></param>
        public CytatorSqlConnection(string[] connectionStrings) : this(connectionStrings, CoreParameters.RegistrarLogSql) { }

        [Obsolete("Método obsoleto. Usar o construtor CytatorSqlConnection(string[], LogQueryType)")]
        public CytatorSqlConnection(string[] connectionStrings, bool logQuery) : this(connectionStrings, logQuery ? CoreParameters.RegistrarLogSql : LogQueryType.LogDisabled) { }
        public CytatorSqlConnection(string[] connectionStrings, LogQueryType logQuery) : this(connectionStrings, logQuery, CoreParameters.AlterarConexaoQuandoRegistroNaoAfetado) { }
        public CytatorSqlConnection(string[] connectionStrings, LogQueryType logQuery, bool changeConnectionIfNoRows)
        {
            ConnectionStrings.AddRange(connectionStrings);
            LogQuery = logQuery;
            ChangeConnectionIfNoRows = changeConnectionIfNoRows;
        }

        public event ConnectionClosedEventHandler OnConnectionClosed;

        /// <summary>
        /// Abre a conexão
        /// </summary>
        /// <returns></returns>
        public bool Open()
        {
            bool opened = false;

            try
            {
                // Passing true resets the starting point and makes a total failure throw; that
                // exception, like any other from the attempt, is wrapped again here in a
                // DatabaseConnectionException built from the last tried ConnectionString.
                opened = Open(true);
            }
            catch (Exception ex)
            {
                throw new DatabaseConnectionException(new SqlConnectionStringBuilder(this.ConnectionString), ex);
            }

            return opened;
        }

        /// <summary>
        /// Retorna as estatísticas da conexão aberta
        /// </summary>
        /// <returns></returns>
        public SqlConnectionStatistics RetrieveStatistics()
        {
            // Copies the provider's statistics dictionary into a new Hashtable, so the snapshot
            // does not depend on the live connection; SqlConnection must already exist.
            return new SqlConnectionStatistics(new Hashtable(SqlConnection.RetrieveStatistics()));
        }

        internal bool Open(bool markStartConnection, bool checkWatchDog = true)
        {
            bool tryNext = false;
            bool sucess = false;
            // Sinaliza a string de conexão a ser tentada
            if (markStartConnection)
            {
                ConnectionStrings.MarkStartConnection();
            }

            do
            {
                // Tenta abrir a conexão mais uma vez
                tryNext = false;

                // InternalOpenConnection returns false instead of throwing, for both watchdog
                // failures and open exceptions, which is what lets this loop try the next string.
                if (!InternalOpenConnection(checkWatchDog))
                {
                    // Se não conectar, busca a próxima conexão
                    tryNext = ConnectionStrings.MoveNext();

                    if (tryNext)
                    {
                        // Atualiza variáveis internas informando chaveamento
                        SwitchingErrorCodes = SwitchingErrorCodes + ((int)LastError.NoConnection).ToString();
                        // With three strings where the first two fail, the loop runs three times,
                        // SwitchingCounter ends at 2 and the NoConnection code is appended twice.
                        SwitchingCounter++;
                    }

                }
                else
                {
                    // Conexão ok
                    sucess = true;
                }

            } while (tryNext);

            // With markStartConnection false, as on the OpenNext path, a total failure sets IsOpen
            // to false and returns false instead of throwing.
            if (!sucess && markStartConnection)
            {
                throw new DatabaseConnectionException(ErrorCoreLibrary.DatabaseConnectionException);
            }
            else
            {
                IsOpen = sucess;
            } 
            return IsOpen;
        }

        internal void MarkStartConnection()
        {
            ConnectionStrings.MarkStartConnection();
        }

        internal bool OpenNext()
        {
            return OpenNext(LastError.None);
        }

        /// <summary>
        /// Moves past the current string before opening, so the entry that just failed is not
        /// retried. The given reason is recorded only for this first switch, and any further
        /// switches inside Open record NoConnection.
        /// </summary>
        internal bool OpenNext(LastError lastError)
        {
            // Tenta a próxima string de conexão
            if (!ConnectionStrings.MoveNext())
                return false;

            // Caso consiga, chaveia a conexão
            SwitchingErrorCodes = SwitchingErrorCodes + ((int)lastError).ToString();
            SwitchingCounter++;
            // Passing false keeps the cursor where MoveNext left it and turns exhaustion into a
            // false result rather than an exception.
            if (!Open(markStartConnection: false))
                return false;

            return true;
        }

        /// <summary>
        /// Cria um comando a partir da atual conexão
        /// </summary>
        /// <returns></returns>
        public CytatorSqlCommand CreateCommand()
        {
            // Abre a conexão caso necessário.
            if (!IsOpen)
                Open();

            // An open transaction is attached to each new command, so commands created during a
            // transaction join it; a committed or rolled back one is not.
            CytatorSqlCommand cmd = new CytatorSqlCommand(this);
            if (InTransaction)
                cmd.Transaction = SqlTransaction;

            return cmd;
        }

        /// <summary>
        /// The string and index are stored before any check, so a failure log and the error thrown
        /// by Open() refer to the candidate that was just tried.
        /// </summary>
        protected bool InternalOpenConnection(bool checkWatchDog = true)
        {
            // Busca a connectionString armazenada
            ConnectionString = ConnectionStrings.GetConnectionString();
            ConnectionStringIndex = ConnectionStrings.SelectedIndex;
            
            // When checkWatchDog is true, the server is probed first; a failed probe is logged and
            // treated like a failed open, without creating a SqlConnection.
            if (checkWatchDog && !ConnectionWatchDog.CheckConnectionString(ConnectionString, out Exception exc))
            {
                this.RegistrarLogFalha(exc);
                return false;
            }

            SqlConnection = new SqlConnection(ConnectionString);
            // Enabled so that RetrieveStatistics, and with it the closed event in Dispose, has
            // figures to report.
            SqlConnection.StatisticsEnabled = true;

            try
            {
                // Abre a conexão
                SqlConnection.Open();
                // Only successfully opened connections are tracked, which is what SetConnection
                // and Close rely on.
                _internalConnectionList.Add(new ConnectionData() { Connection = SqlConnection, ConnectionString = this.ConnectionString, ConnectionStringIndex = this.ConnectionStringIndex });
                
            }
            catch (Exception ex)
            {
                // The failed connection is closed and disposed before the next candidate is tried;
                // the exception is logged and not rethrown.
                SqlConnection.Close();
                SqlConnection.Dispose();
                this.RegistrarLogFalha(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fills the event args with the application name, user and context id from CoreParameters,
        /// so overrides can change either the gathering step or the writing step.
        /// </summary>
        protected virtual void RegistrarLogFalha(Exception ex)
        {
            ConnectionEventArgs connectionArgs = new ConnectionEventArgs(this.ConnectionString);
            connectionArgs.ApplicationName = CoreParameters.NomeAplicacao;
            connectionArgs.UserName = CoreParameters.UserName;
            connectionArgs.ContextId = CoreParameters.ContextId;

            this.RegistrarLogFalha(ex, connectionArgs);
        }

        protected virtual void RegistrarLogFalha(Exception ex, ConnectionEventArgs e)
        {
            // Only LogDisabled suppresses connection-failure logs; LogAllQueries and LogByRule
            // both write them.
            if (this.LogQuery == LogQueryType.LogDisabled)
                return;

            var sqlLog = CytatorSqlLog.SqlLog.New(null);
            // The password is stripped before the connection string is stored in the log.
            sqlLog.ConnectionString = SqlLog.RemovePassword(e.ConnectionString);
            sqlLog.ComandoTipo = "Connection";

            sqlLog.ComandoSql = string.Empty;
            sqlLog.ComandoParametros = string.Empty;
            sqlLog.ComandoDeConsulta = string.Empty;

            sqlLog.SolicitacaoDataHora = this.SolicitacaoDataHora;
            sqlLog.RespostaDataHora = DateTime.Now;
            // Measured in seconds from SolicitacaoDataHora, which is set when this object is
            // created, so a later attempt's figure also covers earlier attempts: an object created
            // 7.5 seconds before the failure gives 7.5.
            sqlLog.TempoProcessamento = sqlLog.RespostaDataHora.Subtract(sqlLog.SolicitacaoDataHora).TotalSeconds;

            sqlLog.NumeroRegistrosAfetados = 0;
            sqlLog.RetornouDados = false;

            sqlLog.NomeAplicacao = e.ApplicationName;
            sqlLog.LoginUsuarioLogado = e.UserName;
            sqlLog.WebServiceLogId = e.ContextId;

            // Within this class a null exception can only come from the watchdog path; the message
            // then cites the ConnectTimeout of the string, so a timeout of 15 gives "O servidor
            // não respondeu em 15s".
            if (ex != null)
            {
                sqlLog.PilhaExecucao = ex.Message;
            }
            else if (!string.IsNullOrEmpty(e.ConnectionString))
            {
                SqlConnectionStringBuilder sqlConnectionstringBuilder = new SqlConnectionStringBuilder(e.ConnectionString);
                sqlLog.PilhaExecucao = string.Format("O servidor não respondeu em {0}s", sqlConnectionstringBuilder.ConnectTimeout);
            }

            sqlLog.Transacional = this.InTransaction;
            sqlLog.ConnectionId = this.ConnectionId;

            sqlLog.ServidorNome = Environment.MachineName;

            sqlLog.NumeroChaveamentos = this.SwitchingCounter;
            sqlLog.ChaveamentosMotivosCodigos = this.SwitchingErrorCodes;

            // Exceptions from Save are swallowed, so a failing log write does not change the
            // outcome of the connection attempt.
            if (sqlLog.IsSavable)
            {
                try
                {
                    sqlLog.Save();
                }
                catch
                {
                    // Ignora exceções na hora de registrar o log padrão.
                }
            }
        }
        /// <summary>
        /// Abre a conexão com uma nova transação
        /// </summary>
        /// <returns></returns>
        public SqlTransaction BeginTransaction()
        {
            // Abre a conexão caso necessário.
            if (!IsOpen)
                Open();

            // The transaction is kept in SqlTransaction so that CreateCommand attaches it to later
            // commands; beginning another one replaces the stored reference.
            SqlTransaction = SqlConnection.BeginTransaction();
            return SqlTransaction;
        }

        public SqlTransaction BeginTransaction(string transactionName)
        {
            if (!IsOpen)
                Open();

            SqlTransaction = SqlConnection.BeginTransaction(transactionName);
            return SqlTransaction;
        }

        public SqlTransaction BeginTransaction(IsolationLevel isolationLevel, string transactionName)
        {
            if (!IsOpen)
                Open();

            SqlTransaction = SqlConnection.BeginTransaction(isolationLevel, transactionName);
            return SqlTransaction;
        }

        public SqlTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            if (!IsOpen)
                Open();

            SqlTransaction = SqlConnection.BeginTransaction(isolationLevel);
            return SqlTransaction;
        }

        /// <summary>
        /// Confirma a transação
        /// </summary>
        public void CommitTransaction()
        {
            // Commit does not clear the property, but InTransaction turns false afterwards because
            // the transaction's Connection becomes null.
            if (SqlTransaction != null)
                SqlTransaction.Commit();
        }

        /// <summary>
        /// Cancela a transação
        /// </summary>
        public void RollbackTransaction()
        {
            // The Connection check skips transactions already committed or rolled back, for which
            // Rollback would throw; this is what lets Dispose call it unconditionally.
            if (SqlTransaction != null && SqlTransaction.Connection != null)
                SqlTransaction.Rollback();
        }

        /// <summary>
        /// Muda a catalog da conexão
        /// </summary>
        /// <param name="database"></param>
        public void ChangeDatabase(string database)
        {
            // Acts on the current SqlConnection only; other tracked connections keep their own
            // database.
            SqlConnection.ChangeDatabase(database);
        }

        /// <summary>
        /// Fecha a conexão
        /// </summary>
        internal void Close(SqlConnection connection)
        {
            // Remove a conexão da lista de conexões abertas
            ConnectionData data = _internalConnectionList.FirstOrDefault(s => s.Connection == connection);
            // Any connection can be passed, tracked or not, and it is closed and disposed either
            // way; IsOpen changes only when it is the current connection.
            if (data != null)
                _internalConnectionList.Remove(data);
            
            //Fecha a conexão
            connection.Close();
            connection.Dispose();

            // Muda o indicador de estado da conexão
            if (connection == SqlConnection)
                IsOpen = false;
        }

        /// <summary>
        /// Makes a previously opened connection current again and moves the ConnectionStrings
        /// cursor to its string; IsOpen is left as it is.
        /// </summary>
        internal void SetConnection(ConnectionData connectionData)
        {
            SqlConnection = connectionData.Connection;

            ConnectionString = connectionData.ConnectionString;
            ConnectionStringIndex = connectionData.ConnectionStringIndex;
            ConnectionStrings.SetCurrent(ConnectionString);
        }
#region Dispose pattern / Garbage collect
        private bool _isDisposed = false;
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                // The rollback comes first, while the connection can still reach the server. Only
                // the current connection is closed here, and its string and statistics are
                // captured after Close but before Dispose, since the event needs both.
                if (disposing)
                {
                    // Realiza o rollback da transação pra evitar o bloqueio no caso da conexão para de funcionar
                    this.RollbackTransaction();
                    
                    if (SqlConnection != null)
                    {
                        // Fecha a conexão antes do Dispose
                        SqlConnection.Close();

                        // Armazena a connectionString antes de dar o dispose
                        String connectionString = SqlConnection.ConnectionString;

                        // Armazena as estatísticas antes do dispose
                        SqlConnectionStatistics statistics = RetrieveStatistics();

                        SqlConnection.Dispose();

                        // Dispara evento de conexão fechada com as estatísticas
                        ConnectionEventArgs e = new ConnectionEventArgs(connectionString, statistics);
                        e.ApplicationName = CoreParameters.NomeAplicacao;
                        e.UserName = CoreParameters.UserName;
                        e.ContextId = CoreParameters.ContextId;

                        // Handlers receive the final statistics of a connection that is already
                        // disposed; nothing is raised when no SqlConnection was ever created.
                        OnConnectionClosed?.Invoke(this, e);

                    }
                }
            }

            // Set on both paths; the finalizer passes false, which skips all managed cleanup and
            // the closed event.
            _isDisposed = true;
        }

        ~CytatorSqlConnection()
        {
            Dispose(false);
        }
#endregion
    }
}
