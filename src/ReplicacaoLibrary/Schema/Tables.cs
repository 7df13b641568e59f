using System;

namespace ReplicacaoLibrary.Schema
{
    public class Tables
    {
        /// <summary>
        /// Obtém a lista de tabelas
        /// </summary>
        /// <param name="serverName">Nome do servidor.</param>
        /// <param name="databaseName">Nome do banco de dados</param>
        /// <returns>Array de Strings com nomes das tabelas.</returns>
        public string[] GetList(string serverName, string databaseName)
        {
            if (String.IsNullOrEmpty(serverName))
            {
                throw new Exception("O nome do servidor deve ser informado.");
            }
            if (String.IsNullOrEmpty(databaseName))
            {
                throw new Exception("O nome do banco de dados deve ser informado.");
            }

            // USE switches the session to databaseName so sys.tables is read there; ']' is doubled
            // so the name stays one bracketed identifier. Each result looks like "dbo.Orders".
            return DbObjects.Get(serverName, "USE [" + databaseName.Replace("]", "]]") + "]; SELECT s.name + '.' + t.name AS SchemaAndName FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id WHERE type = 'U' ORDER BY s.name, t.name").ToArray();
        }
    }
}
