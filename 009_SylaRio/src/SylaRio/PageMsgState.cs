/*
 * Parses a page request's query string into a page state, picks its kind and key from which
 * parameters are present, and lets Process merge repeat visits by appending their times. Building
 * an editor-pick state also sends an EditorPickMsgState through MiscTrackerEventService from
 * inside the constructor. ToString renders the url, rank, found flag and collected times in a
 * layout chosen by the kind.
 */
using System;
using System.Collections;
using Melsatia.Utilities;
using SylaRio;

namespace SylaRio
{
	/// <summary>
	/// The state of a Page Request
	/// </summary>
	[System.Serializable]
	public class PageMsgState : IMessageState
	{
		ArrayList time;
		string info;

		string subId;
		string flt;
		string slt;
		string rank;
		string url;
		string subName;
		string txtSearch;

		Pagetype type;

		bool found = false;

		string key;

		public PageMsgState(string time, string subId, string info)
		{
			this.info = info;

			this.time = new ArrayList();
			this.time.Add(time);

			if(subId != "0" && subId != "-1" && subId != null)
				subName = subId;
			else
				this.subId = subId;

			QueryString q = QueryString.Create(info);
			flt = q["flt"];
			slt = q["slt"];
			rank = q["rank"];
			// From here on, subId is the constructor parameter, now replaced by the decoded
			// searcherid; the field this.subId keeps only the value set above.
			subId = q["searcherid"];
			subId = UrlUtility.DoubleDecode(subId);
			txtSearch = q["txtSearch"];
			url = q["url"];

			// Search wins over topic and topic over editor pick; if none applies, key stays null
			// and type keeps its default SEARCH. The search and topic keys have the same form that
			// QueryMsgState builds.
			if(txtSearch != null && txtSearch != String.Empty)
			{
				key = "QuerySearch" + txtSearch + subId;
				type = Pagetype.SEARCH;
			}
			else if(flt != null)
			{
				key = "QueryTopic" + subId + flt + slt;
				type = Pagetype.TOPIC;
			}
			else if(subId != null)
			{
				key = "EditorPick" + subId;
				type = Pagetype.EDITORPICK;

				MessageImpl message = new MessageImpl(ServiceIdInfo.TRACKER_MISCEVENT_SERVICE, Convert.ToInt32(MiscMessageType.EditorPickMsg));
				message.Description = "Editor pick message";
				message.State = new EditorPickMsgState(DateTime.UtcNow.Ticks.ToString(), subId);
				
				MiscTrackerEventService.Instance.Send(message);
			}
		}

		public bool Found
		{
			get
			{
				return this.found;
			}
			set
			{
				this.found = value;
			}
		}

		public override bool Equals(System.Object obj)
		{
			if(Object.ReferenceEquals(this, obj))
				return true;

			PageMsgState pms = obj as PageMsgState;

			// Two states are equal only when they have the same key and the same raw query string.
			if(pms != null && this.key == pms.key && this.info == pms.info)
				return true;

			return false;
		}

		public override string ToString()
		{
			string info = "Device";

			switch(type)
			{
				case Pagetype.SEARCH:
				case Pagetype.TOPIC:
					info = url + Utils.controlc + rank + Utils.controlc + (found ? "1" : "0") + Utils.controlc;

					for(int i = 0; i < this.time.Count; i++)
					{
						info += time[i] as String;
						if(i < time.Count - 1)
							info += Utils.controld;
					}

					info += Utils.controlb;
					break;
				case Pagetype.EDITORPICK:

					info = url + Utils.controld;

					for(int i = 0; i < this.time.Count; i++)
					{
						info += this.time[i] as String;
						if(i < time.Count - 1)
							info += Utils.controlc;
					}

					info += Utils.controlb;

					break;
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

		/// <summary>
		/// Appends the other state's times without comparing keys; anything that is not a
		/// PageMsgState is refused and nothing changes.
		/// </summary>
		public bool Process(IMessageState msgState)
		{
			bool returnValue = false;

			PageMsgState state = msgState as PageMsgState;

			if(state != null)
			{
				time.AddRange(state.time);
				returnValue = true;
			}

			return returnValue;
		}

		#endregion

		internal enum Pagetype
		{
			SEARCH,
			TOPIC,
			EDITORPICK
		}
	}
}
