/*
 * Writes a SqlLog record for each executed command, covering its text or bulk-copy target,
 * parameters, row counts, byte statistics, timings and switching counters. The connection's
 * LogQuery mode and the CoreParameters thresholds decide whether anything is written. Failures to
 * save the record are swallowed, so logging never breaks the command.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace CoreLibrary
{
    public class CytatorSqlCommand : CytatorSqlCommandBase<CytatorSqlCommand>, IDisposable
    {
        /// <summary>
        /// Construtor da classe
        /// </summary>
        /// <param name="connection"></param>
        public CytatorSqlCommand(CytatorSqlConnection connection)
            : base(connection)
        { }

        protected override void RegistrarLog(Exception ex, ConnectionEventArgs e)
        {
            if (Connection.LogQuery == LogQueryType.LogDisabled)
                return;

            // For a successful command under LogByRule, the record is skipped only when every
            // threshold is zero or above its measured value. With a 500 ms minimum, an 800 ms
            // command fails "500 > 800" and is logged. Commands that failed are always logged.
            if (Connection.LogQuery == LogQueryType.LogByRule && ex == null)
            {
                if (CoreParameters.RegistrarLogSqlTempoMinimo == 0 || CoreParameters.RegistrarLogSqlTempoMinimo > TempoExecucao.TotalMilliseconds)
                    if (CoreParameters.RegistrarLogSqlBytesEnvioMinimo == 0 || (e.Statistics != null && CoreParameters.RegistrarLogSqlBytesEnvioMinimo > e.Statistics.BytesSent))
                        if (CoreParameters.RegistrarLogSqlBytesRecebidosMinimo == 0 || (e.Statistics != null && CoreParameters.RegistrarLogSqlBytesRecebidosMinimo > e.Statistics.BytesReceived))
                            return;
            }

            // Nothing is written while the SqlLog business type has no connector.
            if (Business.CytatorBusinessBase<CytatorSqlLog.SqlLog>.Connector == null)
                return;

            CytatorSqlLog.SqlLog log = CytatorSqlLog.SqlLog.New();

            // Se foi definida a tabela de destino, assume bulk copy como tipo de comando executado e o
            // destino como comando a ser executado
            if (!string.IsNullOrEmpty(DestinationTableName)) 
            {
                // A bulk copy has no command text, so the type and the table name stand in for it.
                log.ComandoTipo = ExecuteType.ToString();
                log.ComandoSql = DestinationTableName;
                log.ObjetoNome = DestinationTableName;
            }
            else
            {
                log.ComandoTipo = CommandType.ToString();
                log.ComandoSql = CommandText;

                // Stored procedures always get a parameter dump. Text commands get one only when
                // they have parameters.
                if (this.CommandType == CommandType.StoredProcedure)
                    log.ComandoParametros = GetProcedureExecutionQuery();

                else if (this.CommandType == CommandType.Text && this.Parameters.Count > 0)
                    log.ComandoParametros = GetTextExecutionQuery();

                if (this.CommandType == CommandType.Text)
                    log.ObjetoNome = ObterObjetoNome(this.CommandText);
                else
                    log.ObjetoNome = this.CommandText;
            }

            // The connection string goes through RemovePassword before it is stored.
            log.ConnectionString = CytatorSqlLog.SqlLog.RemovePassword(e.ConnectionString);
            log.ComandoDeConsulta = ExecuteType.ToString();
            // A count of -1 is replaced by the statistics' SelectRows, cast to int, when
            // statistics exist.
            log.NumeroRegistrosAfetados = RegistrosAfetados == -1 && e.Statistics != null ? (int)e.Statistics.SelectRows : RegistrosAfetados;
            log.RetornouDados = RetornouDados;
            log.NomeAplicacao = e.ApplicationName;
            log.LoginUsuarioLogado = e.UserName;
            log.WebServiceLogId = e.ContextId;

            if (e.Statistics != null)
            {
                log.BytesEnviados = e.Statistics.BytesSent;
                log.BytesRecebidos = e.Statistics.BytesReceived;
                log.TempoExecucao = e.Statistics.ExecutionTime;
            }

            if (ex != null)
                log.PilhaExecucao = ex.ToString();

            log.Transacional = Connection.InTransaction;
            log.ConnectionId = Connection.ConnectionId;
            log.ServidorNome = Environment.MachineName;
            log.NumeroChaveamentos = SwitchingCounter;
            log.ChaveamentosMotivosCodigos = SwithingErrorCodes;
            log.SolicitacaoDataHora = Connection.SolicitacaoDataHora;
            log.RespostaDataHora = DateTime.Now;
            // Measured in seconds from the connection's request time, while ComandoTempoExecucao
            // covers only this command, in milliseconds.
            log.TempoProcessamento = log.RespostaDataHora.Subtract(log.SolicitacaoDataHora).TotalSeconds;
            log.ComandoSolicitacaoDataHora = SolicitacaoDataHora;
            log.ComandoRespostaDataHora = RespostaDataHora;
            log.ComandoTempoExecucao = (int)TempoExecucao.TotalMilliseconds;

            if (log.IsSavable)
            {
                // A save error is ignored so the caller's command result is not replaced by a
                // logging failure.
                try
                {
                    log.Save();
                }
                catch (Exception)
                {
                    // Ignora erro ao salvar o log
                }
            }
        }
    }
}
