// Stand-in for Microsoft SQL Server (no SQL Server runs here): the engine hands the T-SQL to SQLite.
// This file cuts a T-SQL batch into tokens and statements and rewrites T-SQL expressions for SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
	enum TK { Word, Name, Var, Str, Num, Hex, Op }

	sealed class Tok
	{
		public TK K; public string T = "", Raw = ""; public int Line, Pos; public bool N;
		public static readonly Tok Eof = new Tok { K = TK.Op };
		public bool Is(string w) => K == TK.Word && string.Equals(T, w, StringComparison.OrdinalIgnoreCase);
		public bool IsOp(string o) => K == TK.Op && T == o;
		public bool Ident => K == TK.Word || K == TK.Name;
		public static Tok W(string s) => new Tok { K = TK.Word, T = s };
		public static Tok O(string s) => new Tok { K = TK.Op, T = s };
		public override string ToString() => K switch { TK.Name => "[" + T.Replace("]", "]]") + "]", TK.Str => (N ? "N'" : "'") + T.Replace("'", "''") + "'", TK.Hex => "0x" + T, _ => T };
	}

	sealed class Stmt
	{
		public string Kind = ""; public List<Tok> T = new List<Tok>(); public List<Stmt>? Body; public Stmt? Then, Else; public int Line;
	}

	static class Sql
	{
		static readonly string[] Ops2 = { "<=", ">=", "<>", "!=", "!<", "!>" };

		public static List<Tok> Lex(string s)
		{
			var l = new List<Tok>(); int i = 0, line = 1, n = s.Length;
			while (i < n)
			{
				char ch = s[i];
				if (ch == '\n') { line++; i++; continue; }
				if (char.IsWhiteSpace(ch)) { i++; continue; }
				if (ch == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
				// An unclosed block comment is skipped silently to the end of the batch here,
				// whereas SQL Server rejects the batch with a missing end comment mark error.
				if (ch == '/' && i + 1 < n && s[i + 1] == '*')
				{
					int depth = 0;
					while (i < n)
					{
						if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { depth++; i += 2; }
						else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { i += 2; if (--depth == 0) break; }
						else { if (s[i] == '\n') line++; i++; }
					}
					continue;
				}
				var t = new Tok { Line = line, Pos = i };
				if ((ch == 'N' || ch == 'n') && i + 1 < n && s[i + 1] == '\'') { t.N = true; i++; ch = '\''; }
				if (ch == '\'' || ch == '[' || ch == '"')
				{
					char close = ch == '[' ? ']' : ch; var sb = new StringBuilder(); int start = i++;
					while (true)
					{
						if (i >= n) throw ch == '\'' ? new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.") : new SqlError(105, "Unclosed quotation mark after the identifier '" + sb + "'.");
						if (s[i] == close) { if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; }
						if (s[i] == '\n') line++;
						sb.Append(s[i++]);
					}
					t.K = ch == '\'' ? TK.Str : TK.Name; t.T = sb.ToString();
				}
				else if (ch == '@')
				{
					int j = i + 1; if (j < n && s[j] == '@') j++;
					while (j < n && WordChar(s[j])) j++;
					t.K = TK.Var; t.Raw = s.Substring(i, j - i); t.T = t.Raw.ToLowerInvariant(); i = j;
				}
				else if (ch == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
				{
					int j = i + 2; while (j < n && Uri.IsHexDigit(s[j])) j++;
					t.K = TK.Hex; t.T = s.Substring(i + 2, j - i - 2); i = j;
				}
				else if (char.IsDigit(ch) || ch == '.' && i + 1 < n && char.IsDigit(s[i + 1]))
				{
					int j = i; while (j < n && (char.IsDigit(s[j]) || s[j] == '.')) j++;
					if (j < n && (s[j] == 'e' || s[j] == 'E') && j + 1 < n && (char.IsDigit(s[j + 1]) || (s[j + 1] == '-' || s[j + 1] == '+') && j + 2 < n && char.IsDigit(s[j + 2])))
					{ j += 2; while (j < n && char.IsDigit(s[j])) j++; }
					t.K = TK.Num; t.T = s.Substring(i, j - i); i = j;
				}
				else if (char.IsLetter(ch) || ch == '_' || ch == '#' || ch == '$')
				{
					int j = i; while (j < n && WordChar(s[j])) j++;
					t.K = TK.Word; t.T = s.Substring(i, j - i); i = j;
				}
				else
				{
					t.K = TK.Op; t.T = i + 1 < n && Ops2.Contains(s.Substring(i, 2)) ? s.Substring(i, 2) : ch.ToString(); i += t.T.Length;
				}
				l.Add(t);
			}
			return l;
		}

		static bool WordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$' || c == '@';

		public static Tok At(List<Tok> t, int i) => i >= 0 && i < t.Count ? t[i] : Tok.Eof;

		/// <summary>Index of the ")" closing the "(" at i.</summary>
		public static int Match(List<Tok> t, int i)
		{
			int d = 0;
			for (int j = i; j < t.Count; j++)
				if (t[j].IsOp("(")) d++;
				else if (t[j].IsOp(")") && --d == 0) return j;
			throw new SqlError(102, "Incorrect syntax near '('.");
		}

		/// <summary>Splits [a, b) at the commas of depth 0.</summary>
		public static List<(int A, int B)> Split(List<Tok> t, int a, int b)
		{
			var l = new List<(int, int)>(); int d = 0, s = a;
			for (int i = a; i < b; i++)
				if (t[i].IsOp("(")) d++;
				else if (t[i].IsOp(")")) d--;
				else if (d == 0 && t[i].IsOp(",")) { l.Add((s, i)); s = i + 1; }
			if (b > s) l.Add((s, b));
			return l;
		}

		/// <summary>End of a (possibly qualified) object name starting at i: a.b.c, a..c, ..c, @t.</summary>
		public static int NameEnd(List<Tok> t, int i)
		{
			if (At(t, i).K == TK.Var) return i + 1;
			while (At(t, i).IsOp(".")) i++;
			if (!At(t, i).Ident) return i;
			i++;
			while (At(t, i).IsOp("."))
			{
				while (At(t, i).IsOp(".")) i++;
				if (!At(t, i).Ident) break;
				i++;
			}
			return i;
		}

		public static string Text(List<Tok> t, int a, int b) => string.Join(" ", t.Skip(a).Take(b - a).Select(x => x.K == TK.Name ? x.T : x.ToString()));

		static readonly HashSet<string> Starts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "SET", "DECLARE", "EXEC", "EXECUTE", "USE", "CREATE", "RAISERROR", "BEGIN", "END", "IF", "ELSE", "COMMIT", "ROLLBACK" };
		public static bool IsStart(Tok t) => t.K == TK.Word && Starts.Contains(t.T);

		public static List<Stmt> Parse(List<Tok> t, int i = 0)
		{
			var l = new List<Stmt>();
			for (Stmt? s; (s = One(t, ref i)) != null;) l.Add(s);
			return l;
		}

		static Stmt? One(List<Tok> t, ref int i)
		{
			while (At(t, i).IsOp(";")) i++;
			if (i >= t.Count) return null;
			var f = t[i]; var s = new Stmt { Line = f.Line };
			if (f.Is("BEGIN") && !(At(t, i + 1).Is("TRAN") || At(t, i + 1).Is("TRANSACTION")))
			{
				s.Kind = "BLOCK"; s.Body = new List<Stmt>(); i++;
				while (true)
				{
					while (At(t, i).IsOp(";")) i++;
					if (i >= t.Count) throw new SqlError(102, "Incorrect syntax near 'BEGIN'.");
					if (t[i].Is("END")) { i++; return s; }
					s.Body.Add(One(t, ref i)!);
				}
			}
			if (f.Is("IF"))
			{
				s.Kind = "IF"; i++;
				int d = 0;
				while (i < t.Count && !(d == 0 && IsStart(t[i]) && !t[i - 1].IsOp("(")))
				{
					if (t[i].IsOp("(")) d++; else if (t[i].IsOp(")")) d--;
					s.T.Add(t[i++]);
				}
				s.Then = One(t, ref i) ?? throw new SqlError(102, "Incorrect syntax near '" + f.T + "'.");
				int j = i; while (At(t, j).IsOp(";")) j++;
				if (At(t, j).Is("ELSE")) { i = j + 1; s.Else = One(t, ref i); }
				return s;
			}
			s.Kind = f.K == TK.Word ? f.T.ToUpperInvariant() : "";
			if (s.Kind == "EXECUTE") s.Kind = "EXEC";
			if (s.Kind == "CREATE" && (At(t, i + 1).Is("PROC") || At(t, i + 1).Is("PROCEDURE") || At(t, i + 1).Is("VIEW")))
			{ s.T = t.GetRange(i, t.Count - i); i = t.Count; return s; }
			s.T.Add(f); i++;
			int depth = 0, cases = 0; bool set = false, values = false;
			while (i < t.Count)
			{
				var x = t[i]; var p = t[i - 1];
				if (depth == 0 && x.IsOp(";")) { i++; break; }
				if (x.IsOp("(")) depth++;
				else if (x.IsOp(")")) depth--;
				else if (x.Is("CASE")) cases++;
				else if (x.Is("END") && cases > 0) cases--;
				else if (x.Is("ELSE") && cases > 0) { }
				else if (depth == 0 && IsStart(x))
				{
					bool go = s.Kind == "MERGE" || s.Kind == "WITH" && x.Is("SELECT") && !values || p.Is("ON") && (x.Is("DELETE") || x.Is("UPDATE"))
						|| x.Is("SELECT") && (p.Is("UNION") || p.Is("ALL") || p.Is("EXCEPT") || p.Is("INTERSECT") || s.Kind == "INSERT" && !values)
						|| (x.Is("EXEC") || x.Is("EXECUTE")) && s.Kind == "INSERT" && !values
						|| x.Is("SET") && (p.Is("DELETE") || p.Is("UPDATE") || s.Kind == "UPDATE" && !set);
					if (!go) break;
					if (x.Is("SET")) set = true;
					if (s.Kind == "WITH") values = true;
				}
				if (x.Is("VALUES")) values = true;
				s.T.Add(x); i++;
			}
			return s;
		}
	}

	public sealed partial class Engine
	{
		static readonly HashSet<string> Clauses = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "WHERE", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "ON", "ORDER", "GROUP", "HAVING", "UNION", "EXCEPT", "INTERSECT", "WITH", "OPTION", "FOR", "USING", "WHEN", "THEN", "OUTPUT", "SET", "VALUES", "FROM", "INTO" };
		static readonly HashSet<string> TextFuncs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "UPPER", "LOWER", "LTRIM", "RTRIM", "TRIM", "SUBSTRING", "REPLACE", "CONCAT", "REPLICATE", "DB_NAME", "NEWID" };

		/// <summary>Rewrites T-SQL tokens as SQLite text; variables become SQLite parameters (Params).</summary>
		sealed class Translator
		{
			readonly Engine E; readonly Ctx C; readonly List<Tok> T;
			public readonly Dictionary<string, string> Params = new Dictionary<string, string>();
			/// <summary>DEFAULT expressions: only SQLite built-ins may appear in a schema.</summary>
			public bool Schema;
			Dictionary<string, string>? cols;

			public Translator(Ctx c, List<Tok> t) { C = c; E = c.E; T = t; }

			public string Translate(int a, int b) { var sb = new StringBuilder(); Range(sb, a, b); return sb.ToString(); }

			static void Put(StringBuilder sb, string s)
			{
				if (sb.Length > 0 && s != "." && s != ")" && s != "," && sb[sb.Length - 1] != '.' && sb[sb.Length - 1] != '(') sb.Append(' ');
				sb.Append(s);
			}

			void Range(StringBuilder sb, int a, int b)
			{
				for (int i = a; i < b; i++)
				{
					var t = T[i];
					switch (t.K)
					{
						case TK.Str: Put(sb, Lit(t.T)); break;
						case TK.Num: Put(sb, t.T); break;
						case TK.Hex:
							bool Arith(Tok x) => x.K == TK.Op && x.T.Length == 1 && "+-*/%".Contains(x.T);
							bool arith = Arith(Sql.At(T, i - 1)) || Arith(Sql.At(T, i + 1));
							Put(sb, arith && t.T.Length > 0 && t.T.Length <= 15 ? long.Parse(t.T, NumberStyles.HexNumber).ToString(CultureInfo.InvariantCulture) : "X'" + t.T + "'");
							break;
						case TK.Var: Put(sb, VarRef(t.T)); break;
						case TK.Op:
							if (t.T == ";") break;
							// Plus becomes || only when a neighbouring token looks like text, so
							// '1' + 1 gives '11' here, while SQL Server converts by data type
							// precedence, giving 2, and fails on 'a' + 1.
							Put(sb, t.T == "+" && (Texty(i - 1) || Texty(i + 1)) ? "||" : t.T == "!<" ? ">=" : t.T == "!>" ? "<=" : t.T);
							break;
						default: i = Word(sb, i, b); break;
					}
				}
			}

			string VarRef(string name)
			{
				if (name.StartsWith("@@")) return Lit(E.Global(C, name));
				if (C.Vars.TryGetValue(name, out var v) && v.Table != null) return "temp." + Q(v.Table);
				if (!Params.TryGetValue(name, out var p)) Params[name] = p = "$p" + Params.Count;
				return p;
			}

			bool Texty(int i)
			{
				var t = Sql.At(T, i);
				if (t.K == TK.Str) return true;
				if (t.K == TK.Var) return C.Vars.TryGetValue(t.T, out var v) && IsText(v.Type) || t.T == "@@version";
				if (t.Ident) return !Sql.At(T, i + 1).IsOp("(") && Cols().TryGetValue(t.T, out var ty) && IsText(ty);
				if (t.IsOp(")"))
				{
					int d = 0, j = i;
					for (; j >= 0; j--) { if (T[j].IsOp(")")) d++; else if (T[j].IsOp("(") && --d == 0) break; }
					var f = Sql.At(T, j - 1);
					if (TextFuncs.Contains(f.T) && f.K == TK.Word) return true;
					if (f.Is("CONVERT")) return IsText(NormType(Sql.Text(T, j + 1, Sql.Split(T, j + 1, i)[0].B)));
					if (f.Is("CAST")) { int k = i; while (k > j && !T[k].Is("AS")) k--; return k > j && IsText(NormType(Sql.Text(T, k + 1, i))); }
				}
				return false;
			}

			/// <summary>Column name to T-SQL type for the tables this statement names.</summary>
			public Dictionary<string, string> Cols()
			{
				if (cols != null) return cols;
				cols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				for (int i = 0; i < T.Count; i++)
				{
					var t = T[i];
					if (!(t.Is("FROM") || t.Is("JOIN") || t.Is("UPDATE") || t.Is("INTO") || t.Is("USING") || t.Is("MERGE"))) continue;
					int e = Sql.NameEnd(T, i + 1);
					if (e == i + 1) continue;
					var r = E.ResolveAt(C, T, i + 1, e, false);
					if (r != null) foreach (var c in E.Cols(C, r.Value.Sc, r.Value.Tb)) cols.TryAdd(c.Name, c.Type);
				}
				return cols;
			}

			List<(int A, int B)> Args(int open) => Sql.Split(T, open + 1, Sql.Match(T, open));

			int Word(StringBuilder sb, int i, int b)
			{
				var t = T[i];
				if (Sql.At(T, i + 1).IsOp(".") && t.Ident)
				{
					if (Sql.At(T, i + 2).IsOp(".")) return i + 2;
					if (string.Equals(t.T, "dbo", StringComparison.OrdinalIgnoreCase)) return i + 1;
					if (Sql.At(T, i + 2).T.Equals("dbo", StringComparison.OrdinalIgnoreCase) && Sql.At(T, i + 3).IsOp(".")) return i + 3;
					var view = E.SysView(C, t.T, Sql.At(T, i + 2).T);
					if (view != null)
					{
						Put(sb, "(" + view + ")");
						var n = Sql.At(T, i + 3);
						if (!(n.Is("AS") || n.Ident && !(n.K == TK.Word && (Clauses.Contains(n.T) || Sql.IsStart(n))))) Put(sb, Q(Sql.At(T, i + 2).T));
						return i + 2;
					}
				}
				if (t.T.StartsWith("#")) { var r = Resolve(t.T); Put(sb, r.Sc + "." + Q(r.Tb)); return i; }
				if (t.K == TK.Name) { Put(sb, Q(t.T)); return i; }
				string u = t.T.ToUpperInvariant();
				if (Sql.At(T, i + 1).IsOp("("))
				{
					int close = Sql.Match(T, i + 1);
					switch (u)
					{
						// ISNULL maps to ifnull, whose result keeps the replacement's full value,
						// whereas SQL Server returns the type of the first argument, so a longer
						// replacement string is truncated there.
						case "ISNULL": Put(sb, "ifnull"); return i;
						case "SUBSTRING": Put(sb, "substr"); return i;
						case "GETDATE": case "GETUTCDATE": case "SYSUTCDATETIME":
							if (Schema) { Put(sb, u.Contains("UTC") ? "strftime('%Y-%m-%d %H:%M:%f0000','now')" : "strftime('%Y-%m-%d %H:%M:%f0000','now','localtime')"); return close; }
							Put(sb, u.Contains("UTC") ? "getutcdate" : "getdate"); return i;
						case "NEWID":
							if (Schema) { Put(sb, "upper(hex(randomblob(4))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(6)))"); return close; }
							Put(sb, "newid"); return i;
						// Only the first two arguments are used, so a style argument is ignored
						// here, whereas SQL Server formats dates and numbers by it.
						case "CONVERT": { var a = Args(i + 1); Put(sb, "CAST(" + Translate(a[1].A, a[1].B) + " AS " + CastType(NormType(Sql.Text(T, a[0].A, a[0].B))) + ")"); return close; }
						case "CAST":
							{
								int d = 0, k = i + 2;
								for (; k < close; k++) { if (T[k].IsOp("(")) d++; else if (T[k].IsOp(")")) d--; else if (d == 0 && T[k].Is("AS")) break; }
								// The target type goes through CastType, which keeps no length,
								// precision or scale, so CAST('abcdef' AS varchar(3)) stays
								// 'abcdef' and CAST(1.255 AS decimal(5,2)) stays 1.255 here, where
								// SQL Server gives 'abc' and 1.26.
								Put(sb, "CAST(" + Translate(i + 2, k) + " AS " + CastType(NormType(Sql.Text(T, k + 1, close))) + ")"); return close;
							}
						case "OBJECT_ID": Put(sb, Lit(E.ObjectId(C, Convert.ToString(E.Eval(C, T, i + 2, close), CultureInfo.InvariantCulture) ?? ""))); return close;
						case "SCOPE_IDENTITY": Put(sb, Lit(C.St.Identity)); return close;
						case "DB_NAME": Put(sb, Lit(C.S.Database)); return close;
					}
				}
				switch (u)
				{
					// COLLATE and the collation name after it are both dropped, so comparisons use
					// SQLite's default collation, whereas SQL Server applies the named collation.
					case "COLLATE": return i + 1;
					case "SELECT": return Select(sb, i, b);
					case "OFFSET":
						{
							int k = i + 1; while (k < b && !(T[k].Is("ROWS") || T[k].Is("ROW"))) k++;
							string off = Translate(i + 1, k);
							if (Sql.At(T, k + 1).Is("FETCH"))
							{
								int m = k + 3; while (m < b && !(T[m].Is("ROWS") || T[m].Is("ROW"))) m++;
								Put(sb, "LIMIT " + Translate(k + 3, m) + " OFFSET " + off); return m + 1;
							}
							Put(sb, "LIMIT -1 OFFSET " + off); return k;
						}
				}
				Put(sb, t.T); return i;
			}

			int Select(StringBuilder sb, int i, int b)
			{
				int e = i + 1, d = 0;
				for (; e < b; e++)
				{
					if (T[e].IsOp("(")) d++;
					else if (T[e].IsOp(")") && --d < 0) break;
					else if (d == 0 && (T[e].Is("UNION") || T[e].Is("EXCEPT") || T[e].Is("INTERSECT"))) break;
				}
				Put(sb, "SELECT");
				int j = i + 1; string? limit = null;
				if (Sql.At(T, j).Is("DISTINCT") || Sql.At(T, j).Is("ALL")) Put(sb, T[j++].T);
				if (Sql.At(T, j).Is("TOP"))
				{
					j++;
					if (Sql.At(T, j).IsOp("(")) { int m = Sql.Match(T, j); limit = Translate(j + 1, m); j = m + 1; } else { limit = Translate(j, j + 1); j++; }
				}
				Range(sb, j, e);
				if (limit != null) Put(sb, "LIMIT " + limit);
				return e - 1;
			}
		}

		static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

		static string Lit(object? v) => v switch
		{
			null => "NULL",
			DBNull => "NULL",
			string s => "'" + s.Replace("'", "''") + "'",
			byte[] b => "X'" + Convert.ToHexString(b) + "'",
			double d => d.ToString("R", CultureInfo.InvariantCulture),
			_ => ToDb(v) is string s2 ? Lit(s2) : Convert.ToString(ToDb(v), CultureInfo.InvariantCulture) ?? "NULL"
		};

		/// <summary>SQLite CAST target for a T-SQL type.</summary>
		static string CastType(string t) => BaseType(t) switch
		{
			"int" or "bigint" or "smallint" or "tinyint" or "bit" => "INTEGER",
			"float" or "real" => "REAL",
			"decimal" or "numeric" or "money" => "NUMERIC",
			"varbinary" => "BLOB",
			_ => "TEXT"
		};

		sealed class SelItem { public int A, B; public string? Alias, Var; public bool Col; }
		sealed class SelList { public int Start, End, Into = -1, IntoEnd; public List<SelItem> Items = new List<SelItem>(); }

		static readonly HashSet<string> ListEnd = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "FROM", "INTO", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "OPTION", "FOR" };

		/// <summary>The select list of the SELECT at s (items with their alias or assigned variable).</summary>
		static SelList? SelectList(List<Tok> t, int s)
		{
			if (!Sql.At(t, s).Is("SELECT")) return null;
			int i = s + 1;
			if (Sql.At(t, i).Is("DISTINCT") || Sql.At(t, i).Is("ALL")) i++;
			if (Sql.At(t, i).Is("TOP"))
			{
				i++; i = Sql.At(t, i).IsOp("(") ? Sql.Match(t, i) + 1 : i + 1;
			}
			var l = new SelList { Start = i };
			int a = i, d = 0;
			for (; ; i++)
			{
				bool end = i >= t.Count;
				if (!end)
				{
					var x = t[i];
					if (x.IsOp("(")) d++;
					else if (x.IsOp(")")) { if (d == 0) end = true; else d--; }
					else if (d == 0 && x.K == TK.Word && ListEnd.Contains(x.T)) end = true;
				}
				if (end || d == 0 && t[i].IsOp(",")) { if (i > a) l.Items.Add(Item(t, a, i)); a = i + 1; if (end) break; }
			}
			l.End = i;
			if (Sql.At(t, i).Is("INTO")) { l.Into = i; l.IntoEnd = Sql.NameEnd(t, i + 1); }
			return l;
		}

		static SelItem Item(List<Tok> t, int a, int b)
		{
			var it = new SelItem { A = a, B = b };
			var last = t[b - 1]; var prev = Sql.At(t, b - 2);
			if (b - a >= 3 && t[a].K == TK.Var && t[a + 1].IsOp("=")) { it.Var = t[a].T; it.A = a + 2; return it; }
			if (b - a >= 3 && prev.Is("AS")) { it.Alias = last.T; it.B = b - 2; }
			else if (b - a >= 2 && (last.Ident || last.K == TK.Str) && !last.Is("END") && !last.Is("NULL")
				&& (prev.Ident || prev.K == TK.Num || prev.K == TK.Str || prev.K == TK.Var || prev.IsOp(")")) && !prev.Is("DISTINCT"))
			{ it.Alias = last.T; it.B = b - 1; }
			else if (b - a >= 3 && (t[a].Ident || t[a].K == TK.Str) && t[a + 1].IsOp("=")) { it.Alias = t[a].T; it.A = a + 2; }
			int n = it.B - it.A;
			it.Col = n >= 1 && n % 2 == 1 && Enumerable.Range(0, n).All(k => k % 2 == 0 ? t[it.A + k].Ident : t[it.A + k].IsOp("."));
			return it;
		}

		/// <summary>The statement with the select list rewritten as "expr AS alias" (or bare expressions for
		/// variable assignment), and without its INTO clause.</summary>
		static List<Tok> Rebuild(List<Tok> t, SelList l, bool bare)
		{
			var r = t.Take(l.Start).ToList();
			for (int k = 0; k < l.Items.Count; k++)
			{
				var it = l.Items[k];
				if (k > 0) r.Add(Tok.O(","));
				r.AddRange(t.Skip(it.A).Take(it.B - it.A));
				if (!bare && it.Alias != null) { r.Add(Tok.W("AS")); r.Add(new Tok { K = TK.Name, T = it.Alias }); }
			}
			r.AddRange(t.Skip(l.Into >= 0 ? l.IntoEnd : l.End));
			return r;
		}
	}
}
