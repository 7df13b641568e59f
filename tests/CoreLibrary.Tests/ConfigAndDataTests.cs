/*
 * Tests parts that need no live query: the rotation of ConnectionStringCollection, JSON round
 * trips of DataTables through InsertUpdateResult and JsonDataSetConverter, and reading connection
 * lists from the application configuration through CoreDatabase.GetConnections.
 */
using System;
using System.Data;
using CoreLibrary;
using Newtonsoft.Json;
using ReplicacaoLibrary.Core;
using ReplicacaoLibrary.Data;
using Xunit;

namespace CoreLibrary.Tests
{
	public class ConfigAndDataTests
	{
		[Fact]
		public void ConnectionStringCollection_rotates_from_the_mark_and_stops_there()
		{
			var list = new ConnectionStringCollection { "a", "b", "c" };
			// b is at index 1 and becomes the mark. MoveNext gives c, then wraps to a. The third
			// call returns false because the next step reaches the mark, and the current string is
			// back on b.
			list.SetCurrent("b");
			list.MarkStartConnection();
			Assert.True(list.MoveNext());
			Assert.Equal("c", list.GetConnectionString());
			Assert.True(list.MoveNext());
			Assert.Equal("a", list.GetConnectionString());
			Assert.False(list.MoveNext());
			Assert.Equal("b", list.GetConnectionString());

			// An unknown name leaves the selection where it was, at index 1.
			list.SetCurrent("unknown");
			Assert.Equal(1, list.SelectedIndex);
		}

		private static DataTable NewTable(string name)
		{
			var table = new DataTable(name);
			table.Columns.Add("Id", typeof(int));
			table.Columns.Add("Nome", typeof(string));
			table.Columns.Add("Chave", typeof(Guid));
			table.Columns.Add("Data", typeof(DateTime));
			table.Columns.Add("Valor", typeof(decimal));
			// The first row fills every type. Nome holds date-like text to show it stays a string,
			// and the decimal has 14 integer and 4 fraction digits. The second row is all DBNull.
			table.Rows.Add(1, "2020-01-02T03:04:05", Guid.NewGuid(), new DateTime(2020, 1, 2, 3, 4, 5), 12345678901234.5678m);
			table.Rows.Add(2, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);
			return table;
		}

		/// <summary>
		/// Compares the table name, each column's name and type in order, and each row's values.
		/// </summary>
		private static void AssertSameTable(DataTable expected, DataTable actual)
		{
			Assert.Equal(expected.TableName, actual.TableName);
			Assert.Equal(expected.Columns.Count, actual.Columns.Count);
			for (int c = 0; c < expected.Columns.Count; c++)
			{
				Assert.Equal(expected.Columns[c].ColumnName, actual.Columns[c].ColumnName);
				Assert.Equal(expected.Columns[c].DataType, actual.Columns[c].DataType);
			}
			Assert.Equal(expected.Rows.Count, actual.Rows.Count);
			for (int r = 0; r < expected.Rows.Count; r++)
				Assert.Equal(expected.Rows[r].ItemArray, actual.Rows[r].ItemArray);
		}

		[Fact]
		public void Ignored_rows_round_trip_through_json()
		{
			var table = NewTable("Ignoradas");
			var insertUpdate = new InsertUpdateResult();
			insertUpdate.SetIgnoredRowsDataTable(table);
			AssertSameTable(table, insertUpdate.GetIgnoredRowsDataTable());

			// A clone has the columns but no rows. An empty table is read back as null.
			insertUpdate.SetIgnoredRowsDataTable(table.Clone());
			Assert.Null(insertUpdate.GetIgnoredRowsDataTable());
		}

		[Fact]
		public void DataSet_round_trips_with_each_table()
		{
			var ds = new DataSet();
			ds.Tables.Add(NewTable("Primeira"));
			ds.Tables.Add(NewTable("Segunda"));

			var json = JsonConvert.SerializeObject(ds, new JsonDataSetConverter());
			var back = JsonConvert.DeserializeObject<DataSet>(json, new JsonDataSetConverter());

			Assert.Equal(2, back.Tables.Count);
			AssertSameTable(ds.Tables[0], back.Tables[0]);
			AssertSameTable(ds.Tables[1], back.Tables[1]);
		}

		[Fact]
		public void Settings_come_from_the_application_configuration()
		{
			// The ConfigListConnectionString entry yields two strings, and the second names the
			// catalog Second.
			var list = CoreDatabase.GetConnections("ConfigListConnectionString");
			Assert.Equal(2, list.Length);
			Assert.Contains("Initial Catalog=Second", list[1]);

			// Passing true turns a missing entry into null. Without it, the call throws a plain
			// Exception.
			Assert.Null(CoreDatabase.GetConnections("MissingConnectionString", true));
			Assert.Throws<Exception>(() => CoreDatabase.GetConnections("MissingConnectionString"));
		}
	}
}
