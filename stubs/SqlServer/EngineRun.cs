// Stand-in for Microsoft SQL Server (no SQL Server runs here): the engine hands the T-SQL to SQLite.
// This file runs the statements of a batch or procedure: queries, DML, MERGE, variables, DDL, procedures.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	public sealed partial class Engine
	{
		sealed class Var { public string Type = "int"; public object? Value; public string? Table; }
		sealed class Arg { public string? Name, Source, Type; public object? Value, Result; public bool Output, Default, HasResult; }
		sealed class Prm { public string Name = "", Raw = "", Type = ""; public (int A, int B)? Default; public bool Output; }

		/// <summary>One batch or procedure call: its variables and table variables.</summary>
		sealed class Ctx
		{
			public readonly Engine E; public readonly Session S; public readonly BatchResult R;
			public readonly Dictionary<string, Var> Vars = new Dictionary<string, Var>();
			public readonly List<(SqliteConnection Cn, string Table)> TableVars = new List<(SqliteConnection, string)>();
			public readonly Dictionary<string, List<ColDef>> Meta = new Dictionary<string, List<ColDef>>(IC);
			public string Text = ""; public int Depth;
			public Ctx(Engine e, Session s, BatchResult r) { E = e; S = s; R = r; }
			public St St => E.State(S);
			public SqliteConnection Cn => E.Conn(S);
		}

		void Guard(Ctx c, Action a)
		{
			try { a(); }
			catch (Exception e)
			{
				var error = e switch
				{
					SqlError s => s,
					SqliteException q => Map(q, c),
					_ => new SqlError(ErrorOutcome.Unexpected, e.Message)
				};
				c.R.Outcomes.Add(new ErrorOutcome { Number = error.Number, Class = error.Class, State = error.State, Message = error.Message, Line = c.St.Line });
			}
			finally { DropVars(c); }
		}

		void DropVars(Ctx c)
		{
			if (c.TableVars.Count == 0) return;
			foreach (var (cn, t) in c.TableVars) try { DropTable(cn, "temp", t); } catch { }
			c.TableVars.Clear();
		}

		static SqlError Syn(List<Tok> t, int i) => new SqlError(102, i < t.Count ? $"Incorrect syntax near '{t[i]}'." : "Incorrect syntax near the end of the statement.");

		/// <summary>First index from i of one of the words (or operators) at depth 0, else t.Count.</summary>
		static int Find(List<Tok> t, int i, params string[] ws)
		{
			for (int d = 0; i < t.Count; i++)
			{
				if (d == 0 && ws.Any(w => t[i].Is(w) || t[i].IsOp(w))) return i;
				if (t[i].IsOp("(")) d++; else if (t[i].IsOp(")")) d--;
			}
			return i;
		}

		SqliteCommand Cmd(Ctx c, string sql, Translator tr)
		{
			var cmd = c.Cn.CreateCommand();
			cmd.CommandText = sql;
			foreach (var (name, p) in tr.Params)
			{
				if (!c.Vars.TryGetValue(name, out var v)) { cmd.Dispose(); throw new SqlError(137, $"Must declare the scalar variable \"{name}\"."); }
				cmd.Parameters.AddWithValue(p, ToDb(v.Value));
			}
			return cmd;
		}

		object? Eval(Ctx c, List<Tok> t, int a, int b)
		{
			var tr = new Translator(c, t);
			using var cmd = Cmd(c, "SELECT " + tr.Translate(a, b), tr);
			var v = cmd.ExecuteScalar();
			return v is DBNull ? null : v;
		}

		bool Cond(Ctx c, List<Tok> t)
		{
			var tr = new Translator(c, t);
			using var cmd = Cmd(c, "SELECT CASE WHEN " + tr.Translate(0, t.Count) + " THEN 1 ELSE 0 END", tr);
			return Convert.ToInt64(cmd.ExecuteScalar()) == 1;
		}

		void SetVar(Ctx c, string name, object? value)
		{
			if (!c.Vars.TryGetValue(name, out var v) || v.Table != null) throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
			v.Value = ToNet(value, v.Type);
		}

		void Count(Ctx c, StatementKind k, long n)
		{
			c.St.RowCount = n;
			if (!c.St.NoCount) c.R.Outcomes.Add(new CountOutcome { Kind = k, Count = n });
		}

		void RunList(Ctx c, List<Stmt> l)
		{
			foreach (var s in l) Run(c, s);
		}

		void Run(Ctx c, Stmt s)
		{
			c.St.Line = s.Line;
			var t = s.T;
			switch (s.Kind)
			{
				case "BLOCK": RunList(c, s.Body!); return;
				case "IF": if (Cond(c, t)) Run(c, s.Then!); else if (s.Else != null) Run(c, s.Else); return;
				case "SELECT": case "WITH": Select(c, t); return;
				case "INSERT": if (Sql.At(t, 1).Is("BULK")) BulkStart(c, t); else Dml(c, t, StatementKind.Insert); return;
				case "UPDATE": Dml(c, t, StatementKind.Update); return;
				case "DELETE": Dml(c, t, StatementKind.Delete); return;
				case "MERGE": Merge(c, t); return;
				case "SET": Set(c, t); return;
				case "DECLARE": Declare(c, t); return;
				case "EXEC": Exec(c, t); return;
				case "USE": Use(c, t); return;
				case "CREATE": Ddl(c, t); return;
				case "RAISERROR": Raise(c, t); return;
				case "BEGIN": BeginTransaction(c.S); return;
				case "COMMIT":
					if (c.St.TranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
					if (c.St.TranCount > 1) c.St.TranCount--; else CommitTransaction(c.S);
					return;
				case "ROLLBACK":
					if (c.St.TranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
					c.Meta.Clear();
					RollbackTransaction(c.S);
					return;
			}
			throw Syn(t, 0);
		}

		// ---- queries ----

		void Select(Ctx c, List<Tok> t)
		{
			var sl = SelectList(t, 0);
			if (sl != null && sl.Items.Any(x => x.Var != null)) { AssignSelect(c, t, sl); return; }
			if (sl != null && sl.Into >= 0) { if (!c.St.FmtOnly) SelectInto(c, t, sl); return; }
			var toks = sl != null ? Rebuild(t, sl, false) : t;
			var tr = new Translator(c, toks);
			ResultSet rs;
			using (var cmd = Cmd(c, tr.Translate(0, toks.Count), tr)) rs = Read(c, cmd, t, sl?.Items, c.St.FmtOnly);
			c.St.RowCount = rs.Rows.Count;
			c.R.Outcomes.Add(new RowsOutcome { Result = rs });
		}

		void AssignSelect(Ctx c, List<Tok> t, SelList sl)
		{
			if (sl.Items.Any(x => x.Var == null)) throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
			var toks = Rebuild(t, sl, true);
			var tr = new Translator(c, toks);
			object?[]? last = null; long n = 0;
			using (var cmd = Cmd(c, tr.Translate(0, toks.Count), tr))
			using (var rd = cmd.ExecuteReader())
				while (rd.Read()) { n++; last = new object?[rd.FieldCount]; for (int i = 0; i < last.Length; i++) last[i] = rd.IsDBNull(i) ? null : rd.GetValue(i); }
			if (last != null) for (int i = 0; i < sl.Items.Count; i++) SetVar(c, sl.Items[i].Var!, last[i]);
			c.St.RowCount = n;
		}

		void SelectInto(Ctx c, List<Tok> t, SelList sl)
		{
			var toks = Rebuild(t, sl, false);
			var tr = new Translator(c, toks);
			ResultSet rs;
			using (var cmd = Cmd(c, tr.Translate(0, toks.Count), tr)) rs = Read(c, cmd, t, sl.Items, false);
			var (sc, tb) = ResolveAt(c, t, sl.Into + 1, sl.IntoEnd)!.Value;
			if (rs.Columns.Any(k => k.Name == "")) throw new SqlError(1038, "An object or column name is missing or empty. For SELECT INTO statements, verify each column has a name.");
			var defs = rs.Columns.Select(k => new ColDef { Name = k.Name, Type = k.SqlType, Null = k.Nullable }).ToList();
			MakeTable(c, sc, tb, defs, new List<string>());
			if (rs.Rows.Count > 0)
			{
				using var cmd = c.Cn.CreateCommand();
				cmd.CommandText = $"INSERT INTO {sc}.{Q(tb)} VALUES ({string.Join(", ", defs.Select((d, i) => "$p" + i))})";
				for (int i = 0; i < defs.Count; i++) cmd.Parameters.Add(new SqliteParameter("$p" + i, DBNull.Value));
				foreach (var row in rs.Rows) { for (int i = 0; i < defs.Count; i++) cmd.Parameters[i].Value = ToDb(row[i]); cmd.ExecuteNonQuery(); }
			}
			Count(c, StatementKind.Insert, rs.Rows.Count);
		}

		/// <summary>Runs a query; columns are typed from the catalog (table columns), the select item (variables,
		/// COUNT, CAST...) or the values themselves.</summary>
		ResultSet Read(Ctx c, SqliteCommand cmd, List<Tok> t, List<SelItem>? items, bool metaOnly)
		{
			var rs = new ResultSet { MetadataOnly = metaOnly, KeyInfo = c.St.Browse };
			using var rd = cmd.ExecuteReader();
			int n = rd.FieldCount;
			if (items != null && (items.Count != n || items.Any(x => t[x.B - 1].IsOp("*") && (x.B - x.A == 1 || t[x.B - 2].IsOp("."))))) items = null;
			var origins = Origins(rd);
			var known = new bool[n];
			for (int i = 0; i < n; i++)
			{
				var col = new Column { Name = rd.GetName(i) };
				var (bs, bt, bc) = origins[i];
				if (bt != null && (bt.StartsWith("sqlite_") || bt.StartsWith("__"))) bt = null;
				var m = bt != null && bc != null ? Cols(c, bs == "temp" ? bs : "main", bt).FirstOrDefault(x => IC.Equals(x.Name, bc)) : null;
				if (m != null) { col = m.ToColumn(bt); col.Name = rd.GetName(i); known[i] = true; }
				var hint = items == null ? null : Hint(c, t, items[i]);
				if (hint != null) { col.SqlType = hint; known[i] = true; }
				if (items != null) col.Name = items[i].Alias ?? (items[i].Col ? t[items[i].B - 1].T : "");
				rs.Columns.Add(col);
			}
			var raw = new List<object?[]>();
			if (!metaOnly) while (rd.Read()) { var row = new object?[n]; for (int i = 0; i < n; i++) row[i] = rd.IsDBNull(i) ? null : rd.GetValue(i); raw.Add(row); }
			for (int i = 0; i < n; i++) if (!known[i]) rs.Columns[i].SqlType = Infer(raw.Select(x => x[i]));
			foreach (var row in raw) { var o = new object?[n]; for (int i = 0; i < n; i++) o[i] = ToNet(row[i], rs.Columns[i].SqlType); rs.Rows.Add(o); }
			return rs;
		}

		static readonly FieldInfo? RecordField = typeof(SqliteDataReader).GetField("_record", BindingFlags.NonPublic | BindingFlags.Instance);
		static readonly PropertyInfo? HandleProperty = RecordField?.FieldType.GetProperty("Handle", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

		/// <summary>Catalog, table and column each result column comes from (null for expressions).</summary>
		static (string? Db, string? Table, string? Col)[] Origins(SqliteDataReader rd)
		{
			var r = new (string?, string?, string?)[rd.FieldCount];
			if (RecordField?.GetValue(rd) is object rec && HandleProperty?.GetValue(rec) is SQLitePCL.sqlite3_stmt st)
				for (int i = 0; i < r.Length; i++)
					r[i] = (SQLitePCL.raw.sqlite3_column_database_name(st, i).utf8_to_string(), SQLitePCL.raw.sqlite3_column_table_name(st, i).utf8_to_string(), SQLitePCL.raw.sqlite3_column_origin_name(st, i).utf8_to_string());
			else
			{
				var sch = rd.GetSchemaTable();
				for (int i = 0; i < r.Length; i++) r[i] = (sch.Rows[i]["BaseCatalogName"] as string, sch.Rows[i]["BaseTableName"] as string, sch.Rows[i]["BaseColumnName"] as string);
			}
			return r;
		}

		string? Hint(Ctx c, List<Tok> t, SelItem it)
		{
			int a = it.A, n = it.B - it.A;
			if (n == 1 && t[a].K == TK.Var)
				return t[a].T switch { "@@identity" => "numeric(38,0)", "@@version" => "nvarchar(128)", _ => t[a].T.StartsWith("@@") ? "int" : c.Vars.TryGetValue(t[a].T, out var v) && v.Table == null ? v.Type : null };
			if (n >= 3 && (t[a].Is("ROW_NUMBER") || t[a].Is("RANK") || t[a].Is("DENSE_RANK")) && t[a + 1].IsOp("(")) return "bigint";
			if (n < 3 || t[a].K != TK.Word || !t[a + 1].IsOp("(") || Sql.Match(t, a + 1) != it.B - 1) return null;
			switch (t[a].T.ToUpperInvariant())
			{
				case "COUNT": case "LEN": case "YEAR": case "MONTH": case "DAY": case "OBJECT_ID": return "int";
				case "SCOPE_IDENTITY": case "IDENT_CURRENT": return "numeric(38,0)";
				case "GETDATE": case "GETUTCDATE": return "datetime";
				case "SYSUTCDATETIME": return "datetime2";
				case "NEWID": return "uniqueidentifier";
				case "CONVERT": return NormType(Sql.Text(t, a + 2, Sql.Split(t, a + 2, it.B - 1)[0].B));
				case "CAST":
					for (int d = 0, k = a + 2; k < it.B - 1; k++)
						if (t[k].IsOp("(")) d++; else if (t[k].IsOp(")")) d--; else if (d == 0 && t[k].Is("AS")) return NormType(Sql.Text(t, k + 1, it.B - 1));
					return null;
				case "MIN": case "MAX": case "SUM": case "AVG": case "ISNULL": case "COALESCE":
					int e = Sql.Split(t, a + 2, it.B - 1)[0].B;
					return (e - a - 2 == 1 || e - a - 2 == 3) && t[e - 1].Ident && new Translator(c, t).Cols().TryGetValue(t[e - 1].T, out var ty) ? ty : null;
			}
			return null;
		}

		// ---- data changes ----

		/// <summary>Drops the qualifiers of the columns assigned by the SET at i (SQLite wants bare names).</summary>
		static void StripSet(List<Tok> t, int i)
		{
			bool start = true;
			for (int j = i + 1, d = 0; j < t.Count; j++)
			{
				var x = t[j];
				if (x.IsOp("(")) d++; else if (x.IsOp(")")) d--;
				if (d != 0) continue;
				if (x.Is("WHERE") || x.Is("FROM") || x.Is("OUTPUT") || x.Is("WHEN")) break;
				if (x.IsOp(",")) { start = true; continue; }
				if (start) { start = false; while (t[j].Ident && Sql.At(t, j + 1).IsOp(".")) t.RemoveRange(j, 2); }
			}
		}

		void Dml(Ctx c, List<Tok> t, StatementKind kind)
		{
			if (c.St.FmtOnly) return;
			var toks = new List<Tok>(t); int ti = 1;
			if (kind == StatementKind.Insert) { if (!Sql.At(toks, 1).Is("INTO")) toks.Insert(1, Tok.W("INTO")); ti = 2; }
			else if (kind == StatementKind.Delete) { if (!Sql.At(toks, 1).Is("FROM")) toks.Insert(1, Tok.W("FROM")); ti = 2; }
			else StripSet(toks, Find(toks, 1, "SET"));
			var (sc, tb) = ResolveAt(c, toks, ti, Sql.NameEnd(toks, ti))!.Value;
			// SQL Server refuses an identity column in an UPDATE's SET and a timestamp column there or
			// in an INSERT's column list.
			int e = Sql.NameEnd(toks, ti), s = Find(toks, 1, "SET");
			var named = kind == StatementKind.Update ? Sql.Split(toks, s + 1, Find(toks, s, "WHERE", "FROM", "OUTPUT"))
				: kind == StatementKind.Insert && Sql.At(toks, e).IsOp("(") ? Sql.Split(toks, e + 1, Sql.Match(toks, e)) : new List<(int A, int B)>();
			foreach (var k in named.Select(p => Cols(c, sc, tb).FirstOrDefault(m => IC.Equals(m.Name, toks[p.A].T))))
				if (k != null && (k.Type == "timestamp" || k.Ident && kind == StatementKind.Update))
					throw kind == StatementKind.Insert ? new SqlError(273, "Cannot insert an explicit value into a timestamp column. Use INSERT with a column list to exclude the timestamp column, or insert a DEFAULT into the timestamp column.")
						: k.Ident ? new SqlError(8102, $"Cannot update identity column '{k.Name}'.") : new SqlError(272, "Cannot update a timestamp column.");
			var tr = new Translator(c, toks);
			long n;
			using (var cmd = Cmd(c, tr.Translate(0, toks.Count), tr)) n = cmd.ExecuteNonQuery();
			if (kind == StatementKind.Insert && n > 0 && Cols(c, sc, tb).Any(k => k.Ident)) c.St.Identity = Convert.ToInt64(Scalar(c.Cn, "SELECT last_insert_rowid()"));
			Count(c, kind, n);
		}

		/// <summary>MERGE as the UPDATE, DELETE and INSERT statements its WHEN clauses stand for; OUTPUT $action
		/// INTO @t gets one row per affected row.</summary>
		void Merge(Ctx c, List<Tok> t)
		{
			if (c.St.FmtOnly) return;
			t = new List<Tok>(t);
			for (int k = t.Count - 1; k > 0; k--) if (t[k].Is("SET") && t[k - 1].Is("UPDATE")) StripSet(t, k);
			var tr = new Translator(c, t);
			int i = Sql.At(t, 1).Is("INTO") ? 2 : 1, ta = i;
			i = Sql.NameEnd(t, i);
			ResolveAt(c, t, ta, i);
			string tgt = tr.Translate(ta, i), talias = t[i - 1].T, src, salias;
			if (Sql.At(t, i).Is("AS")) { talias = t[i + 1].T; i += 2; } else if (Sql.At(t, i).Ident && !t[i].Is("USING")) talias = t[i++].T;
			if (!Sql.At(t, i).Is("USING")) throw Syn(t, i);
			if (Sql.At(t, ++i).IsOp("(")) { int m = Sql.Match(t, i); src = "(" + tr.Translate(i + 1, m) + ")"; salias = "src"; i = m + 1; }
			else { int s0 = i; i = Sql.NameEnd(t, i); src = tr.Translate(s0, i); salias = t[i - 1].T; }
			if (Sql.At(t, i).Is("AS")) { salias = t[i + 1].T; i += 2; } else if (Sql.At(t, i).Ident && !t[i].Is("ON")) salias = t[i++].T;
			if (!Sql.At(t, i).Is("ON")) throw Syn(t, i);
			int oa = ++i; i = Find(t, i, "WHEN");
			string on = tr.Translate(oa, i);
			var clauses = new List<(char Kind, string Cond, int A, int B)>();
			while (Sql.At(t, i).Is("WHEN"))
			{
				char kind = 'M'; i++;
				if (Sql.At(t, i).Is("NOT")) { kind = 'T'; i++; }
				if (!Sql.At(t, i++).Is("MATCHED")) throw Syn(t, i - 1);
				if (Sql.At(t, i).Is("BY")) { if (Sql.At(t, i + 1).Is("SOURCE")) kind = 'S'; i += 2; }
				string cond = "";
				if (Sql.At(t, i).Is("AND")) { int ca = ++i; i = Find(t, i, "THEN"); cond = " AND (" + tr.Translate(ca, i) + ")"; }
				if (!Sql.At(t, i++).Is("THEN")) throw Syn(t, i - 1);
				int aa = i; i = Find(t, i, "WHEN", "OUTPUT");
				clauses.Add((kind, cond, aa, i));
			}
			string? outTable = null, outCol = null;
			if (Sql.At(t, i).Is("OUTPUT"))
			{
				int into = Find(t, i, "INTO");
				// Only OUTPUT $action INTO a table is accepted here. SQL Server's OUTPUT clause of
				// MERGE also takes inserted and deleted columns and can return rows to the client.
				if (into != i + 2 || !string.Equals(t[i + 1].T, "$action", StringComparison.OrdinalIgnoreCase)) throw new SqlError(102, "Only OUTPUT $action INTO a table is supported by this server.");
				int ne = Sql.NameEnd(t, into + 1);
				var (osc, otb) = ResolveAt(c, t, into + 1, ne)!.Value;
				outTable = osc + "." + Q(otb);
				outCol = Sql.At(t, ne).IsOp("(") ? t[ne + 1].T : Cols(c, osc, otb)[0].Name;
			}
			else if (i < t.Count) throw Syn(t, i);
			// The stub runs MERGE as separate UPDATE, DELETE and INSERT statements in a fixed
			// order: matched clauses first, then NOT MATCHED BY SOURCE, then NOT MATCHED BY
			// TARGET. SQL Server applies MERGE as one statement. Here a row changed by an earlier
			// clause is seen by the later ones.
			string existsS = $"SELECT 1 FROM {src} AS {Q(salias)} WHERE {on}", existsT = $"SELECT 1 FROM {tgt} AS {Q(talias)} WHERE {on}";
			var done = new List<(string Action, long N)>();
			foreach (var (kind, cond, a, b) in clauses.OrderBy(k => k.Kind == 'M' ? 0 : k.Kind == 'S' ? 1 : 2))
			{
				string sql, action = t[a].T.ToUpperInvariant();
				if (action == "UPDATE")
				{
					var sets = string.Join(", ", Sql.Split(t, a + 2, Find(t, a, "WHEN", "OUTPUT")).Select(p => Q(t[p.A].T) + " = " + tr.Translate(p.A + 2, p.B)));
					sql = kind == 'M' ? $"UPDATE {tgt} AS {Q(talias)} SET {sets} FROM {src} AS {Q(salias)} WHERE {on}{cond}"
						: $"UPDATE {tgt} AS {Q(talias)} SET {sets} WHERE NOT EXISTS ({existsS}){cond}";
				}
				else if (action == "DELETE")
					sql = kind == 'M' ? $"DELETE FROM {tgt} AS {Q(talias)} WHERE EXISTS ({existsS}{cond})" : $"DELETE FROM {tgt} AS {Q(talias)} WHERE NOT EXISTS ({existsS}){cond}";
				else if (action == "INSERT" && kind == 'T')
				{
					int k = a + 1; string cols = "";
					if (Sql.At(t, k).IsOp("(")) { int m = Sql.Match(t, k); cols = "(" + string.Join(", ", Sql.Split(t, k + 1, m).Select(p => Q(t[p.B - 1].T))) + ") "; k = m + 1; }
					if (!Sql.At(t, k).Is("VALUES") || !Sql.At(t, k + 1).IsOp("(")) throw Syn(t, k);
					int vc = Sql.Match(t, k + 1);
					sql = $"INSERT INTO {tgt} {cols}SELECT {tr.Translate(k + 2, vc)} FROM {src} AS {Q(salias)} WHERE NOT EXISTS ({existsT}){cond}";
				}
				else throw Syn(t, a);
				using var cmd = Cmd(c, sql, tr);
				done.Add((action, cmd.ExecuteNonQuery()));
			}
			if (outTable != null)
				foreach (var (action, n) in done.Where(d => d.N > 0))
					Exec(c.Cn, $"WITH RECURSIVE n(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM n WHERE x < {n}) INSERT INTO {outTable} ({Q(outCol!)}) SELECT '{action}' FROM n");
			Count(c, StatementKind.Merge, done.Sum(d => d.N));
		}

		// ---- variables and options ----

		void Set(Ctx c, List<Tok> t)
		{
			var x = Sql.At(t, 1);
			if (x.K == TK.Var)
			{
				if (!Sql.At(t, 2).IsOp("=")) throw Syn(t, 2);
				SetVar(c, x.T, Eval(c, t, 3, t.Count)); c.St.RowCount = 1;
				return;
			}
			// Only NOCOUNT, FMTONLY and NO_BROWSETABLE have an effect in this stub. Any other SET
			// option, including one SQL Server would reject as unknown, passes with no effect and
			// no error.
			bool on = t[t.Count - 1].Is("ON");
			switch (x.T.ToUpperInvariant())
			{
				case "NOCOUNT": c.St.NoCount = on; break;
				case "FMTONLY": c.St.FmtOnly = on; break;
				case "NO_BROWSETABLE": c.St.Browse = on; break;
			}
		}

		void Declare(Ctx c, List<Tok> t)
		{
			foreach (var (a, b) in Sql.Split(t, 1, t.Count))
			{
				int i = a;
				if (t[i].K != TK.Var) throw Syn(t, i);
				var name = t[i++].T;
				if (c.Vars.ContainsKey(name)) throw new SqlError(134, $"The variable name '{name}' has already been declared. Variable names must be unique within a query batch or stored procedure.");
				if (Sql.At(t, i).Is("AS")) i++;
				// In this stub DECLARE accepts only table variables. A scalar declaration such as
				// DECLARE @x int fails with error 102, where SQL Server creates the variable.
				if (!Sql.At(t, i).Is("TABLE")) throw Syn(t, i);
				var (defs, pk) = ColumnDefs(c, t, i + 1, Sql.Match(t, i + 1));
				var tb = name + "~" + c.Depth;
				DropTable(c.Cn, "temp", tb);
				MakeTable(c, "temp", tb, defs, pk);
				c.TableVars.Add((c.Cn, tb));
				c.Vars[name] = new Var { Type = "table", Table = tb };
			}
		}

		void Use(Ctx c, List<Tok> t)
		{
			var name = Sql.At(t, 1).T;
			var db = FindDb(name) ?? throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
			var old = c.S.Database;
			c.S.Database = db;
			try { _ = c.Cn; } catch { c.S.Database = old; throw; }
			c.Meta.Clear();
			c.R.Outcomes.Add(new DatabaseChangedOutcome { Old = old, New = db });
		}

		void Raise(Ctx c, List<Tok> t)
		{
			if (!Sql.At(t, 1).IsOp("(")) throw Syn(t, 1);
			var a = Sql.Split(t, 2, Sql.Match(t, 1));
			if (a.Count < 3) throw Syn(t, 1);
			var msg = Eval(c, t, a[0].A, a[0].B);
			int sev = Convert.ToInt32(Eval(c, t, a[1].A, a[1].B)), state = Convert.ToInt32(Eval(c, t, a[2].A, a[2].B));
			var args = new Queue<object?>(a.Skip(3).Select(p => Eval(c, t, p.A, p.B)));
			int number = 50000; string message;
			// A numbered RAISERROR gets a message built here. SQL Server instead looks the number
			// up in sys.messages.
			if (msg is long l) { number = (int)l; message = $"Error {l}, severity {sev}, state {state} was raised."; }
			else message = Regex.Replace(Convert.ToString(msg) ?? "", @"%%|%[-+ 0#]*\d*(?:\.\d+)?[hl]?[sdiuoxX]", m => m.Value == "%%" ? "%" : Convert.ToString(args.Count > 0 ? args.Dequeue() ?? "(null)" : "(null)", Inv) ?? "");
			// Severity 10 or lower is dropped without a trace. SQL Server still returns such a
			// RAISERROR as an informational message to the client.
			if (sev <= 10) return;
			throw new SqlError(number, message, (byte)Math.Min(sev, 25), (byte)Math.Clamp(state, 0, 255));
		}

		// ---- procedures ----

		void Exec(Ctx c, List<Tok> t)
		{
			if (c.St.FmtOnly) return;
			int a = 1, i = Sql.NameEnd(t, a);
			if (i == a) throw Syn(t, a);
			var args = new List<Arg>();
			foreach (var (pa, pb) in Sql.Split(t, i, t.Count))
			{
				var g = new Arg(); int k = pa, e = pb;
				if (t[k].K == TK.Var && Sql.At(t, k + 1).IsOp("=")) { g.Name = t[k].T; k += 2; }
				if (e - 1 > k && (t[e - 1].Is("OUTPUT") || t[e - 1].Is("OUT"))) { g.Output = true; e--; }
				if (e - k == 1 && t[k].Is("DEFAULT")) g.Default = true;
				else if (e - k == 1 && t[k].K == TK.Var && !t[k].T.StartsWith("@@"))
					g.Value = c.Vars.TryGetValue(g.Source = t[k].T, out var v) ? v.Value : throw new SqlError(137, $"Must declare the scalar variable \"{t[k].T}\".");
				else g.Value = Eval(c, t, k, e);
				args.Add(g);
			}
			CallProc(c, t[i - 1].T, args);
			foreach (var g in args) if (g.Output && g.Source != null && g.HasResult) SetVar(c, g.Source, g.Result);
		}

		/// <summary>The parameter list of CREATE PROCEDURE or of sp_executesql's declarations.</summary>
		static List<Prm> Params(List<Tok> t, ref int i)
		{
			var l = new List<Prm>();
			bool paren = Sql.At(t, i).IsOp("(");
			if (paren) i++;
			while (Sql.At(t, i).K == TK.Var)
			{
				var p = new Prm { Name = t[i].T, Raw = t[i++].Raw };
				if (Sql.At(t, i).Is("AS")) i++;
				int a = i, d = 0;
				bool End(Tok x, bool type) => d == 0 && (x.IsOp(",") || type && x.IsOp("=") || x.Is("OUTPUT") || x.Is("OUT") || x.Is("READONLY") || x.Is("AS") || x.Is("WITH") || paren && x.IsOp(")"));
				for (; i < t.Count && !End(t[i], true); i++) if (t[i].IsOp("(")) d++; else if (t[i].IsOp(")")) d--;
				p.Type = NormType(Sql.Text(t, a, i));
				if (Sql.At(t, i).IsOp("="))
				{
					int s = ++i;
					for (; i < t.Count && !End(t[i], false); i++) if (t[i].IsOp("(")) d++; else if (t[i].IsOp(")")) d--;
					p.Default = (s, i);
				}
				for (; Sql.At(t, i).Is("OUTPUT") || Sql.At(t, i).Is("OUT") || Sql.At(t, i).Is("READONLY"); i++) p.Output |= !t[i].Is("READONLY");
				l.Add(p);
				if (Sql.At(t, i).IsOp(",")) i++;
			}
			if (paren && Sql.At(t, i).IsOp(")")) i++;
			return l;
		}

		/// <summary>Binds arguments (named or by position) to parameters as variables of pc, runs body, and hands
		/// the OUTPUT parameters back to their arguments.</summary>
		void Invoke(Ctx pc, string name, List<Prm> ps, List<Tok> pt, List<Arg> args, Action body)
		{
			foreach (var g in args) if (g.Name != null && !ps.Any(p => p.Name == g.Name)) throw new SqlError(8145, $"{g.Name} is not a parameter for procedure {name}.");
			// A positional argument with no parameter to match is ignored here. SQL Server raises
			// error 8144, saying too many arguments were specified.
			var pairs = ps.Select((p, k) => (P: p, G: args.FirstOrDefault(x => x.Name == p.Name) ?? (k < args.Count && args[k].Name == null ? args[k] : null))).ToList();
			foreach (var (p, g) in pairs)
			{
				object? val = g != null && !g.Default ? g.Value
					: p.Default != null ? Eval(pc, pt, p.Default.Value.A, p.Default.Value.B)
					: throw new SqlError(201, $"Procedure or function '{name}' expects parameter '{p.Raw}', which was not supplied.");
				pc.Vars[p.Name] = new Var { Type = p.Type, Value = ToNet(val, p.Type) };
			}
			// SET options made inside a procedure or sp_executesql end with it, as SQL Server restores them.
			var (nc, fmt, browse) = (pc.St.NoCount, pc.St.FmtOnly, pc.St.Browse);
			try { body(); }
			finally { (pc.St.NoCount, pc.St.FmtOnly, pc.St.Browse) = (nc, fmt, browse); DropVars(pc); }
			// When an argument is marked OUTPUT but its parameter is not, the stub hands back the
			// argument's own value. SQL Server raises error 8162 in that case.
			foreach (var (p, g) in pairs) if (g != null && g.Output) { g.Result = p.Output ? pc.Vars[p.Name].Value : g.Value; g.Type = p.Type; g.HasResult = true; }
		}

		void CallProc(Ctx c, string name, List<Arg> args)
		{
			if (c.Depth >= 32) throw new SqlError(217, "Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32).");
			if (IC.Equals(name, "sp_tablecollations_100")) { Collations(c, Convert.ToString(args.FirstOrDefault()?.Value, Inv) ?? ""); return; }
			if (IC.Equals(name, "sp_executesql"))
			{
				var stmt = Convert.ToString(args.ElementAtOrDefault(0)?.Value, Inv) ?? "";
				var dt = Sql.Lex(Convert.ToString(args.ElementAtOrDefault(1)?.Value, Inv) ?? "");
				int k = 0; var ps = Params(dt, ref k);
				var nc = new Ctx(this, c.S, c.R) { Text = stmt, Depth = c.Depth + 1 };
				Invoke(nc, name, ps, dt, args.Skip(2).ToList(), () => RunList(nc, Sql.Parse(Sql.Lex(stmt))));
				return;
			}
			var text = Scalar(c.Cn, "SELECT body FROM main.__procs WHERE name = $n", name) as string ?? throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
			var t = Sql.Lex(text);
			int i = Sql.NameEnd(t, t.FindIndex(x => x.Is("PROC") || x.Is("PROCEDURE")) + 1);
			var prms = Params(t, ref i);
			i = Find(t, i, "AS");
			var pc = new Ctx(this, c.S, c.R) { Text = text, Depth = c.Depth + 1 };
			Invoke(pc, name, prms, t, args, () => RunList(pc, Sql.Parse(t, i + 1)));
		}

		void Collations(Ctx c, string table)
		{
			var (sc, tb) = ResolveText(c, table);
			var cols = Cols(c, sc, tb);
			if (cols.Count == 0) throw new SqlError(208, $"Invalid object name '{Disp(tb)}'.");
			var rs = new ResultSet();
			rs.Columns.AddRange(new[] { new Column { Name = "colid", SqlType = "int" }, new Column { Name = "name", SqlType = "nvarchar(128)" }, new Column { Name = "tds_collation_100", SqlType = "varbinary(5)" }, new Column { Name = "collation_name", SqlType = "nvarchar(128)" } });
			// Every column that has a collation reports the same default TDS collation bytes,
			// whatever collation name it carries. SQL Server encodes each column's actual
			// collation.
			foreach (var k in cols) rs.Rows.Add(new object?[] { k.Ord, k.Name, k.Coll == null ? null : TdsType.DefaultCollation, k.Coll });
			c.R.Outcomes.Add(new RowsOutcome { Result = rs });
		}

		void BulkStart(Ctx c, List<Tok> t)
		{
			int e = Sql.NameEnd(t, 2), i = e;
			var (sc, tb) = ResolveAt(c, t, 2, e)!.Value;
			var meta = Cols(c, sc, tb);
			if (meta.Count == 0) throw new SqlError(208, $"Invalid object name '{Disp(tb)}'.");
			var cols = meta.Select(k => k.ToColumn(tb)).ToList();
			if (Sql.At(t, i).IsOp("("))
			{
				int m = Sql.Match(t, i);
				cols = Sql.Split(t, i + 1, m).Select(p => (meta.FirstOrDefault(x => IC.Equals(x.Name, t[p.A].T)) ?? throw new SqlError(207, $"Invalid column name '{t[p.A].T}'.")).ToColumn(tb)).ToList();
				i = m + 1;
			}
			c.St.KeepNulls = t.Skip(i).Any(x => x.Is("KEEP_NULLS"));
			c.R.Outcomes.Add(new BulkStartOutcome { Table = string.Concat(t.Skip(2).Take(e - 2)), Columns = cols });
		}

		// ---- definitions ----

		(List<ColDef> Defs, List<string>? Pk) ColumnDefs(Ctx c, List<Tok> t, int open, int close)
		{
			var tr = new Translator(c, t) { Schema = true };
			var defs = new List<ColDef>(); List<string>? pk = null;
			foreach (var (a, b) in Sql.Split(t, open + 1, close))
			{
				int i = a;
				if (t[i].Is("CONSTRAINT")) i += 2;
				if (Sql.At(t, i).Is("PRIMARY"))
				{
					i += 2;
					while (Sql.At(t, i).Is("CLUSTERED") || Sql.At(t, i).Is("NONCLUSTERED")) i++;
					pk = Sql.Split(t, i + 1, Sql.Match(t, i)).Select(x => t[x.A].T).ToList();
					continue;
				}
				if (Sql.At(t, i).Is("INDEX")) continue;
				var d = new ColDef { Name = t[i].T }; int ta = ++i;
				i++;
				if (Sql.At(t, i).Is("PRECISION") || Sql.At(t, i).Is("VARYING")) i++;
				if (Sql.At(t, i).IsOp("(")) i = Sql.Match(t, i) + 1;
				d.Type = NormType(Sql.Text(t, ta, i));
				while (i < b)
				{
					var x = t[i];
					if (x.Is("IDENTITY")) { d.Ident = true; i++; if (Sql.At(t, i).IsOp("(")) i = Sql.Match(t, i) + 1; }
					else if (x.Is("NOT") && Sql.At(t, i + 1).Is("NULL")) { d.Null = false; i += 2; }
					else if (x.Is("NOT") && Sql.At(t, i + 1).Is("FOR")) i += 3;
					else if (x.Is("ROWGUIDCOL")) { d.Guid = true; i++; }
					else if (x.Is("NULL") || x.Is("CLUSTERED") || x.Is("NONCLUSTERED") || x.Is("ASC") || x.Is("DESC")) i++;
					else if (x.Is("CONSTRAINT")) i += 2;
					else if (x.Is("DEFAULT"))
					{
						int s = ++i;
						i = Sql.At(t, i).IsOp("(") ? Sql.Match(t, i) + 1 : Sql.At(t, i).IsOp("-") || Sql.At(t, i).IsOp("+") ? i + 2 : Sql.At(t, i + 1).IsOp("(") ? Sql.Match(t, i + 1) + 1 : i + 1;
						d.Default = tr.Translate(s, i); d.DefaultRaw = "(" + Sql.Text(t, s, i) + ")";
					}
					else if (x.Is("PRIMARY")) { d.Key = true; i += 2; }
					else if (x.Is("COLLATE")) { d.Coll = Sql.At(t, i + 1).T; i += 2; }
					else if (x.Is("CHECK")) { int m = Sql.Match(t, i + 1); d.Check = " CHECK " + tr.Translate(i + 1, m + 1); i = m + 1; }
					else throw Syn(t, i);
				}
				defs.Add(d);
			}
			return (defs, pk);
		}

		void Ddl(Ctx c, List<Tok> t)
		{
			if (c.St.FmtOnly) return;
			c.Meta.Clear();
			int i = 1;
			switch (Sql.At(t, i).T.ToUpperInvariant())
			{
				case "TABLE":
					{
						int e = Sql.NameEnd(t, i + 1);
						var (sc, tb) = ResolveAt(c, t, i + 1, e)!.Value;
						if (!Sql.At(t, e).IsOp("(")) throw Syn(t, e);
						var (defs, pk) = ColumnDefs(c, t, e, Sql.Match(t, e));
						MakeTable(c, sc, tb, defs, pk);
						return;
					}
				case "CLUSTERED": case "NONCLUSTERED": case "INDEX":
					{
						if (!Sql.At(t, i).Is("INDEX")) i++;
						string name = Sql.At(t, i + 1).T; i += 2;
						if (!Sql.At(t, i).Is("ON")) throw Syn(t, i);
						int e = Sql.NameEnd(t, ++i), m = Sql.Match(t, e);
						var (sc, tb) = ResolveAt(c, t, i, e)!.Value;
						var cols = Sql.Split(t, e + 1, m).Select(p => Q(t[p.A].T) + (t[p.B - 1].Is("DESC") ? " DESC" : ""));
						Exec(c.Cn, $"CREATE INDEX {sc}.{Q(tb + "__" + name)} ON {Q(tb)} ({string.Join(", ", cols)})");
						return;
					}
				case "VIEW":
					{
						int e = Sql.NameEnd(t, i + 1), k = e;
						var (sc, tb) = ResolveAt(c, t, i + 1, e)!.Value;
						string cols = "";
						if (Sql.At(t, k).IsOp("(")) { int m = Sql.Match(t, k); cols = " (" + string.Join(", ", Sql.Split(t, k + 1, m).Select(p => Q(t[p.A].T))) + ")"; k = m + 1; }
						k = Find(t, k, "AS");
						var tr = new Translator(c, t);
						string body = tr.Translate(k + 1, t.Count);
						if (tr.Params.Count > 0) throw new SqlError(137, $"Must declare the scalar variable \"{tr.Params.Keys.First()}\".");
						if (Exists(c, sc, tb) || Exists(c, sc, tb, "view")) throw new SqlError(2714, $"There is already an object named '{Disp(tb)}' in the database.");
						Exec(c.Cn, $"CREATE VIEW {sc}.{Q(tb)}{cols} AS {body}");
						return;
					}
				case "PROC": case "PROCEDURE":
					{
						string name = t[Sql.NameEnd(t, i + 1) - 1].T;
						if (Convert.ToInt64(Scalar(c.Cn, "SELECT count(*) FROM main.__procs WHERE name = $n", name)) > 0)
							throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
						Exec(c.Cn, "INSERT INTO main.__procs VALUES ($n, $b)", name, c.Text.Substring(t[0].Pos));
						return;
					}
			}
			// Only CREATE TABLE, INDEX, VIEW and PROCEDURE are handled in this stub. Other CREATE
			// forms that SQL Server supports, such as FUNCTION or TRIGGER, end here as syntax
			// error 102.
			throw Syn(t, i);
		}
	}
}
