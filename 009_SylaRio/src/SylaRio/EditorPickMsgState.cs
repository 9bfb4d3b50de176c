/*
 * Message state for an editor-pick event, keyed as "EditorPick" plus the sub id, the same key
 * PageMsgState builds for editor-pick pages; ToString emits the label, the literal Device and the
 * sub id, each followed by Utils.controla.
 */
using System;
using System.Collections;
using Melsatia.Utilities;
using SylaRio;

namespace SylaRio
{
	/// <summary>
	/// Summary description for EditorPickMsgState.
	/// </summary>
	[System.Serializable]
	public class EditorPickMsgState : IMessageState
	{
		ArrayList		time;
		string			subId;
		string	key;

		public EditorPickMsgState(string time, string subId)
		{
			this.subId = subId;

			this.time = new ArrayList();
			this.time.Add(time);

			key = "EditorPick" + subId;
		}

		public override String ToString()
		{
			string info = "Device";

			info = "EditorPick" + Utils.controla + 
					info + Utils.controla + 
					subId + Utils.controla;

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
		/// Accepts any state, null included, without merging its times.
		/// </summary>
		public bool Process(IMessageState msgState)
		{
			return true;
		}

		#endregion
	}
}
