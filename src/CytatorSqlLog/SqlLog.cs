/*
 * Business object on CytatorBusinessBase that holds the details of one database command. These
 * include the connection string, command text and parameters, request and response times, elapsed
 * times, bytes sent and received, rows affected, server and object names, and the execution stack.
 * Its class attributes name the Get, Add, Update and Delete procedures and the view, and
 * GetConnector ties every instance to CoreDatabase.SqlLog. Every public setter goes through
 * SetValue; for the byte and time values the setter also rebuilds a formatted text field, but only
 * when SetValue returns true. CheckDataBaseRules turns database errors into exceptions, and
 * RemovePassword is a static helper for connection strings.
 */
using System;
using Csla;
using CoreLibrary.Connector;
using CoreLibrary.Business;
using Otimiza;

namespace CoreLibrary.CytatorSqlLog
{
	#region The business class
	[Serializable]
	[Procedures(Get = "SqlLog_Get", Add = "SqlLog_Add", Update = "SqlLog_Update", Delete = "SqlLog_Delete")]
	[View("SqlLog_View")]
	public class SqlLog : CytatorBusinessBase<SqlLog>
	{
		#region Business Properties and Methods and Constructor
		#region Business Properties and Methods
		#region The fields
		/// <summary>
		/// A new log gets its key at construction; Id has only a protected setter, for loading.
		/// </summary>
		private Guid _id = SequentialGuid.NewGuid();
		/// <summary>
		/// String fields start as empty strings rather than null, so a new log reads as blank text.
		/// </summary>
		private String _connectionString = String.Empty;
		private String _comandoTipo = String.Empty;
		private String _comandoSql = String.Empty;
		private String _comandoParametros = String.Empty;
		private String _comandoDeConsulta = String.Empty;
		/// <summary>
		/// Both stamps default to the local time when the object is built, while
		/// ComandoSolicitacaoDataHora and ComandoRespostaDataHora start at DateTime.MinValue.
		/// </summary>
		private DateTime _solicitacaoDataHora = DateTime.Now;
		private DateTime _respostaDataHora = DateTime.Now;
		/// <summary>
		/// Treated as seconds: its setter scales it by 1000.0 before formatting, unlike the other
		/// durations.
		/// </summary>
		private Double _tempoProcessamento;
		private Int32 _numeroRegistrosAfetados;
		private Boolean _retornouDados;
		private String _pilhaExecucao = String.Empty;
		private String _nomeAplicacao = String.Empty;
		private String _loginUsuarioLogado = String.Empty;
		private Int64 _bytesEnviados;
		/// <summary>
		/// Each formatted field starts as the formatting of 0, matching its numeric field, which
		/// starts at zero, before any setter runs.
		/// </summary>
		private String _bytesEnviadosFormatado = UnitConverter.FormatBytes(0);
		private Int64 _bytesRecebidos;
		private String _bytesRecebidosFormatado = UnitConverter.FormatBytes(0);
		private Int64 _tempoExecucao;
		private String _tempoExecucaoFormatado = UnitConverter.FormatMilliseconds(0);
		private String _tempoProcessamentoFormatado = UnitConverter.FormatMilliseconds(0);
		private Boolean _transacional;
		private Guid _connectionId = Guid.Empty;
		private String _objetoNome = String.Empty;
		private String _servidorNome = String.Empty;
		private Byte _numeroChaveamentos;
		private String _chaveamentosMotivosCodigos = String.Empty;
		private Guid _webServiceLogId = Guid.Empty;
		private DateTime _comandoSolicitacaoDataHora = DateTime.MinValue;
		private DateTime _comandoRespostaDataHora = DateTime.MinValue;
		/// <summary>
		/// Int32, where _tempoExecucao is Int64; both are passed to FormatMilliseconds without
		/// scaling.
		/// </summary>
		private Int32 _comandoTempoExecucao;
		private String _comandoTempoExecucaoFormatado = UnitConverter.FormatMilliseconds(0);
		#endregion //The fields

		/// <summary>
		/// The same connector for every instance, CoreDatabase.SqlLog, independent of the
		/// ConnectionString property value.
		/// </summary>
		public override CytatorSqlConnector GetConnector()
		{
			return CoreDatabase.SqlLog;
		}

