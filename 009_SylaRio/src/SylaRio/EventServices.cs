/*
 * Defines three message states (start, stop and topic result) and the tracking service that
 * publishes them, plus a query-string parser. Each state supplies a Key and a Process method that
 * decides whether another state can be merged into it. Building a TopicResultMsgState also
 * publishes a separate query message through MiscTrackerEventService. That service is a lazily
 * created, lock-guarded singleton which registers its message type ids when it is constructed.
 * QueryString turns the part of a URL after '?' into name/value pairs, and TopicResultMsgState
 * uses it to read the search text.
 */
using System;
using System.Collections;

using SylaRio;
using Melsatia.Utilities;

namespace SylaRio
{
	//The Opening message for MelsatiaStart
	[System.Serializable]
	public class MelsatiaStartMsgState : IMessageState
	{
		private string time;
		private string osVersion;
		private string totalPhysicalMemory;

		public MelsatiaStartMsgState(string time, string osversion, string totalPhysicalMemory)
		{
			this.time = time;
			this.osVersion = osversion;
			this.totalPhysicalMemory = totalPhysicalMemory;
			this.time=time;
		}
				
		/// <summary>
		/// Joins the fields with Utils.controla in this order: "MelsatiaStart", "Device", time, OS
		/// version, physical memory.
		/// </summary>
		public override string ToString()
		{
			string msg = "MelsatiaStart" + Utils.controla + "Device" + Utils.controla + time +
				Utils.controla + osVersion + Utils.controla + totalPhysicalMemory;
			return msg;
		}


		#region IMessageState Members

		/// <summary>
		/// Every start message returns the same fixed key.
		/// </summary>
		public string Key
		{
			get
			{				
				return Utils.StartMessageKey;
			}
		}

		/// <summary>
		/// Accepts any other state without reading it, so nothing is merged.
		/// </summary>
		public bool Process(IMessageState msgState)
		{
			return true;
		}

		#endregion
	}
	
	[System.Serializable]
	public class MelsatiaStopMsgState : IMessageState
	{
   
		private string time;
		
		public MelsatiaStopMsgState(string time)
		{
			this.time = time;
		}

		public override string ToString()
		{
			string msg = "MelsatiaStop" + Utils.controla + "Device" + Utils.controla + time;
			return msg;
		}
		#region IMessageState Members

		public string Key
		{
			get
			{
				return Utils.StopMessageKey;
			}
		}

		public bool Process(IMessageState msgState)
		{
			return true;
		}

		#endregion
	}
}

namespace SylaRio
{
	[System.Serializable]
	public class TopicResultMsgState : IMessageState
	{
		/**
		 * Data fields for all types of messages supported
		 * Some unused fields atm.
		 **/
		private string subId;
		private string topic;
		/// <summary>
		/// Held as a list so that states merged by Process can collect several timestamps. The
		/// constructor adds exactly one.
		/// </summary>
		private ArrayList time;
		private string subTopic;
		private string query;
		private string hits;
		private string packName;
		private string flt;
		private string slt;
		/// <summary>
		/// Built from the constructor arguments as they were passed. For subId "7", topic "A" and
		/// subTopic "B" it is "Topic7AB". When topic equals subTopic it is "Topic7A".
		/// </summary>
		private string key;

		public TopicResultMsgState(string time, string subId, string packName,string subTopic, string hits, string flt, string slt, string topic, string query)
		{
			this.subId = UrlUtility.DoubleDecode(subId).Trim();
			this.time = new ArrayList();
			this.time.Add(time);

			if(topic!=null)
				this.topic = topic.Trim();

            if (packName != null)
                this.packName = packName.Trim();

			if(flt!=null)
				this.flt = flt.Trim();

			if(slt!=null)
				this.slt = slt.Trim();

			this.subTopic = subTopic;
			if(subTopic!=null)
				subTopic = subTopic.Trim();

			this.hits = hits;
			// Only the txtSearch parameter is kept. For "page?txtSearch=x&y=1" the stored query is
			// "x".
			QueryString qs = QueryString.Create(query);
			this.query = qs["txtSearch"];

			if(topic != subTopic)
				this.key = "Topic" + subId + topic + subTopic;
			else
				this.key = "Topic" + subId + topic;

			// Runs on every construction, so one query message is sent per instance even if that
			// instance is later merged into another.
			MessageImpl tm = new MessageImpl("Melsatia.MiscTrackerEvent", Convert.ToInt32(MiscMessageType.QueryMsg));
			tm.Description = "Tracking topic search query message";
			tm.State = new QueryMsgState(this.time[0] as string, Querytype.Topic, flt, slt, subId, query, hits);
			MiscTrackerEventService.Instance.Send(tm);
		}

