using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MySites.Tests
{
	/// <summary>
	/// A small web site on a free loopback port: path to (content type, body); unknown paths get
	/// 404. Paths in Slow are answered after a delay, paths in Unsized without a length (the body
	/// ends when the connection closes). Every requested path is recorded.
	/// </summary>
	public sealed class TestSite : IDisposable
	{
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private readonly Hashtable pages = new Hashtable();
		public readonly ArrayList Requested = ArrayList.Synchronized(new ArrayList());
		public readonly Hashtable Slow = Hashtable.Synchronized(new Hashtable());
		public readonly Hashtable Unsized = Hashtable.Synchronized(new Hashtable());

		public TestSite()
		{
			listener.Start();
			Thread t = new Thread(Accept);
			t.IsBackground = true;
			t.Start();
		}

		public string Root
		{
			get { return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/"; }
		}

		public void Add(string path, string contentType, byte[] body)
		{
			pages[path] = new object[] { contentType, body };
		}

		public void Add(string path, string html)
		{
			Add(path, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					Thread t = new Thread(Serve);
					t.IsBackground = true;
					t.Start(client);
				}
			}
			catch (Exception)
			{
				// listener stopped
			}
		}

		private void Serve(object state)
		{
			using (TcpClient client = (TcpClient)state)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					StreamReader reader = new StreamReader(stream, Encoding.ASCII);
					string path = reader.ReadLine().Split(' ')[1].TrimStart('/');
					while (reader.ReadLine().Length > 0) { }
					Requested.Add(path);
					if (Slow.ContainsKey(path))
						Thread.Sleep(3000);

					object[] page = (object[])pages[path];
					byte[] body = page == null ? Encoding.ASCII.GetBytes("not here") : (byte[])page[1];
					string head = (page == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK")
						+ "\r\nContent-Type: " + (page == null ? "text/plain" : (string)page[0])
						+ (Unsized.ContainsKey(path) ? "" : "\r\nContent-Length: " + body.Length) + "\r\nConnection: close\r\n\r\n";
					byte[] h = Encoding.ASCII.GetBytes(head);
					stream.Write(h, 0, h.Length);
					stream.Write(body, 0, body.Length);
				}
				catch (Exception)
				{
					// the crawler hung up (cancelled download)
				}
			}
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
