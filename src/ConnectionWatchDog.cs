using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Timers;

namespace CoreLibrary
{
    /// <summary>
    /// Classe que implementa o monitoramento das conexoes
    /// </summary>
    public static class ConnectionWatchDog
    {
        /// <summary>
        /// Timer que dispara o evento elapsed de tempo em tempo
        /// </summary>
        private static Timer _timer = null;

        /// <summary>
        /// Objeto de controle de lock para evitar duplicidade de acesso
        /// </summary>
        private static Object _timerLock = new Object();

        /// <summary>
        /// Lista de conexoes a serem monitoradas; concurrent, since callers read it without the lock
        /// while the timer thread and other callers run.
        /// </summary>
        private static ConcurrentDictionary<string, ConnectionInitialCatalog> _connectionStringList = new ConcurrentDictionary<string, ConnectionInitialCatalog>();

        /// <summary>
        /// Keyed by the connection string with the initial catalog blanked and a 5 second timeout,
        /// so every database on one server shares a single ConnectionInstance and is probed by one
        /// connection.
        /// </summary>
        private static ConcurrentDictionary<string, ConnectionInstance> _connectionInstanceMonitorList = new ConcurrentDictionary<string, ConnectionInstance>();

        /// <summary>
        /// Metodo que verifica se a conexao atual esta disponivel
        /// </summary>
        /// <param name="connectionString">ConnectionString a ser verificada</param>
        /// <param name="ex">Retorno de erro</param>
        /// <returns>Retorna se a conexao esta disponivel para acesso</returns>
        public static bool CheckConnectionString(string connectionString, out Exception ex)
        {
            // Null stays the result whenever the watchdog is disabled or the connection is
            // reported available.
            ex = null;

            // Verificar se o ConnectionWatchDog esta habilitado
            if (!CoreParameters.CytatorSqlInstanceWatchDog)
            {
                // With the watchdog disabled every connection is reported available and nothing is
                // registered or monitored.
                return true;
            }

            // Se a conexao nao esta na lista, adiciona a conexao na lista;
            if (!_connectionStringList.Keys.Contains(connectionString))
            {
                lock (_connectionStringList)
                {
                    // Checked again under the lock because another thread may have added the same
                    // key between the unlocked check and the lock.
                    if (!_connectionStringList.Keys.Contains(connectionString))
                    {
                        // Adiciona a conexao na lista
                        SqlConnectionStringBuilder scsb = new SqlConnectionStringBuilder(connectionString);

                        ConnectionInitialCatalog cic = new ConnectionInitialCatalog();
                        cic.InitialCatalog = scsb.InitialCatalog;
                        cic.ConnectionString = connectionString;
                        cic.Status = ConnectionInstanceStatus.ONLINE;

                        // The probe string differs from the caller's: a short timeout keeps a dead
                        // server from stalling the whole monitoring pass.
                        scsb.ConnectTimeout = 5;
                        // Blanking the catalog makes every database on the same server map to one
                        // monitor key, for example two strings differing only in Initial Catalog
                        // give one probe.
                        scsb.InitialCatalog = string.Empty;

                        string connectionInstanceMonitor = scsb.ToString();

                        // Added to the list before the instance is linked; until the link on the
                        // next lines is set, Available reports true because ConnectionInstance is
                        // still null.
                        _connectionStringList.TryAdd(connectionString, cic);

                        if (!_connectionInstanceMonitorList.Keys.Contains(connectionInstanceMonitor))
                        {
                            lock (_connectionInstanceMonitorList)
                            {
                                if (!_connectionInstanceMonitorList.Keys.Contains(connectionInstanceMonitor))
                                {
                                    ConnectionInstance ci = new ConnectionInstance();
                                    ci.Available = true;
                                    ci.ConnectionInstanceMonitor = connectionInstanceMonitor;
                                    ci.LastError = null;
                                    _connectionInstanceMonitorList.TryAdd(connectionInstanceMonitor, ci);
                                }
                            }
                        }

                        cic.ConnectionInstance = _connectionInstanceMonitorList[connectionInstanceMonitor];

                        // A string without an initial catalog only follows server reachability; it
                        // never enters the sys.databases state query.
                        if (!string.IsNullOrEmpty(cic.InitialCatalog))
                        {
                            // Locked because the timer pass copies this list while it runs.
                            lock (cic.ConnectionInstance.InitialCatalogList)
                                cic.ConnectionInstance.InitialCatalogList.Add(cic);
                        }
                    }
                }
            }

            // Se o timer nao foi inicializado, cria o componente timer
            if (_timer == null)
            {
                lock (_timerLock)
                {
                    if (_timer == null)
                    {
                        // The interval comes from configuration; the timer is created once on
                        // first use and never stopped here.
                        _timer = new Timer(CoreParameters.CytatorSqlConnectionWatchDog);
                        _timer.Elapsed += _timer_Elapsed;
                        _timer.Enabled = true;
                    }
                }
            }

            // Captura a referencia da conexao na lista
            ConnectionInitialCatalog connectionInfo = _connectionStringList[connectionString];

            // Recupera a atualizacao do ultimo erro de conexao
            ex = connectionInfo.LastError;

            // Retorna se a conexao esta disponivel
            return connectionInfo.Available;

        }

