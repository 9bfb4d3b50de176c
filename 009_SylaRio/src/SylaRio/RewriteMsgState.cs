/*
 * State for a rewritten-link click: a chunkid parameter marks it a MySite click, otherwise it is
 * an internal clickthrough, and the key is that label plus the url. Process appends another
 * RewriteMsgState's times, and ToString writes the label, Device, the times joined by
 * Utils.controlb, the url and the found flag.
 */
using System;
using System.Collections;
using Melsatia.Utilities;
using SylaRio;

namespace SylaRio
{
	/// <summary>
	/// The state of a Rewrite Request
	/// </summary>
	[System.Serializable]
	public class RewriteMsgState : IMessageState
	{
		ArrayList time;

		string url;

		Pagetype type;
		bool found = false;

		string key;


		public RewriteMsgState(string time, string info)
		{
			this.time = new ArrayList();
			this.time.Add(time);

			QueryString q = QueryString.Create(info);
            string chunkid = q["chunkid"];
			url = q["url"];

			// Only the presence of chunkid counts: an empty value still selects MySite, and the id
			// itself is not kept.
			if(chunkid != null)
			{
				key = "MySite" + url ;
				type = Pagetype.MYSITE;
			}
			else
			{
				key = "InternalClickthrough" + url ;
				type = Pagetype.INTERNALCLICK;
			}
		}

		public override string ToString()
		{
			string info = "Device";

			if(type == Pagetype.MYSITE)
			{
				info = "MySiteClick" + Utils.controla + 
					info + Utils.controla;
			}
			else
			{
				info = "InternalClickThrough" + Utils.controla + 
				info + Utils.controla;
			}

			for(int i = 0; i < time.Count; i++)
			{
				info += time[i] as String;
				if(i < time.Count - 1)
					info += Utils.controlb;
			}

			// The found flag ends the text with no Utils.controla after it, unlike the other
			// fields.
			info = info + Utils.controla + 
			url + Utils.controla + (found ? "1" : "0");

			return info;
		}

		public bool Found
		{
			get
			{
				return found;
			}
			set
			{
				found = value;
			}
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

			RewriteMsgState state = msgState as RewriteMsgState;

			if(state != null)
			{
				time.AddRange(state.time);
				returnValue = true;
			}

			return returnValue;
		}

		#endregion

		enum Pagetype
		{
			MYSITE,
			INTERNALCLICK,
		}

	}
}
