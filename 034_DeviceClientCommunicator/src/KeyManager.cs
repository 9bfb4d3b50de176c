/*
 * Holds shared keys per remote id as a lazily created singleton. On first access through Instance,
 * keys.txt is read if present as alternating lines of remote id and key. Entries loaded from the
 * file are marked dontStore so they are not written again. AddKey refuses duplicates, lookups use
 * exact string matches, and RemoveKey drops only temporary keys. The finalizer appends every entry
 * not marked dontStore to the same file.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace DeviceClientCommunicator
{
	/// <summary>
	/// Summary description for KeyManager.
	/// </summary>
	public class KeyManager
	{
		/// <summary>
		/// Both statics are assigned in the private constructor, so they are only usable after
		/// Instance has run once.
		/// </summary>
		private static ArrayList keyObjectList;
		private static string filename;
		private KeyManager()
		{
			filename = "keys.txt";
			keyObjectList = new ArrayList();
		}
		private static KeyManager self;
		public static KeyManager Instance
		{
			get 
			{
				if (self == null)
				{
					self = new KeyManager();
					if (File.Exists(filename))
					{
						StreamReader streamTest = new StreamReader(filename);
						String currentLine = streamTest.ReadLine();
						
						// Loading stops at end of file or at the first empty line.
						while (currentLine != null && currentLine.Length > 0)
						{
							KeyObject ko = new KeyObject();
							ko.remoteId = currentLine;
							ko.sharedKey = streamTest.ReadLine();
							ko.temporaryKey = false;
							ko.dontStore = true;
							keyObjectList.Add(ko);
							currentLine = streamTest.ReadLine();
						}
						streamTest.Close();
					}
				}
				return self;
			}
		}
				
		public bool AddKey(byte[] remoteId, string sharedKey, bool temporaryKey, bool dontStore)
		{
			// Byte ids are decoded as UTF-8, so both overloads address the same entries.
			return AddKey(Encoding.UTF8.GetString(remoteId,0,remoteId.Length), sharedKey, temporaryKey, dontStore);	
		}

		public bool AddKey(string remoteId, string sharedKey, bool temporaryKey, bool dontStore)
		{
			try 
			{
				KeyObject keyObject = GetObject(remoteId);
				// An existing entry for the id is never replaced; the call then returns false, as
				// it does on any exception.
				if (keyObject == null)
				{
					keyObject = new KeyObject();
					keyObject.remoteId = remoteId;
					keyObject.sharedKey = sharedKey;
					keyObject.temporaryKey = temporaryKey;
					keyObject.dontStore = dontStore;
					keyObjectList.Add(keyObject);
					return true;
				}
			}
			catch
			{

			}
			return false;
		}

		public string GetKey(byte[] remoteId)
		{
			return GetKey(Encoding.UTF8.GetString(remoteId,0,remoteId.Length));
		}

		public string GetKey(string remoteId)
		{
			KeyObject temp = GetObject(remoteId);
			if (temp != null)
				return temp.sharedKey;
			return null;
		}

		public KeyObject GetObject(string remoteId)
		{
			foreach (KeyObject ko in keyObjectList)
			{
				// Ordinal string equality; the first matching entry wins.
				if (ko.remoteId == remoteId)
					return ko;
			}
			return null;
		}

		~KeyManager()
		{
			// The writer opens in append mode, so entries from each run accumulate in the file.
			StreamWriter sw = new StreamWriter(filename, true);
			foreach (KeyObject ko in keyObjectList)
			{
				if (!ko.dontStore)
				{
					sw.WriteLine(ko.remoteId);
					sw.WriteLine(ko.sharedKey);
				}
			}
			sw.Close();
		}

		public void RemoveKey(string remoteId)
		{
			foreach (KeyObject ko in keyObjectList)
			{
				// Non-temporary entries are kept. Returning right after Remove ends the
				// enumeration before the modified list is iterated again.
				if (ko.remoteId == remoteId && ko.temporaryKey == true)
				{
					keyObjectList.Remove(ko);
					return;
				}
			}
		}
		
	}

	/// <summary>
	/// Summary description for KeyObject.
	/// </summary>
	public class KeyObject
	{
		public KeyObject()
		{
		}
		public string remoteId;
		public string sharedKey;
		public bool temporaryKey;
		public bool dontStore;
	}
}
