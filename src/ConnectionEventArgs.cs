using System;
using System.Data.SqlClient;

namespace CoreLibrary
{
    /// <summary>
    /// Per-operation state holder, visible only inside CoreLibrary.
    /// </summary>
    internal class ConnectionData
    {
        public SqlConnection Connection { get; set; }

        /// <summary>
        /// String de conexão corrente para uso se houver mudança de conexão.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Índice da string de conexão corrente para uso se houver mudança de conexão.
        /// </summary>
        public int ConnectionStringIndex { get; set; }

        public SqlCommand Command { get; set; }

        public Csla.Data.SafeDataReader DataReader { get; set; }

        public int Result { get; set; }

        /// <summary>
        /// A byte, so its range is 0 to 255.
        /// </summary>
        public byte SwitchingCounter { get; set; }

        public string SwithingErrorCodes { get; set; }

        public System.Collections.Generic.Dictionary<string, object> OutputQuery { get; set; }
    }

    /// <summary>
    /// Evento usado pelo sistema para gerenciar conexões abertas.
    /// </summary>
    public sealed class ConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// ConnectionString and Statistics are set only by the constructors. The other three have
        /// internal setters, so only CoreLibrary fills them.
        /// </summary>
        public string ConnectionString { get; private set; }
        public SqlConnectionStatistics Statistics { get; private set; }
        public string ApplicationName { get; internal set; }
        public string UserName { get; internal set; }
        public Guid ContextId { get; internal set; }

        public ConnectionEventArgs(string connectionString)
        {
            ConnectionString = connectionString;
        }
        /// <summary>
        /// Statistics stays null when the single-argument constructor is used.
        /// </summary>
        public ConnectionEventArgs(string connectionString,
         SqlConnectionStatistics statistics)
        {
            ConnectionString = connectionString;
            Statistics = statistics;
        }
    }
}
