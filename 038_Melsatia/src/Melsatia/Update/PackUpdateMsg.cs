/*
 * Carries the outcome of one pack update as a PACK_UPDATE message and flattens it into a delimited
 * text record. Only the full constructor sets the pack fields, the package list and Key; the
 * shorter ones set just the type, the description and, in one case, the originator. ToString walks
 * the package list, so it needs an instance built with the full constructor. Equals compares
 * references only.
 */
using System.Collections;
using SylaRio;

namespace Melsatia.Update
{
	[System.Serializable]

	public class PackUpdateMsg : IMessage
	{
		private MessageType id;
		private string description;
		private string originator;
		private string info;
		private string packId;
		private string timetaken;
		private string timestamp;
		private bool success;
		private string message;
		private long totalbytes;
		private ArrayList packages;
		private bool packAdded;
		private string key;

		public PackUpdateMsg()
		{
			id =  MessageType.PACK_UPDATE;
			description = "Pack Update";
		}

		public PackUpdateMsg(string originator)
		{
			id =  MessageType.PACK_UPDATE;
			description = "Pack Update";
			this.originator = originator;
		}

		public PackUpdateMsg(string packId, string time, string timestamp,
			bool success, string message, long totalbytes, ArrayList packages, bool packAdded)
		{
			id =  MessageType.PACK_UPDATE;
			description = "Pack Update";
			this.packId=packId;
			timetaken = time;
			this.timestamp = timestamp;
			this.success = success;
			this.message = message;
			this.totalbytes=totalbytes;
			this.packages=packages;
			this.packAdded=packAdded;
			// Key joins description, pack ID and timestamp without separators, e.g. pack "12" and
			// timestamp "t" give "Pack Update12t".
			key = description+packId+timestamp;
		}


		public void Insert(object obj)
		{
		}

		public override bool Equals(object obj)
		{
			// Reference equality, consistent with the inherited GetHashCode.
			return ReferenceEquals(this, obj);
		}

		/// <summary>
		/// Records use '#', packages '*', package fields '@';
		/// success writes "1" then an empty field, failure writes "0" then the message.
		/// </summary>
		public override string ToString()
		{
			char recSep ='#';
			char packSep='*';
			char subSep='@';

            // Header trace for pack "5", timestamp "t", success true:
            // "SubscriptionUpdate#Client#5#t#1##"; failure with message "m" gives "...#t#0#m#".
            string str2 = "SubscriptionUpdate" + recSep + "Client" + recSep + packId + recSep + timestamp + recSep + (success ? "1" + recSep : "0" + recSep + message) + recSep;
			str2= str2 + totalbytes.ToString() + recSep + timetaken + recSep + (packAdded? "1": "0") +recSep;
			for(int i=0;i<packages.Count;i++)
			{
				PackageUpdateDetails pack=packages[i] as PackageUpdateDetails;
				// dataDownloaded holds endTime minus startTime, e.g. start 100 and end 250 give
				// 150.
				long dataDownloaded=(pack.endTime - pack.startTime);
				// Success writes "1@@" and failure "0@<message>@", so both keep the same field
				// count before download type and bytes read.
				str2= str2 + pack.number + subSep + dataDownloaded.ToString() + subSep
					+ pack.startTime + subSep + (pack.success ? "1"+subSep : "0"+subSep+pack.message) + subSep + 
					pack.downloadType+subSep+pack.bytesRead;
				// '*' goes only between packages, none after the last; an empty list leaves the
				// record ending in '#' after the pack-added flag.
				if(i<packages.Count -1)
					str2 = str2 + packSep;
			}
			return str2;
		}

		public MessageType Id
		{
			get { return id; }
			set { id = value; }
		}
 
		public string Description
		{
			get { return description; }
			set { description = value; }
		}
        
		public string Originator
		{
			get { return originator; }
			set { originator = value; }
		}

		public string Info
		{
			get { return info; }
			set { info = value; }
		}
        
		public string PackId
		{
			get {return packId;}
		}

		public string Time
		{
			get { return timetaken; }
		}
		
		public bool Success
		{
			get {return success;}
		}
        
		public string Message
		{
			get {return message;}
		}

		public long Totalbytes
		{
			get {return totalbytes;}
		}

		public string Key
		{
			get { return key; }
		}
	}
}
