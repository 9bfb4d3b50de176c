using System;
using Melsatia.Subscriptions;
using Melsatia.XMLStore;

namespace Tests.Shared
{
	/// <summary>
	/// The subscription of an installed pack in the desktop's data store, as the device tests make
	/// it (compiled into each, not copied); the packages are each test's own.
	/// </summary>
	public static class TestPacks
	{
		public static Subscription AddSubscription(string id, string name, string folder)
		{
			Subscription sub = new Subscription();
			sub.Id = id;
			sub.Name = name;
			sub.Type = Subscription.SubscriptionType.Subscription;
			sub.SubscribedStore = new Guid[0];
			sub.DataPath = folder;
			sub.Categories = "5:News";
			sub.LastUpdatedTime = DateTime.Now;
			MetaDataStore.Instance.AddSubscription(sub);
			return sub;
		}
	}
}
