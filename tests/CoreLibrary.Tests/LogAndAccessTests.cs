/*
 * Checks SQL logging and access rules. Commands run through a logging connector are expected to
 * leave SqlLog rows holding the command text, parameters, affected count and details of the user
 * set in Csla.ApplicationContext.User. Access rights are read per profile from a permissions table
 * and checked by class or permission name. The constructor runs the log and access-rule scripts
 * once per process, behind a static flag, and creates a Registro table. Tests that set a user
 * reset it to null in finally so later tests do not inherit it.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Security.Principal;
using CoreLibrary.Connector;
using CoreLibrary.CytatorSqlLog;
using Otimiza;
using Xunit;

namespace CoreLibrary.Tests
{
	/// <summary>
	/// Principal that also supplies login, profile and context ids; the logging test expects its
	/// Login and ContextId in the log row, and PerfilId selects the access rights.
	/// </summary>
	public class Usuario : GenericPrincipal, IAutenticacaoInfo, IPrincipalContextId
	{
		public Usuario(Guid perfilId) : base(new GenericIdentity("maria"), new string[0]) { PerfilId = perfilId; }
		public Guid Id => Guid.Empty;
		public Guid EmpresaId => Guid.Empty;
		public Guid GrupoId => Guid.Empty;
		public Guid OrgaoId => Guid.Empty;
		public string Login => "maria";
		public Guid PerfilId { get; }
		public Guid ContextId { get; } = Guid.NewGuid();
	}

	/// <summary>
	/// Ties the class to the permission name "Vendas"; CanDo with an action looks up "Vendas."
	/// followed by the action.
	/// </summary>
	[AccessRule("Vendas")]
	public class Venda { }

	[Collection("Server")]
	public class LogAndAccessTests
	{
		private static readonly string LogConnection = ConfigurationManager.AppSettings["SqlLogConnectionString"];
		private static readonly string AccessConnection = ConfigurationManager.AppSettings["AccessRulesConnectionString"];
		private static bool _created;
		/// <summary>
		/// The values after profile and name are the rights in order: view, add, update, delete,
		/// execute.
		/// </summary>
		private const string Permissao = "INSERT INTO Acesso_PerfisPermissoes (PerfilId, PermissaoNome, Visualizar, Adicionar, Alterar, Excluir, Executar) VALUES (?, ?, ?, ?, ?, ?, ?)";

		public LogAndAccessTests()
		{
			if (_created)
				return;
			_created = true;
			ServerFixture.RunScript(LogConnection, "SqlLog.sql");
			ServerFixture.RunScript(AccessConnection, "AccessRules.sql");
			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE Registro (Id int)");
		}

		/// <summary>
		/// Finds a log row by its command text; SingleOrDefault allows at most one match, so each
		/// text used here must be unique within the log.
		/// </summary>
		private static SqlLog LogRow(string comandoSql)
		{
			return SqlLog.Select("ComandoSql LIKE ?", comandoSql).SingleOrDefault();
		}

		[Fact]
		public void Commands_leave_log_rows_by_setting_and_rule()
		{
			var usuario = new Usuario(Guid.NewGuid());
			Csla.ApplicationContext.User = usuario;
			try
			{
				var connector = new CytatorSqlConnector(new[] { ServerFixture.Principal }, LogQueryType.LogAllQueries, false);
				Assert.Equal(1, connector.Execute("INSERT INTO Registro (Id) VALUES (?)", 41).RowsAffected);
				// The '?' placeholder is logged as '@0', and the parameter value is stored
				// separately as "@0=41".
				var row = LogRow("INSERT INTO Registro (Id) VALUES (@0)");
				Assert.NotNull(row);
				Assert.Contains("@0=41", row.ComandoParametros);
				Assert.Equal("Registro", row.ObjetoNome);
				Assert.Equal(1, row.NumeroRegistrosAfetados);
				Assert.Equal("maria", row.LoginUsuarioLogado);
				Assert.Equal(usuario.ContextId, row.WebServiceLogId);
				Assert.Equal(CoreParameters.NomeAplicacao, row.NomeAplicacao);
				Assert.Equal(0, row.NumeroChaveamentos);
				Assert.Equal(row.Id, SqlLog.Get(row.Id).Id);
				connector.ExecuteScalar("SELECT Id AS DataUpdate FROM Registro");
				Assert.Equal("Registro", LogRow("SELECT Id AS DataUpdate FROM Registro").ObjetoNome);

				// A connector built from one string uses its default logging. The count of 1
				// afterward shows that only the first insert was logged and this one was not.
				var byRule = new CytatorSqlConnector(ServerFixture.Principal);
				byRule.Execute("INSERT INTO Registro (Id) VALUES (?)", 42);
				Assert.Equal(1, (int)new CytatorSqlConnector(LogConnection, LogQueryType.LogDisabled, false).ExecuteScalar("SELECT COUNT(*) FROM SqlLog WHERE ComandoSql LIKE ?", "INSERT INTO Registro%"));

				// The first string cannot connect. The failure is expected to be logged as a
				// "Connection" entry with the password masked and a stack trace stored.
				using (var cn = new CytatorSqlConnection(new[] { "Data Source=127.0.0.1,1;Initial Catalog=Nada;User ID=sa;Password=segredo;Pooling=false;Connect Timeout=2", ServerFixture.Principal }, LogQueryType.LogAllQueries))
					cn.Open();
				var falha = SqlLog.Select("ComandoTipo = ?", "Connection").Single();
				Assert.Contains("Nada", falha.ConnectionString);
				Assert.DoesNotContain("segredo", falha.ConnectionString);
				Assert.Contains("***", falha.ConnectionString);
				Assert.DoesNotContain("segredo", SqlLog.RemovePassword("Data Source=x;Password=segredo;Provedor=y"));
				Assert.False(string.IsNullOrEmpty(falha.PilhaExecucao));
			}
			finally
			{
				Csla.ApplicationContext.User = null;
			}
		}

		[Fact]
		public void SqlLog_connector_follows_its_connection_strings()
		{
			// With SqlLogConnections unset, the log connector uses its configured catalog; setting
			// the property redirects it, and null restores the default.
			Assert.Equal("CoreLog", CoreDatabase.SqlLog.ExecuteScalar("SELECT DB_NAME()"));
			CoreDatabase.SqlLogConnections = new[] { ServerFixture.Second };
			try
			{
				Assert.Equal("CoreTests2", CoreDatabase.SqlLog.ExecuteScalar("SELECT DB_NAME()"));
			}
			finally
			{
				CoreDatabase.SqlLogConnections = null;
			}
		}

		[Fact]
		public void Access_rules_come_from_the_profile_rights()
		{
			var perfil = Guid.NewGuid();
			ServerFixture.Run(AccessConnection, Permissao, perfil, "Vendas", true, false, true, false, false);
			ServerFixture.Run(AccessConnection, Permissao, perfil, "Vendas.Faturar", false, false, false, false, true);
			ServerFixture.Run(AccessConnection, Permissao, perfil, "Cliente", true, true, false, false, false);

			// Without a user, or with a principal lacking profile information, rule checks throw.
			Csla.ApplicationContext.User = null;
			Assert.Throws<Exception>(() => AccessRuleInfo.CanGet<Venda>());
			Csla.ApplicationContext.User = new GenericPrincipal(new GenericIdentity("x"), new string[0]);
			Assert.Throws<Exception>(() => AccessRuleInfo.CanGet<Venda>());
			try
			{
				Csla.ApplicationContext.User = new Usuario(perfil);
				var rules = AccessRuleInfo.GetRules("Vendas");
				// The Vendas row grants view and update only, so Add and Delete are false. Faturar
				// has an execute grant, while Cancelar has no row and is refused.
				Assert.True(rules.Visualizar);
				Assert.False(rules.Adicionar);
				Assert.Equal(perfil, rules.PerfilId);
				Assert.True(AccessRuleInfo.GetRule<Venda>(RuleType.Update));
				Assert.True(AccessRuleInfo.CanGet<Venda>());
				Assert.False(AccessRuleInfo.CanAdd<Venda>());
				Assert.True(AccessRuleInfo.CanUpdate<Venda>());
				Assert.False(AccessRuleInfo.CanDelete<Venda>());
				Assert.True(AccessRuleInfo.CanDo<Venda>("Faturar"));
				Assert.False(AccessRuleInfo.CanDo<Venda>("Cancelar"));

				// Cliente needs no attribute: its row grants view and add but not delete.
				Assert.True(Cliente.CanGet());
				Assert.True(Cliente.CanAdd());
				Assert.False(Cliente.CanDelete());
			}
			finally
			{
				Csla.ApplicationContext.User = null;
			}
		}
	}
}
