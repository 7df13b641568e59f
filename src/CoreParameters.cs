/*
 * Exposes application-wide settings that are read lazily from the appSettings section of the
 * configuration file, plus a few values taken from the current runtime context. Each setting
 * follows one pattern: a nullable static backing field holds the parsed value, and the getter
 * returns it when set. Otherwise the getter reads the key, falls back to a fixed default when the
 * key is missing, empty or unparseable, and stores the result so later reads skip configuration.
 * The properties with setters let code replace the cached value at runtime, which overrides
 * configuration from then on. The connection class reads several of these as defaults for each new
 * connection.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Web;
using Csla;
using Otimiza;

namespace CoreLibrary
{
    /// <summary>
    /// Every member is static; an instance carries no state of its own.
    /// </summary>
    public class CoreParameters
    {
        /// <summary>
        /// Null until the first read; afterwards it holds the value for the lifetime of the static
        /// state, so later edits to the configuration have no effect here.
        /// </summary>
        private static int? _sqlConnectorQueryLimit;
        public static int SqlConnectorQueryLimit
        {
            get
            {
                if (_sqlConnectorQueryLimit.HasValue)
                    return _sqlConnectorQueryLimit.Value;

                // The 0 is only a starting value; TryParse overwrites it, and on failure it is
                // replaced by the default below.
                int queryLimit = 0;
                var valor = ConfigurationManager.AppSettings["SqlConnectorQueryLimit"];

                // A value such as "abc" fails TryParse and takes the default 1000, while any
                // parseable value, including "0" or "-5", is kept as is because there is no range
                // check.
                if (string.IsNullOrEmpty(valor) || !int.TryParse(valor, out queryLimit))
                {
                    queryLimit = 1000;
                }

                // Defaults are cached too, so a missing key is looked up only once.
                _sqlConnectorQueryLimit = queryLimit;

                return queryLimit;
            }
        }

        /// <summary>
        /// Registrar a query realizada?
        /// </summary>
        private static bool? _consoleLogQuery;

        /// <summary>
        /// Registrar a query realizada?
        /// </summary>
        public static bool ConsoleLogQuery
        {
            get
            {
                if (_consoleLogQuery.HasValue)
                    return _consoleLogQuery.Value;

                bool consoleLogQuery;

                var valor = ConfigurationManager.AppSettings["ConsoleLogQuery"];

                // Same fallback rule: a missing key or a value such as "on" or "1" leaves query
                // echoing off.
                if (string.IsNullOrEmpty(valor) || !bool.TryParse(valor, out consoleLogQuery))
                {
                    consoleLogQuery = false;
                }

                _consoleLogQuery = consoleLogQuery;

                return consoleLogQuery;
            }
            set
            {
                // Setting this replaces whatever came from configuration; if it happens before the
                // first read, the key is never consulted.
                _consoleLogQuery = value;
            }
        }

        private static LogQueryType? _registrarLogSql;

        /// <summary>
        /// Define o tipo de log, com base no key RegistrarLogSql, informando verdadeiro ou falso
        /// </summary>
        public static LogQueryType RegistrarLogSql
        {
            get
            {
                if (_registrarLogSql.HasValue)
                    return _registrarLogSql.Value;

                bool registrarLogSql;

                var valor = ConfigurationManager.AppSettings["RegistrarLogSql"];
                // bool.TryParse accepts "true" or "false" in any letter case; anything else counts
                // as false here and moves on to the second key.
                if (string.IsNullOrEmpty(valor) || !bool.TryParse(valor, out registrarLogSql))
                {
                    // Valor padrão falso, não registra todas as queries
                    registrarLogSql = false;
                }

                // RegistrarLogSql set to true wins outright, and the rules key is not read.
                if (registrarLogSql)
                {
                    _registrarLogSql = LogQueryType.LogAllQueries;
                    return _registrarLogSql.Value;
                }

                // The same local is reused for the second key, which is only reached when the
                // first key is missing, false or unparseable.
                valor = ConfigurationManager.AppSettings["RegistrarLogSqlPorRegras"];
                // Unlike the first key, this one defaults to true, so with neither key configured
                // the result is LogByRule.
                if (string.IsNullOrEmpty(valor) || !bool.TryParse(valor, out registrarLogSql))
                {
                    // Valor padrão verdadeiro, registra as queries baseado em algumas regras
                    registrarLogSql = true;
                }

                if (registrarLogSql)
                {
                    _registrarLogSql = LogQueryType.LogByRule;
                    return _registrarLogSql.Value;
                }

                // Reached only when the rules key is explicitly "false": RegistrarLogSql "false"
                // with RegistrarLogSqlPorRegras "false" gives LogDisabled, while RegistrarLogSql
                // missing with RegistrarLogSqlPorRegras "true" gives LogByRule.
                _registrarLogSql = LogQueryType.LogDisabled;
                return _registrarLogSql.Value;
            }
        }

        private static bool? _alterarConexaoQuandoRegistroNaoAfetado;
        /// <summary>
        /// This default is the one CytatorSqlConnection uses for ChangeConnectionIfNoRows. It defaults
        /// to true.
        /// </summary>
        public static bool AlterarConexaoQuandoRegistroNaoAfetado
        {
            get
            {
                if (_alterarConexaoQuandoRegistroNaoAfetado.HasValue)
                    return _alterarConexaoQuandoRegistroNaoAfetado.Value;

                bool alterarConexaoQuandoRegistroNaoAfetado;
                var valor = ConfigurationManager.AppSettings["AlterarConexaoQuandoRegistroNaoAfetado"];
                if (string.IsNullOrEmpty(valor) || !bool.TryParse(valor, out alterarConexaoQuandoRegistroNaoAfetado))
                {
                    // Valor padrão verdadeiro
                    alterarConexaoQuandoRegistroNaoAfetado = true;
                }

                _alterarConexaoQuandoRegistroNaoAfetado = alterarConexaoQuandoRegistroNaoAfetado;
                return alterarConexaoQuandoRegistroNaoAfetado;
            }
        }

        private static bool? _retornarUltimoResultadoValido;
        public static bool RetornarUltimoResultadoValido
        {
            get
            {
                if (_retornarUltimoResultadoValido.HasValue)
                    return _retornarUltimoResultadoValido.Value;

                bool retornarUltimoResultadoValido;

                var valor = ConfigurationManager.AppSettings["RetornarUltimoResultadoValido"];
                if (string.IsNullOrEmpty(valor) || !bool.TryParse(valor, out retornarUltimoResultadoValido))
                {
                    // Valor padrão verdadeiro
                    retornarUltimoResultadoValido = true;
                }

                _retornarUltimoResultadoValido = retornarUltimoResultadoValido;
                return retornarUltimoResultadoValido;
            }
        }

        /// <summary>
        /// Same lazy, cached integer pattern as SqlConnectorQueryLimit; zero or negative configured
        /// values are accepted unchanged.
        /// </summary>
        private static int? _registrarLogSqlTempoMinimo;
        public static int RegistrarLogSqlTempoMinimo
        {
            get
            {
                if (_registrarLogSqlTempoMinimo.HasValue)
                    return _registrarLogSqlTempoMinimo.Value;

                int registrarLogSqlTempoMinimo;

                var valor = ConfigurationManager.AppSettings["RegistrarLogSqlTempoMinimo"];
                if (string.IsNullOrEmpty(valor) || !int.TryParse(valor, out registrarLogSqlTempoMinimo))
                {
                    // Valor padrão
                    registrarLogSqlTempoMinimo = 1500;
                }

                _registrarLogSqlTempoMinimo = registrarLogSqlTempoMinimo;
                return registrarLogSqlTempoMinimo;
            }
        }

        private static int? _registrarLogSqlBytesEnvioMinimo;
        public static int RegistrarLogSqlBytesEnvioMinimo
        {
            get
            {
                if (_registrarLogSqlBytesEnvioMinimo.HasValue)
                    return _registrarLogSqlBytesEnvioMinimo.Value;

                int registrarLogSqlBytesEnvioMinimo;

                var valor = ConfigurationManager.AppSettings["RegistrarLogSqlBytesEnvioMinimo"];
                if (string.IsNullOrEmpty(valor) || !int.TryParse(valor, out registrarLogSqlBytesEnvioMinimo))
                {
                    // Valor padrão
                    registrarLogSqlBytesEnvioMinimo = 1000;
                }

                _registrarLogSqlBytesEnvioMinimo = registrarLogSqlBytesEnvioMinimo;
                return registrarLogSqlBytesEnvioMinimo;
            }
        }

        private static int? _registrarLogSqlBytesRecebidosMinimo;
        public static int RegistrarLogSqlBytesRecebidosMinimo
        {
            get
            {
                if (_registrarLogSqlBytesRecebidosMinimo.HasValue)
                    return _registrarLogSqlBytesRecebidosMinimo.Value;

                int registrarLogSqlBytesRecebidosMinimo;

                var valor = ConfigurationManager.AppSettings["RegistrarLogSqlBytesRecebidosMinimo"];
                if (string.IsNullOrEmpty(valor) || !int.TryParse(valor, out registrarLogSqlBytesRecebidosMinimo))
                {
                    // Valor padrão
                    registrarLogSqlBytesRecebidosMinimo = 1000000;
                }

                _registrarLogSqlBytesRecebidosMinimo = registrarLogSqlBytesRecebidosMinimo;
                return registrarLogSqlBytesRecebidosMinimo;
            }
        }

        private static string _nomeAplicacao;
        public static string NomeAplicacao
        {
            get
            {
                // The test is on null or empty rather than on a separate flag, so when the
                // computed name is empty it is recomputed on every call instead of being kept.
                if (string.IsNullOrEmpty(_nomeAplicacao))
                {
                    // Without an HttpContext the code is not running inside an ASP.NET request, so
                    // the entry assembly name is used instead.
                    if (HttpContext.Current == null)
                    {
                        // Se for uma aplicação desktop
                        Assembly entryAssembly = Assembly.GetEntryAssembly();

                        // GetEntryAssembly can return null, in which case the name is left empty.
                        if (entryAssembly != null)
                        {
                            _nomeAplicacao = entryAssembly.GetName().Name;
                        }
                        else
                        {
                            _nomeAplicacao = string.Empty;
                        }
                    }
                    else
                    {
                        // Se for uma aplicação WEB

                        if (HttpContext.Current.Request != null)
                        {
                            // A site hosted at the root has ApplicationPath "/", which becomes
                            // empty after the slashes are removed; "/Vendas" becomes "Vendas", and
                            // a nested "/a/b" becomes "ab".
                            _nomeAplicacao = HttpContext.Current.Request.ApplicationPath.Replace("/", "");
                        }

                        if (string.IsNullOrEmpty(_nomeAplicacao))
                        {
                            // Fallback for sites hosted at the root: the first label of the host
                            // name is used, so a host "alpha.beta" gives "alpha".
                            var urlHost = HttpContext.Current.Request.Url.Host.Split('.');

                            if (urlHost.Length > 0)
                            {
                                _nomeAplicacao = urlHost[0];
                            }
                            else
                            {
                                _nomeAplicacao = string.Empty;
                            }
                        }
                    }
                }

                return _nomeAplicacao;
            }
        }

        /// <summary>
        /// Usuário logado atualmente atualmente
        /// </summary>
        public static string UserName
        {
            get
            {
                // Reads the user from the Csla ApplicationContext, so the name reflects the
                // principal set for the current context; with no user or identity the result is an
                // empty string.
                if (ApplicationContext.User != null && ApplicationContext.User.Identity != null)
                    return ApplicationContext.User.Identity.Name;

                return string.Empty;
            }
        }

        /// <summary>
        /// Guid do Log de Webservice, que mostra qual webservice provocou calou os acessos no sql
        /// </summary>
        public static Guid ContextId
        {
            get
            {
                // Only principals implementing IPrincipalContextId carry an id; any other
                // principal, or none at all, yields Guid.Empty.
                if (ApplicationContext.User is IPrincipalContextId principal)
                    return principal.ContextId;

                return Guid.Empty;
            }
        }

        private static int? _cytatorSqlConnectionWatchDog;
        /// <summary>
        /// Obtém o timeout para pingar no servidor de SQL antes de abrir uma conexão
        /// </summary>
        public static int CytatorSqlConnectionWatchDog
        {
            get
            {
                if (_cytatorSqlConnectionWatchDog.HasValue)
                    return _cytatorSqlConnectionWatchDog.Value;

                int cytatorSqlConnectionWatchDog;

                var valor = ConfigurationManager.AppSettings["CytatorSqlConnectionWatchDog"];
                if (string.IsNullOrEmpty(valor) || !int.TryParse(valor, out cytatorSqlConnectionWatchDog))
                {
                    // Valor padrão de 5s
                    cytatorSqlConnectionWatchDog = 5000;
                }

                _cytatorSqlConnectionWatchDog = cytatorSqlConnectionWatchDog;
                return cytatorSqlConnectionWatchDog;
            }
        }

        private static int? _cytatorSqlCommandTimeout;
        /// <summary>
        /// Obtém o timeout a ser utilizado em operações de comando
        /// </summary>
        public static int CytatorSqlCommandTimeout
        {
            get
            {
                if (_cytatorSqlCommandTimeout.HasValue)
                    return _cytatorSqlCommandTimeout.Value;

                int cytatorSqlCommandTimeout;

                var valor = ConfigurationManager.AppSettings["CytatorSqlCommandTimeout"];
                if (string.IsNullOrEmpty(valor) || !int.TryParse(valor, out cytatorSqlCommandTimeout))
                {
                    // Valor padrão de 30s
                    cytatorSqlCommandTimeout = 30;
                }

                _cytatorSqlCommandTimeout = cytatorSqlCommandTimeout;
                return cytatorSqlCommandTimeout;
            }
            // The setter changes the shared static value, so it affects every later reader in the
            // process, not one connection.
            set
            {
                _cytatorSqlCommandTimeout = value;
            }
        }

        private static int? _cytatorSqlBulkCopyTimeout;
        /// <summary>
        /// Obtém o timeout a ser utilizado em operações de BulkCopy
        /// </summary>
        public static int CytatorSqlBulkCopyTimeout
        {
            get
            {
                if (_cytatorSqlBulkCopyTimeout.HasValue)
                    return _cytatorSqlBulkCopyTimeout.Value;

                int cytatorSqlBulkCopyTimeout;

                var valor = ConfigurationManager.AppSettings["CytatorSqlBulkCopyTimeout"];
                if (string.IsNullOrEmpty(valor) || !int.TryParse(valor, out cytatorSqlBulkCopyTimeout))
                {
                    // Valor padrão de 60s
                    cytatorSqlBulkCopyTimeout = 60;
                }

                _cytatorSqlBulkCopyTimeout = cytatorSqlBulkCopyTimeout;
                return cytatorSqlBulkCopyTimeout;
            }
            // Like the command timeout, this replaces the shared value for the whole process.
            set
            {
                _cytatorSqlBulkCopyTimeout = value;
            }
        }

        private static bool? _cytatorSqlInstanceWatchDog;
        /// <summary>
        /// Indica se o watchdog de verificação da instância está ativo
        /// </summary>
        public static bool CytatorSqlInstanceWatchDog
        {
            get
            {
                if (_cytatorSqlInstanceWatchDog.HasValue)
                    return _cytatorSqlInstanceWatchDog.Value;

                var valor = ConfigurationManager.AppSettings["CytatorSqlInstanceWatchDog"];
                // When TryParse fails, the inline out variable has already been set to false, so
                // the assignment below is what makes the default true.
                if (string.IsNullOrEmpty(valor) || !bool.TryParse(valor, out bool cytatorSqlInstanceWatchDog))
                {
                    // Valor padrão
                    cytatorSqlInstanceWatchDog = true;
                }

                _cytatorSqlInstanceWatchDog = cytatorSqlInstanceWatchDog;
                return cytatorSqlInstanceWatchDog;
            }
            // A value set here takes effect for every later reader, bypassing configuration.
            set
            {
                _cytatorSqlInstanceWatchDog = value;
            }
        }

        private static bool? _cytatorSqlInitialCatalogStateWatchDog;
        /// <summary>
        /// Indica se o watchdog de verificação do estado da instância está ativo
        /// </summary>
        public static bool CytatorSqlInitialCatalogStateWatchDog
        {
            get
            {
                if (_cytatorSqlInitialCatalogStateWatchDog.HasValue)
                    return _cytatorSqlInitialCatalogStateWatchDog.Value;

                var valor = ConfigurationManager.AppSettings["CytatorSqlInitialCatalogStateWatchDog"];
                if (string.IsNullOrEmpty(valor) || !bool.TryParse(valor, out bool cytatorSqlInitialCatalogStateWatchDog))
                {
                    // Valor padrão
                    cytatorSqlInitialCatalogStateWatchDog = true;
                }

                _cytatorSqlInitialCatalogStateWatchDog = cytatorSqlInitialCatalogStateWatchDog;
                return cytatorSqlInitialCatalogStateWatchDog;
            }
            set
            {
                _cytatorSqlInitialCatalogStateWatchDog = value;
            }
        }
    }
}
