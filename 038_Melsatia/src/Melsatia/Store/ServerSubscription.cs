/*
 * Holds one subscription parsed from a channel-info "sub" element; its channel and subchannel
 * objects may be shared with other subscriptions.
 */
using System;
using System.Collections;

namespace Melsatia.Store
{
	/// <summary>
	/// Server Subscription based on a combination of channel, subchannel and topic parameters.
	/// </summary>
	public class ServerSubscription
	{
		public long ID;
		public string Description;
		public string ImageURL;             
		public long Size;
		public float RealSize;
		public DateTime LastUpdateTime;      
		public Channel SubscriptionChannel;	
		public SubChannel SubscriptionSubChannel; 
		public Topic SubscriptionTopic;
		
		
		protected ArrayList _packagetypes;
		/// <summary>
		/// Get returns a fresh array and set copies into a new list, so neither exposes the stored
		/// list.
		/// </summary>
		public Packagetype[] PackageTypes
		{
			get { return (Packagetype[])_packagetypes.ToArray(typeof(Packagetype)); }
			set { _packagetypes=new ArrayList(value);}
		}

		public ServerSubscription()
		{
			_packagetypes=new ArrayList();
		}
	}
}
