// Stand-in for Microsoft SQL Server (no SQL Server runs here): the engine hands the T-SQL to SQLite,
// one SQLite file per catalog under the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	public sealed class Engine : IEngine
	{
		readonly string data;
		public Engine(string dataFolder) { data = dataFolder; Directory.CreateDirectory(data); }

		sealed class State { public SqliteConnection? Conn; public SqliteTransaction? Tx; public string Db = "master"; }

		State St(Session s) => (State)(s.EngineState ??= new State());

		SqliteConnection Conn(Session s)
		{
			var st = St(s);
			if (st.Conn == null || st.Db != s.Database)
			{
				st.Conn?.Dispose();
				st.Conn = new SqliteConnection("Data Source=" + Path.Combine(data, s.Database + ".db"));
				st.Conn.Open();
				st.Db = s.Database;
			}
			return st.Conn;
		}

		public void Open(Session session, string database) { session.Database = database == "" ? "master" : database; Conn(session); }

		public BatchResult ExecuteBatch(Session session, string sql, IList<Parameter> parameters)
		{
			var r = new BatchResult();
			try
			{
				var cmd = Conn(session).CreateCommand();
				cmd.CommandText = sql;
				cmd.Transaction = St(session).Tx;
				foreach (var p in parameters) cmd.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value);
				using var rd = cmd.ExecuteReader();
				do
				{
					if (rd.FieldCount == 0) continue;
					var rs = new ResultSet();
					for (int i = 0; i < rd.FieldCount; i++)
						rs.Columns.Add(new Column { Name = rd.GetName(i), SqlType = TypeOf(rd.GetDataTypeName(i)) });
					while (rd.Read())
					{
						var row = new object?[rd.FieldCount];
						for (int i = 0; i < row.Length; i++) row[i] = rd.IsDBNull(i) ? null : rd.GetValue(i);
						rs.Rows.Add(row);
					}
					r.Outcomes.Add(new RowsOutcome { Result = rs });
				} while (rd.NextResult());
			}
			catch (Exception e) { r.Outcomes.Add(new ErrorOutcome { Number = 50000, Message = e.Message }); }
			return r;
		}

		static string TypeOf(string decl)
		{
			decl = decl.ToLowerInvariant();
			if (decl == "" || decl == "integer") return "bigint";
			if (decl == "real") return "float";
			if (decl == "blob") return "varbinary(max)";
			if (decl == "text") return "nvarchar(max)";
			return decl;
		}

		public BatchResult ExecuteProcedure(Session session, string name, IList<Parameter> parameters) =>
			new BatchResult { Outcomes = { new ErrorOutcome { Number = 2812, Message = "Could not find stored procedure '" + name + "'." } } };
		public void BeginTransaction(Session session) { St(session).Tx = Conn(session).BeginTransaction(); }
		public void CommitTransaction(Session session) { var st = St(session); st.Tx?.Commit(); st.Tx = null; }
		public void RollbackTransaction(Session session) { var st = St(session); st.Tx?.Rollback(); st.Tx = null; }
		public long BulkInsert(Session session, string table, IList<string> columns, IList<object?[]> rows) => 0;
		public void Reset(Session session, string database) { Close(session); Open(session, database); }
		public void Close(Session session) { var st = St(session); st.Tx?.Dispose(); st.Conn?.Dispose(); session.EngineState = null; }
	}
}
