/*
 * Runs the connector's bulk write paths against a live SQL Server and checks the results. The
 * paths are BulkInsert of object lists, Merge with its insert, update and delete options, and the
 * command-level BulkCopy and Fill on DataTables. Each test first creates its table with
 * ServerFixture.Run on the Principal string. It then writes through CytatorSqlConnector or a
 * command, and reads back with Query, ExecuteScalar or Fill to see what reached the database. The
 * entity classes at the top carry the attributes the connector reads: Table, AutoIncrement,
 * PrimaryKey, ordered MergeKey, MergeUpdateCondition, IgnoreUpdate, GetOnly and Column renames.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using CoreLibrary.Connector;
using Xunit;

namespace CoreLibrary.Tests
{
	/// <summary>
	/// Id is AutoIncrement and PrimaryKey. The first test sets it to 99 on both objects and still
	/// expects the database to number the rows 1 and 2.
	/// </summary>
	[Table("Leitura")]
	public class Leitura
	{
		[AutoIncrement, PrimaryKey]
		public int Id { get; set; }
		public string Sensor { get; set; }
		public decimal? Valor { get; set; }
		public DateTime? Hora { get; set; }
		/// <summary>
		/// Lote is a non-nullable Guid over a nullable column. The second row never sets it, and
		/// the read-back expects Guid.Empty.
		/// </summary>
		public Guid Lote { get; set; }
	}

	/// <summary>
	/// The key is the pair (Loja, Produto), in MergeKey order 1 then 2. Versao is the update
	/// condition: in the merge test, stored version 1 with incoming 2 is updated, while stored 5
	/// with incoming 4 is left alone.
	/// </summary>
	[Table("Estoque")]
	public class Estoque
	{
		[MergeKey(1)]
		public int Loja { get; set; }
		[MergeKey(2)]
		public string Produto { get; set; }
		public int Quantidade { get; set; }
		[MergeUpdateCondition]
		public int Versao { get; set; }
	}

	/// <summary>
	/// Origem is IgnoreUpdate, so an update keeps the stored value while an insert writes it.
	/// Criado is GetOnly and is expected to take the column default. Moeda is written to and read
	/// from Moeda_Codigo.
	/// </summary>
	[Table("Preco")]
	public class Preco
	{
		[MergeKey(1)]
		public int Produto { get; set; }
		public decimal Valor { get; set; }
		[IgnoreUpdate]
		public string Origem { get; set; }
		[GetOnly]
		public DateTime Criado { get; set; }
		[Column(Name = "Moeda_Codigo")]
		public string Moeda { get; set; }
	}

	/// <summary>
	/// Both properties are merge keys, so a matching row has nothing left to update. The test only
	/// expects inserts.
	/// </summary>
	[Table("ProdutoTag")]
	public class ProdutoTag
	{
		[MergeKey(1)]
		public int Produto { get; set; }
		[MergeKey(2)]
		public int Tag { get; set; }
	}

	/// <summary>
	/// Has no MergeKey. Merge on it is expected to throw an Exception whose message names MergeKey.
	/// </summary>
	[Table("SemChave")]
	public class SemChave
	{
		public int Valor { get; set; }
	}

	[Collection("Server")]
	public class BulkTests
	{
		/// <summary>
		/// xunit builds a new BulkTests for each test, so each test gets its own connector. Query
		/// logging is disabled.
		/// </summary>
		private readonly CytatorSqlConnector _connector = new CytatorSqlConnector(ServerFixture.Principal, LogQueryType.LogDisabled, false);

		[Fact]
		public void BulkInsert_writes_every_row_and_leaves_the_identity_to_the_database()
		{
			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE Leitura (Id int IDENTITY(1,1) PRIMARY KEY, Sensor nvarchar(20) NOT NULL, Valor decimal(10,3) NULL, Hora datetime NULL, Lote uniqueidentifier NULL)");
			var lote = Guid.NewGuid();
			var leituras = new List<Leitura>
			{
				new Leitura { Id = 99, Sensor = "a", Valor = 1.25m, Hora = new DateTime(2024, 5, 6, 7, 8, 9), Lote = lote },
				new Leitura { Id = 99, Sensor = "b" },
			};
			// BulkInsert returns the number of rows copied. Both objects say Id 99, so the read
			// below proves the identity values were left out of the copy.
			Assert.Equal(2, _connector.BulkInsert(SqlBulkCopyOptions.Default, "Leitura", leituras));

			var lidas = _connector.Query<Leitura>("SELECT Id, Sensor, Valor, Hora, Lote FROM Leitura ORDER BY Id");
			Assert.Equal(new[] { 1, 2 }, lidas.Select(l => l.Id));
			Assert.Equal(1.25m, lidas[0].Valor);
			Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), lidas[0].Hora);
			Assert.Equal(lote, lidas[0].Lote);
			// The second row set only Sensor, so its nullable Valor and Hora must reach the
			// database as NULL.
			Assert.Null(lidas[1].Valor);
			Assert.Null(lidas[1].Hora);
			Assert.Equal(Guid.Empty, lidas[1].Lote);
		}

		[Fact]
		public void Merge_inserts_updates_by_condition_and_deletes()
		{
			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE Estoque (Loja int NOT NULL, Produto nvarchar(20) NOT NULL, Quantidade int NOT NULL, Versao int NOT NULL)");
			// The ? placeholders take the twelve arguments in order. The seeded rows are (1,
			// lapis, 10, v1), (1, caneta, 5, v5) and (2, lapis, 7, v1).
			ServerFixture.Run(ServerFixture.Principal, "INSERT INTO Estoque (Loja, Produto, Quantidade, Versao) VALUES (?, ?, ?, ?), (?, ?, ?, ?), (?, ?, ?, ?)", 1, "lapis", 10, 1, 1, "caneta", 5, 5, 2, "lapis", 7, 1);
			var origem = new List<Estoque>
			{
				new Estoque { Loja = 1, Produto = "lapis", Quantidade = 11, Versao = 2 },
				new Estoque { Loja = 1, Produto = "caneta", Quantidade = 99, Versao = 4 },
				new Estoque { Loja = 3, Produto = "borracha", Quantidade = 3, Versao = 1 },
			};

			// (1, lapis) matches with incoming version 2 over stored 1, so it is updated to 11.
			// (1, caneta) matches, but 4 is below 5, so it stays at 5. (3, borracha) has no match
			// and is inserted. (2, lapis) is absent from the source, and InsertUpdate does not
			// delete it. The result is Insert 1, Update 1, Delete 0.
			var result = _connector.Merge(MergeOptionsEnum.InsertUpdate, origem);
			Assert.Equal(1, result.Insert);
			Assert.Equal(1, result.Update);
			Assert.Equal(0, result.Delete);
			var linhas = _connector.Query<Estoque>("SELECT Loja, Produto, Quantidade, Versao FROM Estoque ORDER BY Loja, Produto");
			Assert.Equal(new[] { "1 caneta 5", "1 lapis 11", "2 lapis 7", "3 borracha 3" }, linhas.Select(e => $"{e.Loja} {e.Produto} {e.Quantidade}"));

			// With Delete, the same source removes the one target row whose key it lacks, (2,
			// lapis). That takes the table from 4 rows to 3.
			result = _connector.Merge(MergeOptionsEnum.Delete, origem);
			Assert.Equal(1, result.Delete);
			Assert.Equal(3, (int)_connector.ExecuteScalar("SELECT COUNT(*) FROM Estoque"));

			// Assert.Throws matches the exact type, so the failure must be a plain Exception and
			// not a subclass.
			Assert.Contains("MergeKey", Assert.Throws<Exception>(() => _connector.Merge(MergeOptionsEnum.Insert, new List<SemChave> { new SemChave() })).Message);
		}

		[Fact]
		public void Merge_and_BulkInsert_leave_get_only_and_ignore_update_columns_and_map_renamed_properties()
		{
			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE Preco (Produto int NOT NULL, Valor decimal(10,2) NOT NULL, Origem nvarchar(10) NULL, Criado datetime NOT NULL DEFAULT GETDATE(), Moeda_Codigo varchar(3) NULL)");
			var antigo = new DateTime(2000, 1, 1);
			// Criado is set to 2000-01-01 here, yet the check below expects a different stored
			// value. GetOnly columns are therefore left out of the bulk copy, and GETDATE() fills
			// them.
			Assert.Equal(1, _connector.BulkInsert(SqlBulkCopyOptions.Default, "Preco", new List<Preco> { new Preco { Produto = 1, Valor = 1, Origem = "carga", Criado = antigo, Moeda = "BRL" } }));

			// Product 1 exists: Valor goes from 1 to 2 and Moeda from BRL to USD, but Origem keeps
			// "carga" because it is IgnoreUpdate. Product 2 is new and is inserted with Origem
			// "merge".
			var result = _connector.Merge(MergeOptionsEnum.InsertUpdate, new List<Preco> { new Preco { Produto = 1, Valor = 2, Origem = "merge", Moeda = "USD" }, new Preco { Produto = 2, Valor = 3, Origem = "merge", Moeda = "EUR" } });
			Assert.Equal(1, result.Update);
			Assert.Equal(1, result.Insert);
			var precos = _connector.Query<Preco>("SELECT Produto, Valor, Origem, Criado, Moeda_Codigo FROM Preco ORDER BY Produto");
			// Valor is cast to int so the decimal(10,2) scale does not turn 2 into "2.00" in the
			// compared string.
			Assert.Equal(new[] { "1 2 carga USD", "2 3 merge EUR" }, precos.Select(p => $"{p.Produto} {(int)p.Valor} {p.Origem} {p.Moeda}"));
			Assert.NotEqual(antigo, precos[0].Criado);

			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE ProdutoTag (Produto int NOT NULL, Tag int NOT NULL)");
			Assert.Equal(2, _connector.Merge(MergeOptionsEnum.InsertUpdate, new List<ProdutoTag> { new ProdutoTag { Produto = 1, Tag = 1 }, new ProdutoTag { Produto = 1, Tag = 2 } }).Insert);
		}

		[Fact]
		public void Fill_reads_rows_with_and_without_schema_and_parameters_and_BulkCopy_writes_a_table()
		{
			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE Cidade (Id int NOT NULL PRIMARY KEY, Nome nvarchar(40) NULL)");
			var origem = new DataTable();
			origem.Columns.Add("Id", typeof(int));
			origem.Columns.Add("Nome", typeof(string));
			origem.Rows.Add(1, "Recife");
			origem.Rows.Add(2, DBNull.Value);

			using (var cn = new CytatorSqlConnection(ServerFixture.Principal, LogQueryType.LogDisabled))
			{
				// The DataTable's column names match the table. The DBNull in the second row is
				// written as NULL.
				using (var cmd = cn.CreateCommand())
					cmd.BulkCopy(SqlBulkCopyOptions.Default, "Cidade", origem);

				var semSchema = new DataTable();
				using (var cmd = cn.CreateCommand())
				{
					cmd.SetQuery("SELECT Id, Nome FROM Cidade ORDER BY Id");
					// Fill returns the number of rows read. A second Fill with the same command
					// still leaves RegistrosAfetados at 2, not a running total of 4.
					Assert.Equal(2, cmd.Fill(semSchema, false));
					cmd.Fill(semSchema, false);
					Assert.Equal(2, cmd.RegistrosAfetados);
				}
				// Filling without schema adds no primary key to the DataTable.
				Assert.Empty(semSchema.PrimaryKey);
				Assert.Equal("Recife", semSchema.Rows[0]["Nome"]);
				Assert.Equal(DBNull.Value, semSchema.Rows[1]["Nome"]);

				var comSchema = new DataTable();
				using (var cmd = cn.CreateCommand())
				{
					cmd.SetQuery("SELECT Id, Nome FROM Cidade WHERE Id > ? ORDER BY Id", 0);
					// With schema loading, the DataTable also gets Id as its primary key and
					// Nome's MaxLength of 40 from nvarchar(40).
					cmd.Fill(comSchema, true);
				}
				Assert.Equal("Id", Assert.Single(comSchema.PrimaryKey).ColumnName);
				Assert.Equal(40, comSchema.Columns["Nome"].MaxLength);
				Assert.Equal(2, comSchema.Rows.Count);
			}
		}
	}
}
