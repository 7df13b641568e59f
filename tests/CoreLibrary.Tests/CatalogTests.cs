/*
 * Runs server-catalog helpers against the test instance: ConnectionWatchDog reachability checks,
 * the Databases and Tables listings, and TableSchema column metadata. Server takes the Data Source
 * from the Principal connection string, so the listings query the instance the fixture writes to.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using ReplicacaoLibrary.Schema;
using Xunit;

namespace CoreLibrary.Tests
{
	[Collection("Server")]
	public class CatalogTests
	{
		private static string Server => new SqlConnectionStringBuilder(ServerFixture.Principal).DataSource;

		[Fact]
		public void WatchDog_reports_unreachable_servers_and_listed_databases()
		{
			// Loopback port 1 with pooling off and a two-second timeout, so every attempt to open
			// this string fails.
			var unreachable = "Data Source=127.0.0.1,1;Initial Catalog=CoreTests;User ID=sa;Password=x;Pooling=false;Connect Timeout=2";
			Exception error;
			try
			{
				CoreParameters.CytatorSqlInstanceWatchDog = true;
				// With the watchdog on, the first check reports true even for the unreachable
				// string.
				Assert.True(ConnectionWatchDog.CheckConnectionString(unreachable, out error));
				Assert.True(ConnectionWatchDog.CheckConnectionString(ServerFixture.Principal, out error));

				var deadline = DateTime.Now.AddSeconds(30);
				// Polls for up to 30 seconds until the watchdog reports the unreachable string as
				// false. The negative result arrives some time after the first check.
				while (ConnectionWatchDog.CheckConnectionString(unreachable, out error) && DateTime.Now < deadline)
					Thread.Sleep(100);
				Assert.False(ConnectionWatchDog.CheckConnectionString(unreachable, out error));
				Assert.NotNull(error);
				Assert.True(ConnectionWatchDog.CheckConnectionString(ServerFixture.Principal, out error));
				Assert.Null(error);
			}
			finally
			{
				// Reset in finally so later tests see the watchdog off.
				CoreParameters.CytatorSqlInstanceWatchDog = false;
			}
			// With the watchdog off, the check reports true and gives no error even for the
			// unreachable string.
			Assert.True(ConnectionWatchDog.CheckConnectionString(unreachable, out error));
			Assert.Null(error);
		}

		[Fact]
		public void Database_and_table_lists_come_from_the_named_server()
		{
			ServerFixture.Run(ServerFixture.Second, "CREATE TABLE Listada (Id int)");
			// The list is expected to hold the test databases but not master, and to be sorted in
			// ordinal order.
			var databases = new Databases().GetList(Server);
			Assert.Contains("CoreTests", databases);
			Assert.Contains("CoreTests2", databases);
			Assert.DoesNotContain("master", databases);
			Assert.Equal(databases.OrderBy(d => d, StringComparer.Ordinal), databases);

			// Table names come back as schema.name. An empty server name or a null database is
			// expected to throw a plain Exception.
			Assert.Contains("dbo.Listada", new Tables().GetList(Server, "CoreTests2"));
			Assert.Throws<Exception>(() => new Databases().GetList(""));
			Assert.Throws<Exception>(() => new Tables().GetList(Server, null));
		}

		[Fact]
		public void TableSchema_reads_columns_keys_types_and_collations()
		{
			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE Esquema (Id int IDENTITY(1,1) NOT NULL PRIMARY KEY, Guia uniqueidentifier ROWGUIDCOL NOT NULL DEFAULT NEWID(), Nome nvarchar(30) NULL, Valor decimal(12,4) NOT NULL)");
			var schema = TableSchema.GetTableSchema(ServerFixture.Principal, "Esquema");
			// Columns come back in table order, with Ordinal counting from 0.
			Assert.Equal(new[] { "Id", "Guia", "Nome", "Valor" }, schema.Columns.Select(c => c.Name));

			var id = schema.Columns[0];
			Assert.True(id.IsPrimaryKeyMember);
			Assert.True(id.IsIdentity);
			Assert.True(id.IsAutoIncrement);
			Assert.False(id.AllowDBNull);
			Assert.Equal("int", id.NativeTypeName);
			// MemberTypeName gives the C# type name: int, string, decimal and Guid for the four
			// columns here.
			Assert.Equal("int", id.MemberTypeName);

			var nome = schema.Columns[2];
			Assert.Equal(2, nome.Ordinal);
			Assert.Equal(30, nome.Size);
			Assert.True(nome.AllowDBNull);
			Assert.Equal("string", nome.MemberTypeName);
			// Only the character column has a collation. A bracketed, schema-qualified table name
			// yields the same result.
			Assert.False(string.IsNullOrEmpty(nome.CollationName));
			Assert.True(string.IsNullOrEmpty(id.CollationName));
			Assert.Equal(nome.CollationName, TableSchema.GetTableSchema(ServerFixture.Principal, "[dbo].[Esquema]").Columns[2].CollationName);

			var valor = schema.Columns[3];
			Assert.Equal(12, valor.Precision);
			Assert.Equal(4, valor.Scale);
			Assert.Equal("decimal", valor.MemberTypeName);
			Assert.Equal("Guid", schema.Columns[1].MemberTypeName);

			// Returns the ROWGUIDCOL column's name, or string.Empty when the table has none, even
			// if it has a uniqueidentifier column.
			Assert.Equal("Guia", TableSchema.GetRowGuidColumnName(ServerFixture.Principal, "Esquema"));
			ServerFixture.Run(ServerFixture.Principal, "CREATE TABLE SemGuia (Id uniqueidentifier NOT NULL)");
			Assert.Equal(string.Empty, TableSchema.GetRowGuidColumnName(ServerFixture.Principal, "SemGuia"));
		}
	}
}
