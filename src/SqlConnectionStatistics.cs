using System.Collections;

namespace CoreLibrary
{
	/// <summary>
	/// Esta classe encapsula os dados de monitoramente de performance do 
	/// componente SqlConnection. Para mais informações sobre estes dados, 
	/// consulte Monitoring SqlConnection Data in the .NET Framework.
	/// </summary>
	public class SqlConnectionStatistics
	{
		/// <summary>
		/// Keys absent from the table read as 0, so every counter is safe to read even when the
		/// driver did not supply that entry.
		/// </summary>
		private Hashtable _statistics;

		/// <summary>
		/// Obtém total de linhas inseridas, atualizadas ou excluídas.
		/// </summary>
		public long IduRows
		{
			get
			{
				// The cast assumes the stored value is boxed as long; any other boxed type throws
				// InvalidCastException.
				return (long)(_statistics["IduRows"] ?? (long)0);
			}
		}

		/// <summary>
		/// Obtém total número de comandos preparados nesta conexão.
		/// </summary>
		public long Prepares
		{
			get
			{
				return (long)(_statistics["Prepares"] ?? (long)0);
			}
		}

		/// <summary>
		/// Obtém total de comandos preparados em execução.
		/// </summary>
		public long PreparedExecs
		{
			get
			{
				return (long)(_statistics["PreparedExecs"] ?? (long)0);
			}
		}

		/// <summary>
		/// Obtém total de tempo de conexão.
		/// </summary>
		public long ConnectionTime
		{
			get
			{
				return (long)(_statistics["ConnectionTime"] ?? (long)0);
			}
		}

		/// <summary>
		/// Obtém total de operações do servidor do tipo SELECT.
		/// </summary>
		public long SelectCount
		{
			get
			{
				return (long)(_statistics["SelectCount"] ?? (long)0);
			}
		}

		/// <summary>
		/// Obtém número de transações bem-sucedidas, incluindo as transações de usuários e as criadas por enserrados.
		/// </summary>
		public long Transactions
		{
			get
			{
				return (long)(_statistics["Transactions"] ?? (long)0);
			}
		}

		///<summary>
		/// Obtém número de bytes enviados pelo grupo.
		///</summary>
		public long BytesSent
		{
			get
			{
				return (long)(_statistics["BytesSent"] ?? (long)0);
			}
		}

		///<summary>
		/// Obtém carimbos de tempo decorridos enquanto o aplicativo aguarda que o servidor sinalize ao SqlConnection que a execução do comando terminou.
		///</summary>
		public long NetworkServerTime
		{
			get
			{
				return (long)(_statistics["NetworkServerTime"] ?? (long)0);
			}
		}

		///<summary>
		/// Obtém número total de conjunto de resultados seleção.
		///</summary>
		public long SumResultSets
		{
			get
			{
				return (long)(_statistics["SumResultSets"] ?? (long)0);
			}
		}

		///<summary>
		/// Obtém número de buffers do TDS recebidos pelo grupo.
		///</summary>
		public long BuffersReceived
		{
			get
			{
				return (long)(_statistics["BuffersReceived"] ?? (long)0);
			}
		}

		///<summary>
		/// Obtém número de bytes recebidos pelo grupo.
		///</summary>
		public long BytesReceived
		{
			get
			{
				return (long)(_statistics["BytesReceived"] ?? (long)0);
			}
		}

		///<summary>
		/// Obtém total de comandos não preparados em execução.
		///</summary>
		public long UnpreparedExecs
		{
			get
			{
				return (long)(_statistics["UnpreparedExecs"] ?? (long)0);
			}
		}

		///<summary>
		/// Obtém número de viagens de ida e volta de TDS que o cliente fez para o servidor.
		///</summary>
		public long ServerRoundtrips
		{
			get
			{
				return (long)(_statistics["ServerRoundtrips"] ?? (long)0);
			}
		}

		///<summary>
		/// Obtém total número de operações INSERIR, ATUALIZAR e EXCLUIR.
		///</summary>
		public long IduCount
		{
			get
			{
				return (long)(_statistics["IduCount"] ?? (long)0);
			}
		}

		///<summary>
		/// Obtém número de buffers do TDS enviados pelo grupo.
		///</summary>
		public long BuffersSent
		{
			get
			{
				return (long)(_statistics["BuffersSent"] ?? (long)0);
			}
		}

		///<summary>
		/// Obtém total de tempo da execução.
		///</summary>
		public long ExecutionTime
		{
			get
			{
				return (long)(_statistics["ExecutionTime"] ?? (long)0);
			}
		}

		///<summary>
		/// Obtém número total de linhas selecionadas.
		///</summary>
		public long SelectRows
		{
			get
			{
				return (long)(_statistics["SelectRows"] ?? (long)0);
			}
		}

		///<summary>
		/// Obtém o número de cursores abertos.
		///</summary>
		public long CursorOpens
		{
			get
			{
				return (long)(_statistics["CursorOpens"] ?? (long)0);
			}
		}

		/// <summary>
		/// Keeps the caller's table without copying, so later changes to it show through these
		/// properties.
		/// </summary>
		internal SqlConnectionStatistics(Hashtable statistics)
		{
			_statistics = statistics;
		}
	}
}