		/// <summary>
		/// DataObjectField(true, false) reports Id to data-binding designers as a primary key that
		/// is not an identity column; PrimaryKey tags it with this library's key marker.
		/// </summary>
		[System.ComponentModel.DataObjectField(true, false)]
		[PrimaryKey]
		public Guid Id
		{
			get
			{
				return _id;
			}
			protected set { _id = value; }
		}

		/// <summary>
		/// Stored as given; the setter does not call RemovePassword.
		/// </summary>
		public String ConnectionString
		{
			get { return _connectionString; }
			set
			{
				SetValue(value, ref _connectionString);
			}
		}

		public String ComandoTipo
		{
			get { return _comandoTipo; }
			set
			{
				SetValue(value, ref _comandoTipo);
			}
		}

		public String ComandoSql
		{
			get { return _comandoSql; }
			set
			{
				SetValue(value, ref _comandoSql);
			}
		}

		public String ComandoParametros
		{
			get { return _comandoParametros; }
			set
			{
				SetValue(value, ref _comandoParametros);
			}
		}

		public String ComandoDeConsulta
		{
			get { return _comandoDeConsulta; }
			set
			{
				SetValue(value, ref _comandoDeConsulta);
			}
		}

		public DateTime SolicitacaoDataHora
		{
			get { return _solicitacaoDataHora; }
			set { SetValue(value, ref _solicitacaoDataHora); }
		}

		public DateTime RespostaDataHora
		{
			get { return _respostaDataHora; }
			set { SetValue(value, ref _respostaDataHora); }
		}

		public Double TempoProcessamento
		{
			get { return _tempoProcessamento; }
			set
			{
				// Seconds to milliseconds: 0.25 is passed to FormatMilliseconds as 250.0. The text
				// is rebuilt only when SetValue returns true.
				if (SetValue(value, ref _tempoProcessamento))
					_tempoProcessamentoFormatado = UnitConverter.FormatMilliseconds(_tempoProcessamento * 1000.0);
			}
		}
		/// <summary>
		/// The protected setter writes the text directly, bypassing the recompute in
		/// TempoProcessamento.
		/// </summary>
		public String TempoProcessamentoFormatado { get { return _tempoProcessamentoFormatado; } protected set { _tempoProcessamentoFormatado = value; } }

		public Int32 NumeroRegistrosAfetados
		{
			get { return _numeroRegistrosAfetados; }
			set { SetValue(value, ref _numeroRegistrosAfetados); }
		}

		public Boolean RetornouDados
		{
			get { return _retornouDados; }
			set { SetValue(value, ref _retornouDados); }
		}

		public String PilhaExecucao
		{
			get { return _pilhaExecucao; }
			set
			{
				SetValue(value, ref _pilhaExecucao);
			}
		}

		public String NomeAplicacao
		{
			get { return _nomeAplicacao; }
			set
			{
				SetValue(value, ref _nomeAplicacao);
			}
		}

		public String LoginUsuarioLogado
		{
			get { return _loginUsuarioLogado; }
			set
			{
				SetValue(value, ref _loginUsuarioLogado);
			}
		}

		public Int64 BytesEnviados
		{
			get { return _bytesEnviados; }
			set
			{
				// The raw byte count goes to FormatBytes; BytesRecebidos follows the same pattern.
				if (SetValue(value, ref _bytesEnviados))
					_bytesEnviadosFormatado = UnitConverter.FormatBytes(_bytesEnviados);
			}
		}
		public String BytesEnviadosFormatado { get { return _bytesEnviadosFormatado; } protected set { _bytesEnviadosFormatado = value; } }

		public Int64 BytesRecebidos
		{
			get { return _bytesRecebidos; }
			set
			{
				if (SetValue(value, ref _bytesRecebidos))
					_bytesRecebidosFormatado = UnitConverter.FormatBytes(_bytesRecebidos);
			}
		}
		public String BytesRecebidosFormatado { get { return _bytesRecebidosFormatado; } protected set { _bytesRecebidosFormatado = value; } }

