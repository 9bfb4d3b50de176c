// Stand-in for the Melsatia update/registration server (the functions of SylaRio.YmlServiceWrapper)
// and for the hosts the packs are downloaded from. It answers from a folder:
//   catalog.xml   subscriptions and their packs, news, languages (and their packs), categories, client versions, tasks,
//                 installers, delete lists, the channel catalogue (read anew on every request)
//   <files>       the pack and image archives the catalog names, served under /files/ (a catalog
//                 entry may also name an archive on another host by its full address, its size in bytes
//                 then given as size=)
//   logs/         what clients send: usage logs (one file per user), download and installer reports
// and from what clients send: registered users, their login strings and session cookies.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using SylaRio;

namespace UpdateServer
{
	public class Server
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly int port;
		private readonly string folder;
		private Thread thread;

		// user name -> login string last handed out; cookie -> user name; users started (port)
		private readonly Hashtable registered = new Hashtable();
		private readonly Hashtable randoms = new Hashtable();
		private readonly Hashtable cookies = new Hashtable();
		private readonly Hashtable started = new Hashtable();

		public Server(int port, string folder)
		{
			this.port = port;
			this.folder = Path.GetFullPath(folder);
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		}

		public string Folder
		{
			get { return folder; }
		}

		public string ServiceUrl
		{
			get { return "http://127.0.0.1:" + port + "/service"; }
		}

		public string LogFolder
		{
			get { return Path.Combine(folder, "logs"); }
		}

