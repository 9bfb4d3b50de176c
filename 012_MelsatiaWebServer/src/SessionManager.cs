using System;
using System.Collections;
using System.Web;
using System.Resources;
using System.Windows.Forms;
using System.Runtime.Remoting.Lifetime;
using System.Security.Cryptography;
using Melsatia.Util;
using Melsatia.Store;
using Melsatia.LuceneUtil;
using Melsatia.Globalization;
using Melsatia.WebServer;
using Melsatia.Util.Xml;
using System.Collections.Generic;




namespace Melsatia.WebServer
{
    /// <summary>
    /// Process-wide singleton that tracks browsing sessions in a list guarded by locking the list
    /// itself.
    /// </summary>
    public class SessionManager
    {
		ArrayList _sessions;

		/// <summary>
		///     This class encapsulates HTTP Session. This class is IDictionary 
		///     of name, value pairs which are sent to and from devices
		/// </summary>
		public class Session : Hashtable
		{
			private int _id;
			private int _ticks;

			/// <summary>
			/// Starts with 5 ticks; after six Age calls the count drops below zero and the session
			/// counts as expired.
			/// </summary>
			public Session(int Id) : base(10)
			{
				//age of session if 5 ticks. This is updated
				//every time a session controller is fetched  
				_ticks = 5;
				_id = Id;
			}

			/// <summary>
			///  returns true if a session has expired
			/// </summary>
			public bool Expired()
			{
				if (_ticks < 0)			
					return true;
				return false;
			}

			/// <summary>
			/// Ages the session. Counts down the ticks
			/// every time a new session controller is 
			/// made for it
			/// </summary>
			public void Age()
			{
				_ticks--;
			}

			public int ID
			{
				get{return _id;}
			}
		}

		/// <summary> 
		///     Creates a query string for the session where sid is the unique session identifier
		///     in the query string
		/// </summary>
		/// <param name="URL">URL to be encoded with sessions</param>
		/// <param name="sid">session id</param>
		/// <returns>encoded url</returns>
		public static string EncodeSession(string URL , int sid)
		{
			// Only an existing "&sid=" is recognised; a "?sid=" right after the path is not, and a
			// second one is added.
			int pos = URL.IndexOf("&sid=");
            if (pos < 0)
                return URL + "&sid=" + sid.ToString();
			else
			{
				// The parameter runs to the next '&' or to the end; for "a?x=1&sid=7&y=2" it
				// replaces "&sid=7".
				int end = URL.IndexOf('&' , pos + 1);
				if (end < 0)
				{
					end = URL.Length;
				}
				string r = URL.Substring(pos , end - pos); 
                // Replace changes every occurrence of the old parameter text, not only the one
                // found.
                return URL.Replace(r, "&sid=" + sid.ToString());

			}		
		}

		protected static SessionManager self = null;
		private static object instanceLock = new object();
		private static RNGCryptoServiceProvider sidGenerator = new RNGCryptoServiceProvider();

		private static int NextSessionId()
		{
			byte[] bytes = new byte[4];
			lock (sidGenerator)
			{
				sidGenerator.GetBytes(bytes);
			}
			// Any 32-bit value can result, including negative numbers and ids that collide with
			// existing sessions.
			return BitConverter.ToInt32(bytes, 0);
		}

		protected SessionManager() 
		{
			_sessions = new ArrayList();
		}

		/// <summary>
		/// return an instance of the session manager
		/// </summary>
		/// <value></value>
		public static SessionManager Instance
		{
			get
			{
				lock(instanceLock)
				{
					if (false == (self != null))
					{
						self = new SessionManager();
					}
				}
				return self;
			}
		}

		/// <summary>
		///  Creates a new session and add it to list of sessions
		/// </summary>
		/// <returns>new session id</returns>
		public Session New()
		{
			lock(_sessions)
			{
				try
				{
					int sid = NextSessionId();
					Session s = new Session(sid);
					_sessions.Add(s);
					// Removing at c moves the next element into slot c, which the loop then skips,
					// so one pass can leave an adjacent expired session behind.
					for (int c = 0; c < _sessions.Count; c++)
					{
						if(((Session) _sessions[c]).Expired())
						{
							_sessions.RemoveAt(c);
						}
					}
					return s;
				}
				catch(System.Exception e)
				{
				}
			}

			return null;		
		}

		/// <summary>
		/// Expires a session and removes it from the list of available sessions
		/// </summary>
		/// <param name="sid">session id</param>
		public void Expire(int sid)
		{
			lock(_sessions)
			{
				try
				{
					for (int c = 0; c < _sessions.Count; c++)
					{
						if(((Session) _sessions[c]).ID == sid)
						{
							_sessions.RemoveAt(c);
						}
					}
				}
				catch(System.Exception e)
				{
				}
			}
		}

		/// <summary>
		/// Returns true if a session has expired
		/// </summary>
		/// <param name="sid">session id</param>
		/// <returns></returns>
		public bool Expired(int sid)
		{
			bool expired = true;

			lock(_sessions)
			{
				try
				{
					for (int c = 0; c < _sessions.Count; c++)
					{
						if(((Session) _sessions[c]).ID == sid)
						{
							expired = false;
						}
					}
				}
				catch(System.Exception e)
				{
				}
			}
			return expired;
		}

		/// <summary>
		///  Gets the session with the given session id
		/// </summary>
		/// <param name="sid">session id</param>
		/// <returns>session</returns>
		public Session GetSession(int sid)
		{
			int index = -1;

			lock (_sessions)
			{
				try
				{
					for(int c = 0; c < _sessions.Count; c++)
					{
						if(((Session)_sessions[c]).ID == sid)
						{
							index = c;
						}
						else
						{
							((Session)_sessions[c]).Age();
						}
					}
			
					// An unknown sid becomes a new session under a freshly generated id, so a
					// client-supplied id is never adopted.
					if(index == -1)  //session is not avalible, create a new one
					{
						Session temp = new Session(NextSessionId());
						_sessions.Add(temp);
						return temp;
					}
					else //session is avaliable
					{
						return (Session)_sessions[index];
					}
				}
				catch(System.Exception e)
				{
				}
			}

			// Reached only if an exception was swallowed above.
			return null;
		}
		
    }
}
