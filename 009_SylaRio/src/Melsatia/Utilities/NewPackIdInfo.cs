/*
 * Translates old pack ids to new ones, using a map read once from idmap.txt in the CalroNix
 * program folder. Instance creates the single object under a lock, and the constructor fills the
 * map before any lookup can run. GetNewPackId takes ids in three-field caret form or in colon
 * form.
 */
using System;
using System.IO;
using System.Collections;

namespace Melsatia.Utilities
{
	/// <summary>
	/// Summary description for NewPackIdInfo.
	/// </summary>
	public class NewPackIdInfo
	{
		private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger( typeof ( NewPackIdInfo));
		private static NewPackIdInfo _self;
		private static object _syncRoot = new object();

		private Hashtable packIdMap;

		public static NewPackIdInfo Instance
		{
			get
			{
				lock (_syncRoot)
				{
					if (_self == null)
					{
						_self = new NewPackIdInfo();
					}
				}

				return _self;
			}
		}

		private NewPackIdInfo()
		{
			packIdMap = new Hashtable();
			InitPackIdMap();
		}

		private void InitPackIdMap()
		{
			StreamReader reader = null;
			try
			{
				string path = Path.Combine(Utils.GetProgramFilesPathOnDevice(), Path.Combine(DeviceConstants.CALRONIX, "idmap.txt"));
				reader = new StreamReader(path);
				string line = reader.ReadLine();
				while (line != null)
				{
					line = line.Trim();
					if (line != string.Empty)
					{
						// Split with no arguments breaks at each whitespace character, so runs of
						// spaces give empty fields, and the loop takes the first non-empty one.
						// Example: "3:77  9001" maps "3:77" to "9001". A later line with the same
						// key overwrites the earlier one.
						string[] linefields = line.Split();
						string newId = null;
						for (int i = 1; linefields != null && i < linefields.Length && newId == null; i++)
						{
							if (linefields[i] != string.Empty)
							{
								newId = linefields[i];
							}
						}
						if (newId != null)
						{
							packIdMap[linefields[0]] = newId;
						}
					}
					line = reader.ReadLine();
				}
			}
			catch (Exception e)
			{
				// If the file is missing or unreadable, the map stays empty or partly filled, so
				// lookups fall back instead of failing.
				LOG.Error("Could not read idmap.txt.", e);			
			}
			finally
			{
				if (reader != null)
				{
					try
					{
						reader.Close();
					}
					catch
					{
					}
				}
			}
		}

		public string GetNewPackId(string oldId)
		{
			if (oldId == null || oldId.Trim() == string.Empty)
			{
				return string.Empty;
			}
			
			string result = oldId;
			int typeId = 0;
			string[] idFields = oldId.Split('^');
			if (idFields.Length == 3)
			{
				try
				{
					typeId = int.Parse(idFields[0]);
				}
				catch	{	}

				// "3^77^x" becomes "3:77" for the lookup; a non-numeric or zero first field
				// returns the id unchanged.
				if (typeId > 0)
				{
					string colonId = idFields[0] + ":" + idFields[1];

					if (packIdMap.Contains(colonId))
					{
						result = (string)packIdMap[colonId];
					}
					else
					{
						LOG.Error("Could not get new pack ID for: " + oldId + ". ColonId: " + colonId);
						result = colonId;
					}
				}
			}
			else if (oldId.IndexOf(":") >= 0)
			{
				if (packIdMap.Contains(oldId))
				{
					result = (string)packIdMap[oldId];
				}
				else
				{
					LOG.Error("Could not get new pack ID for: " + oldId);
				}
			}

			return result;
		}
	}
}
