using System;
using System.IO;

using DeviceManager;
using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.SystemInfo;
using Melsatia.Utilities;
using Melsatia.XMLStore;
using SylaRio;
using Xunit;

namespace DeviceManager.Tests
{
	public class CardSyncTests : DeviceEnvironment
	{
		private static StorageCard CardIn(string folder)
		{
			foreach (IDevice device in RemoteDeviceManager.Instance.RepopulateRemoteObjects())
			{
				if (device is StorageCard && device.ID.StartsWith(folder))
					return (StorageCard)device;
			}
			return null;
		}

		// The card half of the device link: a card put in a slot becomes a StorageCard; a pack is synced to it through
		// the spooler (pages, merged index, Store.xml) while the status window hears about it; taken
		// out and put back, ReverseSync gives the desktop its store and subscriptions again; the
		// pack's removal deletes its files from the card.
		[Fact]
		public void APackIsSyncedToACardImportedBackWhenTheCardReturnsAndRemovedFromIt()
		{
			Subscription sub = AddPack(TempFolder(), "cardnews", "alpha harbour", "bravo lighthouse");
			string slot = Path.Combine(CardRoot, "card" + Guid.NewGuid().ToString("N").Substring(0, 6));
			Directory.CreateDirectory(slot);
			StorageCard card = null;
			Assert.True(WaitUntil(delegate { return (card = CardIn(slot)) != null; }));

			Assert.True(card.addSubscriptionToMobileStore(sub.Id, card.StoreID));
			string storeId = card.StoreID;
			int completed = CountStatus((int)PredefinedMessages.ActionCompleted);
			bool busy = false;
			Assert.True(SyncSpooler.Instance.Enqueue(sub.Id, storeId, true, false, ref busy));
			Assert.True(WaitUntil(delegate { return CountStatus((int)PredefinedMessages.ActionCompleted) > completed; }));

			Package[] onCard = card.getPackagesBySubscription(sub.Id);
			Assert.Equal(2, onCard.Length);
			foreach (Package p in StoreManager.Instance.GetPackages(sub.Id))
				Assert.True(File.Exists(Path.Combine(Path.Combine(Path.Combine(slot, DeviceConstants.MELSATIA_PAGE_FOLDER), p.Number), "page.html")));
			string mergedIndex = Path.Combine(slot, onCard[0].IndexPath);
			Assert.Equal(1, Search(mergedIndex, "harbour"));
			Assert.Equal(1, Search(mergedIndex, "lighthouse"));
			Assert.True(CountStatus((int)PredefinedMessages.ActionStarted) > 0);
			Assert.True(CountStatus((int)PredefinedMessages.ActionProgress) > 0);

			// Taken out of the slots (a folder beside the slot would be another card); the card is
			// gone once the slot watch has seen its folder go, so that it sees it return.
			bool removed = false;
			MediaRemovalEventHandler watch = delegate(object sender, MediaRemovalEventArgs e) { removed |= e.DriveID == slot + '\\'; };
			StorageMediaDetection.Instance.MediaRemoval += watch;
			string away = Path.Combine(TempFolder(), "card");
			Directory.Move(slot, away);
			Assert.True(WaitUntil(delegate { return removed && RemoteDeviceManager.Instance.getDevice(storeId) == null; }));
			StorageMediaDetection.Instance.MediaRemoval -= watch;
			Guid store = new Guid(storeId);
			MetaDataStore.Instance.UnsubscribeStore(store, sub.Id);
			Directory.Move(away, slot);
			Assert.True(WaitUntil(delegate
			{
				Subscription[] subs = StoreManager.Instance.GetSubscriptions(store);
				return StoreManager.Instance.GetStore(store) != null && subs != null && subs.Length == 1 && subs[0].Id == sub.Id;
			}));
			// ReverseSync queues the card's subscription again; it is up to date, so nothing is copied.
			Assert.True(WaitUntil(delegate { return CountStatus((int)PredefinedMessages.ActionCompleted) > completed + 1; }));

			card = CardIn(slot);
			int deleted = CountStatus((int)SyncMessageType.SYNC_DELETE_COMPLETED);
			// The completion is reported before the spooler lets go of the job, and a removal of the
			// running job is refused as busy.
			Assert.True(WaitUntil(delegate { busy = false; return SyncSpooler.Instance.Enqueue(sub.Id, storeId, false, false, ref busy) && !busy; }));
			Assert.True(WaitUntil(delegate { return CountStatus((int)SyncMessageType.SYNC_DELETE_COMPLETED) > deleted; }));
			Assert.Null(card.getSubscriptions(sub.Id));
			Assert.False(Directory.Exists(mergedIndex));
			Assert.Empty(Directory.GetDirectories(Path.Combine(slot, DeviceConstants.MELSATIA_PAGE_FOLDER)));
		}

		// The merged index of a pack holds the documents of all its packages.
		[Fact]
		public void TheMergedIndexOfAPackFindsThePagesOfEachPackage()
		{
			Subscription sub = AddPack(TempFolder(), "merged", "charlie orchard", "delta meadow");
			Assert.True(MergedIndexManager.Instance.startMerge(sub.Id));
			MergeIndexObject merged = MergedIndexManager.Instance.getIndex(sub.Id);
			Assert.True(merged.mergeDone.WaitOne(60000));
			Assert.True(merged.SuccessfullyCompleted);
			Assert.Equal(1, Search(merged.IndexPath, "orchard"));
			Assert.Equal(1, Search(merged.IndexPath, "meadow"));
		}
	}
}
