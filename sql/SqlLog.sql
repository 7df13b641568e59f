-- The SQL log written by CoreLibrary.CytatorSqlLog.SqlLog through its stored procedures.
CREATE TABLE SqlLog (
	Id uniqueidentifier NOT NULL PRIMARY KEY,
	ConnectionString nvarchar(max) NULL,
	ComandoTipo nvarchar(50) NULL,
	ComandoSql nvarchar(max) NULL,
	ComandoParametros nvarchar(max) NULL,
	ComandoDeConsulta nvarchar(max) NULL,
	SolicitacaoDataHora datetime NULL,
	RespostaDataHora datetime NULL,
	TempoProcessamento float NULL,
	TempoProcessamentoFormatado nvarchar(50) NULL,
	NumeroRegistrosAfetados int NULL,
	RetornouDados bit NULL,
	PilhaExecucao nvarchar(max) NULL,
	NomeAplicacao nvarchar(200) NULL,
	LoginUsuarioLogado nvarchar(200) NULL,
	BytesEnviados bigint NULL,
	BytesEnviadosFormatado nvarchar(50) NULL,
	BytesRecebidos bigint NULL,
	BytesRecebidosFormatado nvarchar(50) NULL,
	TempoExecucao bigint NULL,
	TempoExecucaoFormatado nvarchar(50) NULL,
	Transacional bit NULL,
	ConnectionId uniqueidentifier NULL,
	ObjetoNome nvarchar(200) NULL,
	ServidorNome nvarchar(200) NULL,
	NumeroChaveamentos tinyint NULL,
	ChaveamentosMotivosCodigos nvarchar(200) NULL,
	WebServiceLogId uniqueidentifier NULL,
	ComandoSolicitacaoDataHora datetime NULL,
	ComandoRespostaDataHora datetime NULL,
	ComandoTempoExecucao int NULL,
	ComandoTempoExecucaoFormatado nvarchar(50) NULL
)
GO
CREATE VIEW SqlLog_View AS SELECT Id, ConnectionString, ComandoTipo, ComandoSql, ComandoParametros, ComandoDeConsulta, SolicitacaoDataHora, RespostaDataHora, TempoProcessamento, TempoProcessamentoFormatado, NumeroRegistrosAfetados, RetornouDados, PilhaExecucao, NomeAplicacao, LoginUsuarioLogado, BytesEnviados, BytesEnviadosFormatado, BytesRecebidos, BytesRecebidosFormatado, TempoExecucao, TempoExecucaoFormatado, Transacional, ConnectionId, ObjetoNome, ServidorNome, NumeroChaveamentos, ChaveamentosMotivosCodigos, WebServiceLogId, ComandoSolicitacaoDataHora, ComandoRespostaDataHora, ComandoTempoExecucao, ComandoTempoExecucaoFormatado FROM SqlLog
GO
CREATE PROCEDURE SqlLog_Get @Id uniqueidentifier AS
SELECT Id, ConnectionString, ComandoTipo, ComandoSql, ComandoParametros, ComandoDeConsulta, SolicitacaoDataHora, RespostaDataHora, TempoProcessamento, TempoProcessamentoFormatado, NumeroRegistrosAfetados, RetornouDados, PilhaExecucao, NomeAplicacao, LoginUsuarioLogado, BytesEnviados, BytesEnviadosFormatado, BytesRecebidos, BytesRecebidosFormatado, TempoExecucao, TempoExecucaoFormatado, Transacional, ConnectionId, ObjetoNome, ServidorNome, NumeroChaveamentos, ChaveamentosMotivosCodigos, WebServiceLogId, ComandoSolicitacaoDataHora, ComandoRespostaDataHora, ComandoTempoExecucao, ComandoTempoExecucaoFormatado FROM SqlLog_View WHERE Id = @Id
GO
CREATE PROCEDURE SqlLog_Add
	@Id uniqueidentifier,
	@ConnectionString nvarchar(max),
	@ComandoTipo nvarchar(50),
	@ComandoSql nvarchar(max),
	@ComandoParametros nvarchar(max),
	@ComandoDeConsulta nvarchar(max),
	@SolicitacaoDataHora datetime,
	@RespostaDataHora datetime,
	@TempoProcessamento float,
	@TempoProcessamentoFormatado nvarchar(50),
	@NumeroRegistrosAfetados int,
	@RetornouDados bit,
	@PilhaExecucao nvarchar(max),
	@NomeAplicacao nvarchar(200),
	@LoginUsuarioLogado nvarchar(200),
	@BytesEnviados bigint,
	@BytesEnviadosFormatado nvarchar(50),
	@BytesRecebidos bigint,
	@BytesRecebidosFormatado nvarchar(50),
	@TempoExecucao bigint,
	@TempoExecucaoFormatado nvarchar(50),
	@Transacional bit,
	@ConnectionId uniqueidentifier,
	@ObjetoNome nvarchar(200),
	@ServidorNome nvarchar(200),
	@NumeroChaveamentos tinyint,
	@ChaveamentosMotivosCodigos nvarchar(200),
	@WebServiceLogId uniqueidentifier,
	@ComandoSolicitacaoDataHora datetime,
	@ComandoRespostaDataHora datetime,
	@ComandoTempoExecucao int,
	@ComandoTempoExecucaoFormatado nvarchar(50)
