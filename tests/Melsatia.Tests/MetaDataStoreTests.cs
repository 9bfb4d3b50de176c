using System;
using System.IO;
using System.Text;

using Melsatia.Database;
using Melsatia.Settings;
using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.Users;
using Melsatia.XMLStore;
using Xunit;

namespace Melsatia.Tests
{
	public class MetaDataStoreTests : CoreEnvironment
	{
		private static MetaDataStore Reopen()
		{
			string db = Path.Combine(Path.Combine(Path.Combine(DataFolder, "Melsatia"), "Database"), "db.xml");
			return new MetaDataStore(new MelsatiaDB(db, "db.xsd", 0));
		}

		[Fact]
		public void WhatIsAddedIsReadBackFromDbXmlAndDeleteRemovesIt()
		{
			MetaDataStore mds = MetaDataStore.Instance;
			MelsatiaLocalStore store = new MelsatiaLocalStore();
			store.setStoreType(StoreType.Local);
			store.Id = Guid.NewGuid();
			store.Name = "C:";
			store.UserName = "reader";
			Assert.True(mds.AddStore(store));

			Subscription sub = new Subscription();
			sub.Id = "pack-news";
			sub.Name = "News";
			sub.Type = Subscription.SubscriptionType.Subscription;
			sub.SubscribedStore = new Guid[0];
			Assert.True(mds.AddSubscription(sub));
			Assert.True(mds.SubscribeStore(store.Id, sub.Id));

			Package pkg = new Package();
			pkg.Number = "news-0001";
			pkg.PackageSubscription = sub.Id;
			pkg.CreationTime = 42;
			Assert.True(mds.AddPackage(pkg));

			User user = new User();
			user.Name = "reader";
			user.Password = Encoding.UTF8.GetBytes("secret");
			user.RememberMeAsActiveUser = true;
			Assert.True(mds.AddUser(user));

			MelsatiaAppSettingArgs args = mds.GetMelsatiaAppSettings();
			args.ProxyHost = "proxy.example";
			args.ProxyPort = 3128;
			Assert.True(mds.SetMelsatiaAppSettings(args));

			MetaDataStore again = Reopen();
			Assert.Equal(store.Id, again.GetLocalStore().Id);
			Subscription[] subs = again.GetStoreSubscriptions(store.Id);
			Assert.Single(subs);
			Assert.Equal("News", subs[0].Name);
			Assert.Equal(42, again.GetPackages(sub.Id)[0].CreationTime);
			Assert.Equal("reader", again.GetTheUser().Name);
			Assert.Equal("secret", Encoding.UTF8.GetString(again.GetTheUser().Password));
			Assert.Equal(3128, again.GetMelsatiaAppSettings().ProxyPort);
			Assert.Equal("proxy.example", MelsatiaAppSettings.Instance.Args.ProxyHost);

			Assert.True(mds.DeletePackage(pkg.Number));
			Assert.True(mds.DeleteSubscription(sub.Id));
			Assert.True(mds.DeleteStore(store.Id));
			again = Reopen();
			Assert.Null(again.GetPackage(pkg.Number));
			Assert.Null(again.GetSubscription(sub.Id));
			Assert.Null(again.GetStore(store.Id));
		}
	}
}