		public void Start()
		{
			listener.Start();
			thread = new Thread(Listen);
			thread.IsBackground = true;
			thread.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		private void Listen()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return; // stopped
				}
				ThreadPool.QueueUserWorkItem(Handle, context);
			}
		}

		private void Handle(object state)
		{
			HttpListenerContext context = (HttpListenerContext)state;
			HttpListenerResponse response = context.Response;
			try
			{
				string path = context.Request.Url.AbsolutePath;
				if (context.Request.HttpMethod == "GET" && path.StartsWith("/files/"))
					ServeFile(Uri.UnescapeDataString(path.Substring("/files/".Length)), response);
				else if (context.Request.HttpMethod == "POST")
					Answer(context);
				else
					Fail(response, 404, "Not found");
			}
			catch (ServiceException e)
			{
				Fail(response, e.Status, e.Message);
			}
			catch (Exception e)
			{
				Fail(response, 500, e.Message);
			}
			finally
			{
				try { response.Close(); } catch { }
			}
		}

		private class ServiceException : Exception
		{
			public readonly int Status;

			public ServiceException(int status, string message) : base(message)
			{
				Status = status;
			}
		}

		private static void Fail(HttpListenerResponse response, int status, string message)
		{
			try
			{
				response.StatusCode = status;
				byte[] body = Encoding.UTF8.GetBytes(message);
				response.OutputStream.Write(body, 0, body.Length);
			}
			catch { }
		}

		private void ServeFile(string relative, HttpListenerResponse response)
		{
			string file = Path.GetFullPath(Path.Combine(folder, relative));
			if (!file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file))
				throw new ServiceException(404, "No such file: " + relative);
			byte[] data = File.ReadAllBytes(file);
			string extension = Path.GetExtension(file).ToLowerInvariant();
			response.ContentType = (extension == ".html" || extension == ".htm") ? "text/html; charset=utf-8"
				: (extension == ".xml") ? "text/xml" : (extension == ".css") ? "text/css"
				: (extension == ".png") ? "image/png" : "application/octet-stream";
			response.ContentLength64 = data.Length;
			response.OutputStream.Write(data, 0, data.Length);
		}

		private void Answer(HttpListenerContext context)
		{
			string function;
			Hashtable p = YmlWire.Read(context.Request.InputStream, out function, false);
			string files = "http://" + context.Request.Url.Authority + "/files/";
			XmlDocument catalog = new XmlDocument();
			catalog.XmlResolver = null;
			catalog.Load(Path.Combine(folder, "catalog.xml"));
			Hashtable reply = Call(function, p, catalog.DocumentElement, files);
			byte[] body = YmlWire.Write("reply", null, reply);
			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
		}

		private Hashtable Call(string function, Hashtable p, XmlElement catalog, string files)
		{
			Hashtable r = new Hashtable();
			lock (registered)
			{
				switch (function)
				{
					case "REGISTERCLIENT":
						registered[Str(p, "username")] = Str(p, "language");
						r["success"] = true;
						break;
					case "GETRANDOMSTRING":
						string random = Guid.NewGuid().ToString("N");
						randoms[Str(p, "username")] = random;
						r["randomstring"] = random;
						break;
					case "GETSESSIONCOOKIE":
					{
						// Only the server's user list is checked: the client never sends its
						// password, only a hash made with the login string handed out above.
						string user = Str(p, "username");
						string cookie = null;
						if (registered.ContainsKey(user) && randoms.ContainsKey(user) && Str(p, "hash") != string.Empty)
						{
							randoms.Remove(user);
							cookie = Guid.NewGuid().ToString("N");
							cookies[cookie] = user;
						}
						r["cookie"] = cookie;
						break;
					}
					case "GETUPDATE":
						User(p, "cookie");
						GetUpdate(p, catalog, files, r);
						break;
					case "GETSUBSCRIPTIONINFO":
					{
						User(p, "cookie");
						YmlWire.Records infos = new YmlWire.Records("SylaRio.SubscriptionInfo");
						foreach (object id in (Array)p["subId"])
						{
							XmlElement sub = Subscription(catalog, (string)id);
							if (sub != null)
								infos.Add(Info(sub, files));
						}
						r["subInfo"] = infos;
						break;
					}
					case "GETLATESTCLIENTVERSION":
					{
						XmlElement client = (XmlElement)catalog.SelectSingleNode("client[@product='" + Convert.ToString(p["productID"], CultureInfo.InvariantCulture) + "']");
						if (client == null)
							throw new ServiceException(404, "No client version for this product");
						r["versionid"] = int.Parse(client.GetAttribute("versionid"), CultureInfo.InvariantCulture);
						r["versionText"] = client.GetAttribute("version");
						r["critical"] = client.GetAttribute("critical") == "true";
						r["message"] = client.GetAttribute("message");
						r["url"] = client.GetAttribute("url");
						r["exe"] = client.GetAttribute("exe");
						break;
					}
					case "UAMUPDATE":
						Append(User(p, "cookie") + ".log", Str(p, "log"));
						r["status"] = "ok";
						break;
					case "GETDELETELIST":
					{
						User(p, "cookie");
						YmlWire.Records docs = new YmlWire.Records("WrapperServices.DeleteDocList");
						foreach (string id in Str(p, "packagelist").Split(','))
						{
							XmlElement list = (XmlElement)catalog.SelectSingleNode("deletelist[@package='" + id.Trim() + "']");
							if (list == null)
								continue;
							YmlWire.Record doc = new YmlWire.Record("WrapperServices.DeleteDocList");
							doc["id"] = id.Trim();
							doc["doclist"] = list.GetAttribute("docs");
							docs.Add(doc);
						}
						r["docs"] = docs;
						break;
					}
					case "NOTIFYDOWNLOADSTARTED":
					case "NOTIFYDOWNLOADFINISHED":
						Append("downloads.log", function + " " + User(p, "cookie") + " " + Str(p, "id")
							+ (function == "NOTIFYDOWNLOADFINISHED" ? " success=" + p["success"] + " bytes=" + p["bytes_downloaded"] : ""));
						r["status"] = "ok";
						break;
					case "GETSERVERMSG":
					{
						long last = Convert.ToInt64(p["lastMsgId"]);
						YmlWire.Records news = new YmlWire.Records("WrapperServices.ServerMsg");
						foreach (XmlElement n in catalog.SelectNodes("news"))
						{
							long id = long.Parse(n.GetAttribute("id"), CultureInfo.InvariantCulture);
							if (id <= last)
								continue;
							YmlWire.Record msg = new YmlWire.Record("WrapperServices.ServerMsg");
							msg["id"] = id;
							msg["msgtype"] = n.GetAttribute("type");
							msg["title"] = n.GetAttribute("title");
							msg["url"] = n.GetAttribute("url");
							msg["params"] = n.GetAttribute("params");
							msg["excerpt"] = Child(n, "excerpt");
							msg["details"] = Child(n, "details");
							news.Add(msg);
						}
						r["servermsg"] = news;
						break;
					}
					case "GETTASK":
					{
						XmlElement task = (XmlElement)catalog.SelectSingleNode("task[@id='" + Str(p, "task_id") + "']");
						r["xmldata"] = task == null ? null : task.InnerXml;
						break;
					}
					case "GETCHANNELS":
					{
						// The catalog's channels element (sub entries with their channel, sub-channel and packs)
						XmlElement channels = (XmlElement)catalog.SelectSingleNode("channels");
						r["xmldata"] = channels == null ? null : channels.OuterXml;
						break;
					}
					case "GETSUPPORTEDLANGUAGES":
					{
						YmlWire.Records languages = new YmlWire.Records("SylaRio.Language");
						foreach (XmlElement l in catalog.SelectNodes("language"))
						{
							YmlWire.Record language = new YmlWire.Record("SylaRio.Language");
							language["id"] = l.GetAttribute("id");
							language["name"] = l.GetAttribute("name");
							language["url"] = Link(l.GetAttribute("pack"), files);
							languages.Add(language);
						}
						r["languages"] = languages;
						break;
					}
					case "GETAVAILABLECATEGORIES":
					{
						ArrayList names = new ArrayList();
						foreach (XmlElement c in catalog.SelectNodes("category[@language='" + Str(p, "languageID") + "']"))
							names.Add(c.InnerText);
						r["categories"] = (string[])names.ToArray(typeof(string));
						break;
					}
					case "GETLATESTINSTALLERBOOTSTRAPPER":
					case "GETINSTALLERFILE":
					{
						XmlElement installer = (XmlElement)catalog.SelectSingleNode("installer[@platform='" + Str(p, "platform") + "']");
						if (installer == null)
							throw new ServiceException(404, "No installer for this platform");
						r["filepath"] = files + installer.GetAttribute("file");
						r["version"] = installer.GetAttribute("version");
						break;
					}
					case "REPORTINSTALLERMESSAGE":
						Append("installer.log", p["tracker_id"] + " " + Str(p, "platform") + " " + Str(p, "version")
							+ " success=" + p["success"] + " " + Str(p, "xmlstring"));
						r["success"] = true;
						break;
					case "NOTIFYMELSATIASTARTED":
						User(p, "auth");
						started[Str(p, "userid")] = Str(p, "port");
						r["status"] = true;
						break;
					case "NOTIFYMELSATIAEXITED":
						r["status"] = started.ContainsKey(Str(p, "userid"));
						started.Remove(Str(p, "userid"));
						break;
					default:
						throw new ServiceException(400, "Unknown function: " + function);
				}
			}
			return r;
		}

		/// <summary>
		/// The packages of each asked subscription created after the client's last update of it;
		/// subscriptions the catalog does not have are listed as failures.
		/// </summary>
		private void GetUpdate(Hashtable p, XmlElement catalog, string files, Hashtable r)
		{
			ArrayList failures = new ArrayList();
			ArrayList metadata = new ArrayList();
			ArrayList packages = new ArrayList();
			foreach (object o in (Array)p["subs"])
			{
				YmlWire.Record sub = o as YmlWire.Record;
				if (sub == null)
					continue;
				string id = (string)sub["Id"];
				XmlElement entry = Subscription(catalog, id);
				if (entry == null)
				{
					failures.Add(id);
					continue;
				}
				metadata.Add(Info(entry, files));
				long since = sub["LastUpdatedTime"] is long ? (long)sub["LastUpdatedTime"] : 0;
				foreach (XmlElement pack in entry.SelectNodes("pack"))
				{
					long created = long.Parse(pack.GetAttribute("created"), CultureInfo.InvariantCulture);
					if (created <= since)
						continue;
					YmlWire.Record package = new YmlWire.Record("WrapperServices.Package");
					package["id"] = pack.GetAttribute("id");
					package["creationtime"] = created;
					package["packagetype"] = pack.GetAttribute("type");
					package["contenttype"] = int.Parse("0" + pack.GetAttribute("contenttype"), CultureInfo.InvariantCulture);
					package["summarytype"] = int.Parse("0" + pack.GetAttribute("summarytype"), CultureInfo.InvariantCulture);
					package["packageurl"] = Link(pack.GetAttribute("file"), files);
					package["packagesize"] = pack.HasAttribute("size") ? long.Parse(pack.GetAttribute("size"), CultureInfo.InvariantCulture) : Size(pack.GetAttribute("file"));
					if (pack.GetAttribute("images") != string.Empty)
					{
						package["imagesurl"] = Link(pack.GetAttribute("images"), files);
						package["imagessize"] = Size(pack.GetAttribute("images"));
					}
					packages.Add(package);
				}
			}
			r["failures"] = failures;
			r["metadata"] = metadata;
			r["packages"] = packages;
		}

		private static XmlElement Subscription(XmlElement catalog, string id)
		{
			foreach (XmlElement s in catalog.SelectNodes("subscription"))
			{
				if (string.Compare(s.GetAttribute("id"), id, true, CultureInfo.InvariantCulture) == 0)
					return s;
			}
			return null;
		}

		private YmlWire.Record Info(XmlElement sub, string files)
		{
			YmlWire.Record info = new YmlWire.Record("SylaRio.SubscriptionInfo");
			foreach (string a in new string[] { "title", "description", "application", "authorinfo", "categories", "homepage", "language" })
				info[a] = sub.GetAttribute(a);
			info["imageurl"] = Link(sub.GetAttribute("imageurl"), files);
			info["smallimageurl"] = Link(sub.GetAttribute("smallimageurl"), files);
			info["updateserveruri"] = ServiceUrl;
			info["maxsize"] = long.Parse("0" + sub.GetAttribute("maxsize"), CultureInfo.InvariantCulture);
			info["updatefreq"] = int.Parse("0" + sub.GetAttribute("updatefreq"), CultureInfo.InvariantCulture);
			long size = 0;
			foreach (XmlElement pack in sub.SelectNodes("pack"))
				size += Size(pack.GetAttribute("file")) + Size(pack.GetAttribute("images"));
			info["currentsize"] = size;
			return info;
		}

		private static string Link(string file, string files)
		{
			if (file == string.Empty || file.IndexOf("://") > 0)
				return file;
			return files + file;
		}

		private long Size(string file)
		{
			if (file == string.Empty || file.IndexOf("://") > 0)
				return 0;
			FileInfo f = new FileInfo(Path.Combine(folder, file));
			return f.Exists ? f.Length : 0;
		}

		private static string Child(XmlElement e, string name)
		{
			XmlNode n = e.SelectSingleNode(name);
			return n == null ? string.Empty : n.InnerText;
		}

		private static string Str(Hashtable p, string key)
		{
			return p[key] == null ? string.Empty : Convert.ToString(p[key], CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The user of the session cookie sent under key; an unknown cookie is refused.
		/// </summary>
		private string User(Hashtable p, string key)
		{
			string user = cookies[Str(p, key)] as string;
			if (user == null)
				throw new ServiceException(403, "Unknown session");
			return user;
		}

		private void Append(string file, string text)
		{
			Directory.CreateDirectory(LogFolder);
			string name = Path.GetFileName(file);
			foreach (char c in Path.GetInvalidFileNameChars())
				name = name.Replace(c, '_');
			File.AppendAllText(Path.Combine(LogFolder, name), text + "\n");
		}
	}
}
