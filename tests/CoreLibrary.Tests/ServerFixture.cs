using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CoreLibrary.Connector;
using Xunit;

namespace CoreLibrary.Tests
{
	/// <summary>
	/// Starts the SQL Server stand-in (stubs/SqlServer) on the port the App.config connection
	/// strings name, with a fresh data folder, and stops it after the tests.
	/// </summary>
	public sealed class ServerFixture : IDisposable
	{
		private readonly Process _server;
		private readonly string _dataFolder = Path.Combine(Path.GetTempPath(), "corelibrary-tests-" + Guid.NewGuid().ToString("N"));

		public static string Principal => ConfigurationManager.AppSettings["PrincipalConnectionString"];
		public static string Second => ConfigurationManager.AppSettings["SecondConnectionString"];

		private static string Root
		{
			get
			{
				var root = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(root, "CoreLibrary.sln")))
					root = Path.GetDirectoryName(root.TrimEnd('/'));
				return root;
			}
		}

		public ServerFixture()
		{
			var root = Root;
			var server = Directory.GetFiles(Path.Combine(root, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories).First();
			var port = new SqlConnectionStringBuilder(Principal).DataSource.Split(',')[1];

			Directory.CreateDirectory(_dataFolder);
			_server = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" --port {port} --data \"{_dataFolder}\"")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			});
			var started = _server.StandardOutput.ReadLineAsync();
			if (!started.Wait(TimeSpan.FromSeconds(60)) || started.Result == null || !started.Result.Contains("listening"))
				throw new InvalidOperationException("The SQL Server stand-in did not start: " + started.Result);
		}

		/// <summary>Runs SQL on a catalog through the library, for setting up a test.</summary>
		public static int Run(string connectionString, string sql, params object[] args)
		{
			using (var cn = new CytatorSqlConnection(connectionString, LogQueryType.LogDisabled))
			using (var cmd = cn.CreateCommand())
			{
				cmd.SetQuery(sql, args);
				return cmd.ExecuteNonQuery(false);
			}
		}

		/// <summary>Runs a script of sql/ batch by batch, as the README tells a user to.</summary>
		public static void RunScript(string connectionString, string script)
		{
			var text = File.ReadAllText(Path.Combine(Root, "sql", script));
			foreach (var batch in System.Text.RegularExpressions.Regex.Split(text, @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline))
				if (batch.Trim().Length > 0)
					Run(connectionString, batch);
		}

		public void Dispose()
		{
			try { _server.Kill(); _server.WaitForExit(5000); } catch (InvalidOperationException) { }
			try { Directory.Delete(_dataFolder, true); } catch (IOException) { }
		}
	}

	[CollectionDefinition("Server")]
	public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
