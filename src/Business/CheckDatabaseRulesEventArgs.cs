using System;
using System.Data.SqlClient;

namespace CoreLibrary.Business
{
    /// <summary>
    /// Excessão registrada quando ocorre falha nas regras de banco de dados.
    /// </summary>
    public class CheckDatabaseRulesEventArgs : EventArgs
    {
        private SqlException _exception;

        /// <summary>
        /// Obtém excessão do banco de dados.
        /// </summary>
        public SqlException Exception { get { return _exception; } }

        private Boolean _handled;

        /// <summary>
        /// Obtém ou define se excessão será tratada pela sua origem.
        /// </summary>
        public Boolean Handled { get { return _handled; } set { _handled = value; } }

        /// <summary>
        /// Cria instância de CheckDatabaseRulesEventArgs.
        /// </summary>
        /// <param name="ex">Excessão do banco de dados.</param>
        public CheckDatabaseRulesEventArgs(SqlException ex)
        {
            _exception = ex;
        }
    }
}
