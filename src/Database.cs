/*
 * Reads database connection strings from appSettings. GetConnections gathers every setting named
 * after a base key; the plural properties return those lists and the singular ones return the
 * first entry. The Vistoria and Rest log strings are also read directly by key. Setters write only
 * the base key, and nothing is cached, so each access reads the configuration again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;

namespace CoreLibrary
{
    [Serializable]
    public class Database
    {
        public static string[] GetConnections(string appSettingName)
        {
            // Matches the base key itself or any key starting with it plus a dot, ignoring case.
            // For "SqlLogConnectionString", the keys "SqlLogConnectionString" and
            // "sqllogconnectionstring.2" match, but "SqlLogConnectionStringOld" does not. Values
            // keep the order of AllKeys.
            string[] keys = Array.FindAll(ConfigurationManager.AppSettings.AllKeys,
                i => (i.Equals(appSettingName, StringComparison.CurrentCultureIgnoreCase) ||
                i.StartsWith(appSettingName + ".", StringComparison.CurrentCultureIgnoreCase)));
            
            var lstConnectionStrings = new List<string>();
            foreach (var key in keys)
                lstConnectionStrings.Add(ConfigurationManager.AppSettings[key]);

            // No matching key throws, so every property built on this fails instead of returning
            // an empty list.
            if (lstConnectionStrings.Count == 0)
                throw new Exception(string.Format("{0} não definida", appSettingName));

            return lstConnectionStrings.ToArray();
        }

        public static string PrincipalConnection
        {
            get
            {
                // Index 0 is the first matching key in AllKeys order, which need not be the plain
                // base key.
                return Database.PrincipalConnections[0];
            }
            set
            {
                ConfigurationManager.AppSettings["PrincipalConnectionString"] = value;
            }
        }

        public static string[] PrincipalConnections
        {
            get
            {
                return Database.GetConnections("PrincipalConnectionString");
            }
        }

        public static string HistoricoConnection
        {
            get
            {
                return Database.HistoricoConnections[0];
            }
            set
            {
                ConfigurationManager.AppSettings["HistoricoConnectionString"] = value;
            }
        }

        public static string[] HistoricoConnections
        {
            get
            {
                return Database.GetConnections("HistoricoConnectionString");
            }
        }

        public static string VistoriaWSLogConnection
        {
            get
            {
                // Read directly, so a missing key gives null instead of the exception
                // GetConnections throws.
                return ConfigurationManager.AppSettings["VistoriaWSLogConnectionString"];
            }
            set
            {
                ConfigurationManager.AppSettings["VistoriaWSLogConnectionString"] = value;
            }
        }

        public static string RestWSLogConnection
        {
            get
            {
                return ConfigurationManager.AppSettings["RestWSLogConnectionString"];
            }
            set
            {
                ConfigurationManager.AppSettings["RestWSLogConnectionString"] = value;
            }
        }

        public static string[] RestWSLogConnections
        {
            get
            {
                return Database.GetConnections("RestWSLogConnectionString");
            }
        }

        public static string SqlLogConnection
        {
            get
            {
                return Database.SqlLogConnections[0];
            }
            set
            {
                ConfigurationManager.AppSettings["SqlLogConnectionString"] = value;
            }
        }

        public static string[] SqlLogConnections
        {
            get
            {
                return Database.GetConnections("SqlLogConnectionString");
            }
        }

        public static string[] AccessRulesConnections
        {
            get
            {
                return Database.GetConnections("AccessRulesConnectionString");
            }
        }
    }
}