		public Int64 TempoExecucao
		{
			get { return _tempoExecucao; }
			set
			{
				// Passed unscaled, so the value is treated as milliseconds, unlike
				// TempoProcessamento.
				if (SetValue(value, ref _tempoExecucao))
					_tempoExecucaoFormatado = UnitConverter.FormatMilliseconds(_tempoExecucao);
			}
		}
		public String TempoExecucaoFormatado { get { return _tempoExecucaoFormatado; } protected set { _tempoExecucaoFormatado = value; } }

		public Boolean Transacional
		{
			get { return _transacional; }
			set { SetValue(value, ref _transacional); }
		}

		public Guid ConnectionId
		{
			get { return _connectionId; }
			set { SetValue(value, ref _connectionId); }
		}

		public String ObjetoNome
		{
			get { return _objetoNome; }
			set
			{
				SetValue(value, ref _objetoNome);
			}
		}

		public String ServidorNome
		{
			get { return _servidorNome; }
			set
			{
				SetValue(value, ref _servidorNome);
			}
		}

		public Byte NumeroChaveamentos
		{
			get { return _numeroChaveamentos; }
			set { SetValue(value, ref _numeroChaveamentos); }
		}

		public String ChaveamentosMotivosCodigos
		{
			get { return _chaveamentosMotivosCodigos; }
			set
			{
				SetValue(value, ref _chaveamentosMotivosCodigos);
			}
		}

		public Guid WebServiceLogId
		{
			get { return _webServiceLogId; }
			set { SetValue(value, ref _webServiceLogId); }
		}

		public DateTime ComandoSolicitacaoDataHora
		{
			get { return _comandoSolicitacaoDataHora; }
			set { SetValue(value, ref _comandoSolicitacaoDataHora); }
		}

		public DateTime ComandoRespostaDataHora
		{
			get { return _comandoRespostaDataHora; }
			set { SetValue(value, ref _comandoRespostaDataHora); }
		}

		public Int32 ComandoTempoExecucao
		{
			get { return _comandoTempoExecucao; }
			set
			{
				// Treated as milliseconds, like TempoExecucao.
				if (SetValue(value, ref _comandoTempoExecucao))
					_comandoTempoExecucaoFormatado = UnitConverter.FormatMilliseconds(_comandoTempoExecucao);
			}
		}
		public String ComandoTempoExecucaoFormatado { get { return _comandoTempoExecucaoFormatado; } protected set { _comandoTempoExecucaoFormatado = value; } }

		/// <summary>
		/// Hands the base class _id as this object's identity value.
		/// </summary>
		protected override object GetIdValue()
		{
			return _id;
		}

		#endregion //Business Properties and Methods

		#region Initialize data

		/// <summary>
		/// Protected, so outside code cannot call new SqlLog(); ConnectorManager's
		/// Activator.CreateInstance(type, true) still reaches a non-public constructor like this
		/// one.
		/// </summary>
		protected SqlLog()
		{ /* require use of factory method */ }

		#endregion //Initialize data

		#region Factory Methods
		#endregion //Factory Methods
		#endregion //Business Properties and Methods and Constructor

        /// <summary>
        /// SQL Server gives error number 50000 to a RAISERROR raised with message text only, so
        /// such errors surface as a DatabaseValidationException carrying that text. Any other
        /// number throws the original exception object again.
        /// </summary>
        protected override void CheckDataBaseRules(CheckDatabaseRulesEventArgs e)
        {
            if (e.Exception.Number == 50000)
                throw new DatabaseValidationException(e.Exception.Message);
            else
                throw e.Exception;
        }

        /// <summary>
        /// Masks the password before a connection string is stored in the log. Null or empty input
        /// gives an empty string, and so does a string the builder cannot parse, since its password
        /// cannot be masked.
        /// </summary>
        public static String RemovePassword(String connectionString)
        {
            if (String.IsNullOrEmpty(connectionString))
                return String.Empty;

            try
            {
                System.Data.SqlClient.SqlConnectionStringBuilder connectionStringBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
                // Setting Password adds the keyword even when the input had none, so "Integrated
                // Security=true" comes back with Password=*** added.
                connectionStringBuilder.Password = "***";

                // The builder rewrites the string with its own keyword names, so an input using
                // Server=x comes back as Data Source=x.
                return connectionStringBuilder.ConnectionString;
            }
            catch { }

            return String.Empty;
        }
	}
	#endregion //The business class
}