		public override string ToString()
		{
			// The subTopic is appended after Utils.controlb only when it differs from the topic.
			// All times then follow in the order they were added, separated by Utils.controlb.
			string msg = "TopicClicked" + Utils.controla + "Device" + Utils.controla + this.subId + Utils.controla + topic;
			if(this.topic != subTopic)
				msg = msg + Utils.controlb + subTopic + Utils.controla;
            else
                msg = msg + Utils.controla;						
			for(int i=0; i<time.Count; i++)
			{
				msg = msg + time[i] as string;
				if(i<time.Count-1)
					msg = msg + Utils.controlb;
			}
			return msg;
		}
		#region IMessageState Members

		public string Key
		{
			get
			{
				return key;
			}
		}

		/// <summary>
		/// A TopicResultMsgState argument has its times appended to this one and returns true. Any
		/// other argument returns false and leaves this state unchanged.
		/// </summary>
		public bool Process(IMessageState msgState)
		{
			bool shouldSend=false;

			TopicResultMsgState ms = msgState as TopicResultMsgState;			
			if(ms!=null)
			{			
				time.AddRange(ms.time);
				shouldSend=true;
			}
			return shouldSend;
		}
		#endregion
	}
}

namespace SylaRio
{
	public class MiscTrackerEventService : MessageServiceImpl
	{
		/// <summary>
		/// The lock on obj makes concurrent first calls see a single instance.
		/// </summary>
		public static MiscTrackerEventService Instance
		{
			get
			{
				lock(obj)
				{
					if(eventTracker == null)
						eventTracker = new MiscTrackerEventService();
				}

				return eventTracker;
			}
		}

		/// <summary>
		/// Publishes on "Melsatia.MiscTrackerEvent", the same channel name that TopicResultMsgState
		/// gives its query message.
		/// </summary>
		protected MiscTrackerEventService() : base("Melsatia.MiscTrackerEvent", MessageServiceType.Publisher)
		{
			Initialize();
		}

		/// <summary>
		/// Registers twelve message type ids under both the All and Tracking categories.
		/// msgArrayList is a copy of mtarrayList, so both mappings receive the same ids.
		/// </summary>
		protected void Initialize()
		{
			try
			{
				ArrayList msgArrayList = new ArrayList();
				ArrayList mtarrayList = new ArrayList();

				mtarrayList.Add(Convert.ToInt32(MiscMessageType.EditorPickMsg));
				mtarrayList.Add(Convert.ToInt32(MiscMessageType.PageMsg));
				mtarrayList.Add(Convert.ToInt32(MiscMessageType.QueryMsg));
				mtarrayList.Add(Convert.ToInt32(MiscMessageType.RewriteMsg));
				mtarrayList.Add(Convert.ToInt32(MiscMessageType.TopicMsg));
				mtarrayList.Add(Convert.ToInt32(MiscMessageType.TopicResultMsg));
				mtarrayList.Add(Convert.ToInt32(MiscMessageType.MelsatiaStartMsg));
				mtarrayList.Add(Convert.ToInt32(MiscMessageType.MelsatiaStopMsg));
				mtarrayList.Add(Convert.ToInt32(MiscMessageType.TabClickedMsg));
				mtarrayList.Add(Convert.ToInt32(MiscMessageType.UpdateSettingsMsg));
				mtarrayList.Add(Convert.ToInt32(MiscMessageType.DeviceStatusMsg));
				mtarrayList.Add(Convert.ToInt32(MiscMessageType.SubsDeleteMsg));

				msgArrayList.AddRange(mtarrayList);
				// ToArray(typeof(int)) returns an Array whose runtime type is int[], so the cast
				// succeeds because every element is an int.
				AddMessageMapping(MessageCategory.All, (int[])msgArrayList.ToArray(typeof(int)));
				AddMessageMapping(MessageCategory.Tracking, (int[])mtarrayList.ToArray(typeof(int)));
			}
			catch (Exception)
			{
			}
		}
		private static MiscTrackerEventService eventTracker = null;
		private static object obj = new object();
	}
}

namespace Melsatia.Utilities
{
	public class QueryString : System.Collections.Specialized.NameValueCollection
	{
		private QueryString(string queryString)
		{
			_queryString = queryString;

			ParseVars();
		}

		public static QueryString Create(string queryString)
		{
			return new QueryString(queryString);
		}

		public static QueryString Create()
		{
			return new QueryString(string.Empty);
		}

		public string OriginalQueryString
		{
			get
			{
				return _queryString;
			}
		}

		/// <summary>
		/// Uses only the text after the first '?' when one is present, otherwise the whole string.
		/// Each '&amp;' piece must split into exactly two parts on '=', so "x=1&amp;y&amp;z=2=3"
		/// yields only x=1. A repeated name keeps its last value, and values are not URL-decoded.
		/// </summary>
		private void ParseVars()
		{
			
			string[] varSet;
			
			varSet = _queryString.Split('?');
			if (varSet.Length >= 2)
				varSet = varSet[1].Split('&');
			else
				varSet = _queryString.Split('&');
			for (int i = 0; i < varSet.Length; i++)
			{
				string[] keyPair = varSet[i].Split('=');

				if (keyPair.Length == 2)
					this[keyPair[0]] = keyPair[1];
			}

		}


		// VARIABLES
		private string _queryString = null;

	}
}
