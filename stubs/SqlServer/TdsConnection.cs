// Stand-in for Microsoft SQL Server (no SQL Server runs here): one client connection speaking TDS 7.4
// (PRELOGIN, LOGIN7, SQL batches, RPC, transaction manager requests, BULK LOAD, ATTENTION); the SQL goes to the engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
	sealed class TdsConnection
	{
		const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
		const int More = 0x01, Error = 0x02, Count = 0x10, Attention = 0x20;
		static int lastSpid = 50;
		static long lastDescriptor;

		readonly TcpClient client;
		readonly Stream stream;
		readonly IEngine engine;
		readonly Session session = new Session();
		readonly int spid = Interlocked.Increment(ref lastSpid);
		int packetSize = 4096;
		byte packetId;
		bool loggedIn;
		string loginDatabase = "";
		BulkStartOutcome? bulk;

		public TdsConnection(TcpClient client, IEngine engine)
		{
			this.client = client;
			this.engine = engine;
			client.NoDelay = true;
			stream = client.GetStream();
		}

		public void Run()
		{
			try
			{
				while (true)
				{
					if (!ReadMessage(out byte type, out byte status, out byte[] data)) break;
					var w = new TdsWriter();
					try
					{
						if ((status & 0x08) != 0 && loggedIn && type != 0x06) ResetSession();
						Dispatch(type, data, w);
					}
					catch (Exception e) when (e is not IOException)
					{
						Console.Error.WriteLine("sqlserver stand-in: " + e);
						w = new TdsWriter();
						WriteError(w, new ErrorOutcome { Message = e.Message });
						WriteDone(w, Done, Error, 0, 0);
						if (type == 0x10) { Send(w); break; }
					}
					if (w.Length > 0) Send(w);
				}
			}
			catch (IOException) { }
			catch (ObjectDisposedException) { }
			catch (Exception e) { Console.Error.WriteLine("sqlserver stand-in: " + e); }
			finally
			{
				if (loggedIn) try { engine.Close(session); } catch (Exception e) { Console.Error.WriteLine("sqlserver stand-in: close: " + e.Message); }
				client.Close();
			}
		}

		void ResetSession()
		{
			engine.Reset(session, loginDatabase);
			session.TransactionDescriptor = 0;
			bulk = null;
		}

		void Dispatch(byte type, byte[] data, TdsWriter w)
		{
			switch (type)
			{
				case 0x12: PreLogin(w); break;
				case 0x10: Login(new TdsReader(data), w); break;
				case 0x01: Batch(data, w); break;
				case 0x03: Rpc(data, w); break;
				case 0x0E: TransactionRequest(data, w); break;
				case 0x07: BulkLoad(data, w); break;
				// Messages are read one at a time on this thread, so an attention is only seen
				// after the batch it targets has finished and cancels nothing, whereas SQL Server
				// stops the running request.
				case 0x06: WriteDone(w, Done, Attention, 0, 0); break;
				default: throw new NotSupportedException("TDS message type 0x" + type.ToString("X2") + " is not supported by this stand-in");
			}
		}

		// ---- packets ----

		bool ReadMessage(out byte type, out byte status, out byte[] data)
		{
			var body = new MemoryStream();
			var header = new byte[8];
			type = status = 0;
			bool first = true;
			while (true)
			{
				if (!ReadFull(header, 8)) { data = Array.Empty<byte>(); return false; }
				int len = header[2] << 8 | header[3];
				if (len < 8) throw new IOException("bad TDS packet length");
				var payload = new byte[len - 8];
				if (!ReadFull(payload, payload.Length)) { data = Array.Empty<byte>(); return false; }
				if (first) { type = header[0]; status = header[1]; first = false; }
				body.Write(payload, 0, payload.Length);
				if ((header[1] & 0x02) != 0) { body.SetLength(0); first = true; continue; }	// the client asked to ignore this message
				if ((header[1] & 0x01) != 0) break;
			}
			data = body.ToArray();
			return true;
		}

		bool ReadFull(byte[] buf, int n)
		{
			for (int off = 0; off < n;)
			{
				int r = stream.Read(buf, off, n - off);
				if (r <= 0) return false;
				off += r;
			}
			return true;
		}

		/// <summary>Sends a reply (packet type 4), split into packets of the negotiated size, EOM on the last.</summary>
		void Send(TdsWriter w)
		{
			int chunk = packetSize - 8, off = 0;
			var packet = new byte[packetSize];
			do
			{
				int n = Math.Min(chunk, w.Length - off);
				bool last = off + n >= w.Length;
				packet[0] = 0x04; packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((n + 8) >> 8); packet[3] = (byte)(n + 8);
				packet[4] = (byte)(spid >> 8); packet[5] = (byte)spid;
				packet[6] = ++packetId; packet[7] = 0;
				Array.Copy(w.Buffer, off, packet, 8, n);
				stream.Write(packet, 0, n + 8);
				off += n;
			} while (off < w.Length);
			stream.Flush();
		}

		// ---- login ----

		void PreLogin(TdsWriter w)
		{
			// option tokens (token, offset, length; big-endian), then their data
			byte[][] options = { new byte[] { 11, 0, 0x08, 0x34, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, BitConverter.GetBytes(spid), new byte[] { 0 } };
			// The client's PRELOGIN payload is ignored and the reply is fixed, with encryption
			// marked as not supported, whereas SQL Server reads the client's options and can
			// negotiate TLS.
			int offset = options.Length * 5 + 1;
			for (int i = 0; i < options.Length; i++)
			{
				w.U8(i); w.U8(offset >> 8); w.U8(offset); w.U8(0); w.U8(options[i].Length);
				offset += options[i].Length;
			}
			w.U8(0xFF);
			foreach (var o in options) w.Bytes(o);
		}

		void Login(TdsReader r, TdsWriter w)
		{
			// Only the packet size and database name are read; user name and password are never
			// checked here, whereas SQL Server authenticates the login and rejects bad
			// credentials.
			var d = r.Data;
			int requested = BitConverter.ToInt32(d, 8);
			int dbOffset = d[68] | d[69] << 8, dbLength = d[70] | d[71] << 8;
			string database = dbLength > 0 ? Encoding.Unicode.GetString(d, dbOffset, dbLength * 2) : "";
			try { engine.Open(session, database); }
			catch (Exception e)
			{
				Console.Error.WriteLine("sqlserver stand-in: login: " + e);
				WriteError(w, new ErrorOutcome { Number = 4060, Class = 11, Message = "Cannot open database \"" + database + "\" requested by the login. The login failed. (" + e.Message + ")" });
				WriteDone(w, Done, Error, 0, 0);
				Send(w);
				throw new IOException("login failed");
			}
			loginDatabase = database;
			loggedIn = true;
			WriteEnvChange(w, 1, session.Database, "master");
			w.U8(0xE3); int m = w.Mark(); w.U8(7); w.U8(5); w.Bytes(TdsType.DefaultCollation); w.U8(0); w.Patch(m);
			w.U8(0xAD); m = w.Mark();
			w.U8(1); w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			w.BVarChar("Microsoft SQL Server"); w.Bytes(new byte[] { 11, 0, 0x08, 0x34 });
			w.Patch(m);
			int size = requested >= 512 && requested <= 32767 ? requested : 4096;
			WriteEnvChange(w, 4, size.ToString(), packetSize.ToString());
			WriteDone(w, Done, 0, 0, 0);
			Send(w);
			w.Length = 0;
			packetSize = size;
		}

		// ---- requests ----

		static int SkipAllHeaders(byte[] data)
		{
			if (data.Length < 4) return 0;
			int total = BitConverter.ToInt32(data, 0);
			return total >= 4 && total <= data.Length ? total : 0;
		}

		void Batch(byte[] data, TdsWriter w)
		{
			int start = SkipAllHeaders(data);
			string sql = Encoding.Unicode.GetString(data, start, data.Length - start);
			BatchResult result;
			try { result = engine.ExecuteBatch(session, sql); }
			catch (Exception e) { result = Failed(e); }
			WriteOutcomes(w, result.Outcomes, Done, true);
		}

		static BatchResult Failed(Exception e)
		{
			Console.Error.WriteLine("sqlserver stand-in: engine: " + e);
			var r = new BatchResult();
			r.Outcomes.Add(new ErrorOutcome { Message = e.Message });
			return r;
		}

		/// <summary>Writes each outcome with its DONE token; last: the DONE of the final outcome clears MORE.</summary>
		void WriteOutcomes(TdsWriter w, List<Outcome> outcomes, byte doneToken, bool last)
		{
			if (outcomes.Count == 0) { WriteDone(w, doneToken, last ? 0 : More, 0, 0); return; }
			for (int i = 0; i < outcomes.Count; i++)
			{
				int more = last && i == outcomes.Count - 1 ? 0 : More;
				switch (outcomes[i])
				{
					case RowsOutcome ro:
						int start = w.Length;
						try
						{
							WriteRows(w, ro.Result);
							if (ro.Result.MetadataOnly) WriteDone(w, doneToken, more, (int)StatementKind.Select, 0);
							else WriteDone(w, doneToken, more | Count, (int)StatementKind.Select, ro.Result.Rows.Count);
						}
						catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or NotSupportedException or ArgumentException)
						{
							Console.Error.WriteLine("sqlserver stand-in: encoding a result: " + e);
							w.Length = start;
							WriteError(w, new ErrorOutcome { Message = "cannot send the result: " + e.Message });
							WriteDone(w, doneToken, more | Error, (int)StatementKind.Select, 0);
						}
						break;
					case CountOutcome co:
						if (co.Kind == StatementKind.Other) WriteDone(w, doneToken, more, 0, 0);
						else WriteDone(w, doneToken, more | Count, (int)co.Kind, co.Count);
						break;
					case ErrorOutcome eo:
						WriteError(w, eo);
						WriteDone(w, doneToken, more | Error, 0, 0);
						break;
					case DatabaseChangedOutcome dc:
						WriteEnvChange(w, 1, dc.New, dc.Old);
						if (session.Database != dc.New) session.Database = dc.New;
						WriteDone(w, doneToken, more, 0, 0);
						break;
					case BulkStartOutcome bs:
						bulk = bs;
						WriteDone(w, doneToken, more, 0, 0);
						break;
					default:
						WriteDone(w, doneToken, more, 0, 0);
						break;
				}
			}
		}

		void WriteRows(TdsWriter w, ResultSet rs)
		{
			int n = rs.Columns.Count;
			if (n == 0) return;
			var types = new TdsType[n];
			var nullable = new bool[n];
			for (int c = 0; c < n; c++)
			{
				nullable[c] = rs.Columns[c].Nullable || rs.Rows.Any(row => c >= row.Length || row[c] == null || row[c] is DBNull);
				types[c] = TdsType.Of(rs.Columns[c].SqlType, nullable[c]);
				foreach (var row in rs.Rows) if (c < row.Length) types[c] = types[c].FitTo(row[c]);
			}
			w.U8(0x81); w.U16(n);
			for (int c = 0; c < n; c++)
			{
				var col = rs.Columns[c];
				w.I32(0);
				int flags = nullable[c] ? 0x01 : 0;
				if (col.Identity) flags |= 0x10;
				else if (!rs.KeyInfo || col.BaseColumn != null) flags |= 0x08;	// updateable: unknown
				w.U16(flags);
				types[c].WriteInfo(w);
				w.BVarChar(col.Name);
			}
			if (rs.KeyInfo)
			{
				var tables = rs.Columns.Where(col => col.BaseTable != null).Select(col => col.BaseTable!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
				w.U8(0xA4); int m = w.Mark();
				foreach (var t in tables)
				{
					var parts = t.Split('.').Select(p => p.Trim().TrimStart('[').TrimEnd(']')).ToArray();
					w.U8(parts.Length);
					foreach (var p in parts) w.UsVarChar(p);
				}
				w.Patch(m);
				w.U8(0xA5); m = w.Mark();
				for (int c = 0; c < n; c++)
				{
					var col = rs.Columns[c];
					int table = col.BaseTable == null ? 0 : tables.FindIndex(t => string.Equals(t, col.BaseTable, StringComparison.OrdinalIgnoreCase)) + 1;
					int status = (col.IsKey ? 0x08 : 0) | (col.BaseColumn == null ? 0x04 : 0);
					bool renamed = col.BaseColumn != null && col.BaseColumn != col.Name;
					if (renamed) status |= 0x20;
					w.U8(c + 1); w.U8(table); w.U8(status);
					if (renamed) w.BVarChar(col.BaseColumn!);
				}
				w.Patch(m);
			}
			if (rs.MetadataOnly) return;
			foreach (var row in rs.Rows)
			{
				w.U8(0xD1);
				for (int c = 0; c < n; c++) types[c].WriteValue(w, c < row.Length ? row[c] : null);
			}
		}

		// ---- RPC ----

		void Rpc(byte[] data, TdsWriter w)
		{
			var r = new TdsReader(data, SkipAllHeaders(data));
			while (true)
			{
				int nameLen = r.U16();
				string? name = null;
				int procId = 0;
				if (nameLen == 0xFFFF) procId = r.U16(); else name = r.Str(nameLen);
				r.U16();	// option flags
				var ps = new List<Parameter>();
				while (r.More && r.Data[r.Pos] != 0x80 && r.Data[r.Pos] != 0xFF && r.Data[r.Pos] != 0xFE)
				{
					var p = new Parameter { Name = r.BVarChar() };
					p.Output = (r.U8() & 0x01) != 0;
					var t = TdsType.ReadInfo(r);
					p.SqlType = t.SqlType;
					p.Value = TdsType.Coerce(t.ReadValue(r), p.SqlType);
					ps.Add(p);
				}
				bool last = !r.More;
				if (!last) r.U8();	// batch separator
				// Of the well-known procedure ids only 10, sp_executesql, is mapped; others such
				// as sp_prepare or sp_execute fail here, while SQL Server runs them.
				RunRpc(w, name ?? (procId == 10 ? "sp_executesql" : null), procId, ps, last);
				if (last) break;
			}
		}

		/// <summary>A procedure call, or sp_executesql, whose parameter declarations the engine reads.</summary>
		void RunRpc(TdsWriter w, string? name, int procId, List<Parameter> args, bool last)
		{
			BatchResult result;
			try { result = name != null ? engine.ExecuteProcedure(session, name, args) : Failed(new NotSupportedException("RPC procedure id " + procId + " is not supported by this stand-in")); }
			catch (Exception e) { result = Failed(e); }
			WriteOutcomes(w, result.Outcomes, DoneInProc, false);
			bool failed = result.Outcomes.Any(o => o is ErrorOutcome);
			// The return status token always carries 0, whereas SQL Server sends the value the
			// procedure returned.
			w.U8(0x79); w.I32(0);
			if (!failed)
			{
				for (int i = 0; i < args.Count; i++)
				{
					var p = args[i];
					if (!p.Output) continue;
					object? v = p.Value is DBNull ? null : p.Value;
					var t = TdsType.Of(p.SqlType, true).FitTo(v);
					w.U8(0xAC); w.U16(i); w.BVarChar(p.Name); w.U8(0x01); w.I32(0); w.U16(0x01);
					t.WriteInfo(w); t.WriteValue(w, v);
				}
			}
			WriteDone(w, DoneProc, (last ? 0 : More) | (failed ? Error : 0), 0xE0, 0);
		}

		// ---- transactions ----

		void TransactionRequest(byte[] data, TdsWriter w)
		{
			var r = new TdsReader(data, SkipAllHeaders(data));
			int request = r.U16();
			string ReadName() { int n = r.More ? r.U8() : 0; return n == 0 ? "" : Encoding.Unicode.GetString(r.Bytes(n)); }
			try
			{
				switch (request)
				{
					case 5:	// begin
						// The isolation level byte and the transaction name are read and
						// discarded, whereas SQL Server applies the requested isolation level to
						// the new transaction.
						r.U8(); ReadName();
						Begin(w);
						break;
					case 7:	// commit
						ReadName();
						engine.CommitTransaction(session);
						EndTransaction(w, 9);
						if (r.More && r.U8() != 0) Begin(w);
						break;
					case 8:	// rollback
						ReadName();
						engine.RollbackTransaction(session);
						EndTransaction(w, 10);
						if (r.More && r.U8() != 0) Begin(w);
						break;
					// Other requests, such as a save point (type 9), get only a DONE and no
					// action, whereas SQL Server carries them out.
					default: break;
				}
				WriteDone(w, Done, 0, 0, 0);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("sqlserver stand-in: transaction: " + e);
				w.Length = 0;
				WriteError(w, new ErrorOutcome { Message = e.Message });
				WriteDone(w, Done, Error, 0, 0);
			}
		}

		void Begin(TdsWriter w)
		{
			engine.BeginTransaction(session);
			session.TransactionDescriptor = Interlocked.Increment(ref lastDescriptor);
			w.U8(0xE3); int m = w.Mark(); w.U8(8);
			w.U8(8); w.I64(session.TransactionDescriptor); w.U8(0);
			w.Patch(m);
		}

		void EndTransaction(TdsWriter w, int type)
		{
			w.U8(0xE3); int m = w.Mark(); w.U8(type);
			w.U8(0); w.U8(8); w.I64(session.TransactionDescriptor);
			w.Patch(m);
			session.TransactionDescriptor = 0;
		}

		// ---- bulk load ----

		void BulkLoad(byte[] data, TdsWriter w)
		{
			var r = new TdsReader(data);
			var names = new List<string>();
			var types = new List<TdsType>();
			var rows = new List<object?[]>();
			while (r.More)
			{
				byte token = r.U8();
				if (token == 0x81)
				{
					int n = r.U16();
					if (n == 0xFFFF) n = 0;
					for (int i = 0; i < n; i++)
					{
						r.I32(); r.U16();
						types.Add(TdsType.ReadInfo(r));
						names.Add(r.BVarChar());
					}
				}
				else if (token == 0xD1)
				{
					var row = new object?[types.Count];
					for (int i = 0; i < row.Length; i++) row[i] = types[i].ReadValue(r);
					rows.Add(row);
				}
				else if (token == 0xD2)
				{
					var bitmap = r.Bytes((types.Count + 7) / 8);
					var row = new object?[types.Count];
					for (int i = 0; i < row.Length; i++) row[i] = (bitmap[i / 8] & (1 << (i % 8))) != 0 ? null : types[i].ReadValue(r);
					rows.Add(row);
				}
				else if (token == Done) break;
				else throw new FormatException("unexpected token 0x" + token.ToString("X2") + " in BULK LOAD");
			}
			if (bulk == null) throw new InvalidOperationException("BULK LOAD without a preceding insert bulk");
			long written;
			try { written = engine.BulkInsert(session, bulk.Table, names, rows); }
			catch (Exception e)
			{
				Console.Error.WriteLine("sqlserver stand-in: bulk insert: " + e);
				WriteError(w, new ErrorOutcome { Number = 4815, Message = e.Message });
				WriteDone(w, Done, Error, 0, 0);
				return;
			}
			WriteDone(w, Done, Count, (int)StatementKind.Insert, written);
		}

		// ---- tokens ----

		static void WriteDone(TdsWriter w, byte token, int status, int curCmd, long count)
		{
			w.U8(token); w.U16(status); w.U16(curCmd); w.I64(count);
		}

		static void WriteEnvChange(TdsWriter w, int type, string newValue, string oldValue)
		{
			w.U8(0xE3); int m = w.Mark();
			w.U8(type); w.BVarChar(newValue); w.BVarChar(oldValue);
			w.Patch(m);
		}

		static void WriteError(TdsWriter w, ErrorOutcome e)
		{
			w.U8(0xAA); int m = w.Mark();
			w.I32(e.Number); w.U8(e.State); w.U8(e.Class);
			var text = e.Message ?? "";
			w.UsVarChar(text.Length > 4000 ? text.Substring(0, 4000) : text); w.BVarChar("localhost"); w.BVarChar(""); w.I32(e.Line);
			w.Patch(m);
		}
	}
}
