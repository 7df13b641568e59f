// Stand-in for Microsoft SQL Server (no SQL Server runs here): listens for TDS clients on 127.0.0.1,
// one thread per connection, and hands their T-SQL to the engine (SQLite underneath).
// Usage: SqlServer --port N --data DIR  (prints "listening on 127.0.0.1:N" when ready, runs until killed)
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
	static class Program
	{
		static int Main(string[] args)
		{
			int port = 1433;
			string data = "sqlserver-data";
			for (int i = 0; i + 1 < args.Length; i++)
			{
				if (args[i] == "--port") port = int.Parse(args[++i]);
				else if (args[i] == "--data") data = args[++i];
			}
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			Directory.CreateDirectory(data);
			IEngine engine = new Engine(Path.GetFullPath(data));
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
			Console.Out.Flush();
			while (true)
			{
				var client = listener.AcceptTcpClient();
				new Thread(() => new TdsConnection(client, engine).Run()) { IsBackground = true, Name = "tds" }.Start();
			}
		}
	}
}
