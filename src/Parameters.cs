/*
 * Reads SQL-logging and connection-handling switches from appSettings, falling back to built-in
 * defaults when a setting is missing or does not parse. Every property reads the configuration
 * again on each access. The one exception is NomeAplicacao, which keeps the first non-empty name
 * it finds in a static field.
 */
using System;
using System.Reflection;
using System.Configuration;
using System.Web;

namespace CoreLibrary
{
    internal class Parameters
    {
        private static string _nomeAplicacao = string.Empty;

        public static LogQueryType RegistrarLogSql
        {
            get
            {
                bool registrarLogSql = false;

                // bool.TryParse leaves false after a failed parse, so the default is set again
                // explicitly. Only a value that parses as true turns on logging of all queries.
                if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["RegistrarLogSql"]) || 
                    (!bool.TryParse(ConfigurationManager.AppSettings["RegistrarLogSql"], out registrarLogSql)))
                    registrarLogSql = false;

                if (registrarLogSql)
                    return LogQueryType.LogAllQueries;

                bool registrarLogSqlPorRegras = false;

                // Here a missing or unparseable value defaults to true. LogDisabled is returned
                // only when RegistrarLogSql is not true and RegistrarLogSqlPorRegras is explicitly
                // false.
                if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["RegistrarLogSqlPorRegras"]) ||
                    (!bool.TryParse(ConfigurationManager.AppSettings["RegistrarLogSqlPorRegras"], out registrarLogSqlPorRegras)))
                    registrarLogSqlPorRegras = true;

                if (registrarLogSqlPorRegras)
                    return LogQueryType.LogByRule;

                return LogQueryType.LogDisabled;
            }
        }

        public static bool AlterarConexaoQuandoRegistroNaoAfetado
        {
            get
            {
                bool alterarConexaoQuandoRegistroNaoAfetado = false;

                // Missing or invalid values default to true; only a setting that parses as false
                // turns this off.
                if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["AlterarConexaoQuandoRegistroNaoAfetado"]) ||
                    (!bool.TryParse(ConfigurationManager.AppSettings["AlterarConexaoQuandoRegistroNaoAfetado"], out alterarConexaoQuandoRegistroNaoAfetado)))
                    alterarConexaoQuandoRegistroNaoAfetado = true;

                return alterarConexaoQuandoRegistroNaoAfetado;
            }
        }

        public static bool RetornarUltimoResultadoValido
        {
            get
            {
                bool retornarUltimoResultadoValido = false;

                // Defaults to true unless the setting parses as false.
                if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["RetornarUltimoResultadoValido"]) ||
                    (!bool.TryParse(ConfigurationManager.AppSettings["RetornarUltimoResultadoValido"], out retornarUltimoResultadoValido)))
                    retornarUltimoResultadoValido = true;

                return retornarUltimoResultadoValido;
            }
        }

        public static int RegistrarLogSqlTempoMinimo
        {
            get
            {
                int tempoMinimoMilisegundos;
                string config = ConfigurationManager.AppSettings["RegistrarLogSqlTempoMinimo"];

                // Defaults to 1500 when the setting is missing or not an integer. Any parsed int,
                // including zero or a negative number, is returned unchanged.
                if (string.IsNullOrEmpty(config) || (!int.TryParse(config, out tempoMinimoMilisegundos)))
                    tempoMinimoMilisegundos = 1500;

                return tempoMinimoMilisegundos;
            }
        }

        public static int RegistrarLogSqlBytesEnvioMinimo
        {
            get
            {
                int bytesMinimoEnvio;
                string config = ConfigurationManager.AppSettings["RegistrarLogSqlBytesEnvioMinimo"];

                // Defaults to 1000 when the setting is missing or not an integer.
                if (string.IsNullOrEmpty(config) || (!int.TryParse(config, out bytesMinimoEnvio)))
                    bytesMinimoEnvio = 1000;

                return bytesMinimoEnvio;
            }
        }

        public static int RegistrarLogSqlBytesRecebidosMinimo
        {
            get
            {
                int bytesMinimoRecebidos;
                string config = ConfigurationManager.AppSettings["RegistrarLogSqlBytesRecebidosMinimo"];

                // Defaults to 1000000 when the setting is missing or not an integer.
                if (string.IsNullOrEmpty(config) || (!int.TryParse(config, out bytesMinimoRecebidos)))
                    bytesMinimoRecebidos = 1000000;

                return bytesMinimoRecebidos;
            }
        }

        public static string NomeAplicacao
        {
            get
            {
                // An empty result is not cached, so resolution is tried again on the next read.
                if (string.IsNullOrEmpty(_nomeAplicacao))
                {
                    if (HttpContext.Current == null)
                    {
                        // Outside a web request, the entry assembly's name is used.
                        // GetEntryAssembly can return null, which leaves the name empty.
                        Assembly currentAssembly = Assembly.GetEntryAssembly();
                        if (currentAssembly != null)
                            _nomeAplicacao = currentAssembly.GetName().Name;
                    }
                    else
                    {
                        if (HttpContext.Current.Request != null)
                            _nomeAplicacao = HttpContext.Current.Request.ApplicationPath.Replace("/", "");

                        if (string.IsNullOrEmpty(_nomeAplicacao))
                        {
                            // The fallback takes the host name up to its first dot. Split always
                            // returns at least one element, so a host without a dot is used whole.
                            string[] strUrlHostSep = HttpContext.Current.Request.Url.Host.Split(new char[] { '.' });
                            if (strUrlHostSep.Length > 0)
                                _nomeAplicacao = strUrlHostSep[0];
                        }
                    }
                }
                return _nomeAplicacao;
            }
        }
    }
}
