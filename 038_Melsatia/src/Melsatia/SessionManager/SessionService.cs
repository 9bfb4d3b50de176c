using System;
using System.Reflection;
using log4net;
using SylaRio;
using Melsatia.Utilities;
using Melsatia.XMLStore;

namespace Melsatia.SessionManager
{
	/// <summary>
	/// The client's session with the update server: registers the user and holds the session
	/// cookie. An empty cookie is fetched anew on the next read, by logging in with Username and
	/// Password (the password itself never leaves the client: it is hashed with a login string
	/// the server hands out).
	/// </summary>
	public class SessionService : ISessionService
	{
		private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private static SessionService _instance;
		private static object syncRoot = new object();

		private object loginLock = new object();
		private string m_cookie = string.Empty;
		private string m_username = string.Empty;
		private string m_password = string.Empty;

		private SessionService()
		{
		}

		public static SessionService Instance
		{
			get
			{
				lock (syncRoot)
				{
					if (_instance == null)
					{
						_instance = new SessionService();
					}
				}
				return _instance;
			}
		}

		public string Username
		{
			get { lock (loginLock) return m_username; }
			set { lock (loginLock) m_username = value; }
		}

		public string Password
		{
			get { lock (loginLock) return m_password; }
			set { lock (loginLock) m_password = value; }
		}

		/// <summary>
		/// The session cookie; reading it logs in first when there is none. Network errors of the
		/// login reach the reader.
		/// </summary>
		public string Cookie
		{
			get
			{
				lock (loginLock)
				{
					if ((m_cookie == null || m_cookie == string.Empty) && m_username != null && m_username != string.Empty)
					{
						m_cookie = Login(m_username, m_password);
					}
					return m_cookie;
				}
			}
			set
			{
				lock (loginLock)
				{
					m_cookie = value;
				}
			}
		}

		/// <summary>
		/// Registers the user with the update server; false if the server refused.
		/// </summary>
		public bool RegisterClient(string username, string language)
		{
			return ServiceManager.W2G.doRegisterClient(username, language);
		}

		private string Login(string username, string password)
		{
			Melsatia2GoServiceWrapper w2g = ServiceManager.W2G;
			string random = w2g.doGetRandomString(username);
			if (random == null)
			{
				return string.Empty;
			}
			string cookie = w2g.doGetSessionCookie(username, Utils.MD5Hash(random + password), LanguageCulture());
			if (cookie == null)
			{
				LOG.Error("The update server refused the login of " + username);
				return string.Empty;
			}
			return cookie;
		}

		private static string LanguageCulture()
		{
			try
			{
				return MetaDataStore.Instance.GetMelsatiaAppSettings().LanguageCultureInfo;
			}
			catch (Exception e)
			{
				LOG.Error("No language setting for the login", e);
				return string.Empty;
			}
		}
	}
}
