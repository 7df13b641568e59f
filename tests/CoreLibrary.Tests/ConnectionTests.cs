/*
 * Runs CytatorSqlConnection, its commands and CytatorSqlConnector against a live server. It covers
 * fail-over over a list of connection strings, database switching, the statistics sent on close,
 * and transactions. It also covers SetQuery's ? and @n placeholders with their null rewriting,
 * object and dynamic mapping, and the trace scripts written when CoreParameters.ConsoleLogQuery is
 * on. Connections built with true as the third argument are the ones expected to retry a read or
 * write that finds nothing on the next string. Inside a transaction they do not retry. CreateItems
 * creates an identity table and seeds it through ServerFixture.Run, which the other tests use as
 * their starting data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using CoreLibrary.Connector;
using CoreLibrary.Connector.Core;
using Xunit;

namespace CoreLibrary.Tests
{
	public enum Cor { Nenhuma, Azul, Verde }

	public class Item
	{
		public int Id { get; set; }
		public string Nome { get; set; }
		public Cor Cor { get; set; }
		public decimal? Preco { get; set; }
		public DateTime? Data { get; set; }
	}

	public class ItemSemColuna
	{
		public int Id { get; set; }
		public string Inexistente { get; set; }
	}

	[Collection("Server")]
	public class ConnectionTests
	{
		/// <summary>
		/// Loopback port 1 with pooling off, so every open fails. Connect Timeout bounds each
		/// attempt to three seconds.
		/// </summary>
		private const string Unreachable = "Data Source=127.0.0.1,1;Initial Catalog=CoreTests;User ID=sa;Password=x;Pooling=false;Connect Timeout=3";

		private static void CreateItems(string connectionString, string table, params string[] names)
		{
			// Only the table name is interpolated; the values go through ? parameters. Each row
			// gets Cor "Azul", Preco 2.50 and the same date.
			ServerFixture.Run(connectionString, $"CREATE TABLE {table} (Id int IDENTITY(1,1) PRIMARY KEY, Nome nvarchar(50) NULL, Cor varchar(10) NULL, Preco decimal(10,2) NULL, Data datetime NULL)");
			foreach (var name in names)
				ServerFixture.Run(connectionString, $"INSERT INTO {table} (Nome, Cor, Preco, Data) VALUES (?, ?, ?, ?)", name, "Azul", 2.50m, new DateTime(2024, 1, 2, 3, 4, 5));
		}

		[Fact]
		public void Open_switches_to_the_next_string_and_fails_when_none_answers()
		{
			using (var cn = new CytatorSqlConnection(new[] { Unreachable, ServerFixture.Principal }, LogQueryType.LogDisabled))
			{
				// The first string fails, so Open moves to index 1. It counts one switch and
				// records the LastError code as decimal text.
				Assert.True(cn.Open());
				Assert.Equal(1, cn.SwitchingCounter);
				Assert.Equal(((int)LastError.NoConnection).ToString(), cn.SwitchingErrorCodes);
				Assert.Equal(1, cn.ConnectionStringIndex);
			}

			using (var cn = new CytatorSqlConnection(new[] { Unreachable, Unreachable.Replace(",1;", ",2;") }, LogQueryType.LogDisabled))
				Assert.EndsWith("(127.0.0.1,2/CoreTests)", Assert.Throws<DatabaseConnectionException>(() => cn.Open()).Message);
		}

		[Fact]
		public void ChangeDatabase_and_Dispose_report_the_catalog_and_statistics()
		{
			// Marca is created only in the second database, so the insert below succeeds only
			// after ChangeDatabase.
			ServerFixture.Run(ServerFixture.Second, "CREATE TABLE Marca (Valor int)");
			ConnectionEventArgs closed = null;
			var cn = new CytatorSqlConnection(ServerFixture.Principal, LogQueryType.LogDisabled);
			cn.OnConnectionClosed += (s, e) => closed = e;
			cn.Open();
			cn.ChangeDatabase("CoreTests2");
			Assert.Equal("CoreTests2", cn.SqlConnection.Database);
			using (var cmd = cn.CreateCommand())
			{
				cmd.SetQuery("INSERT INTO Marca (Valor) VALUES (?)", 7);
				Assert.Equal(1, cmd.ExecuteNonQuery());
			}
			// Dispose raises OnConnectionClosed with the session statistics. IduRows counts the
			// one inserted row.
			cn.Dispose();

			Assert.NotNull(closed);
			Assert.Equal(1, closed.Statistics.IduRows);
			Assert.True(closed.Statistics.BytesSent > 0);
			Assert.True(closed.Statistics.BytesReceived > 0);
			Assert.True(closed.Statistics.ServerRoundtrips >= 2);
		}

		[Fact]
		public void Transactions_commit_roll_back_and_roll_back_on_dispose()
		{
			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE Movimento (Id int PRIMARY KEY)");
			var connector = new CytatorSqlConnector(ServerFixture.Principal, LogQueryType.LogDisabled, false);
			// Counts through the connector on its own connection, so each count sees only
			// committed rows.
			Func<int> count = () => (int)connector.ExecuteScalar("SELECT COUNT(*) FROM Movimento");

			using (var cn = new CytatorSqlConnection(ServerFixture.Principal, LogQueryType.LogDisabled))
			{
				cn.BeginTransaction(IsolationLevel.ReadCommitted);
				connector.Execute(cn, "INSERT INTO Movimento (Id) VALUES (?)", null, 1);
				cn.CommitTransaction();
			}
			Assert.Equal(1, count());

			using (var cn = new CytatorSqlConnection(ServerFixture.Principal, LogQueryType.LogDisabled))
			{
				cn.BeginTransaction("Movimento");
				connector.Execute(cn, "INSERT INTO Movimento (Id) VALUES (?)", null, 2);
				cn.RollbackTransaction();
			}
			Assert.Equal(1, count());

			// The connection is disposed without a commit. The count stays at 1, so the insert of
			// 3 was rolled back.
			using (var cn = new CytatorSqlConnection(ServerFixture.Principal, LogQueryType.LogDisabled))
			{
				cn.BeginTransaction(IsolationLevel.ReadCommitted, "Movimento");
				connector.Execute(cn, "INSERT INTO Movimento (Id) VALUES (?)", null, 3);
			}
			Assert.Equal(1, count());
		}

		[Fact]
		public void Command_runs_readers_scalars_and_row_counts_with_placeholders()
		{
			CreateItems(ServerFixture.Principal, "Produto", "a", "b", "c");
			using (var cn = new CytatorSqlConnection(ServerFixture.Principal, LogQueryType.LogDisabled))
			{
				using (var cmd = cn.CreateCommand())
				{
					// Positional ? placeholders: 9.5 is set on a and b, and c is skipped.
					cmd.SetQuery("UPDATE Produto SET Preco = ? WHERE Nome <> ?", 9.5m, "c");
					Assert.Equal(2, cmd.ExecuteNonQuery());
				}
				using (var cmd = cn.CreateCommand())
				{
					// @n names the argument by index, so @1 is 9.5 and @0 is 0, whatever their
					// order in the text.
					cmd.SetQuery("SELECT Nome FROM Produto WHERE Preco = @1 AND Id > @0 ORDER BY Nome", 0, 9.5m);
					var names = new List<string>();
					using (var reader = cmd.ExecuteReader())
						while (reader.Read())
							names.Add(reader.GetString(0));
					Assert.Equal(new[] { "a", "b" }, names);
				}
				using (var cmd = cn.CreateCommand())
				{
					// After this update only row a has a NULL Data, and the count below finds
					// exactly that row. DateTime.MinValue was therefore written as NULL.
					cmd.SetQuery("UPDATE Produto SET Data = ? WHERE Nome = ?", DateTime.MinValue, "a");
					Assert.Equal(1, cmd.ExecuteNonQuery());
				}
				using (var cmd = cn.CreateCommand())
				{
					// A comparison with null is rewritten to "is NULL" in CommandText, because "=
					// NULL" would match nothing.
					cmd.SetQuery("SELECT COUNT(*) FROM Produto WHERE Data = ?", (object)null);
					Assert.Matches(@"Data\s+is\s+NULL", cmd.CommandText);
					Assert.Equal(1, cmd.ExecuteScalar());
				}
				using (var cmd = cn.CreateCommand())
				{
					// Guid.Empty is treated like null in the rewrite. Two ? placeholders with one
					// argument throw ArgumentException.
					cmd.SetQuery("SELECT COUNT(*) FROM Produto WHERE Data = @0", Guid.Empty);
					Assert.Matches(@"Data\s+is\s+NULL", cmd.CommandText);
					Assert.Throws<ArgumentException>(() => cmd.SetQuery("SELECT * FROM Produto WHERE Id = ? AND Nome = ?", 1));
				}
				using (var cmd = cn.CreateCommand())
				{
					// An assignment of null is left as "= @0", not rewritten, and clears Data on
					// all three rows.
					cmd.SetQuery("UPDATE Produto SET Data = ?", (object)null);
					Assert.Equal(3, cmd.ExecuteNonQuery());
				}
				using (var cmd = cn.CreateCommand())
				{
					// Eleven arguments: @1 is null and @10 is 1m. @10 must be read as index 10
					// rather than @1 followed by 0.
					cmd.SetQuery("UPDATE Produto SET Data = @1, Preco = @10", 0, null, 2, 3, 4, 5, 6, 7, 8, 9, 1m);
					Assert.Equal(3, cmd.ExecuteNonQuery());
				}
			}
		}

		[Fact]
		public void Read_and_write_that_find_nothing_move_to_the_next_connection_outside_a_transaction()
		{
			// Principal holds "principal"; Second holds "segunda" and "outra".
			CreateItems(ServerFixture.Principal, "Replica", "principal");
			CreateItems(ServerFixture.Second, "Replica", "segunda", "outra");

			using (var cn = new CytatorSqlConnection(new[] { ServerFixture.Principal, ServerFixture.Second }, LogQueryType.LogDisabled, true))
			using (var cmd = cn.CreateCommand())
			{
				// The read finds no row on Principal and retries on Second, which has it. The
				// command records the NotFound code in SwithingErrorCodes.
				cmd.SetQuery("SELECT Nome FROM Replica WHERE Nome = ?", "segunda");
				using (var reader = cmd.ExecuteReader())
					Assert.True(reader.Read());
				Assert.Equal(1, cn.ConnectionStringIndex);
				Assert.Equal(((int)LastError.NotFound).ToString(), cmd.SwithingErrorCodes);
			}

			using (var cn = new CytatorSqlConnection(new[] { ServerFixture.Principal, ServerFixture.Second }, LogQueryType.LogDisabled, true))
			using (var cmd = cn.CreateCommand())
			{
				// The update changes 0 rows on Principal and 1 on Second, which is one switch.
				cmd.SetQuery("UPDATE Replica SET Cor = ? WHERE Nome = ?", "Verde", "outra");
				Assert.Equal(1, cmd.ExecuteNonQuery());
				Assert.Equal(1, cmd.SwitchingCounter);
			}

			using (var cn = new CytatorSqlConnection(new[] { ServerFixture.Principal, ServerFixture.Second }, LogQueryType.LogDisabled, true))
			using (var cmd = cn.CreateCommand())
			{
				// With NOCOUNT ON the count is -1, which does not count as nothing found, so the
				// command does not switch.
				cmd.SetQuery("SET NOCOUNT ON; UPDATE Replica SET Preco = ? WHERE Nome = ?", 1m, "principal");
				Assert.Equal(-1, cmd.ExecuteNonQuery());
				Assert.Equal(0, cmd.SwitchingCounter);
			}

			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE Eco (Id int)");
			using (var cn = new CytatorSqlConnection(new[] { ServerFixture.Principal, ServerFixture.Principal }, LogQueryType.LogDisabled, true))
			using (var cmd = cn.CreateCommand())
			{
				// Only the final statement's count is returned: 0 from an update that matches
				// nothing, because NOCOUNT hides the insert's count. Both strings point at
				// Principal, and the count of Eco afterwards expects two rows.
				cmd.SetQuery("SET NOCOUNT ON; INSERT INTO Eco (Id) VALUES (?); SET NOCOUNT OFF; UPDATE Eco SET Id = Id WHERE Id < 0", 1);
				Assert.Equal(0, cmd.ExecuteNonQuery());
				Assert.Null(cmd.ExecuteNonReader());
			}
			Assert.Equal(2, ServerFixture.Run(ServerFixture.Principal, "UPDATE Eco SET Id = Id"));

			IDbConnection used;
			using (var cn = new CytatorSqlConnection(new[] { ServerFixture.Principal, ServerFixture.Second }, LogQueryType.LogDisabled, true))
			{
				// Inside a transaction nothing switches. The update reports 0, the index stays at
				// 0, and the read below finds nothing.
				cn.BeginTransaction();
				using (var cmd = cn.CreateCommand())
				{
					cmd.SetQuery("UPDATE Replica SET Cor = ? WHERE Nome = ?", "Verde", "outra");
					Assert.Equal(0, cmd.ExecuteNonQuery());
					Assert.Equal(0, cn.ConnectionStringIndex);
				}
				using (var cmd = cn.CreateCommand())
				{
					cmd.SetQuery("SELECT Nome FROM Replica WHERE Nome = ?", "segunda");
					Assert.Null(cmd.ExecuteScalar());
					cn.CommitTransaction();
					var left = cn.SqlConnection;
					// After the commit, the same command moves to Second, finds "segunda" and
					// closes the connection it left behind.
					Assert.Equal("segunda", cmd.ExecuteScalar());
					Assert.Equal(ConnectionState.Closed, left.State);
				}
				used = cn.SqlConnection;
				// Disposing the CytatorSqlConnection also closes the connection it switched to, as
				// the check below expects.
				cn.CreateCommand().Dispose();
			}
			Assert.Equal(ConnectionState.Closed, used.State);
		}

		[Fact]
		public void Connector_maps_rows_to_objects_and_dynamic_rows()
		{
			CreateItems(ServerFixture.Principal, "Mercadoria", "x", "y");
			ServerFixture.Run(ServerFixture.Principal, "INSERT INTO Mercadoria (Nome) VALUES (?)", "vazio");
			var connector = new CytatorSqlConnector(ServerFixture.Principal, LogQueryType.LogDisabled, false);

			// The varchar "Azul" maps to the Cor enum. The row with a NULL Cor gets the enum's
			// default, Nenhuma, and its NULL Preco stays null.
			var items = connector.Query<Item>("SELECT Id, Nome, Cor, Preco, Data FROM Mercadoria ORDER BY Id");
			Assert.Equal(3, items.Count);
			Assert.Equal(Cor.Azul, items[0].Cor);
			Assert.Equal(2.50m, items[0].Preco);
			Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), items[0].Data);
			Assert.Equal(Cor.Nenhuma, items[2].Cor);
			Assert.Null(items[2].Preco);
			// A mapped property with no column in the result makes Query throw
			// Csla.DataReaderException.
			Assert.Throws<Csla.DataReaderException>(() => connector.Query<ItemSemColuna>("SELECT Id FROM Mercadoria"));

			// Dynamic rows expose columns as members. Columns gathers one column's values across
			// the rows.
			var rows = connector.DynamicQuery("SELECT Id, Preco FROM Mercadoria WHERE Nome <> ? ORDER BY Id", "vazio");
			Assert.Equal("x", ((dynamic)connector.DynamicQuery("SELECT Nome FROM Mercadoria WHERE Id = ?", items[0].Id)[0]).Nome);
			Assert.Equal(new[] { 2.5, 2.5 }, rows.Columns("Preco").ToArray());

			// Only x and y have a Preco; both become 3, so the sum is 6.
			Assert.Equal(2, connector.Execute("UPDATE Mercadoria SET Preco = ? WHERE Preco IS NOT NULL", 3m).RowsAffected);
			Assert.Equal(6m, connector.ExecuteScalar("SELECT SUM(Preco) FROM Mercadoria"));

			CreateItems(ServerFixture.Principal, "Item", "z");
			// Get with Guid.Empty finds nothing and returns null. Delete with null deletes nothing
			// and returns 0.
			Assert.Null(connector.Get<Item>(Guid.Empty));
			Assert.Equal(0, connector.Delete<Item>(null));
			// The @Preco parameter is built from the column schema taken from the Item type; the
			// update reaches the one row of Item.
			var preco = new CytatorSqlColumnSchemaValue { Schema = CytatorSqlSchema.GetSchema<Item>().Columns["Preco"] };
			using (var cn = new CytatorSqlConnection(ServerFixture.Principal, LogQueryType.LogDisabled))
				Assert.Equal(1, connector.ExecuteWithSchema(cn, "UPDATE Item SET Preco = @Preco", null, new List<CytatorSqlColumnSchemaValue> { preco }).RowsAffected);
		}

		[Fact]
		public void Query_trace_writes_runnable_scripts()
		{
			// "O'Brien" checks that the traced script doubles the quote.
			CreateItems(ServerFixture.Principal, "Rastro", "O'Brien", "a");
			ServerFixture.Run(ServerFixture.Principal, "CREATE PROCEDURE Rastro_Contar @Nome nvarchar(50), @Total int OUTPUT AS SELECT @Total = COUNT(*) FROM Rastro WHERE Nome = @Nome");
			var trace = new System.IO.StringWriter();
			var listener = new TextWriterTraceListener(trace);
			Trace.Listeners.Add(listener);
			// The query log goes to Trace, which the listener copies into the StringWriter. Both
			// are undone in finally.
			CoreParameters.ConsoleLogQuery = true;
			try
			{
				using (var cn = new CytatorSqlConnection(ServerFixture.Principal, LogQueryType.LogDisabled))
				{
					using (var cmd = cn.CreateCommand())
					{
						cmd.SetQuery("SELECT Nome FROM Rastro WHERE Nome = ? AND Id = ?", "O'Brien", 1);
						cmd.ExecuteScalar();
					}
					using (var cmd = cn.CreateCommand())
					{
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.CommandText = "Rastro_Contar";
						cmd.Parameters.AddWithValue("@Nome", "a");
						cmd.Parameters.Add("@Total", SqlDbType.Int).Direction = ParameterDirection.Output;
						cmd.ExecuteNonQuery();
						Assert.Equal(1, cmd.Parameters["@Total"].Value);
					}
				}
			}
			finally
			{
				CoreParameters.ConsoleLogQuery = false;
				Trace.Listeners.Remove(listener);
			}
			listener.Flush();
			var lines = trace.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
			var script = string.Join("\n", lines.SkipWhile(l => !l.StartsWith("EXEC sp_executeSql")).Take(4));
			// The four lines after the EXEC: ? becomes @0 and @1, typed NVARCHAR(MAX) for the
			// string and INT for the int, and the quote in O'Brien is doubled.
			Assert.Equal("EXEC sp_executeSql\nN'SELECT Nome FROM Rastro WHERE Nome = @0 AND Id = @1',\nN'@0 NVARCHAR(MAX), @1 INT',\n@0='O''Brien',", script);
			Assert.Contains("@1=1", lines);
			// Stored-procedure calls are traced as "@name = value" lines, and the output parameter
			// shows as NULL.
			Assert.Contains("@Nome = 'a',", lines);
			Assert.Contains("@Total = NULL", lines);

			using (var cn = new CytatorSqlConnection(ServerFixture.Principal, LogQueryType.LogDisabled))
			using (var cmd = cn.CreateCommand())
			{
				// Running the trace text up to the first DECLARE returns O'Brien, so the traced
				// sp_executeSql script runs as it stands.
				cmd.CommandText = trace.ToString().Substring(trace.ToString().IndexOf("EXEC sp_executeSql")).Split(new[] { "DECLARE" }, StringSplitOptions.None)[0];
				Assert.Equal("O'Brien", cmd.ExecuteScalar());
			}
		}
	}
}
