using System;

using Melsatia.Data;
using Melsatia.Store;
using System.Data;

namespace Melsatia.XMLStore
{
	/// <summary>
	/// MetaChannel DataStore
	/// </summary>
	[System.Runtime.Remoting.Contexts.Synchronization]
	public class MetaChannelDataStore : ContextBoundObject
	{
		#region Singleton Pattern Block
		/// <summary>
		/// The static object to be used for singleton pattern
		/// </summary>
		private static object _syncRoot = new object();
		/// <summary>
		/// Singleton created under a lock. The Synchronization attribute on this ContextBoundObject
		/// makes the runtime serialize calls into it.
		/// </summary>
		private static MetaChannelDataStore _self = null;

		/// <summary>
		/// Constructor
		/// </summary>
		protected MetaChannelDataStore() {}		
        
		/// <summary>
		/// Returns the single data store instance
		/// - singleton pattern
		/// </summary>
		public static MetaChannelDataStore Instance 
		{
			get 
			{
				lock(_syncRoot) 
				{
					if (_self == null) 
					{
						_self = new MetaChannelDataStore();
					}
				}
				return _self;
			}
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Consumer process call this meta channel data store methods
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		protected SubChannel CreateChannel(DataRow node)
		{
			// The row needs ID, LANG and REGION columns, and ID must parse as a long. Unlike
			// ChannelDB, each call builds a new instance with no caching.
			SubChannel channel = new SubChannel();
			channel.Id = long.Parse(node["ID"].ToString());
			channel.Language = node["LANG"].ToString();
			channel.Region = node["REGION"].ToString();
			return channel;
		}
		#endregion
	}
}
