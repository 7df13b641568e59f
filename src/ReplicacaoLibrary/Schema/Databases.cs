using System;

namespace ReplicacaoLibrary.Schema
{
    /// <summary>
    /// Classe para leitura de bancos de dados.
    /// </summary>
    public class Databases
    {
        /// <summary>
        /// Obtém a lista de bancos de dados
        /// </summary>
        /// <param name="serverName">String com nome do servidor a ser pesquisado.</param>
        /// <returns>Array de Strings com nomes dos bancos de dados.</returns>
        public string[] GetList(string serverName)
        {
            // Throws before any query runs when the server name is null or empty.
            if (String.IsNullOrEmpty(serverName))
            {
                throw new Exception("O nome do servidor deve ser informado.");
            }

            // Only databases with database_id above 5 are listed, sorted by name.
            return DbObjects.Get(serverName, "SELECT name FROM sys.databases WHERE database_id > 5 ORDER BY name").ToArray();
        }
    }
}
