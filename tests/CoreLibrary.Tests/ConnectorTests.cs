/*
 * Exercises the connector against a SQL Server catalog. Entity classes declared here map to
 * tables, views and stored procedures through attributes, and each test drives them through static
 * business-object methods or the connector's generic methods, then asserts on the rows and values
 * that come back. The constructor creates the shared tables and procedures once per process,
 * behind a static flag, so every test can assume they exist; some tests create further objects of
 * their own. All tests share the "Server" collection fixture, so they run against one server and
 * see each other's rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using CoreLibrary.Business;
using CoreLibrary.BusinessHistory;
using CoreLibrary.Connector;
using CoreLibrary.Connector.Core;
using TalberiaCoreSF;
using Xunit;

namespace CoreLibrary.Tests
{
	/// <summary>
	/// Business object over the Cliente table and the one most tests use. Codigo is filled by the
	/// column identity and Criado by the column default, and the save test expects both to be
	/// copied back after the insert.
	/// </summary>
	[Serializable]
	[Table("Cliente")]
	public class Cliente : CytatorBusinessBase<Cliente>
	{
		private Guid _id;
		private int _codigo;
		private string _nome;
		private DateTime _criado;

		/// <summary>
		/// The constructor is private, so instances come from the static New and Get methods.
		/// </summary>
		private Cliente() { }

		public override CytatorSqlConnector GetConnector() => CoreDatabase.Principal;

		/// <summary>
		/// A key is generated only for a new object that has none, so New yields a savable primary
		/// key while a loaded object keeps its stored Id.
		/// </summary>
		protected override void OnInstanceCreated() { if (IsNew && _id == Guid.Empty) _id = Guid.NewGuid(); }

		[PrimaryKey]
		public Guid Id { get => _id; set => SetValue(value, ref _id); }

		/// <summary>
		/// The column is IDENTITY, so the server supplies the value; the save test asserts it is
		/// positive once Save returns.
		/// </summary>
		[AutoIncrement]
		public int Codigo { get => _codigo; set => SetValue(value, ref _codigo); }

		/// <summary>
		/// The Try test expects TrySave on a new object without Nome to fail with a message naming
		/// Nome and to insert no row.
		/// </summary>
		[ValueRequired]
		public string Nome { get => _nome; set => SetValue(value, ref _nome); }

		/// <summary>
		/// Combined with the Add and Update output query, GetOnly means the value is read back
		/// rather than written. The save test sets Criado to default before an update and still
		/// finds the stored insert time afterward.
		/// </summary>
		[GetOnly, OutputQuery(OutputQueryType.Add | OutputQueryType.Update)]
		public DateTime Criado { get => _criado; set => SetValue(value, ref _criado); }
	}

	/// <summary>
	/// Saves through the four named procedures instead of generated SQL. Pedido_Add sets Versao to
	/// 1 and raises an error for the description 'proibido'; Pedido_Update increments Versao.
	/// </summary>
	[Serializable]
	[Table("Pedido")]
	[Procedures(Get = "Pedido_Get", Add = "Pedido_Add", Update = "Pedido_Update", Delete = "Pedido_Delete")]
	public class Pedido : CytatorBusinessBase<Pedido>
	{
		private Guid _id;
		private string _descricao;
		private int _versao;

		private Pedido() { }

		public override CytatorSqlConnector GetConnector() => CoreDatabase.Principal;

		[PrimaryKey]
		public Guid Id { get => _id; set => SetValue(value, ref _id); }

		public string Descricao { get => _descricao; set => SetValue(value, ref _descricao); }

		/// <summary>
		/// Versao travels as an output parameter on Add and Update, so the value each procedure
		/// assigns lands back in the object: 1 after the first save, 2 after the second.
		/// </summary>
		[OutputParameter(OutputParameterType.Add | OutputParameterType.Update)]
		public int Versao { get => _versao; set => SetValue(value, ref _versao); }
	}

	/// <summary>
	/// Read-only object over the Cliente view exposing only Id and Nome; the read test loads it by
	/// key, by filter and by count.
	/// </summary>
	[Serializable]
	[View("Cliente")]
	public class ClienteLeitura : CytatorReadOnlyBase<ClienteLeitura>
	{
		private Guid _id;
		private string _nome;

		public override CytatorSqlConnector GetConnector() => CoreDatabase.Principal;

		[PrimaryKey]
		public Guid Id { get => _id; set => SetValue(value, ref _id); }

		public string Nome { get => _nome; set => SetValue(value, ref _nome); }
	}

	/// <summary>
	/// History-logging object whose OnSaveHistory override appends each reported operation and its
	/// property values to Historico, so tests can inspect exactly what the base class reports.
	/// </summary>
	[Serializable]
	[Table("Contato")]
	public class ContatoCliente : CytatorHistoryLogBusinessBase<ContatoCliente>
	{
		/// <summary>
		/// Every instance starts with a random key; a load overwrites it through the Id setter.
		/// </summary>
		private Guid _id = Guid.NewGuid();
		private string _nome;
		private string _telefone;

		/// <summary>
		/// Recorded history is left out of serialized copies of the object.
		/// </summary>
		[NonSerialized]
		public List<Tuple<OperationTypes, HistoryLogPropertyValueInfo[]>> Historico = new List<Tuple<OperationTypes, HistoryLogPropertyValueInfo[]>>();

		private ContatoCliente() { }

		public override CytatorSqlConnector GetConnector() => CoreDatabase.Principal;

		[PrimaryKey]
		public Guid Id { get => _id; set => SetValue(value, ref _id); }

		public string Nome { get => _nome; set => SetValue(value, ref _nome); }

		public string Telefone { get => _telefone; set => SetValue(value, ref _telefone); }

		protected override void OnSaveHistory(HistoryLogPropertyValueInfo[] historyLogProperties, OperationTypes operationType)
			=> Historico.Add(Tuple.Create(operationType, historyLogProperties));

		/// <summary>
		/// Marks database rule errors as handled, so a save rejected by the Telefone CHECK
		/// constraint does not throw. The history tests rely on such a save leaving no history
		/// entry.
		/// </summary>
		protected override void CheckDataBaseRules(CheckDatabaseRulesEventArgs e) => e.Handled = true;
	}

	/// <summary>Saves through two connection strings, the first of which never answers.</summary>
	[Serializable]
	[Table("Cliente")]
	public class ClienteReserva : CytatorBusinessBase<ClienteReserva>
	{
		/// <summary>
		/// A random key from construction, so New already yields a savable object.
		/// </summary>
		private Guid _id = Guid.NewGuid();
		private string _nome;

		private ClienteReserva() { }

		/// <summary>
		/// Builds a fresh connector on each call, with two connection strings tried in list order;
		/// Connect Timeout=2 keeps the failing first attempt short.
		/// </summary>
		public override CytatorSqlConnector GetConnector()
			=> new CytatorSqlConnector(new[] { "Data Source=127.0.0.1,1;Initial Catalog=CoreTests;User ID=sa;Password=x;Pooling=false;Connect Timeout=2", ServerFixture.Principal }, LogQueryType.LogDisabled, false);

		[PrimaryKey]
		public Guid Id { get => _id; set => SetValue(value, ref _id); }

		public string Nome { get => _nome; set => SetValue(value, ref _nome); }
	}

	/// <summary>
	/// Plain row type for ProcedureQuery; its properties match the Id and Nome columns that the
	/// Somar procedure selects.
	/// </summary>
	public class Soma
	{
		public int Id { get; set; }
		public string Nome { get; set; }
	}

	/// <summary>
	/// Plain class with a two-column key (Turma, Aluno), used through the connector's generic
	/// methods.
	/// </summary>
	[Table("Matricula")]
	public class Matricula
	{
		[PrimaryKey]
		public int Turma { get; set; }
		[PrimaryKey]
		public int Aluno { get; set; }
		/// <summary>
		/// Numero is IDENTITY on the server, so it is left out of the values the insert sends.
		/// </summary>
		[AutoIncrement]
		public int Numero { get; set; }
		public string Nota { get; set; }
		/// <summary>
		/// Rowversion is read back after every operation; the test expects the value after an
		/// update to differ from the one after the insert.
		/// </summary>
		[RowVersion, OutputQuery(OutputQueryType.All)]
		public byte[] Versao { get; set; }
	}

	public enum Situacao { Ativa, Encerrada }

	/// <summary>
	/// Schema-qualified table name; the test reads through Get to show the dotted name resolves.
	/// </summary>
	[Table("dbo.Medida")]
	public class Medida
	{
		[PrimaryKey]
		public int Id { get; set; }
		/// <summary>
		/// Maps to a smallint column; the test expects the stored 7 to land in this wider nullable
		/// type.
		/// </summary>
		public int? Pequeno { get; set; }
		/// <summary>
		/// Stored as varchar text; the value 'Encerrada' is expected to map to Situacao.Encerrada.
		/// </summary>
		public Situacao? Estado { get; set; }
	}

	/// <summary>
	/// Plain class saved through named procedures; the tests pass extra parameters (Origem, Resumo)
	/// beside those derived from its properties.
	/// </summary>
	[Procedures(Get = "Tarefa_Get", Add = "Tarefa_Add", Update = "Tarefa_Update", Delete = "Tarefa_Delete")]
	public class Tarefa
	{
		[PrimaryKey]
		public int Id { get; set; }
		public double Peso { get; set; }
		[OutputParameter(OutputParameterType.Update)]
		public string Codigo { get; set; }
	}

	[Collection("Server")]
	public class ConnectorTests
	{
		/// <summary>
		/// xUnit creates a new class instance per test, and the flag stops later instances from
		/// re-running CREATE TABLE on objects that already exist.
		/// </summary>
		private static bool _created;

		public ConnectorTests()
		{
			if (_created)
				return;
			_created = true;
			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE Cliente (Id uniqueidentifier NOT NULL PRIMARY KEY, Codigo int IDENTITY(1,1) NOT NULL, Nome nvarchar(50) NULL, Criado datetime NOT NULL DEFAULT GETDATE())");
			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE Pedido (Id uniqueidentifier NOT NULL PRIMARY KEY, Descricao nvarchar(100) NULL, Versao int NOT NULL)");
			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE Contato (Id uniqueidentifier NOT NULL PRIMARY KEY, Nome nvarchar(50) NULL, Telefone varchar(20) NULL CHECK (Telefone <> 'erro'))");
			ServerFixture.Run(ServerFixture.Principal, "CREATE PROCEDURE Pedido_Get @Id uniqueidentifier AS SELECT Id, Descricao, Versao FROM Pedido WHERE Id = @Id");
			ServerFixture.Run(ServerFixture.Principal, "CREATE PROCEDURE Pedido_Add @Id uniqueidentifier, @Descricao nvarchar(100), @Versao int OUTPUT AS BEGIN IF @Descricao = 'proibido' RAISERROR('Descricao proibida', 16, 1) SET @Versao = 1 INSERT INTO Pedido (Id, Descricao, Versao) VALUES (@Id, @Descricao, @Versao) END");
			ServerFixture.Run(ServerFixture.Principal, "CREATE PROCEDURE Pedido_Update @Id uniqueidentifier, @Descricao nvarchar(100), @Versao int OUTPUT AS BEGIN SET @Versao = @Versao + 1 UPDATE Pedido SET Descricao = @Descricao, Versao = @Versao WHERE Id = @Id END");
			ServerFixture.Run(ServerFixture.Principal, "CREATE PROCEDURE Pedido_Delete @Id uniqueidentifier AS DELETE FROM Pedido WHERE Id = @Id");
		}

		/// <summary>
		/// Creates and saves a Cliente with the given name; tests use it to seed rows.
		/// </summary>
		private static Cliente NovoCliente(string nome)
		{
			var cliente = Cliente.New();
			cliente.Nome = nome;
			cliente.Save();
			return cliente;
		}

		[Fact]
		public void Business_object_is_saved_read_updated_and_deleted_through_generated_sql()
		{
			var cliente = Cliente.New();
			Assert.True(cliente.IsNew);
			cliente.Nome = "Ana";
			// Save returns the affected row count, 1 for the insert.
			Assert.Equal(1, cliente.Save());
			Assert.False(cliente.IsNew);
			Assert.True(cliente.Codigo > 0);
			Assert.NotEqual(default(DateTime), cliente.Criado);

			var lido = Cliente.Get(cliente.Id);
			Assert.Equal("Ana", lido.Nome);
			Assert.Equal(cliente.Codigo, lido.Codigo);
			// Equality and ToString follow the primary key, so a separately loaded copy equals the
			// original and prints its Id.
			Assert.Equal(cliente, lido);
			Assert.Equal(cliente.Id.ToString(), lido.ToString());

			lido.Nome = "Ana Maria";
			// Criado is GetOnly, so this assignment is not written; after Save the value read back
			// equals the original insert time.
			lido.Criado = default(DateTime);
			Assert.Equal(1, lido.Save());
			Assert.Equal(cliente.Criado, lido.Criado);
			Assert.Equal("Ana Maria", Cliente.Get(cliente.Id).Nome);

			// Delete only marks the object and TrySave performs the deletion. Clearing the
			// required Nome first shows the delete is expected to succeed even though validation
			// would reject an insert or update.
			lido.Nome = null;
			lido.Delete();
			Assert.True(lido.TrySave().Sucesso);
			// A missing key gives null from Get rather than an exception.
			Assert.Null(Cliente.Get(cliente.Id));

			var outro = NovoCliente("Bia");
			Assert.Equal(1, Cliente.Delete(outro.Id));
			// The static Delete by key returns the affected count: 1 the first time, 0 once the
			// row is gone.
			Assert.Equal(0, Cliente.Delete(outro.Id));
		}

		[Fact]
		public void Object_inserted_through_a_later_connection_string_is_updated_there()
		{
			var cliente = ClienteReserva.New();
			cliente.Nome = "Reserva";
			cliente.Save();
			// ConnectionStringIndex records which string in the list served the insert. Index 1 is
			// the second, reachable one, and the following update is expected to go to the same
			// catalog.
			Assert.Equal(1, cliente.ConnectionStringIndex);
			cliente.Nome = "Reserva 2";
			Assert.Equal(1, cliente.Save());
			Assert.Equal("Reserva 2", Cliente.Get(cliente.Id).Nome);
		}

		[Fact]
		public void Select_count_keys_top_order_and_pages()
		{
			// Clears rows left by other tests so the counts and orderings below see only these
			// five names.
			ServerFixture.Run(ServerFixture.Principal, "DELETE FROM Cliente");
			foreach (var nome in new[] { "d", "b", "e", "a", "c" })
				NovoCliente(nome);

			Assert.Equal(5, Cliente.SelectCount(null));
			// Placeholders accept '?' here and '@0' below. 'Nome > ?' with "c" matches d and e,
			// giving 2.
			Assert.Equal(2, Cliente.SelectCount("Nome > ?", "c"));
			Assert.Equal(new[] { "a", "b" }, Cliente.Select(new QueryOptions { Top = 2, OrderBy = "Nome" }, "").Select(c => c.Nome));
			Assert.Equal(new[] { "e" }, Cliente.Select("Nome = @0", "e").Select(c => c.Nome));
			ServerFixture.Run(ServerFixture.Principal, "CREATE VIEW ClienteVogal AS SELECT * FROM Cliente WHERE Nome IN ('a', 'e')");
			// ViewName reads from the view instead of the table: of a and e, descending order with
			// Top 1 gives e.
			Assert.Equal(new[] { "e" }, Cliente.Select(new QueryOptions { ViewName = "ClienteVogal", OrderBy = "Nome DESC", Top = 1 }, null).Select(c => c.Nome));
			var pk = Cliente.SelectPk("Nome = ?", "b");
			Assert.Equal("b", Cliente.Get(pk).Nome);

			// Pages are numbered from 1: with 2 rows per page over a to e, page 1 is a,b, page 2
			// is c,d and page 3 is only e.
			Assert.Equal(new[] { "a", "b" }, Cliente.Select(new QueryOptions { PageNumber = 1, RowsPerPage = 2, OrderBy = "Nome" }, null).Select(c => c.Nome));
			Assert.Equal(new[] { "c", "d" }, Cliente.Select(new QueryOptions { PageNumber = 2, RowsPerPage = 2, OrderBy = "Nome" }, null).Select(c => c.Nome));
			Assert.Equal(new[] { "e" }, Cliente.Select(new QueryOptions { PageNumber = 3, RowsPerPage = 2, OrderBy = "Nome" }, null).Select(c => c.Nome));

			// A server that does not answer the version query counts as older: the ROW_NUMBER form.
			var older = new CytatorSqlConnector(new[] { "Data Source=127.0.0.1,1;Initial Catalog=CoreTests;User ID=sa;Password=x;Pooling=false;Connect Timeout=2", ServerFixture.Principal }, LogQueryType.LogDisabled, false);
			var trace = new System.IO.StringWriter();
			var listener = new TextWriterTraceListener(trace);
			Trace.Listeners.Add(listener);
			// Query logging plus the trace listener captures the generated SQL, so the test can
			// check which paging form was sent; the finally block restores both.
			CoreParameters.ConsoleLogQuery = true;
			try
			{
				Assert.Equal(new[] { "c", "d" }, older.Select<ClienteLeitura>(new QueryOptions { PageNumber = 2, RowsPerPage = 2, OrderBy = "Nome" }, null).Select(c => c.Nome));
			}
			finally
			{
				CoreParameters.ConsoleLogQuery = false;
				Trace.Listeners.Remove(listener);
			}
			listener.Flush();
			Assert.Contains("ROW_NUMBER()", trace.ToString());

			// Paging without OrderBy, or a page number without RowsPerPage, is expected to throw
			// with a message naming the missing option.
			Assert.Contains("OrderBy", Assert.Throws<Exception>(() => Cliente.Select(new QueryOptions { PageNumber = 2, RowsPerPage = 2 }, null)).Message);
			Assert.Contains("RowsPerPage", Assert.Throws<Exception>(() => Cliente.Select(new QueryOptions { PageNumber = 1 }, null)).Message);
		}

		[Fact]
		public void Stored_procedures_named_by_the_class_save_and_copy_outputs_back()
		{
			var pedido = Pedido.New();
			pedido.Id = Guid.NewGuid();
			pedido.Descricao = "primeiro";
			pedido.Save();
			Assert.Equal(1, pedido.Versao);

			pedido.Descricao = "segundo";
			pedido.Save();
			Assert.Equal(2, pedido.Versao);

			var lido = Pedido.Get(pedido.Id);
			Assert.Equal("segundo", lido.Descricao);
			Assert.Equal(2, lido.Versao);

			Assert.Equal(1, Pedido.Delete(pedido.Id));
			Assert.Null(Pedido.Get(pedido.Id));

			var proibido = Pedido.New();
			proibido.Id = Guid.NewGuid();
			proibido.Descricao = "proibido";
			// The RAISERROR in Pedido_Add surfaces as DatabaseValidationException carrying the
			// server's message.
			var erro = Assert.Throws<DatabaseValidationException>(() => proibido.Save());
			Assert.Contains("Descricao proibida", erro.Message);
		}

		[Fact]
		public void Procedures_called_directly_take_in_out_and_in_out_parameters()
		{
			ServerFixture.Run(ServerFixture.Principal, "CREATE PROCEDURE Somar @A int, @B int OUTPUT, @Total int = 0 OUTPUT AS BEGIN SET @Total = @A + @B SET @B = @B * 10 SELECT @A AS Id, 'soma' AS Nome END");
			var connector = CoreDatabase.Principal;
			var a = new CytatorSqlSchemaParameter("A", 2);
			var b = new CytatorSqlSchemaParameter("B", 3);
			var total = new CytatorSqlSchemaParameter("Total", 0);
			// Inputs and outputs are passed as separate collections, and b sits in both, which
			// makes it in-out. With A=2 and B=3, Total becomes 5 and B becomes 3*10=30.
			connector.ProcedureExecute("Somar", new CytatorSqlSchemaParameterCollection { a, b }, new CytatorSqlSchemaParameterCollection { b, total });
			// IsType checks that the output value keeps its int type.
			Assert.Equal(5, Assert.IsType<int>(total.Value));
			Assert.Equal(30, b.Value);

			// Reuses a with a fresh B of 1, leaves Total at its declared default, and maps the
			// selected row onto Soma.
			var rows = connector.ProcedureQuery<Soma>("Somar", new CytatorSqlSchemaParameterCollection { a, new CytatorSqlSchemaParameter("B", 1) });
			Assert.Equal("soma", Assert.Single(rows).Nome);
		}

		[Fact]
		public void Two_column_keys_update_one_row_refuse_a_single_key_value_and_leave_identity_and_rowversion_to_the_server()
		{
			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE Matricula (Turma int NOT NULL, Aluno int NOT NULL, Numero int IDENTITY(1,1) NOT NULL, Nota nvarchar(10) NULL, Versao rowversion, PRIMARY KEY (Turma, Aluno))");
			ServerFixture.Run(ServerFixture.Principal, "CREATE PROCEDURE Matricula_Delete @Turma int, @Aluno int AS DELETE FROM Matricula WHERE Turma = @Turma AND Aluno = @Aluno");
			var connector = CoreDatabase.Principal;
			var matricula = new Matricula { Turma = 1, Aluno = 1, Nota = "a" };
			// The insert leaves Numero and Versao to the server and fills Versao from it
			// afterward, hence the NotNull check.
			connector.Add(matricula);
			connector.Add(new Matricula { Turma = 2, Aluno = 1, Nota = "b" });
			var inserida = matricula.Versao;
			Assert.NotNull(inserida);

			matricula.Nota = "c";
			// Update keys on both Turma and Aluno, so only row (1,1) changes; the select shows row
			// (2,1) still holds "b".
			Assert.Equal(1, connector.Update(matricula));
			Assert.NotEqual(inserida, matricula.Versao);
			Assert.Equal(new[] { "c", "b" }, connector.Select<Matricula>(new QueryOptions { OrderBy = "Turma" }, null).Select(m => m.Nota));

			// A single key value cannot address a two-column key. Both the generated delete and
			// the procedure delete throw, and the count of 2 shows neither removed a row.
			Assert.Contains("mais de uma chave", Assert.Throws<Exception>(() => connector.Delete<Matricula>(1)).Message);
			Assert.Throws<Exception>(() => connector.ProcedureDelete<Matricula>("Matricula_Delete", 1));
			Assert.Equal(2, connector.SelectCount<Matricula>(null));
		}

		[Fact]
		public void Dotted_table_names_and_reads_into_nullable_and_wider_types()
		{
			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE Medida (Id int NOT NULL PRIMARY KEY, Pequeno smallint NULL, Estado varchar(20) NULL)");
			// Run binds positional '?' arguments; the short value matches the smallint column.
			ServerFixture.Run(ServerFixture.Principal, "INSERT INTO Medida (Id, Pequeno, Estado) VALUES (?, ?, ?)", 1, (short)7, "Encerrada");
			var connector = CoreDatabase.Principal;
			var medida = connector.Get<Medida>(1);
			Assert.Equal(7, medida.Pequeno);
			Assert.Equal(Situacao.Encerrada, medida.Estado);

			var linhas = connector.DynamicQuery("SELECT Id FROM Medida");
			// Columns<T> converts one column's values, by index or by name, to the requested type:
			// the int Id comes back as long.
			Assert.Equal(new long[] { 1 }, linhas.Columns<long>(0));
			Assert.Equal(new long[] { 1 }, linhas.Columns<long>("Id"));
		}

		[Fact]
		public void Procedures_take_custom_parameters_sized_text_outputs_doubles_and_null_outputs()
		{
			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE Tarefa (Id int NOT NULL PRIMARY KEY, Peso float NULL, Codigo varchar(20) NULL, Origem nvarchar(10) NULL)");
			ServerFixture.Run(ServerFixture.Principal, "CREATE PROCEDURE Tarefa_Add @Id int, @Peso float, @Codigo varchar(20), @Origem nvarchar(10) AS INSERT INTO Tarefa (Id, Peso, Codigo, Origem) VALUES (@Id, @Peso, @Codigo, @Origem)");
			ServerFixture.Run(ServerFixture.Principal, "CREATE PROCEDURE Tarefa_Get @Id int, @Origem nvarchar(10), @Resumo nvarchar(20) OUTPUT AS BEGIN SELECT @Resumo = Origem FROM Tarefa WHERE Id = @Id SELECT Id, Peso, Codigo FROM Tarefa WHERE Id = @Id AND Origem = @Origem END");
			ServerFixture.Run(ServerFixture.Principal, "CREATE PROCEDURE Tarefa_Update @Id int, @Peso float, @Codigo varchar(20) OUTPUT, @Resumo nvarchar(20) OUTPUT AS BEGIN UPDATE Tarefa SET Peso = @Peso WHERE Id = @Id SELECT @Resumo = Origem FROM Tarefa WHERE Id = @Id END");
			ServerFixture.Run(ServerFixture.Principal, "CREATE PROCEDURE Tarefa_Delete @Id int, @Origem nvarchar(10) AS DELETE FROM Tarefa WHERE Id = @Id AND Origem = @Origem");
			var connector = CoreDatabase.Principal;
			// Origem is not a Tarefa property, so it travels as an extra parameter collection to
			// Add, Get and Delete.
			var origem = new CytatorSqlSchemaParameterCollection { new CytatorSqlSchemaParameter("Origem", "carga") };
			// One third has no exact decimal form, so comparing it after the round trip shows the
			// float column and parameter keep the full double.
			var tarefa = new Tarefa { Id = 1, Peso = 1.0 / 3 };
			connector.ProcedureAdd(tarefa, origem);

			// The output is declared with type and length because it has no value to infer them
			// from.
			var resumo = new CytatorSqlSchemaParameter("Resumo", SqlDbType.NVarChar, 20);
			Assert.Equal(1.0 / 3, connector.ProcedureGet<Tarefa>(1, origem, new CytatorSqlSchemaParameterCollection { resumo }).Peso);
			Assert.Equal("carga", resumo.Value);

			// Resetting the value makes the next assert prove that Tarefa_Update wrote it again.
			resumo.Value = null;
			// With null for the extra inputs, the update sends only the property parameters plus
			// the Resumo output.
			connector.ProcedureUpdate(tarefa, null, new CytatorSqlSchemaParameterCollection { resumo });
			Assert.Equal("carga", resumo.Value);
			Assert.Null(tarefa.Codigo);

			Assert.Equal(1, connector.ProcedureDelete<Tarefa>(1, origem));
		}

		[Fact]
		public void Try_methods_report_success_and_errors_as_messages()
		{
			var cliente = NovoCliente("Try");
			Assert.True(Cliente.TryGet(cliente.Id, out var lido).Sucesso);
			Assert.Equal("Try", lido.Nome);

			var naoEncontrado = Cliente.TryGet(Guid.NewGuid(), out lido);
			Assert.False(naoEncontrado.Sucesso);
			// For a missing key, TryGet reports failure, with a message naming the class.
			Assert.Contains("Cliente", naoEncontrado.Texto);

			Assert.True(Cliente.TryNew(out var novo).Sucesso);
			var invalido = novo.TrySave();
			Assert.False(invalido.Sucesso);
			Assert.Contains("Nome", invalido.Texto);
			// The failed TrySave must not have inserted a row.
			Assert.Null(Cliente.Select("Codigo = ?", novo.Codigo).FirstOrDefault(c => c.Id == novo.Id));

			var connector = CoreDatabase.Principal;
			Assert.True(connector.TrySelectPk<Cliente>(out var pk, "Nome = ?", "Try").Sucesso);
			Assert.Equal(cliente.Id, pk);
			Assert.True(Cliente.TryDelete(cliente.Id, out var apagados).Sucesso);
			Assert.True(connector.TrySelect<Cliente>(out var lista, null, "Nome = ?", "Try").Sucesso);
			Assert.Empty(lista);
			// An unknown column makes the server reject the query; the Try form returns the error
			// text instead of throwing.
			var falha = connector.TrySelectCount<Cliente>(out var total, "Inexistente = ?", 1);
			Assert.False(falha.Sucesso);
			Assert.Contains("Inexistente", falha.Texto);
		}

		[Fact]
		public void Read_only_and_search_objects_load_from_the_view()
		{
			var cliente = NovoCliente("Leitura");
			var lido = ClienteLeitura.Get(cliente.Id);
			Assert.Equal("Leitura", lido.Nome);
			Assert.Equal(cliente.Id, Assert.Single(ClienteLeitura.Select("Nome = ?", "Leitura")).Id);
			Assert.Equal(cliente.Id, ClienteLeitura.SelectPk("Nome = ?", "Leitura"));
			Assert.Equal(1, ClienteLeitura.SelectCount("Nome = ?", "Leitura"));
			Assert.True(ClienteLeitura.TrySelect(out var lista, "Nome = ?", "Leitura").Sucesso);
			Assert.Equal("Leitura", Assert.Single(lista).Nome);
			Assert.True(ClienteLeitura.TrySelectCount(out var total, "Nome = ?", "Leitura").Sucesso);
			Assert.Equal(1, total);
			Assert.False(ClienteLeitura.TrySelectCount(out total, "Inexistente = ?", 1).Sucesso);
		}

		[Fact]
		public void History_reports_all_changed_and_current_values_on_save()
		{
			var contato = ContatoCliente.New();
			// The log name is expected to be the class name split into words.
			Assert.Equal("Contato Cliente", contato.HistoryLogObjectName);
			contato.Nome = "Ana";
			contato.Telefone = "111";
			contato.Save();
			var criado = contato.Historico.Last();
			Assert.Equal(OperationTypes.Create, criado.Item1);
			// On create, every mapped property is reported, the key included.
			Assert.Equal(new[] { "Id", "Nome", "Telefone" }, criado.Item2.Select(p => p.PropertyInfo.Name).OrderBy(n => n));

			// After a successful save nothing counts as changed, so the next update reports only
			// Telefone, with its previous and new values.
			Assert.False(contato.HasChangedProperty());
			contato.Telefone = "222";
			Assert.True(contato.HasChangedProperty());
			contato.Save();
			var alterado = contato.Historico.Last();
			Assert.Equal(OperationTypes.Update, alterado.Item1);
			var telefone = Assert.Single(alterado.Item2);
			Assert.Equal("111", telefone.OriginalValue);
			Assert.Equal("222", telefone.Value);

			// Delete then Save performs the deletion, and the report carries the current values.
			contato.Delete();
			contato.Save();
			var apagado = contato.Historico.Last();
			Assert.Equal(OperationTypes.Delete, apagado.Item1);
			Assert.Equal("222", apagado.Item2.Single(p => p.PropertyInfo.Name == "Telefone").Value);
		}

		[Fact]
		public void History_is_reported_only_for_a_save_that_took_effect()
		{
			var contato = ContatoCliente.New();
			// The CHECK constraint rejects 'erro'. With rule errors handled, the insert fails
			// without throwing and no history is recorded.
			contato.Telefone = "erro";
			contato.Save();
			Assert.Empty(contato.Historico);

			contato.Telefone = "333";
			contato.Save();
			// The rejected update adds nothing, leaving only the Create entry.
			contato.Telefone = "erro";
			contato.Save();
			Assert.Equal(OperationTypes.Create, Assert.Single(contato.Historico).Item1);

			contato.Telefone = "444";
			contato.Save();
			// The original value comes from the last successful save, 333, not from the rejected
			// 'erro'.
			var alterado = Assert.Single(contato.Historico.Last().Item2);
			Assert.Equal("333", alterado.OriginalValue);
		}
	}
}