        /// <summary>
        /// Metodo que testa a disponibilidade da conexao
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Leaves the timer enabled, so the handler keeps firing and returns early until the
            // watchdog is turned on again.
            if (!CoreParameters.CytatorSqlInstanceWatchDog)
            {
                return;
            }

            // Desabilitar o timer, para evitar o timer_elapsed para o proximo intervalo
            _timer.Enabled = false;

            // Disabling the timer above keeps a slow pass from overlapping the next tick; the
            // outer catch guarantees it is always re-enabled at the end.
            try
            {
                // Percorre todas as conexoes que devem ser monitoradas e testa a disponibilidade
                for (int i = 0; i < _connectionInstanceMonitorList.Values.Count; i++)
                {
                    // Each Values call is a snapshot of the concurrent dictionary, so an instance
                    // added by another thread during the pass does not break enumeration.
                    ConnectionInstance ci = _connectionInstanceMonitorList.Values.ElementAt(i);

                    try
                    {
                        // Conecta na instancia do SQL Server
                        using (CytatorSqlConnection connection = new CytatorSqlConnection(ci.ConnectionInstanceMonitor, LogQueryType.LogDisabled))
                        {
                            // A failed open lands in the catch below, which marks the whole
                            // instance and all its databases as unavailable.
                            connection.Open(true, false);

                            // Marca a instancia como disponivel
                            ci.Available = true;
                            ci.LastError = null;

                            // Verifica se o monitoramento do initial catalog esta habilitado
                            if (CoreParameters.CytatorSqlInitialCatalogStateWatchDog && ci.InitialCatalogList.Count > 0)
                            {
                                // A copy taken under the lock, since another thread may register a
                                // database of this server during the pass.
                                ConnectionInitialCatalog[] catalogs;
                                lock (ci.InitialCatalogList)
                                    catalogs = ci.InitialCatalogList.ToArray();

                                // Gera uma string para mockar o array de parametros
                                string[] paramMock = new string[catalogs.Length];

                                // Preenche com ? o array de mock
                                for (int p = 0; p < paramMock.Length; p++)
                                {
                                    // One "?" placeholder per catalog, for example three catalogs
                                    // give "in (?,?,?)", filled with the catalog names as
                                    // parameter values.
                                    paramMock[p] = "?";
                                }

                                // A database missing from sys.databases returns no row, so its
                                // Status keeps its last value.
                                string sql = "SELECT Name, State FROM sys.databases WHERE name in (" + string.Join(",", paramMock) + ")";

                                // Executa a consulta na tabela de sistema do SQL Server, para captura do status dos Databases
                                foreach (dynamic item in Connector.CytatorSqlConnector.DynamicQuery(connection, sql, catalogs.Select(s => s.InitialCatalog).ToArray()))
                                {
                                    // Captura os objetos ConnectionInitialCatalog na lista, para atualizar o status;
                                    // several strings may name the same database, in any letter case
                                    foreach (ConnectionInitialCatalog cic in catalogs.Where(s => s.InitialCatalog.Equals(item.Name, StringComparison.CurrentCultureIgnoreCase)))
                                    {
                                        // Atualiza o status
                                        cic.Status = (ConnectionInstanceStatus)item.State;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // LastError keeps the most recent failure until a later successful open
                        // clears it.
                        ci.Available = false;
                        ci.LastError = ex;
                    }
                }
            }
            catch
            {

            }

            // Habilita o timer, para ocorrer o tratamento normalmente
            _timer.Enabled = true;
        }

        /// <summary>
        /// One monitored SQL Server; Available and LastError are written by the timer thread and
        /// read by CheckConnectionString callers.
        /// </summary>
        public class ConnectionInstance
        {
            public string ConnectionInstanceMonitor { get; set; }
            public List<ConnectionInitialCatalog> InitialCatalogList { get; } = new List<ConnectionInitialCatalog>();
            public Exception LastError { get; set; }
            public bool Available { get; set; } = true;
        }

        /// <summary>
        /// One registered connection string; its availability combines server reachability with the
        /// state of its own database.
        /// </summary>
        public class ConnectionInitialCatalog
        {
            public ConnectionInstance ConnectionInstance { get; set; }
            public string ConnectionString { get; set; }
            public string InitialCatalog { get; set; } = string.Empty;
            public ConnectionInstanceStatus Status { get; set; }

            public Exception LastError
            {
                get
                {
                    // Null while registration has not yet linked the instance; reported as no
                    // error, matching Available being true.
                    if (ConnectionInstance == null)
                        return null;

                    if (!ConnectionInstance.Available)
                        return ConnectionInstance.LastError;

                    if (Status != ConnectionInstanceStatus.ONLINE)
                        return new Exception("O banco de dados '" + InitialCatalog + "' está está com status '" + Status.ToString() + "'");

                    return null;
                }
            }

            public bool Available
            {
                get
                {
                    if (ConnectionInstance == null)
                        return true;

                    if (!ConnectionInstance.Available)
                        return false;

                    if (Status != ConnectionInstanceStatus.ONLINE)
                        return false;

                    return true;
                }
            }
        }
    }
}
