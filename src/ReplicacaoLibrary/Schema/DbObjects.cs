using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using CoreLibrary;

namespace ReplicacaoLibrary.Schema
{
    /// <summary>
    /// Reads lists of catalog objects from a server named by the caller.
    /// </summary>
    internal static class DbObjects
    {
        /// <summary>
        /// Runs sql on serverName's master database and returns the first column of each row. The
        /// login is the one the configured principal connection strings carry: that of the
        /// string naming the server, else that of the first string.
        /// </summary>
        internal static List<string> Get(string serverName, string sql)
        {
            var builders = CoreDatabase.PrincipalConnections.Select(c => new SqlConnectionStringBuilder(c)).ToList();
            var csb = builders.FirstOrDefault(b => string.Equals(b.DataSource, serverName, StringComparison.OrdinalIgnoreCase)) ?? builders.First();
            csb.DataSource = serverName;
            csb.InitialCatalog = "master";

            var list = new List<string>();
            using (var cn = new SqlConnection(csb.ConnectionString))
            using (var cm = new SqlCommand(sql, cn))
            {
                cn.Open();
                using (var dr = cm.ExecuteReader())
                {
                    while (dr.Read())
                        list.Add(Convert.ToString(dr.GetValue(0)));
                }
            }
            return list;
        }

        /// <summary>
        /// The C# type of a member that holds a column of the given SQL Server type.
        /// </summary>
        internal static string GetMemberType(string sqlTypeName)
        {
            switch ((sqlTypeName ?? string.Empty).ToLower())
            {
                case "bigint": return "long";
                case "int": return "int";
                case "smallint": return "short";
                case "tinyint": return "byte";
                case "bit": return "bool";
                case "decimal":
                case "numeric":
                case "money":
                case "smallmoney": return "decimal";
                case "float": return "double";
                case "real": return "float";
                case "date":
                case "datetime":
                case "datetime2":
                case "smalldatetime": return "DateTime";
                case "datetimeoffset": return "DateTimeOffset";
                case "time": return "TimeSpan";
                case "uniqueidentifier": return "Guid";
                case "binary":
                case "varbinary":
                case "image":
                case "timestamp":
                case "rowversion": return "byte[]";
                case "sql_variant": return "object";
                default: return "string";
            }
        }
    }
}
