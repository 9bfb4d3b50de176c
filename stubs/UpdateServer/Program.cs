// Stand-in for the Melsatia update/registration server: the program that starts it (see Server.cs).
using System;
using System.Threading;

namespace UpdateServer
{
	/// <summary>
	/// UpdateServer.exe &lt;port&gt; &lt;folder&gt;: serves the update server functions and the
	/// files of the folder on http://127.0.0.1:&lt;port&gt;/ until it is stopped.
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			int port;
			if (args.Length != 2 || !int.TryParse(args[0], out port))
			{
				Console.Error.WriteLine("usage: UpdateServer.exe <port> <folder>");
				return 2;
			}
			Server server = new Server(port, args[1]);
			server.Start();
			Console.WriteLine("Update server on " + server.ServiceUrl + " serving " + server.Folder);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
