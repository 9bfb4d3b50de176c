/*
 * Maps WEB to an HttpPolicy and TORRENT to a TorrentPolicy for the given subscription id; any
 * other type throws an Exception.
 */
using System;
using Melsatia.Subscriptions;

namespace Melsatia.Update
{
	public class PolicyFactory
	{
		public static IDownloadPolicy GetDownloadPolicy(PolicyType enumPolicyType, string subId)
		{
			switch(enumPolicyType)
			{
				case PolicyType.WEB:
					return new HttpPolicy(subId);
				case PolicyType.TORRENT:
					return new TorrentPolicy(subId);
				default:
					throw new Exception("Policy Unavailable");
			}	
		}	
	}
}
