/*
 * Holds in-memory sessions in one list, guarded by a lock on that list. Each session has a random
 * int id and is aged so that long-unused sessions can be dropped. GetSession ages every session
 * except the one asked for, and issues a new session when the id is unknown. New adds a session
 * and removes expired ones. EncodeSession separately writes a session id into a URL's query text.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;

namespace Melsatia.WebServer
{
	public class SessionManager
	{
		#region static

		public static string EncodeSession(string URL, int sid)
		{					
			// For example, with sid 7, "p?a=1&sid=42&b=2" becomes "p?a=1&sid=7&b=2", and "p?a=1"
			// becomes "p?a=1&sid=7". Only the "&sid=" form is searched for, and Replace
			// substitutes every occurrence of the matched text.
			int sidStart = URL.IndexOf("&sid=");

			if(sidStart < 0)
			{
				//add the sid as it wasn't there
				return URL + "&sid=" + sid.ToString();
			}
			else
			{
				//Replace the sid number with the new one.
				int sidEnd = URL.IndexOf('&', sidStart + 1);

				if(sidEnd < 0)
				{
					sidEnd = URL.Length;
				}
				string toReplace = URL.Substring(sidStart, sidEnd - sidStart);
				return URL.Replace(toReplace, "&sid=" + sid.ToString());
			}
		}


		#endregion

		#region singleton related

		protected static SessionManager self = null;
		private static object instanceLock = new Object();

		protected SessionManager()
		{
			_sessions = new ArrayList();
		}

		public static SessionManager Instance
		{
			get
			{
				lock (instanceLock)
				{
					if(self == null)
					{
						self = new SessionManager();
					}
				}
				return self;
			}
		}

		#endregion

		public class Session : Hashtable
		{
			int _id;		
			int _ticks;

			public Session(int Id) : base(10) 
			{
				// A session starts at 5 ticks and counts as expired only below zero, so it
				// survives five Age calls and is expired after the sixth.
				_ticks = 5;
				_id = Id;
			}

			public bool Expired()
			{
				if(_ticks >= 0)
					return false;

				return true;
			}

			public void Age()
			{
				_ticks--;
			}

			public int ID
			{
				get
				{
					return _id;
				}
			}
		}

		ArrayList _sessions;

		public Session New()
		{
			lock(_sessions)
			{
				try
				{
					byte[] randomBytes = new byte[4];
					using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
					{
						rng.GetBytes(randomBytes);
					}
					// The id is four random bytes read as an int, so it may be negative.
					int sid = BitConverter.ToInt32(randomBytes, 0);

					Session s = new Session(sid);
					_sessions.Add(s);

					// Expired sessions are removed only here, when a new session is created.
					for(int i = 0; i < _sessions.Count; i++)
					{
						if(((Session)_sessions[i]).Expired())
							_sessions.RemoveAt(i);
					}

					return s;

				}
				catch(Exception)
				{

				}
			}
			return null;
		}

		public void Expire(int sid)
		{
			lock(_sessions)
			{
				try
				{
					for(int i = 0; i < _sessions.Count; i++)
					{
						if(((Session)_sessions[i]).ID == sid)
							_sessions.RemoveAt(i);
					}
				}
				catch(Exception)
				{
					
				}
			}
		}

		/// <summary>
		/// Returns false for any id still in the list, whatever its tick count.
		/// </summary>
		public bool Expired(int sid)
		{
			bool ret = true;
			lock(_sessions)
			{
				try
				{
					for(int i = 0; i < _sessions.Count; i++)
					{
						if(((Session)_sessions[i]).ID == sid)
						{
							ret = false;
						}
					}
				}
				catch(Exception)
				{
					
				}
			}
			return ret;
		}
		
		public Session GetSession(int sid)
		{
			int sessionIndex = -1;
			lock(_sessions)
			{
				try
				{
					for(int i = 0; i < _sessions.Count; i++)
					{
						Session s = ((Session)_sessions[i]);

						//Found the session we wanted.
						if(s.ID == sid)
						{
							sessionIndex = i;
						}
						else
						{
							//Age all the other sessions.
							((Session)_sessions[i]).Age();
						}
					}

					// An unknown id is refused; a new session with a server-chosen id is given instead.
					if(sessionIndex == -1)
					{
						// New locks the same list; this thread already holds that lock, so the
						// call re-enters it rather than blocking.
						return New();
					}
					else
					{
						return (Session)_sessions[sessionIndex];
					}
				}
				catch(Exception)
				{
					
				}
			}
			return null;
		}
	}
}