AS
INSERT INTO SqlLog (Id, ConnectionString, ComandoTipo, ComandoSql, ComandoParametros, ComandoDeConsulta, SolicitacaoDataHora, RespostaDataHora, TempoProcessamento, TempoProcessamentoFormatado, NumeroRegistrosAfetados, RetornouDados, PilhaExecucao, NomeAplicacao, LoginUsuarioLogado, BytesEnviados, BytesEnviadosFormatado, BytesRecebidos, BytesRecebidosFormatado, TempoExecucao, TempoExecucaoFormatado, Transacional, ConnectionId, ObjetoNome, ServidorNome, NumeroChaveamentos, ChaveamentosMotivosCodigos, WebServiceLogId, ComandoSolicitacaoDataHora, ComandoRespostaDataHora, ComandoTempoExecucao, ComandoTempoExecucaoFormatado)
VALUES (@Id, @ConnectionString, @ComandoTipo, @ComandoSql, @ComandoParametros, @ComandoDeConsulta, @SolicitacaoDataHora, @RespostaDataHora, @TempoProcessamento, @TempoProcessamentoFormatado, @NumeroRegistrosAfetados, @RetornouDados, @PilhaExecucao, @NomeAplicacao, @LoginUsuarioLogado, @BytesEnviados, @BytesEnviadosFormatado, @BytesRecebidos, @BytesRecebidosFormatado, @TempoExecucao, @TempoExecucaoFormatado, @Transacional, @ConnectionId, @ObjetoNome, @ServidorNome, @NumeroChaveamentos, @ChaveamentosMotivosCodigos, @WebServiceLogId, @ComandoSolicitacaoDataHora, @ComandoRespostaDataHora, @ComandoTempoExecucao, @ComandoTempoExecucaoFormatado)
GO
CREATE PROCEDURE SqlLog_Update
	@Id uniqueidentifier,
	@ConnectionString nvarchar(max),
	@ComandoTipo nvarchar(50),
	@ComandoSql nvarchar(max),
	@ComandoParametros nvarchar(max),
	@ComandoDeConsulta nvarchar(max),
	@SolicitacaoDataHora datetime,
	@RespostaDataHora datetime,
	@TempoProcessamento float,
	@TempoProcessamentoFormatado nvarchar(50),
	@NumeroRegistrosAfetados int,
	@RetornouDados bit,
	@PilhaExecucao nvarchar(max),
	@NomeAplicacao nvarchar(200),
	@LoginUsuarioLogado nvarchar(200),
	@BytesEnviados bigint,
	@BytesEnviadosFormatado nvarchar(50),
	@BytesRecebidos bigint,
	@BytesRecebidosFormatado nvarchar(50),
	@TempoExecucao bigint,
	@TempoExecucaoFormatado nvarchar(50),
	@Transacional bit,
	@ConnectionId uniqueidentifier,
	@ObjetoNome nvarchar(200),
	@ServidorNome nvarchar(200),
	@NumeroChaveamentos tinyint,
	@ChaveamentosMotivosCodigos nvarchar(200),
	@WebServiceLogId uniqueidentifier,
	@ComandoSolicitacaoDataHora datetime,
	@ComandoRespostaDataHora datetime,
	@ComandoTempoExecucao int,
	@ComandoTempoExecucaoFormatado nvarchar(50)
AS
UPDATE SqlLog SET ConnectionString = @ConnectionString, ComandoTipo = @ComandoTipo, ComandoSql = @ComandoSql, ComandoParametros = @ComandoParametros, ComandoDeConsulta = @ComandoDeConsulta, SolicitacaoDataHora = @SolicitacaoDataHora, RespostaDataHora = @RespostaDataHora, TempoProcessamento = @TempoProcessamento, TempoProcessamentoFormatado = @TempoProcessamentoFormatado, NumeroRegistrosAfetados = @NumeroRegistrosAfetados, RetornouDados = @RetornouDados, PilhaExecucao = @PilhaExecucao, NomeAplicacao = @NomeAplicacao, LoginUsuarioLogado = @LoginUsuarioLogado, BytesEnviados = @BytesEnviados, BytesEnviadosFormatado = @BytesEnviadosFormatado, BytesRecebidos = @BytesRecebidos, BytesRecebidosFormatado = @BytesRecebidosFormatado, TempoExecucao = @TempoExecucao, TempoExecucaoFormatado = @TempoExecucaoFormatado, Transacional = @Transacional, ConnectionId = @ConnectionId, ObjetoNome = @ObjetoNome, ServidorNome = @ServidorNome, NumeroChaveamentos = @NumeroChaveamentos, ChaveamentosMotivosCodigos = @ChaveamentosMotivosCodigos, WebServiceLogId = @WebServiceLogId, ComandoSolicitacaoDataHora = @ComandoSolicitacaoDataHora, ComandoRespostaDataHora = @ComandoRespostaDataHora, ComandoTempoExecucao = @ComandoTempoExecucao, ComandoTempoExecucaoFormatado = @ComandoTempoExecucaoFormatado
WHERE Id = @Id
GO
CREATE PROCEDURE SqlLog_Delete @Id uniqueidentifier AS
DELETE FROM SqlLog WHERE Id = @Id
GO
