/*
 * Writes timestamped lines to four per-store log files (debug, page, error and location), kept in
 * a static table of Loggable entries keyed by IStore. AddStore opens the day's files under a
 * store's profile path, Release and CloseLog close them, and Refresh rebuilds the table from
 * DeviceStoreManager's current stores. ClearLogs closes everything, deletes the text files and
 * reopens them. All writes and table changes happen while one process-wide Mutex is held; a Mutex
 * can be reacquired by the thread that owns it, so Refresh and ClearLogs can call the other
 * locking methods while holding it.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using Melsatia.Store;


namespace Melsatia.WebServer.Logger
{
	public class EventLogger
	{
		private static char controla = '\u0001';
		private static Mutex _logMutex = new Mutex();

		protected static Hashtable _loggables = new Hashtable();

		/// <summary>
		/// Shared by all writers; holds DateTime.Now.Ticks as decimal digits, which begin every
		/// line written.
		/// </summary>
		private static string strLogTime;
		protected static IStore[] activeStores;
		public EventLogger()
		{
		}


		public static void AddStore(IStore store)
		{
			if(_logMutex == null)
				_logMutex = new Mutex();

			// Day, month and four-digit year with no separators, so each day gets a new set of
			// files and a restart on the same day appends to the existing ones.
			string date_str = System.DateTime.Now.ToString("ddMMyyyy");

            _logMutex.WaitOne();

            // The entry exists before any file opens, so each stream is stored as soon as it is
            // created and the catch can close whichever ones succeeded.
            _loggables[store] = new Loggable();
			try 
			{
                DirectoryInfo di = new DirectoryInfo(store.ProfilePath);
                if(!di.Exists)
                    di.Create();

                string url_file_dir = store.ProfilePath;
				
				// Each file opens in append mode with FileShare.Read, so other readers can open it
				// while it is held for writing.
				string strFileName = url_file_dir + "\\debug_" + date_str + ".txt";
				((Loggable) _loggables[store]).objDebugLogFile = System.IO.File.Open(strFileName, FileMode.Append,FileAccess.Write, FileShare.Read);

				strFileName = url_file_dir + "\\pages_" + date_str + ".txt";
				((Loggable) _loggables[store]).objPageLogFile = System.IO.File.Open(strFileName,FileMode.Append,FileAccess.Write, FileShare.Read);
				
				strFileName = url_file_dir + "\\error_" + date_str + ".txt";
				((Loggable) _loggables[store]).objErrorLogFile = System.IO.File.Open(strFileName,FileMode.Append,FileAccess.Write, FileShare.Read);
			
				strFileName = url_file_dir + "\\location_" + date_str + ".txt";
				((Loggable) _loggables[store]).objLocationLogFile = System.IO.File.Open(strFileName,FileMode.Append,FileAccess.Write, FileShare.Read);
			}

			catch(System.Exception ex)
			{
				// If the directory or any file fails to open, the streams already opened are
				// closed and the store is dropped, leaving no partial entry.
				Loggable l = (Loggable) _loggables[store];
				if (l.objDebugLogFile != null)
				{
					l.objDebugLogFile.Close();
				}
				if (l.objErrorLogFile != null)
				{
					l.objErrorLogFile.Close();
				}
				if (l.objLocationLogFile != null)
				{
					l.objLocationLogFile.Close();
				}
				if (l.objPageLogFile != null)
				{
					l.objPageLogFile.Close();
				}
				_loggables.Remove(store);
			}


            _logMutex.ReleaseMutex();

		}
        

        // Switch off the logging
		public static void Release(IStore store)
		{
            _logMutex.WaitOne();
			// For a store not in the table this is null; the resulting exception is swallowed by
			// the try, and Remove below does nothing.
			Loggable loggable =  (Loggable) _loggables[store];
            try
            {
                if (loggable.objDebugLogFile != null)
                {
                    loggable.objDebugLogFile.Close();
                }
                if (loggable.objErrorLogFile != null)
                {
                    loggable.objErrorLogFile.Close();
                }
                if (loggable.objLocationLogFile != null)
                {
                    loggable.objLocationLogFile.Close();
                }
                if (loggable.objPageLogFile != null)
                {
                    loggable.objPageLogFile.Close();
                }
            }
            catch (System.Exception ex)
            {
            }

			_loggables.Remove(store);
            _logMutex.ReleaseMutex();
		}

		public static void Refresh()
        {
             _logMutex.WaitOne();

            // Keys are copied first because Release removes entries, and a Hashtable cannot be
            // enumerated while it is being changed.
            ArrayList stores = new ArrayList( _loggables.Keys);
            if(stores != null && stores.Count > 0)
            {
                for(int c = 0;c < stores.Count;c++)
                   Release((IStore) stores[c]);
            }

			activeStores = null;
			// Once all old files are closed, the store list is rebuilt and each store gets freshly
			// opened files, so a change of day takes effect here.
			DeviceStoreManager.Instance.Refresh();
			activeStores = DeviceStoreManager.Instance.Stores;

			if(activeStores == null)
			{
				_logMutex.ReleaseMutex();
				return;
			}

			for(int c = 0; c < activeStores.Length; c++) 
				AddStore(activeStores[c]);
            
            _logMutex.ReleaseMutex();
        }
        
        
		public static bool ClearLogs()
		{
			bool bResponce = true;

            _logMutex.WaitOne();
			try
			{
				// Closes every file before deleting, since the open streams would block deletion.
				CloseLog();  					
				
				activeStores = null;
				DeviceStoreManager.Instance.Refresh();
				activeStores = DeviceStoreManager.Instance.Stores;

				if(activeStores != null)
				{
					for(int c = 0; c < activeStores.Length; c++) 
					{
						DirectoryInfo d = new DirectoryInfo(activeStores[c].ProfilePath);
                    
						if(d.Exists)
						{
							// Matches every .txt file in the profile directory, not only the four
							// log names.
							string strFilter = "*.txt";
			
							FileInfo[] temp = d.GetFiles(strFilter);
							if(temp != null)
							{
								for(int z = temp.Length  - 1; z >= 0; z--)
								{
									try
									{
										temp[z].Delete();
									}
									catch(System.Exception e)
									{
									}
								}
							}
						}
					}
					// Reopens today's log files; when no stores are found, nothing is reopened and
					// the table stays empty after CloseLog.
					Refresh();
				}

			}
            catch(System.Exception e)
            {
				// Only an exception that escapes the steps above yields false.
				bResponce = false;
			}
			finally
			{
                _logMutex.ReleaseMutex();
			}

			return bResponce;
		}


		/// <summary>
		/// writes a log message to current log file
		/// </summary>
		/// <param name="strMessage">log message</param>
		public static void DebugLog(string strMessage)
		{
			if(_loggables == null)
				return;
			
			strLogTime = System.DateTime.Now.Ticks.ToString();
			
			_logMutex.WaitOne();
			try
			{
				
				foreach(Loggable lg in _loggables.Values)
				{
                    FileStream objLogFile = lg.objDebugLogFile;
                    if (objLogFile != null)
                    {
                        try
                        {
                            // UTF8Encoding(true) only affects GetPreamble, so GetBytes adds no
                            // byte order mark to each line; the time and message are joined with
                            // no separator.
                            byte[] buffer = new UTF8Encoding(true).GetBytes(strLogTime + strMessage + "\r\n");
							objLogFile.Write(buffer, 0 /* byte array offset */, buffer.Length);
							// Flushed after each line so entries reach the file without waiting
							// for Close.
							objLogFile.Flush();
                        }
                        catch (System.Exception ex)
                        {
                        }
                    }
				}
			}
			catch(System.Exception exp)
			{
			}
			_logMutex.ReleaseMutex();
		}

		public static void PageLog(string strURL, string strReferer)
		{
			if(_loggables == null)
				return;
			strLogTime = System.DateTime.Now.Ticks.ToString();

			_logMutex.WaitOne();

			foreach(Loggable lg in _loggables.Values)
			{
				FileStream objLogFile = lg.objPageLogFile;
				if (objLogFile != null)
				{
					try
					{
						byte[] buffer = new UTF8Encoding(true).GetBytes(strLogTime + controla + strURL + controla + strReferer + "\r\n");
						objLogFile.Write(buffer, 0 /* byte array offset */, buffer.Length);
						objLogFile.Flush();
					}
					catch (System.Exception ex)
					{
					}
				}
			}

			_logMutex.ReleaseMutex();
		}

		/// <summary>
		/// Same as the two-argument overload, with the hit count appended as a fourth field.
		/// </summary>
		public static void PageLog(string strURL, string strReferer, int hits)
		{
			if(_loggables == null)
				return;
			strLogTime = System.DateTime.Now.Ticks.ToString();

			_logMutex.WaitOne();

			foreach(Loggable lg in _loggables.Values)
			{
				FileStream objLogFile = lg.objPageLogFile;
				if (objLogFile != null)
				{
					try
					{
						byte[] buffer = new UTF8Encoding(true).GetBytes(strLogTime + controla + strURL + controla + strReferer + controla + hits.ToString() + "\r\n");
						objLogFile.Write(buffer, 0 /* byte array offset */, buffer.Length);
						objLogFile.Flush();
					}
					catch (System.Exception ex)
					{
					}
				}
			}

			_logMutex.ReleaseMutex();
		}


		/// <summary>
		/// writes a log message to current log file
		/// </summary>
		/// <param name="strMessage">log message</param>
		public static void ErrorLog(string strMessage)
		{
			// Also returns when no store is registered, before reading the clock or locking.
			if(_loggables == null || _loggables.Count == 0)
				return;
			strLogTime = System.DateTime.Now.Ticks.ToString();

			_logMutex.WaitOne();
			try
			{
				foreach(Loggable lg in _loggables.Values)
				{
					if(lg != null)
					{
						FileStream objLogFile = lg.objErrorLogFile;
						if (objLogFile != null)
						{
							try
							{
								byte[] buffer = new UTF8Encoding(true).GetBytes(strLogTime + strMessage + "\r\n");
								objLogFile.Write(buffer, 0 /* byte array offset */, buffer.Length);
								objLogFile.Flush();
							}
							catch (System.Exception ex)
							{
							}
						}
					}
				}
			}
			catch(System.Exception exp)
			{
			}
			_logMutex.ReleaseMutex();
		}

		public static void LocationLog(float latitude, float longitude, string city)
		{
			if(_loggables == null)
				return;

			strLogTime = System.DateTime.Now.Ticks.ToString();
			_logMutex.WaitOne();
			try
			{
				foreach(Loggable lg in _loggables.Values)
				{
					FileStream objLogFile = lg.objLocationLogFile ;
					if (objLogFile != null)
					{
						try
						{
                            // Initial capacity of 40 characters; the builder grows if the line is
                            // longer.
                            System.Text.StringBuilder sbTemp = new System.Text.StringBuilder(strLogTime,40);
             
                            sbTemp.Append(controla).Append(latitude.ToString()).Append(controla).Append(longitude.ToString()).Append(controla).Append(city).Append("\r\n");
                            
                            byte[] buffer = new UTF8Encoding(true).GetBytes(sbTemp.ToString());

                            objLogFile.Write(buffer, 0 /* byte array offset */, buffer.Length);
							objLogFile.Flush();
						}
						catch (System.Exception ex)
						{
						}
					}
				}

			}
			catch (System.Exception exp)
			{
			}
			_logMutex.ReleaseMutex();
		}



		/// <summary>
		/// closes the current log file
		/// </summary>
		public static void CloseLog()
		{
			_logMutex.WaitOne();

			foreach(Loggable lg in _loggables.Values)
			{
				try
				{
					if (lg.objDebugLogFile != null)
					{
						lg.objDebugLogFile.Close();
					}
					if (lg.objErrorLogFile != null)
					{
						lg.objErrorLogFile.Close();
					}
					if (lg.objLocationLogFile != null)
					{
						lg.objLocationLogFile.Close();
					}
					if (lg.objPageLogFile != null)
					{
						lg.objPageLogFile.Close();
					}
				}
				catch (System.Exception ex)
				{
				}
			}
			// Once the table is cleared, every log call finds no entries and writes nothing until
			// AddStore or Refresh runs.
			_loggables.Clear();
			_logMutex.ReleaseMutex();
		}
	}

	/// <summary>
	/// Holds one store's four log streams, filled in by AddStore.
	/// </summary>
	public class Loggable
	{
		public FileStream objPageLogFile;
		public FileStream objErrorLogFile;
		public FileStream objDebugLogFile;
		public FileStream objLocationLogFile;
	}
}
