// Stand-in for Microsoft SQL Server (no SQL Server runs here): the contract between the TDS
// front end (Tds*.cs) and the engine that hands the T-SQL to SQLite (Engine*.cs).
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
	/// <summary>One result column, typed by its T-SQL declared type.</summary>
	public sealed class Column
	{
		public string Name = "";
		/// <summary>T-SQL type text, lower case: int, bigint, smallint, tinyint, bit, float, real, decimal(18,2),
		/// numeric(p,s), money, uniqueidentifier, datetime, datetime2, date, nvarchar(50), nvarchar(max),
		/// varchar(20), nchar(n), char(n), varbinary(max), varbinary(n).</summary>
		public string SqlType = "nvarchar(max)";
		public bool Nullable = true;
		public bool Identity;
		/// <summary>KeyInfo: part of the base table's primary key.</summary>
		public bool IsKey;
		/// <summary>KeyInfo: base table and column, null for an expression.</summary>
		public string? BaseTable;
		public string? BaseColumn;
	}

	/// <summary>Values: null, bool, byte, short, int, long, float, double, decimal, string, byte[], Guid, DateTime.</summary>
	public sealed class ResultSet
	{
		public List<Column> Columns = new List<Column>();
		public List<object?[]> Rows = new List<object?[]>();
		/// <summary>Send TABNAME and COLINFO (SET NO_BROWSETABLE ON was in force).</summary>
		public bool KeyInfo;
		/// <summary>SET FMTONLY ON was in force: metadata only.</summary>
		public bool MetadataOnly;
	}

	public enum StatementKind { Other = 0, Select = 0xC1, Insert = 0xC3, Delete = 0xC4, Update = 0xC5, Merge = 0x117 }

	public abstract class Outcome { }

	/// <summary>A SELECT's rows (DONE with COUNT, CurCmd SELECT).</summary>
	public sealed class RowsOutcome : Outcome { public ResultSet Result = new ResultSet(); }

	/// <summary>An INSERT, UPDATE, DELETE or MERGE (DONE with COUNT and its CurCmd).</summary>
	public sealed class CountOutcome : Outcome { public StatementKind Kind; public long Count; }

	/// <summary>An error (RAISERROR is Number 50000, Class 16); the rest of the batch is not run. A failure that has
	/// no SQL Server error of its own (a .NET or SQLite error, an internal fault) is 8630, SQL Server's "unexpected
	/// error during execution": not 50000, which the library takes for a business rule, nor 102, a syntax error.</summary>
	public sealed class ErrorOutcome : Outcome { public const int Unexpected = 8630; public int Number = Unexpected; public byte Class = 16; public byte State = 1; public string Message = ""; public int Line = 1; }

	/// <summary>USE changed the session's catalog (ENVCHANGE 1).</summary>
	public sealed class DatabaseChangedOutcome : Outcome { public string Old = ""; public string New = ""; }

	/// <summary>"insert bulk t (...)": the front end answers DONE and waits for the BULK LOAD message.</summary>
	public sealed class BulkStartOutcome : Outcome { public string Table = ""; public List<Column> Columns = new List<Column>(); }

	/// <summary>A parameter of sp_executesql or of an RPC procedure call. Name keeps its '@'.</summary>
	public sealed class Parameter
	{
		public string Name = "";
		public string SqlType = "nvarchar(max)";
		public object? Value;
		public bool Output;
	}

	public sealed class BatchResult
	{
		public List<Outcome> Outcomes = new List<Outcome>();
	}

	/// <summary>One client connection's state. The front end keeps it; the engine owns EngineState.</summary>
	public sealed class Session
	{
		public string Database = "master";
		public long TransactionDescriptor;
		public object? EngineState;
	}

	public interface IEngine
	{
		/// <summary>Login: selects the catalog (creating it when missing; "" means master).</summary>
		void Open(Session session, string database);
		/// <summary>A SQL batch.</summary>
		BatchResult ExecuteBatch(Session session, string sql);
		/// <summary>A stored procedure or sp_executesql called by RPC (output parameters get their new Value).</summary>
		BatchResult ExecuteProcedure(Session session, string name, IList<Parameter> parameters);
		void BeginTransaction(Session session);
		void CommitTransaction(Session session);
		void RollbackTransaction(Session session);
		/// <summary>BULK LOAD rows for the table of the last BulkStartOutcome; returns rows written.</summary>
		long BulkInsert(Session session, string table, IList<string> columns, IList<object?[]> rows);
		/// <summary>Connection reset (status 0x09) and disconnect: drop variables, temp tables, transaction.</summary>
		void Reset(Session session, string database);
		void Close(Session session);
	}
}
