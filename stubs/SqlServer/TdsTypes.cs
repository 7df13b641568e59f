// Stand-in for Microsoft SQL Server (no SQL Server runs here): TDS byte buffers, TYPE_INFO and
// value encoding both ways, and lenient conversion of the loosely typed values SQLite hands back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>A growable little-endian output buffer for TDS tokens.</summary>
	sealed class TdsWriter
	{
		public byte[] Buffer = new byte[512];
		public int Length;

		void Need(int n)
		{
			if (Length + n <= Buffer.Length) return;
			Array.Resize(ref Buffer, Math.Max(Buffer.Length * 2, Length + n));
		}
		public void U8(int v) { Need(1); Buffer[Length++] = (byte)v; }
		public void U16(int v) { Need(2); Buffer[Length++] = (byte)v; Buffer[Length++] = (byte)(v >> 8); }
		public void I32(int v) { Need(4); for (int i = 0; i < 4; i++) Buffer[Length++] = (byte)(v >> (8 * i)); }
		public void I64(long v) { Need(8); for (int i = 0; i < 8; i++) Buffer[Length++] = (byte)(v >> (8 * i)); }
		public void Bytes(byte[] v) { Bytes(v, 0, v.Length); }
		public void Bytes(byte[] v, int offset, int count) { Need(count); Array.Copy(v, offset, Buffer, Length, count); Length += count; }
		public void Str(string s) { Bytes(Encoding.Unicode.GetBytes(s)); }
		public void BVarChar(string s) { if (s.Length > 255) s = s.Substring(0, 255); U8(s.Length); Str(s); }
		public void UsVarChar(string s) { if (s.Length > 65535) s = s.Substring(0, 65535); U16(s.Length); Str(s); }
		/// <summary>Reserves a USHORT length, filled in by Patch.</summary>
		public int Mark() { U16(0); return Length - 2; }
		public void Patch(int mark) { int n = Length - mark - 2; Buffer[mark] = (byte)n; Buffer[mark + 1] = (byte)(n >> 8); }
	}

	/// <summary>A little-endian reader over one client message.</summary>
	sealed class TdsReader
	{
		public readonly byte[] Data;
		public int Pos;
		public TdsReader(byte[] data, int pos = 0) { Data = data; Pos = pos; }
		public bool More => Pos < Data.Length;
		void Need(int n) { if (Pos + n > Data.Length) throw new FormatException("TDS message ends early"); }
		public byte U8() { Need(1); return Data[Pos++]; }
		public ushort U16() { Need(2); var v = (ushort)(Data[Pos] | Data[Pos + 1] << 8); Pos += 2; return v; }
		public int I32() { Need(4); int v = BitConverter.ToInt32(Data, Pos); Pos += 4; return v; }
		public uint U32() { return (uint)I32(); }
		public long I64() { Need(8); long v = BitConverter.ToInt64(Data, Pos); Pos += 8; return v; }
		public byte[] Bytes(int n) { Need(n); var v = new byte[n]; Array.Copy(Data, Pos, v, 0, n); Pos += n; return v; }
		public string Str(int chars) { Need(chars * 2); var s = Encoding.Unicode.GetString(Data, Pos, chars * 2); Pos += chars * 2; return s; }
		public string BVarChar() { return Str(U8()); }
		public string UsVarChar() { return Str(U16()); }
		public ulong UInt(int n) { Need(n); ulong v = 0; for (int i = n - 1; i >= 0; i--) v = v << 8 | Data[Pos + i]; Pos += n; return v; }
	}

	/// <summary>A SQL Server type as it goes over TDS: the TYPE_INFO code and its length, precision, scale and collation.</summary>
	sealed class TdsType
	{
		public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };	// SQL_Latin1_General_CP1_CI_AS
		public byte Code;
		/// <summary>Byte length of fixed and N types, max bytes of USHORT types.</summary>
		public int Len;
		public byte Prec, Scale;
		public bool Plp;
		/// <summary>decimal without (p,s): the scale follows the values (SQLite may have kept fractions).</summary>
		bool looseScale;
		public byte[] Collation = DefaultCollation;
		/// <summary>T-SQL type text (decoded TYPE_INFO).</summary>
		public string SqlType = "";

		public bool Nullable => !(Code is 0x30 or 0x32 or 0x34 or 0x38 or 0x7F or 0x3B or 0x3E or 0x3D or 0x3C);
		bool UShortLen => Code is 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD;
		bool Unicode => Code is 0xE7 or 0xEF;
		bool Ansi => Code is 0xA7 or 0xAF;
		int TimeBytes => Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5;

		/// <summary>Normalized type text: lower case, no blanks inside the parentheses.</summary>
		public static string Norm(string t)
		{
			t = t.Trim().ToLowerInvariant();
			int i = t.IndexOf('(');
			if (i >= 0) t = t.Substring(0, i).Trim() + t.Substring(i).Replace(" ", "");
			return t;
		}

		static void Split(string t, out string name, out int a, out int b, out bool max)
		{
			name = Norm(t); a = b = -1; max = false;
			int i = name.IndexOf('(');
			if (i < 0) return;
			var args = name.Substring(i + 1).TrimEnd(')').Split(',');
			name = name.Substring(0, i);
			if (args[0] == "max") max = true; else int.TryParse(args[0], out a);
			if (args.Length > 1) int.TryParse(args[1], out b);
		}

		/// <summary>The TYPE_INFO for a T-SQL type; NOT NULL uses the fixed types where SQL Server has them.</summary>
		public static TdsType Of(string sqlType, bool nullable)
		{
			Split(sqlType, out var name, out int a, out int b, out bool max);
			TdsType N(int nCode, int fixedCode, int len) => new TdsType { Code = (byte)(nullable ? nCode : fixedCode), Len = len };
			TdsType V(int code, int len, int limit) => max || len > limit ? new TdsType { Code = (byte)(code == 0xEF ? 0xE7 : code == 0xAF ? 0xA7 : code == 0xAD ? 0xA5 : code), Len = 0xFFFF, Plp = true } : new TdsType { Code = (byte)code, Len = len };
			switch (name)
			{
				case "int": return N(0x26, 0x38, 4);
				case "bigint": return N(0x26, 0x7F, 8);
				case "smallint": return N(0x26, 0x34, 2);
				case "tinyint": return N(0x26, 0x30, 1);
				case "bit": return N(0x68, 0x32, 1);
				case "float": return a > 0 && a <= 24 ? N(0x6D, 0x3B, 4) : N(0x6D, 0x3E, 8);
				case "real": return N(0x6D, 0x3B, 4);
				case "datetime": return N(0x6F, 0x3D, 8);
				case "money": return N(0x6E, 0x3C, 8);
				case "decimal": case "numeric":
					// A bare decimal or numeric is decimal(18,0) in SQL Server, and its values are
					// rounded to scale 0. Here looseScale lets FitTo raise the scale to the
					// value's and the precision to 38. A precision or scale out of range also
					// falls back to 18 or 0 here, where SQL Server raises an error.
					return new TdsType { Code = (byte)(name == "decimal" ? 0x6A : 0x6C), Len = 17, Prec = (byte)(a > 0 && a <= 38 ? a : 18), Scale = (byte)(b >= 0 && b <= 38 ? b : 0), looseScale = a < 0 };
				case "uniqueidentifier": return new TdsType { Code = 0x24, Len = 16 };
				case "date": return new TdsType { Code = 0x28, Len = 3 };
				case "datetime2": return new TdsType { Code = 0x2A, Scale = (byte)(a >= 0 && a <= 7 ? a : 7) };
				// Without a length, nvarchar and varchar get 8000 bytes here, while SQL Server
				// gives a declared nvarchar or varchar a length of 1.
				case "nvarchar": return V(0xE7, a < 0 ? 8000 : a * 2, 8000);
				case "nchar": return V(0xEF, a < 0 ? 2 : a * 2, 8000);
				case "varchar": return V(0xA7, a < 0 ? 8000 : a, 8000);
				case "char": return V(0xAF, a < 0 ? 1 : a, 8000);
				case "varbinary": return V(0xA5, a < 0 ? 8000 : a, 8000);
				case "binary": return V(0xAD, a < 0 ? 1 : a, 8000);
				case "timestamp": case "rowversion": return new TdsType { Code = 0xAD, Len = 8 };
				// An unknown type name becomes nvarchar(max) in this stub, unlike SQL Server,
				// which rejects a type it cannot find.
				default: return new TdsType { Code = 0xE7, Len = 0xFFFF, Plp = true };	// the unknown as nvarchar(max)
			}
		}

		/// <summary>Widens a bounded string or binary type to (max) when a value does not fit (SQLite keeps no lengths).</summary>
		public TdsType FitTo(object? v)
		{
			if (looseScale && v != null && v is not DBNull)
			{
				int sc = decimal.GetBits(ToDecimal(v) / 1.000000000000000000000000000000000m)[3] >> 16 & 0xFF;
				if (sc <= Scale) return this;
				var t = (TdsType)MemberwiseClone();
				t.Scale = (byte)sc; t.Prec = 38;
				return t;
			}
			if (!UShortLen || Plp || v == null || v is DBNull) return this;
			int n = Unicode ? ToStr(v).Length * 2 : Ansi ? CodePage.GetByteCount(ToStr(v)) : ToBytes(v).Length;
			if (n <= Len) return this;
			return new TdsType { Code = (byte)(Unicode ? 0xE7 : Ansi ? 0xA7 : 0xA5), Len = 0xFFFF, Plp = true, Collation = Collation };
		}

		public void WriteInfo(TdsWriter w)
		{
			w.U8(Code);
			switch (Code)
			{
				case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24: w.U8(Len); break;
				case 0x6A: case 0x6C: w.U8(17); w.U8(Prec); w.U8(Scale); break;
				case 0x2A: w.U8(Scale); break;
				case 0xE7: case 0xEF: case 0xA7: case 0xAF: w.U16(Plp ? 0xFFFF : Len); w.Bytes(Collation); break;
				case 0xA5: case 0xAD: w.U16(Plp ? 0xFFFF : Len); break;
			}
		}

		public void WriteValue(TdsWriter w, object? v)
		{
			if (v is DBNull) v = null;
			switch (Code)
			{
				case 0x30: w.U8((int)ToLong(v)); return;
				case 0x34: w.U16((int)ToLong(v)); return;
				case 0x38: w.I32((int)ToLong(v)); return;
				case 0x7F: w.I64(ToLong(v)); return;
				case 0x32: w.U8(ToBool(v) ? 1 : 0); return;
				case 0x3B: w.I32(BitConverter.SingleToInt32Bits((float)ToDouble(v))); return;
				case 0x3E: w.I64(BitConverter.DoubleToInt64Bits(ToDouble(v))); return;
				case 0x3D: WriteDateTime(w, ToDateTime(v)); return;
				case 0x3C: WriteMoney(w, ToDecimal(v)); return;
			}
			if (UShortLen)
			{
				if (v == null)
				{
					if (Plp) w.I64(-1);
					else w.U16(0xFFFF);
					return;
				}
				byte[] data = Unicode ? System.Text.Encoding.Unicode.GetBytes(ToStr(v)) : Ansi ? CodePage.GetBytes(ToStr(v)) : ToBytes(v);
				if (Code is 0xEF or 0xAF or 0xAD && data.Length < Len)
				{
					var padded = new byte[Len];
					Array.Copy(data, padded, data.Length);
					for (int i = data.Length; i < Len; i++) padded[i] = Code == 0xAD ? (byte)0 : (byte)(Code == 0xEF && (i & 1) == 1 ? 0 : 0x20);
					data = padded;
				}
				if (Plp)
				{
					w.I64(data.Length);
					for (int off = 0; off < data.Length; off += 0x10000)
					{
						int n = Math.Min(0x10000, data.Length - off);
						w.I32(n); w.Bytes(data, off, n);
					}
					w.I32(0);
				}
				else { w.U16(data.Length); w.Bytes(data); }
				return;
			}
			if (v == null) { w.U8(0); return; }
			switch (Code)
			{
				case 0x26:
					w.U8(Len);
					long l = ToLong(v);
					for (int i = 0; i < Len; i++) w.U8((int)(l >> (8 * i)));
					return;
				case 0x68: w.U8(1); w.U8(ToBool(v) ? 1 : 0); return;
				case 0x6D:
					w.U8(Len);
					if (Len == 4) w.I32(BitConverter.SingleToInt32Bits((float)ToDouble(v))); else w.I64(BitConverter.DoubleToInt64Bits(ToDouble(v)));
					return;
				case 0x6F: w.U8(Len); WriteDateTime(w, ToDateTime(v)); return;
				case 0x6E: w.U8(Len); WriteMoney(w, ToDecimal(v)); return;
				case 0x6A: case 0x6C:
					{
						decimal d = decimal.Round(ToDecimal(v), Math.Min((int)Scale, 28), MidpointRounding.AwayFromZero);
						int[] bits = decimal.GetBits(d);
						var m = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
						int sc = (bits[3] >> 16) & 0xFF;
						m *= BigInteger.Pow(10, Scale - sc);
						w.U8(17); w.U8(d < 0 ? 0 : 1);
						var mb = m.ToByteArray();
						for (int i = 0; i < 16; i++) w.U8(i < mb.Length ? mb[i] : 0);
						return;
					}
				case 0x24: w.U8(16); w.Bytes(ToGuid(v).ToByteArray()); return;
				case 0x28: w.U8(3); WriteDays(w, ToDateTime(v)); return;
				case 0x2A: { var dt = ToDateTime(v); w.U8(TimeBytes + 3); WriteTime(w, dt); WriteDays(w, dt); return; }
			}
			throw new NotSupportedException("cannot send TDS type 0x" + Code.ToString("X2"));
		}

		static readonly DateTime Base1900 = new DateTime(1900, 1, 1);

		static void WriteDateTime(TdsWriter w, DateTime dt)
		{
			int days = (dt.Date - Base1900).Days;
			long ticks = (long)(dt.TimeOfDay.Ticks / (double)TimeSpan.TicksPerMillisecond * 0.3 + 0.5);
			if (ticks >= 300L * 86400) { days++; ticks = 0; }
			w.I32(days); w.I32((int)ticks);
		}

		static void WriteMoney(TdsWriter w, decimal d)
		{
			long v = (long)decimal.Round(d * 10000m);
			w.I32((int)(v >> 32)); w.I32((int)v);
		}

		static void WriteDays(TdsWriter w, DateTime dt)
		{
			int days = (int)(dt.Date.Ticks / TimeSpan.TicksPerDay);
			w.U8(days); w.U8(days >> 8); w.U8(days >> 16);
		}

		void WriteTime(TdsWriter w, DateTime dt)
		{
			long unit = (long)Math.Pow(10, 7 - Scale);
			long t = dt.TimeOfDay.Ticks / unit;
			for (int i = 0; i < TimeBytes; i++) w.U8((int)(t >> (8 * i)));
		}

		// ---- decoding (RPC parameters, BULK LOAD) ----

		/// <summary>Reads a TYPE_INFO.</summary>
		public static TdsType ReadInfo(TdsReader r)
		{
			var t = new TdsType { Code = r.U8() };
			switch (t.Code)
			{
				case 0x1F: t.SqlType = "nvarchar(4000)"; break;
				case 0x30: t.Len = 1; t.SqlType = "tinyint"; break;
				case 0x32: t.Len = 1; t.SqlType = "bit"; break;
				case 0x34: t.Len = 2; t.SqlType = "smallint"; break;
				case 0x38: t.Len = 4; t.SqlType = "int"; break;
				case 0x7F: t.Len = 8; t.SqlType = "bigint"; break;
				case 0x3B: t.Len = 4; t.SqlType = "real"; break;
				case 0x3E: t.Len = 8; t.SqlType = "float"; break;
				case 0x3D: t.Len = 8; t.SqlType = "datetime"; break;
				case 0x3C: t.Len = 8; t.SqlType = "money"; break;
				case 0x26: t.Len = r.U8(); t.SqlType = t.Len switch { 1 => "tinyint", 2 => "smallint", 4 => "int", _ => "bigint" }; break;
				case 0x68: t.Len = r.U8(); t.SqlType = "bit"; break;
				case 0x6D: t.Len = r.U8(); t.SqlType = t.Len == 4 ? "real" : "float"; break;
				case 0x6F: t.Len = r.U8(); t.SqlType = "datetime"; break;
				case 0x6E: t.Len = r.U8(); t.SqlType = "money"; break;
				case 0x24: t.Len = r.U8(); t.SqlType = "uniqueidentifier"; break;
				case 0x6A: case 0x6C:
					t.Len = r.U8(); t.Prec = r.U8(); t.Scale = r.U8();
					t.SqlType = (t.Code == 0x6A ? "decimal(" : "numeric(") + t.Prec + "," + t.Scale + ")";
					break;
				case 0x28: t.SqlType = "date"; break;
				case 0x2A: t.Scale = r.U8(); t.SqlType = t.Scale == 7 ? "datetime2" : "datetime2(" + t.Scale + ")"; break;
				case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
					{
						t.Len = r.U16(); t.Plp = t.Len == 0xFFFF;
						if (t.Code is not (0xA5 or 0xAD)) t.Collation = r.Bytes(5);
						string n = t.Code switch { 0xE7 => "nvarchar", 0xEF => "nchar", 0xA7 => "varchar", 0xAF => "char", 0xA5 => "varbinary", _ => "binary" };
						int chars = t.Unicode ? t.Len / 2 : t.Len;
						t.SqlType = n + "(" + (t.Plp ? "max" : Math.Max(1, chars).ToString(CultureInfo.InvariantCulture)) + ")";
						break;
					}
				default: throw new NotSupportedException("TDS type 0x" + t.Code.ToString("X2") + " is not supported by this stand-in");
			}
			return t;
		}

		/// <summary>Reads one value of this type.</summary>
		public object? ReadValue(TdsReader r)
		{
			switch (Code)
			{
				case 0x1F: return null;
				case 0x30: return r.U8();
				case 0x32: return r.U8() != 0;
				case 0x34: return (short)r.U16();
				case 0x38: return r.I32();
				case 0x7F: return r.I64();
				case 0x3B: return BitConverter.Int32BitsToSingle(r.I32());
				case 0x3E: return BitConverter.Int64BitsToDouble(r.I64());
				case 0x3D: return ReadDateTime(r);
				case 0x3C: return ReadMoney(r);
			}
			if (UShortLen)
			{
				byte[]? data;
				if (Plp) data = ReadPlp(r);
				else { int n = r.U16(); data = n == 0xFFFF ? null : r.Bytes(n); }
				return data == null ? null : Decode(data);
			}
			int len = r.U8();
			if (len == 0) return null;
			switch (Code)
			{
				case 0x26: { long v = (long)r.UInt(len); return len switch { 1 => (byte)v, 2 => (short)v, 4 => (int)v, _ => v }; }
				case 0x68: return r.U8() != 0;
				case 0x6D: return len == 4 ? BitConverter.Int32BitsToSingle(r.I32()) : BitConverter.Int64BitsToDouble(r.I64());
				case 0x6F: return ReadDateTime(r);
				case 0x6E: return ReadMoney(r);
				case 0x24: return new Guid(r.Bytes(16));
				case 0x6A: case 0x6C:
					{
						bool neg = r.U8() == 0;
						var m = new BigInteger(r.Bytes(len - 1), isUnsigned: true);
						if (neg) m = -m;
						if (Scale <= 28 && BigInteger.Abs(m) < BigInteger.One << 96)
						{
							var a = BigInteger.Abs(m);
							return new decimal((int)(uint)(a & uint.MaxValue), (int)(uint)(a >> 32 & uint.MaxValue), (int)(uint)(a >> 64), neg, Scale);
						}
						return (decimal)((double)m / Math.Pow(10, Scale));
					}
				case 0x28: return ReadDays(r);
				case 0x2A: { long t = ReadTime(r, len - 3); return ReadDays(r).AddTicks(t); }
			}
			throw new NotSupportedException("TDS type 0x" + Code.ToString("X2") + " is not supported by this stand-in");
		}

		object Decode(byte[] data)
		{
			if (Unicode) return System.Text.Encoding.Unicode.GetString(data);
			// varchar bytes are decoded with code page 1252 whatever collation the TYPE_INFO
			// carried, where SQL Server uses the code page of that collation.
			if (Ansi) return CodePage.GetString(data);
			return data;
		}

		static byte[]? ReadPlp(TdsReader r)
		{
			ulong total = (ulong)r.I64();
			if (total == ulong.MaxValue) return null;
			var ms = new System.IO.MemoryStream();
			for (int n; (n = r.I32()) != 0;) ms.Write(r.Bytes(n), 0, n);
			return ms.ToArray();
		}

		static DateTime ReadDateTime(TdsReader r)
		{
			int days = r.I32(); uint ticks = r.U32();
			return Base1900.AddDays(days).AddMilliseconds((int)(ticks / 0.3 + 0.5));
		}

		static decimal ReadMoney(TdsReader r)
		{
			long hi = r.I32(); uint lo = r.U32();
			return (hi << 32 | lo) / 10000m;
		}

		static DateTime ReadDays(TdsReader r) { return new DateTime((long)r.UInt(3) * TimeSpan.TicksPerDay); }

		long ReadTime(TdsReader r, int n) { return (long)r.UInt(n) * (long)Math.Pow(10, 7 - Scale); }

		/// <summary>The code page of varchar data: that of the one collation in use (SQL_Latin1_General_CP1_CI_AS).</summary>
		static readonly Encoding CodePage = System.Text.Encoding.GetEncoding(1252);

		// ---- lenient conversions of engine values ----

		/// <summary>A parameter value as its declared type (the client sends every integer as bigint, every float as double).</summary>
		public static object? Coerce(object? v, string sqlType)
		{
			if (v == null || v is DBNull) return null;
			Split(sqlType, out var name, out _, out _, out _);
			// A value that fails to convert comes back unchanged here, rather than raising a
			// conversion error as SQL Server does.
			try
			{
				switch (name)
				{
					case "int": return checked((int)ToLong(v));
					case "bigint": return ToLong(v);
					case "smallint": return checked((short)ToLong(v));
					case "tinyint": return checked((byte)ToLong(v));
					case "bit": return ToBool(v);
					case "real": return (float)ToDouble(v);
					case "float": return ToDouble(v);
					case "decimal": case "numeric": case "money": return ToDecimal(v);
					case "uniqueidentifier": return ToGuid(v);
					case "datetime": case "datetime2": case "date": return v is string ? ToDateTime(v) : v;
					default: return v;
				}
			}
			catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException) { return v; }
		}

		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		public static long ToLong(object? v)
		{
			switch (v)
			{
				case null: return 0;
				case long l: return l;
				case bool b: return b ? 1 : 0;
				// Floating values are rounded to the nearest integer, halves to even, whereas SQL
				// Server truncates toward zero when it converts float or decimal to an integer
				// type.
				case double d: return (long)Math.Round(d);
				case float f: return (long)Math.Round(f);
				case decimal m: return (long)decimal.Round(m);
				case string s:
					if (long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out long r)) return r;
					// A string such as "1.5" or "true" still yields an integer here, while SQL
					// Server raises a conversion error for either when the target is an integer
					// type.
					if (decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out var dm)) return (long)decimal.Round(dm);
					if (bool.TryParse(s.Trim(), out bool bb)) return bb ? 1 : 0;
					throw new FormatException("not an integer: " + s);
				case byte[] a: { long r2 = 0; for (int i = 0; i < Math.Min(8, a.Length); i++) r2 = r2 << 8 | a[i]; return r2; }
				default: return Convert.ToInt64(v, Inv);
			}
		}

		public static double ToDouble(object? v)
		{
			return v switch { null => 0, double d => d, bool b => b ? 1 : 0, string s => double.Parse(s.Trim(), NumberStyles.Float, Inv), _ => Convert.ToDouble(v, Inv) };
		}

		public static decimal ToDecimal(object? v)
		{
			switch (v)
			{
				case null: return 0;
				case decimal m: return m;
				case bool b: return b ? 1 : 0;
				case double d: return (decimal)d;
				case float f: return (decimal)f;
				case string s: return decimal.Parse(s.Trim(), NumberStyles.Float, Inv);
				default: return Convert.ToDecimal(v, Inv);
			}
		}

		public static bool ToBool(object? v)
		{
			switch (v)
			{
				case null: return false;
				case bool b: return b;
				case string s:
					s = s.Trim();
					if (bool.TryParse(s, out bool r)) return r;
					return ToLong(s) != 0;
				default: return ToDouble(v) != 0;
			}
		}

		public static Guid ToGuid(object? v)
		{
			return v switch { Guid g => g, string s => Guid.Parse(s.Trim()), byte[] b when b.Length == 16 => new Guid(b), _ => throw new FormatException("not a uniqueidentifier: " + v) };
		}

		public static DateTime ToDateTime(object? v)
		{
			switch (v)
			{
				case DateTime dt: return dt;
				case string s:
					s = s.Trim();
					if (DateTime.TryParse(s, Inv, DateTimeStyles.None, out var r)) return r;
					if (TimeSpan.TryParse(s, Inv, out var ts)) return new DateTime(1900, 1, 1).Add(ts);
					throw new FormatException("not a date: " + s);
				// A double is read as an OLE Automation date and a long as .NET ticks, whereas SQL
				// Server converts numbers to datetime as days counted from the same base as
				// Base1900.
				case double d: return DateTime.FromOADate(d);
				case long l: return new DateTime(l);
				default: return Convert.ToDateTime(v, Inv);
			}
		}

		public static string ToStr(object? v)
		{
			switch (v)
			{
				case null: return "";
				case string s: return s;
				case bool b: return b ? "1" : "0";
				case DateTime dt: return dt.ToString(dt.TimeOfDay.Ticks % TimeSpan.TicksPerMillisecond == 0 ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss.fffffff", Inv);
				// Binary values become 0x-prefixed hex text here, whereas SQL Server's CAST of
				// varbinary to a string type reads the bytes as characters.
				case byte[] a: return "0x" + Convert.ToHexString(a);
				case double d: return d.ToString("R", Inv);
				case float f: return f.ToString("R", Inv);
				case IFormattable fm: return fm.ToString(null, Inv);
				default: return v.ToString() ?? "";
			}
		}

		public static byte[] ToBytes(object? v)
		{
			switch (v)
			{
				case null: return Array.Empty<byte>();
				case byte[] a: return a;
				case Guid g: return g.ToByteArray();
				case string s:
					// A string starting with 0x is parsed as hex and any other string becomes
					// UTF-8 bytes. SQL Server's CAST to varbinary instead keeps the string's own
					// bytes, UTF-16 for nvarchar, and parses no hex.
					if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) try { return Convert.FromHexString(s.Substring(2)); } catch (FormatException) { }
					return System.Text.Encoding.UTF8.GetBytes(s);
				case long l: return BitConverter.GetBytes(l);
				case int i: return BitConverter.GetBytes(i);
				default: return System.Text.Encoding.UTF8.GetBytes(ToStr(v));
			}
		}
	}
}
