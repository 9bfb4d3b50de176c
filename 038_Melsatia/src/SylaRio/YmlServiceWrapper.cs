using System;
using System.Collections;
using System.IO;
using System.Net;

namespace SylaRio
{
	/// <summary>
	/// Sends one function of the update server with its parameters and returns the server's reply.
	/// A request is an HTTP POST of a YmlWire document to Url; a failed request, an error status
	/// or no configured server address raise a WebException.
	/// </summary>
	public class YmlServiceWrapper : MelsatiaYmlService
	{
		/// <summary>
		/// The functions of the update server.
		/// </summary>
		public enum Function
		{
			REGISTERCLIENT,
			GETRANDOMSTRING,
			GETSESSIONCOOKIE,
			GETUPDATE,
			GETSUBSCRIPTIONINFO,
			GETLATESTCLIENTVERSION,
			UAMUPDATE,
			GETDELETELIST,
			NOTIFYDOWNLOADSTARTED,
			NOTIFYDOWNLOADFINISHED,
			GETSERVERMSG,
			GETTASK,
			GETSUPPORTEDLANGUAGES,
			GETAVAILABLECATEGORIES,
			GETLATESTINSTALLERBOOTSTRAPPER,
			GETINSTALLERFILE,
			REPORTINSTALLERMESSAGE,
			NOTIFYMELSATIASTARTED,
			NOTIFYMELSATIAEXITED,
			GETCHANNELS
		}

		private const int TIMEOUT = 60000;

		public YmlServiceWrapper() : base()
		{
		}

		protected Hashtable Send(Function function, Hashtable parameters)
		{
			if (Url == null || Url.Trim() == string.Empty)
				throw new WebException("No update server address is configured", WebExceptionStatus.NameResolutionFailure);

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
			request.Method = "POST";
			request.ContentType = "text/xml; charset=utf-8";
			request.Timeout = TIMEOUT;
			request.ReadWriteTimeout = TIMEOUT;
			if (Proxy != null)
				request.Proxy = Proxy;

			byte[] body = YmlWire.Write("call", function.ToString(), parameters);
			request.ContentLength = body.Length;
			using (Stream s = request.GetRequestStream())
				s.Write(body, 0, body.Length);

			using (WebResponse response = request.GetResponse())
			using (Stream s = response.GetResponseStream())
			{
				string root;
				return YmlWire.Read(s, out root);
			}
		}
	}
}
