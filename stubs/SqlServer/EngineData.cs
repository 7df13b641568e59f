// Stand-in for Microsoft SQL Server (no SQL Server runs here): the engine hands the T-SQL to SQLite.
// This file holds T-SQL types and values, the catalog views (sys.*, information_schema) and error mapping.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	/// <summary>An error reported to the client as SQL Server error Number.</summary>
	public sealed class SqlError : Exception
	{
		public readonly int Number; public readonly byte Class, State;
		public SqlError(int number, string message, byte cls = 16, byte state = 1) : base(message) { Number = number; Class = cls; State = state; }
	}

	public sealed partial class Engine
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		const string DateFmt = "yyyy-MM-dd HH:mm:ss.fffffff";
		public const string Collation = "SQL_Latin1_General_CP1_CI_AS";

		static string BaseType(string t) { int p = t.IndexOf('('); return (p < 0 ? t : t.Substring(0, p)).Trim().ToLowerInvariant(); }
		static string TypeArg(string t) { int p = t.IndexOf('('); return p < 0 ? "" : t.Substring(p + 1).TrimEnd(')').Trim(); }
		static bool IsText(string t) => BaseType(t) is "char" or "varchar" or "nchar" or "nvarchar";
		static bool IsInt(string t) => BaseType(t) is "int" or "bigint" or "smallint" or "tinyint";

		/// <summary>T-SQL type text in the contract's lower-case form.</summary>
		static string NormType(string s)
		{
			s = Regex.Replace(Regex.Replace(s.Trim().ToLowerInvariant().Replace("[", "").Replace("]", ""), @"\s*([(),])\s*", "$1"), @"\s+", " ");
			string b = BaseType(s), a = TypeArg(s);
			switch (b)
			{
				case "int": case "bigint": case "smallint": case "tinyint": case "bit": case "money": case "uniqueidentifier": case "datetime": case "datetime2": case "date": case "real": case "table": return b;
				case "float": return int.TryParse(a, out var p) && p <= 24 ? "real" : "float";
				case "decimal": case "numeric": return b + "(" + (a == "" ? "18,0" : a.Contains(',') ? a : a + ",0") + ")";
				case "char": case "varchar": case "nchar": case "nvarchar": case "binary": case "varbinary":
					// binary(n) becomes varbinary(n) here, so fixed-length binary values are not
					// padded to their length as SQL Server pads them.
					string bb = b == "binary" ? "varbinary" : b;
					if (a == "") return bb + (bb is "char" or "nchar" ? "(1)" : "(max)");
					if (a == "max" || a == "-1" || int.TryParse(a, out var n) && n > (bb.StartsWith("n") ? 4000 : 8000)) return bb + "(max)";
					return bb + "(" + a + ")";
				case "timestamp": case "rowversion": return "timestamp";
				// An unknown type name is taken as nvarchar(max) rather than rejected; SQL Server
				// fails with error 2715.
				default: return "nvarchar(max)";
			}
		}

		/// <summary>A .NET value as SQLite stores it: Guids as upper-case text, DateTimes as sortable text.</summary>
		static object ToDb(object? v) => v switch
		{
			null or DBNull => DBNull.Value,
			Guid g => g.ToString("D").ToUpperInvariant(),
			DateTime d => d.ToString(DateFmt, Inv),
			bool b => b ? 1L : 0L,
			decimal m => (double)m,
			float f => (double)f,
			double d => d,
			byte or sbyte or short or ushort or int or uint or long => Convert.ToInt64(v, Inv),
			ulong u => (long)u,
			string or byte[] => v,
			_ => Convert.ToString(v, Inv) ?? ""
		};

		/// <summary>A stored (or .NET) value converted to the .NET type of a T-SQL type.</summary>
		static object? ToNet(object? v, string type)
		{
			if (v == null || v is DBNull) return null;
			string b = BaseType(type);
			try
			{
				switch (b)
				{
					case "int": return Convert.ToInt32(Whole(v), Inv);
					case "bigint": return Convert.ToInt64(Whole(v), Inv);
					case "smallint": return Convert.ToInt16(Whole(v), Inv);
					case "tinyint": return Convert.ToByte(Whole(v), Inv);
					case "bit": return v is string s ? s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(v, Inv) != 0;
					case "float": return Convert.ToDouble(v, Inv);
					case "real": return Convert.ToSingle(v, Inv);
					case "decimal": case "numeric": case "money":
						var m = v is string s2 ? decimal.Parse(s2, NumberStyles.Float, Inv) : Convert.ToDecimal(v, Inv);
						var sc = b == "money" ? 4 : TypeArg(type).Split(',') is var pa && pa.Length > 1 && int.TryParse(pa[1], out var x) ? x : 0;
						return Math.Round(m, sc, MidpointRounding.AwayFromZero);
					case "uniqueidentifier": return v switch { Guid g => g, byte[] by => new Guid(by), _ => Guid.Parse(Convert.ToString(v, Inv)!) };
					case "datetime": case "datetime2": case "date":
						var d = v is DateTime dt ? dt : DateTime.Parse(Convert.ToString(v, Inv)!, Inv, DateTimeStyles.AllowWhiteSpaces);
						return b == "date" ? d.Date : d;
					case "char": case "varchar": case "nchar": case "nvarchar":
						return v switch { string s3 => s3, byte[] by => Encoding.Unicode.GetString(by), bool bo => bo ? "1" : "0", Guid or DateTime => ToDb(v), double dd => dd.ToString("R", Inv), _ => Convert.ToString(v, Inv) };
					case "varbinary": case "timestamp":
						return v switch { byte[] by => by, string s4 => Encoding.Unicode.GetBytes(s4), Guid g => g.ToByteArray(), _ => BitConverter.GetBytes(Convert.ToInt64(v, Inv)).Reverse().ToArray() };
					case "table": return v;
				}
				return v;
			}
			catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
			{
				if (b is "datetime" or "datetime2" or "date") throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
				throw new SqlError(245, $"Conversion failed when converting the value '{v}' to data type {b}.");
			}
		}

		static object Whole(object v) => v switch { double d => Math.Truncate(d), float f => Math.Truncate(f), decimal m => Math.Truncate(m), string s => s.Trim(), _ => v };

		/// <summary>Type of a value computed by SQLite when nothing better is known.</summary>
		static string Infer(IEnumerable<object?> values)
		{
			string? t = null;
			foreach (var v in values)
			{
				string u = v switch { long l => l >= int.MinValue && l <= int.MaxValue ? "int" : "bigint", double => "float", string => "nvarchar(max)", byte[] => "varbinary(max)", _ => "" };
				if (u == "") continue;
				if (t == null || t == "int" && u == "bigint") t = u;
				else if (t != u && !(t == "bigint" && u == "int")) t = (t is "int" or "bigint" or "float") && (u is "int" or "bigint" or "float") ? "float" : "nvarchar(max)";
			}
			return t ?? "int";
		}

		object? Global(Ctx c, string name) => name switch
		{
			"@@rowcount" => c.St.RowCount,
			"@@trancount" => c.St.TranCount,
			"@@microsoftversion" => (16L << 24) | 1000,
			"@@version" => "Microsoft SQL Server 2022 (RTM) - 16.0.1000.6 (X64) (stand-in over SQLite " + SqliteVersion + ")",
			"@@identity" => c.St.Identity,
			_ => throw new SqlError(137, $"Must declare the scalar variable \"{name}\".")
		};

		static string? sqliteVersion;
		static string SqliteVersion => sqliteVersion ??= new SqliteConnection("Data Source=:memory:").ServerVersion;

		/// <summary>Object ids are a hash of the lower-case name, the same in sys.* and OBJECT_ID.</summary>
		static long ObjId(string name)
		{
			// The same name always hashes to the same id, so a table dropped and made again keeps
			// its object_id. SQL Server gives each new object a new id.
			uint h = 2166136261;
			foreach (char ch in name.ToLowerInvariant()) { h ^= ch; h *= 16777619; }
			return (h & 0x3FFFFFFF) | 0x100;
		}

		object? ObjectId(Ctx c, string name)
		{
			var toks = Sql.Lex(name);
			if (toks.Count == 0) return null;
			var last = toks[toks.Count - 1].T;
			var (sc, tb) = Resolve(last);
			var cn = c.Cn;
			var n = Scalar(cn, $"SELECT count(*) FROM {sc}.sqlite_master WHERE type IN ('table', 'view') AND name = $n COLLATE NOCASE", tb);
			if (Convert.ToInt64(n) == 0 && sc == "main") n = Scalar(cn, "SELECT count(*) FROM main.__procs WHERE name = $n", tb);
			return Convert.ToInt64(n) > 0 ? ObjId(tb) : null;
		}

		string? SysView(Ctx c, string sch, string name)
		{
			const string tables = "SELECT name COLLATE NOCASE AS name, tsql_objid(name) AS object_id, 1 AS schema_id, 'U' AS type FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' AND substr(name, 1, 2) <> '__' AND name NOT LIKE '#%'";
			switch (sch.ToLowerInvariant() + "." + name.ToLowerInvariant())
			{
				case "sys.databases":
					return "SELECT column1 COLLATE NOCASE AS name, column2 AS database_id, 0 AS state, 'ONLINE' AS state_desc, 0 AS is_read_only, '" + Collation + "' AS collation_name FROM (VALUES "
						+ string.Join(", ", Databases().Select(d => "(" + Lit(d.Name) + ", " + d.Id + ")")) + ")";
				// Only these four schemas are listed, and every user table reports schema_id 1.
				// SQL Server's sys.schemas also lists the fixed database-role schemas.
				case "sys.schemas": return "SELECT column1 AS schema_id, column2 COLLATE NOCASE AS name, 1 AS principal_id FROM (VALUES (1, 'dbo'), (2, 'guest'), (3, 'INFORMATION_SCHEMA'), (4, 'sys'))";
				case "sys.tables": return tables;
				case "sys.columns": return "SELECT tsql_objid(tbl) AS object_id, col AS name, ord AS column_id, nullable AS is_nullable, ident AS is_identity, rowguid AS is_rowguidcol, coll AS collation_name FROM main.__cols WHERE tbl NOT LIKE '#%'";
				case "information_schema.columns":
					return "SELECT " + Lit(c.S.Database) + " AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, tbl AS TABLE_NAME, col AS COLUMN_NAME, ord AS ORDINAL_POSITION, dflt AS COLUMN_DEFAULT, CASE WHEN nullable THEN 'YES' ELSE 'NO' END AS IS_NULLABLE, "
						+ "CASE WHEN instr(type, '(') > 0 THEN substr(type, 1, instr(type, '(') - 1) ELSE type END AS DATA_TYPE, coll AS COLLATION_NAME FROM main.__cols WHERE tbl NOT LIKE '#%'";
			}
			return null;
		}

		static string Disp(string table) { int p = table.IndexOf('~'); return p < 0 ? table : table.Substring(0, p); }

		/// <summary>SQLite's complaint as the SQL Server error a client expects.</summary>
		SqlError Map(SqliteException e, Ctx? c)
		{
			var m = Regex.Match(e.Message, @"'(.*)'\.?$", RegexOptions.Singleline) is { Success: true } q ? q.Groups[1].Value : e.Message;
			Match x;
			if ((x = Regex.Match(m, @"no such table: (?:\w+\.)?(.+)$")).Success) return new SqlError(208, $"Invalid object name '{Disp(x.Groups[1].Value)}'.");
			if ((x = Regex.Match(m, @"no such column: (?:.+\.)?(.+)$")).Success) return new SqlError(207, $"Invalid column name '{x.Groups[1].Value}'.");
			// Every UNIQUE failure is reported as a primary-key violation named PK_ plus the
			// table, even one on a UNIQUE constraint. SQL Server names the violated constraint,
			// and it raises 2601 for a unique index.
			if ((x = Regex.Match(m, @"UNIQUE constraint failed: ([^.]+)\.")).Success)
				return new SqlError(2627, $"Violation of PRIMARY KEY constraint 'PK_{Disp(x.Groups[1].Value)}'. Cannot insert duplicate key in object 'dbo.{Disp(x.Groups[1].Value)}'.", 14);
			if ((x = Regex.Match(m, @"NOT NULL constraint failed: ([^.]+)\.(.+)$")).Success)
				return new SqlError(515, $"Cannot insert the value NULL into column '{x.Groups[2].Value}', table '{c?.S.Database}.dbo.{Disp(x.Groups[1].Value)}'; column does not allow nulls. INSERT fails.");
			if (m.Contains("CHECK constraint failed")) return new SqlError(547, "The statement conflicted with a CHECK constraint.");
			if ((x = Regex.Match(m, "near \"(.*)\": syntax error")).Success) return new SqlError(102, $"Incorrect syntax near '{x.Groups[1].Value}'.");
			if (m.Contains("incomplete input")) return new SqlError(102, "Incorrect syntax near the end of the statement.");
			if ((x = Regex.Match(m, @"(?:table|view|index|trigger) (?:\w+\.)?(.+) already exists")).Success) return new SqlError(2714, $"There is already an object named '{Disp(x.Groups[1].Value.Trim('"'))}' in the database.");
			if (e.SqliteErrorCode is 5 or 6) return new SqlError(1222, "Lock request time out period exceeded.");
			if ((x = Regex.Match(m, @"no such function: (.+)$")).Success) return new SqlError(195, $"'{x.Groups[1].Value}' is not a recognized built-in function name.");
			return new SqlError(ErrorOutcome.Unexpected, m);
		}

		static bool Nul(object? o) => o == null || o is DBNull;
		static DateTime Date(object? o) => o is string s ? DateTime.Parse(s, Inv, DateTimeStyles.AllowWhiteSpaces) : Convert.ToDateTime(o, Inv);

		/// <summary>The T-SQL functions SQLite lacks, registered on every connection.</summary>
		static void Functions(SqliteConnection cn)
		{
			cn.CreateFunction("getdate", () => DateTime.Now.ToString(DateFmt, Inv));
			cn.CreateFunction("getutcdate", () => DateTime.UtcNow.ToString(DateFmt, Inv));
			cn.CreateFunction("newid", () => Guid.NewGuid().ToString("D").ToUpperInvariant());
			cn.CreateFunction("len", (object? s) => Nul(s) ? null : (object)(long)Convert.ToString(s, Inv)!.TrimEnd(' ').Length);
			cn.CreateFunction("tsql_objid", (object? s) => Nul(s) ? null : (object)ObjId(Convert.ToString(s, Inv)!));
			cn.CreateFunction("year", (object? d) => Nul(d) ? null : (object)(long)Date(d).Year);
			cn.CreateFunction("month", (object? d) => Nul(d) ? null : (object)(long)Date(d).Month);
			cn.CreateFunction("day", (object? d) => Nul(d) ? null : (object)(long)Date(d).Day);
		}
	}
}
