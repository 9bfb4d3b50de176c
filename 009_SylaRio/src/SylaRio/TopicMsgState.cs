/*
 * State for a click on a pack or on a topic within it. The sub id and topic are trimmed, and the
 * key is "Pack" plus the sub id when there is no topic, else "Topic" plus the sub id and the
 * topic. Process appends another TopicMsgState's times, and ToString writes PackClicked or
 * TopicClicked with the times joined by Utils.controlb.
 */
using System;
using System.Collections;
using Melsatia.Utilities;
using SylaRio;

namespace SylaRio
{
	/// <summary>
	/// The state of a Topic Request
	/// </summary>
	[System.Serializable]
	public class TopicMsgState : IMessageState
	{
		string subId;
		string packName;
		ArrayList time;
		string topic = null;

		string key;

		string parenttopic=null;

		public TopicMsgState(string time, string subId, string packName, string topic,string parenttopic)
		{
			this.subId = UrlUtility.DoubleDecode(subId).Trim();
			
			if(topic != null)
				this.topic = topic.Trim();

			this.packName = packName;

			this.time = new ArrayList();
			this.time.Add(time);

			this.parenttopic=parenttopic;
			if (this.parenttopic!=null)
				this.parenttopic=this.parenttopic.Trim();

			MakeKey();
		}

		private void MakeKey()
		{
			// A topic of only spaces is empty after trimming, so it counts as a pack click; the
			// parent topic plays no part in the key.
			if(topic == null || topic == String.Empty)
				key = "Pack" + subId;
			else
				key = "Topic" + subId + topic;
		}

		public override string ToString()
		{
			string info = "Device";

			if(topic == null || topic == string.Empty)
			{
				info = "PackClicked" + Utils.controla + 
					info + Utils.controla + 
					subId + Utils.controla;

				for(int i = 0; i < this.time.Count; i++)
				{
					info += time[i] as String;
					if(i < time.Count - 1)
						info += Utils.controlb;
				}
			}
			else
			{
				// When a parent topic is set, neither branch runs and the result is just Device.
				if (this.parenttopic==null)
				{
					info = "TopicClicked" + Utils.controla + 
						info + Utils.controla + 
						subId + Utils.controla + 
						topic + Utils.controla;

					for(int i = 0; i < this.time.Count; i++)
					{
						info += time[i] as String;
						if(i < time.Count - 1)
							info += Utils.controlb;
					}
				}
			}

			return info;
		}

		#region IMessageState Members

		public string Key
		{
			get
			{
				return key;
			}
		}

		public bool Process(IMessageState msgState)
		{
			bool returnValue = false;

			TopicMsgState state = msgState as TopicMsgState;

			if(state != null)
			{
				time.AddRange(state.time);
				returnValue = true;
			}

			return returnValue;
		}

		#endregion
	}
}
