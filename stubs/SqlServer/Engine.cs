// Stand-in for Microsoft SQL Server (no SQL Server runs here): the engine hands the T-SQL to SQLite,
// one SQLite file per catalog (DATA/<catalog>.db). #tables and table variables live in the SQLite
// connection's own temp schema; ##tables in the current catalog until their session ends.
// This file holds sessions, connections and the catalog.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	public sealed partial class Engine : IEngine
	{
		static readonly string[] SystemDbs = { "master", "tempdb", "model", "msdb" };
		static readonly StringComparer IC = StringComparer.OrdinalIgnoreCase;
		readonly string data;
		readonly object dbLock = new object();
		readonly HashSet<string> cleaned = new HashSet<string>(IC);

		public Engine(string dataFolder)
		{
			data = Path.GetFullPath(dataFolder);
			Directory.CreateDirectory(data);
		}

		/// <summary>Per-session state (Session.EngineState).</summary>
		sealed class St
		{
			public int TranCount, Line = 1;
			public readonly Dictionary<string, SqliteConnection> Conns = new Dictionary<string, SqliteConnection>(IC);
			public readonly HashSet<SqliteConnection> Tx = new HashSet<SqliteConnection>();
			public bool NoCount, FmtOnly, Browse, KeepNulls;
			public long RowCount; public long? Identity;
			/// <summary>Temporary tables (# and ##) this session created, dropped when it ends.</summary>
			public readonly List<(string Db, string Table)> Temps = new List<(string, string)>();
		}

		St State(Session s) => (St)(s.EngineState ??= new St());

		/// <summary>One column as the catalog (__cols) keeps it.</summary>
		sealed class ColDef
		{
			public string Name = "", Type = "int"; public bool Null = true, Ident, Guid, Key; public string? Coll, Default, DefaultRaw, Check; public int Ord;
			public Column ToColumn(string? table) => new Column { Name = Name, SqlType = Type, Nullable = Null, Identity = Ident, IsKey = Key, BaseTable = table == null ? null : Disp(table), BaseColumn = table == null ? null : Name };
		}

		// ---- catalogs and connections ----

		string DbFile(string db) => Path.Combine(data, db + ".db");

		string? FindDb(string name)
		{
			foreach (var d in SystemDbs) if (IC.Equals(d, name)) return d;
			foreach (var f in Directory.GetFiles(data, "*.db")) { var n = Path.GetFileNameWithoutExtension(f); if (IC.Equals(n, name)) return n; }
			return null;
		}

		string CreateDb(string name)
		{
			if (name.Length == 0 || name.Length > 128 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.StartsWith("."))
				throw new SqlError(4060, $"Cannot open database \"{name}\" requested by the login. The login failed.", 11);
			using (OpenConn(name)) { }
			Databases();
			return name;
		}

		/// <summary>Catalogs with their database_id: system ones 1-4, user ones from 6 in order of creation
		/// (kept in master.__databases).</summary>
		List<(string Name, long Id)> Databases()
		{
			lock (dbLock)
			{
				using var cn = new SqliteConnection(ConnString("master"));
				cn.Open();
				Exec(cn, "PRAGMA busy_timeout=15000; CREATE TABLE IF NOT EXISTS __databases(name TEXT COLLATE NOCASE PRIMARY KEY, id INTEGER)");
				var l = new List<(string, long)>();
				using (var cmd = cn.CreateCommand())
				{
					cmd.CommandText = "SELECT name, id FROM __databases ORDER BY id";
					using var rd = cmd.ExecuteReader();
					while (rd.Read()) l.Add((rd.GetString(0), rd.GetInt64(1)));
				}
				foreach (var f in Directory.GetFiles(data, "*.db").OrderBy(f => File.GetCreationTimeUtc(f)).ThenBy(f => f))
				{
					var n = Path.GetFileNameWithoutExtension(f);
					if (SystemDbs.Contains(n, IC) || l.Any(d => IC.Equals(d.Item1, n))) continue;
					long id = Math.Max(5, l.Count == 0 ? 5 : l.Max(d => d.Item2)) + 1;
					Exec(cn, "INSERT INTO __databases VALUES ($n, $i)", n, id);
					l.Add((n, id));
				}
				return SystemDbs.Select((d, i) => (d, (long)i + 1)).Concat(l.Where(d => File.Exists(DbFile(d.Item1)))).ToList();
			}
		}

		string ConnString(string db) => new SqliteConnectionStringBuilder { DataSource = DbFile(db), Pooling = false, DefaultTimeout = 15 }.ToString();

		SqliteConnection OpenConn(string db)
		{
			var cn = new SqliteConnection(ConnString(db));
			cn.Open();
			try
			{
				Functions(cn);
				Exec(cn, "PRAGMA busy_timeout=15000; PRAGMA journal_mode=WAL");
				foreach (var sc in new[] { "main", "temp" })
					Exec(cn, $"CREATE TABLE IF NOT EXISTS {sc}.__cols(tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, ord INTEGER, type TEXT, nullable INTEGER, ident INTEGER, rowguid INTEGER, pk INTEGER, coll TEXT, dflt TEXT, PRIMARY KEY(tbl, col))");
				Exec(cn, "CREATE TABLE IF NOT EXISTS main.__procs(name TEXT COLLATE NOCASE PRIMARY KEY, body TEXT)");
				lock (dbLock)
					if (cleaned.Add(db))	// ##tables a previous run left behind
						foreach (var t in Strings(cn, "SELECT name FROM main.sqlite_master WHERE type = 'table' AND name LIKE '##%'")) DropTable(cn, "main", t);
				return cn;
			}
			catch { cn.Dispose(); throw; }
		}

		/// <summary>The session's connection to its current catalog, inside the session's transaction if any.</summary>
		SqliteConnection Conn(Session s)
		{
			var st = State(s);
			if (!st.Conns.TryGetValue(s.Database, out var cn)) st.Conns[s.Database] = cn = OpenConn(s.Database);
			// The first use of a catalog connection inside a transaction runs BEGIN IMMEDIATE,
			// which takes SQLite's write lock at once. Two sessions in transactions on one catalog
			// therefore wait on each other up to the busy timeout, even if they only read. SQL
			// Server's BEGIN TRANSACTION takes no locks until data is touched.
			if (st.TranCount > 0 && st.Tx.Add(cn))
				try { Exec(cn, "BEGIN IMMEDIATE"); } catch { st.Tx.Remove(cn); throw; }
			return cn;
		}

		static int Exec(SqliteConnection cn, string sql, params object?[] ps)
		{
			using var cmd = cn.CreateCommand();
			cmd.CommandText = sql;
			Bind(cmd, sql, ps);
			return cmd.ExecuteNonQuery();
		}

		static List<string> Strings(SqliteConnection cn, string sql)
		{
			using var cmd = cn.CreateCommand();
			cmd.CommandText = sql;
			using var rd = cmd.ExecuteReader();
			var l = new List<string>();
			while (rd.Read()) l.Add(rd.GetString(0));
			return l;
		}

		static object? Scalar(SqliteConnection cn, string sql, params object?[] ps)
		{
			using var cmd = cn.CreateCommand();
			cmd.CommandText = sql;
			Bind(cmd, sql, ps);
			var v = cmd.ExecuteScalar();
			return v is DBNull ? null : v;
		}

		/// <summary>Binds ps in order to the $names of sql.</summary>
		static void Bind(SqliteCommand cmd, string sql, object?[] ps)
		{
			var names = System.Text.RegularExpressions.Regex.Matches(sql, @"\$\w+").Select(m => m.Value).Distinct().ToList();
			for (int i = 0; i < ps.Length; i++) cmd.Parameters.AddWithValue(names[i], ToDb(ps[i]));
		}

		// ---- names and metadata ----

		/// <summary>SQLite schema and table for a T-SQL table name (#tables live in the connection's temp schema).</summary>
		static (string Sc, string Tb) Resolve(string name) => (name.StartsWith("#") && !name.StartsWith("##") ? "temp" : "main", name);

		(string Sc, string Tb)? ResolveAt(Ctx c, List<Tok> t, int a, int b, bool must = true)
		{
			if (b - a == 1 && t[a].K == TK.Var)
			{
				if (c.Vars.TryGetValue(t[a].T, out var v) && v.Table != null) return ("temp", v.Table);
				if (!must) return null;
				throw new SqlError(1087, $"Must declare the table variable \"{t[a].T}\".");
			}
			if (b <= a || !t[b - 1].Ident) { if (!must) return null; throw new SqlError(102, $"Incorrect syntax near '{Sql.At(t, a)}'."); }
			return Resolve(t[b - 1].T);
		}

		(string Sc, string Tb) ResolveText(Ctx c, string name)
		{
			var t = Sql.Lex(name);
			return ResolveAt(c, t, 0, t.Count)!.Value;
		}

		List<ColDef> Cols(Ctx c, string sc, string tb)
		{
			var key = sc + "." + tb;
			if (c.Meta.TryGetValue(key, out var l)) return l;
			l = new List<ColDef>();
			using (var cmd = c.Cn.CreateCommand())
			{
				cmd.CommandText = $"SELECT col, type, nullable, ident, rowguid, pk, coll, dflt, ord FROM {sc}.__cols WHERE tbl = $t ORDER BY ord";
				cmd.Parameters.AddWithValue("$t", tb);
				using var rd = cmd.ExecuteReader();
				while (rd.Read())
					l.Add(new ColDef { Name = rd.GetString(0), Type = rd.GetString(1), Null = rd.GetInt64(2) != 0, Ident = rd.GetInt64(3) != 0, Guid = rd.GetInt64(4) != 0, Key = rd.GetInt64(5) != 0, Coll = rd.IsDBNull(6) ? null : rd.GetString(6), DefaultRaw = rd.IsDBNull(7) ? null : rd.GetString(7), Ord = rd.GetInt32(8) });
			}
			if (l.Count == 0)
				using (var cmd = c.Cn.CreateCommand())
				{
					// A view (or a table made outside this engine): SQLite's declared types.
					cmd.CommandText = $"SELECT name, type, \"notnull\", pk FROM pragma_table_info($t, '{sc}') ORDER BY cid";
					cmd.Parameters.AddWithValue("$t", tb);
					using var rd = cmd.ExecuteReader();
					while (rd.Read()) l.Add(new ColDef { Name = rd.GetString(0), Type = NormType(rd.GetString(1)), Null = rd.GetInt64(2) == 0, Key = rd.GetInt64(3) > 0, Ord = l.Count + 1 });
				}
			c.Meta[key] = l;
			return l;
		}

		bool Exists(Ctx c, string sc, string tb, string type = "table") =>
			Convert.ToInt64(Scalar(c.Cn, $"SELECT count(*) FROM {sc}.sqlite_master WHERE type = $y AND name = $n COLLATE NOCASE", type, tb)) > 0;

		/// <summary>Creates a table from column definitions: T-SQL types kept as SQLite declared types, text
		/// compared case-insensitively, IDENTITY as AUTOINCREMENT key or a trigger numbering rows by rowid.</summary>
		void MakeTable(Ctx c, string sc, string tb, List<ColDef> defs, List<string>? pk)
		{
			if (Exists(c, sc, tb) || Exists(c, sc, tb, "view")) throw new SqlError(2714, $"There is already an object named '{Disp(tb)}' in the database.");
			pk ??= defs.Where(d => d.Key).Select(d => d.Name).ToList();
			foreach (var d in defs) if (pk.Contains(d.Name, IC)) { d.Key = true; d.Null = false; }
			if (defs.Count(d => d.Ident) > 1) throw new SqlError(2744, $"Multiple identity columns specified for table '{Disp(tb)}'. Only one identity column per table is allowed.");
			var ident = defs.FirstOrDefault(d => d.Ident);
			if (ident != null) ident.Null = false;
			bool alias = ident != null && pk.Count == 1 && IC.Equals(pk[0], ident.Name) && IsInt(ident.Type);
			var parts = defs.Select(d => Q(d.Name) + " " + (alias && d == ident ? "INTEGER PRIMARY KEY AUTOINCREMENT"
				: d.Type.Replace("(max)", "(-1)") + (!d.Null && !d.Ident ? " NOT NULL" : "") + (d.Default != null ? " DEFAULT (" + d.Default + ")" : "")
					+ (IsText(d.Type) || d.Type == "uniqueidentifier" ? " COLLATE NOCASE" : "") + d.Check)).ToList();
			if (!alias && pk.Count > 0) parts.Add("PRIMARY KEY (" + string.Join(", ", pk.Select(Q)) + ")");
			Exec(c.Cn, $"CREATE TABLE {sc}.{Q(tb)} ({string.Join(", ", parts)})");
			int ord = 0;
			foreach (var d in defs)
				Exec(c.Cn, $"INSERT INTO {sc}.__cols VALUES ($t, $c, $o, $y, $n, $i, $g, $k, $l, $d)", tb, d.Name, ++ord, d.Type, d.Null, d.Ident, d.Guid, d.Key,
					IsText(d.Type) ? d.Coll ?? Collation : null, d.DefaultRaw);
			if (ident != null && !alias)
				Exec(c.Cn, $"CREATE TRIGGER {sc}.{Q(tb + "__identity")} AFTER INSERT ON {Q(tb)} FOR EACH ROW WHEN NEW.{Q(ident.Name)} IS NULL BEGIN UPDATE {Q(tb)} SET {Q(ident.Name)} = NEW.rowid WHERE rowid = NEW.rowid; END");
			// A rowversion takes the table's next number on every insert and update.
			foreach (var v in defs.Where(d => d.Type == "timestamp"))
				foreach (var e in new[] { "INSERT", "UPDATE" })
					Exec(c.Cn, $"CREATE TRIGGER {sc}.{Q(tb + "__" + e)} AFTER {e} ON {Q(tb)} FOR EACH ROW BEGIN UPDATE {Q(tb)} SET {Q(v.Name)} = (SELECT coalesce(max({Q(v.Name)}), 0) + 1 FROM {Q(tb)}) WHERE rowid = NEW.rowid; END");
			if (tb.StartsWith("##")) c.St.Temps.Add((c.S.Database, tb));
			c.Meta.Clear();
		}

		void DropTable(SqliteConnection cn, string sc, string tb)
		{
			Exec(cn, $"DROP TABLE IF EXISTS {sc}.{Q(tb)}");
			Exec(cn, $"DELETE FROM {sc}.__cols WHERE tbl = $t", tb);
		}

		// ---- IEngine ----

		public void Open(Session session, string database)
		{
			var name = string.IsNullOrEmpty(database) ? "master" : database;
			// A catalog that is not found is created on the spot, so a login never fails for a
			// missing database. SQL Server instead refuses the login with error 4060.
			session.Database = FindDb(name) ?? CreateDb(name);
			Conn(session);
		}

		public BatchResult ExecuteBatch(Session session, string sql)
		{
			var c = new Ctx(this, session, new BatchResult()) { Text = sql };
			Guard(c, () => RunList(c, Sql.Parse(Sql.Lex(sql))));
			return c.R;
		}

		public BatchResult ExecuteProcedure(Session session, string name, IList<Parameter> parameters)
		{
			var c = new Ctx(this, session, new BatchResult());
			var args = parameters.Select(p => new Arg { Name = p.Name.StartsWith("@") ? p.Name.ToLowerInvariant() : null, Value = p.Value, Output = p.Output }).ToList();
			Guard(c, () =>
			{
				var t = Sql.Lex(name);
				CallProc(c, t.Count > 0 ? t[t.Count - 1].T : name, args);
			});
			// Output values come back typed as the procedure declares them, as SQL Server does.
			for (int i = 0; i < parameters.Count; i++)
				if (parameters[i].Output && args[i].HasResult)
					parameters[i].Value = Out(args[i].Result, parameters[i].SqlType = args[i].Type ?? parameters[i].SqlType);
			return c.R;
		}

		static object? Out(object? v, string type) { try { return ToNet(v, NormType(type)); } catch (SqlError) { return v; } }

		public void BeginTransaction(Session session)
		{
			var st = State(session);
			if (st.TranCount++ > 0) return;
			try { Conn(session); } catch (SqliteException e) { st.TranCount = 0; throw Map(e, null); }
		}

		public void CommitTransaction(Session session) => EndTx(session, "COMMIT");
		public void RollbackTransaction(Session session) => EndTx(session, "ROLLBACK");

		void EndTx(Session s, string verb)
		{
			var st = State(s); Exception? err = null;
			// Commit and rollback both set the count to zero whatever the nesting depth. In SQL
			// Server, COMMIT lowers @@TRANCOUNT by one, and only the outermost commit makes the
			// work durable.
			st.TranCount = 0;
			// Each catalog the session touched has its own SQLite connection and is committed
			// separately, so a transaction over two catalogs can commit in one and fail in the
			// other. SQL Server commits a cross-database transaction on one instance as a whole.
			foreach (var cn in st.Tx)
				try { if (!cn.AutoCommitOff()) continue; Exec(cn, verb); }
				catch (Exception e) { try { Exec(cn, "ROLLBACK"); } catch { } err ??= e is SqliteException se ? Map(se, null) : e; }
			st.Tx.Clear();
			if (err != null && verb == "COMMIT") throw err;
		}

		public long BulkInsert(Session session, string table, IList<string> columns, IList<object?[]> rows)
		{
			var c = new Ctx(this, session, new BatchResult());
			var st = c.St; bool own = st.TranCount == 0; long n = 0;
			var cn = c.Cn;
			try
			{
				var (sc, tb) = ResolveText(c, table);
				var meta = Cols(c, sc, tb);
				if (meta.Count == 0) throw new SqlError(208, $"Invalid object name '{Disp(tb)}'.");
				var cols = columns.Select(k => meta.FirstOrDefault(m => IC.Equals(m.Name, k)) ?? throw new SqlError(207, $"Invalid column name '{k}'.")).ToList();
				var cmds = new Dictionary<string, SqliteCommand>();
				if (own) Exec(cn, "BEGIN IMMEDIATE");
				try
				{
					foreach (var row in rows)
					{
						var use = Enumerable.Range(0, cols.Count).Where(i => row[i] != null && row[i] is not DBNull || !cols[i].Ident && (st.KeepNulls || cols[i].DefaultRaw == null)).ToList();
						var key = string.Join(",", use);
						if (!cmds.TryGetValue(key, out var cmd))
						{
							cmd = cn.CreateCommand();
							cmd.CommandText = $"INSERT INTO {sc}.{Q(tb)} ({string.Join(", ", use.Select(i => Q(cols[i].Name)))}) " + (use.Count == 0 ? "DEFAULT VALUES" : $"VALUES ({string.Join(", ", use.Select(i => "$p" + i))})");
							foreach (var i in use) cmd.Parameters.Add(new SqliteParameter("$p" + i, DBNull.Value));
							cmds[key] = cmd;
						}
						foreach (var i in use) cmd.Parameters["$p" + i].Value = ToDb(ToNet(row[i] is DBNull ? null : row[i], cols[i].Type));
						n += cmd.ExecuteNonQuery();
					}
					if (own) Exec(cn, "COMMIT");
				}
				catch { if (own) try { Exec(cn, "ROLLBACK"); } catch { } throw; }
				finally { foreach (var cmd in cmds.Values) cmd.Dispose(); }
			}
			catch (SqliteException e) { throw Map(e, c); }
			st.RowCount = n;
			return n;
		}

		public void Reset(Session session, string database) { Close(session); Open(session, database); }

		public void Close(Session session)
		{
			if (session.EngineState is not St st) return;
			try { EndTx(session, "ROLLBACK"); } catch { }
			foreach (var (db, t) in st.Temps) try { if (st.Conns.TryGetValue(db, out var cn)) DropTable(cn, "main", t); } catch { }
			foreach (var cn in st.Conns.Values) cn.Dispose();
			session.EngineState = null;
		}
	}

	static class SqliteExt
	{
		/// <summary>True while the connection is inside a transaction.</summary>
		public static bool AutoCommitOff(this SqliteConnection cn) => SQLitePCL.raw.sqlite3_get_autocommit(cn.Handle) == 0;
	}
}
