/*
 * Reads connection strings from AppSettings and caches them in static fields, then builds one
 * CytatorSqlConnector per group of strings on first use. The groups are Principal, Historico,
 * SqlLog and AccessRules, and RestWSLog holds only strings with no connector. Each string array is
 * loaded lazily through GetConnections. Assigning an array through its setter clears the matching
 * cached connector, so the next read of that connector builds a new one from the new strings. A
 * missing AppSettings entry throws on first read, except for SqlLog, which yields null instead.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

using CoreLibrary.Connector;
using CoreLibrary;

namespace CoreLibrary
{
    [Serializable]
    public class CoreDatabase
    {
        private static string[] _principalConnections;
        private static CytatorSqlConnector _principal;
        private static string[] _historicoConnections;
        private static CytatorSqlConnector _historico;
        private static string[] _restWSLogConnections;
        private static string[] _sqlLogConnections;
        private static CytatorSqlConnector _sqlLog;        
        private static string[] _accessRulesConnections;
        private static CytatorSqlConnector _accessRules;

		/// <summary>
        /// Metodo que retorna o connectionstring do campo AppSettings do Web.Config
        /// </summary>
        /// <param name="appSettingName">Nome do appSettings</param>
        /// <param name="allowNull">Sinaliza se permite connectionstring em branco</param>
        /// <returns>Retorna a connectionstring para o nome de appsettings solicitado</returns>
        public static string[] GetConnections(string appSettingName, bool allowNull = false)
        {
            // Takes the key itself plus any dotted variants, compared case-insensitively, so
            // "PrincipalConnectionString" and "principalconnectionstring.2" both match. Values are
            // kept in AllKeys order.
            string[] items = Array.FindAll(ConfigurationManager.AppSettings.AllKeys,
                i => i.Equals(appSettingName, StringComparison.CurrentCultureIgnoreCase) || i.StartsWith(appSettingName + ".", StringComparison.CurrentCultureIgnoreCase));

            List<string> connString = new List<string>();

            foreach (var item in items)
                connString.Add(ConfigurationManager.AppSettings[item]);

            // No matching key gives null when allowNull is set. Otherwise it throws with the
            // setting name, so a required group fails on first access, not at startup.
            if (connString.Count == 0)
            {
                if (allowNull)
                    return null;
                else
                    throw new Exception(string.Format("{0} não definida", appSettingName));
            }

            return connString.ToArray();
        }

        #region Propriedades

        public static string[] PrincipalConnections
        {
            get
            {
                // The array is read from configuration only once. Later reads return the cached
                // array until the setter replaces it.
                if (_principalConnections == null)
                    _principalConnections = GetConnections("PrincipalConnectionString");
                return _principalConnections;
            }
            set
            {
                // Clearing the connector makes Principal rebuild from the new strings on its next
                // read, instead of keeping the old ones.
                _principalConnections = value; _principal = null;
            }
        }

        public static CytatorSqlConnector Principal
        {
            get
            {
                // The connector is built from PrincipalConnections, so the first read can throw if
                // the setting is missing.
                if (_principal == null)
                    _principal = new CytatorSqlConnector(PrincipalConnections);

                return _principal;
            }
        }

        public static string[] HistoricoConnections
        {
            get
            {
                if (_historicoConnections == null)
                    _historicoConnections = GetConnections("HistoricoConnectionString");

                return _historicoConnections;
            }
            set
            {
                // Same pairing as Principal: a new string array discards the cached Historico
                // connector.
                _historicoConnections = value; _historico = null;
            }
        }

        public static CytatorSqlConnector Historico
        {
            get
            {
                if (_historico == null)
                    _historico = new CytatorSqlConnector(HistoricoConnections);

                return _historico;
            }
        }

        public static string[] RestWSLogConnections
        {
            get
            {
                if (_restWSLogConnections == null)
                    _restWSLogConnections = GetConnections("RestWSLogConnectionString");
                return _restWSLogConnections;
            }
            set
            {
                // There is no RestWSLog connector here, so only the array is replaced.
                _restWSLogConnections = value;
            }
        }

        public static string[] SqlLogConnections
        {
            get
            {
                // allowNull is true here, so a missing SqlLogConnectionString leaves this null
                // rather than throwing, and the getter tries configuration again on every read.
                if (_sqlLogConnections == null)
                    _sqlLogConnections = GetConnections("SqlLogConnectionString", true);
                return _sqlLogConnections;
            }
            set
            {
                _sqlLogConnections = value; _sqlLog = null;
            }
        }

        public static CytatorSqlConnector SqlLog 
		{
			get
			{
                // Stays null while no SqlLog strings exist, so callers must handle a null
                // connector. The connector it builds has query logging disabled.
                if (_sqlLog == null && SqlLogConnections != null)
                    _sqlLog = new CytatorSqlConnector(SqlLogConnections, LogQueryType.LogDisabled, false);

                return _sqlLog;
            }
		}

        public static string[] AccessRulesConnections
        {
            get
            {
                if (_accessRulesConnections == null)
                    _accessRulesConnections = GetConnections("AccessRulesConnectionString");
                return _accessRulesConnections;
            }
            set
            {
                // A new array drops the cached AccessRules connector so it is rebuilt lazily.
                _accessRulesConnections = value; _accessRules = null;
            }
        }

        public static CytatorSqlConnector AccessRules
        {
            get
            {
                if (_accessRules == null)
                    _accessRules = new CytatorSqlConnector(AccessRulesConnections);

                return _accessRules;
            }
        }

        #endregion
    }
}
