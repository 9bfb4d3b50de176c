/*
 * Exercises the message bus through a recording subscriber. A publisher registers for one tracking
 * message kind, one service subscribes to it and a bystander does not, and the test checks who
 * receives a sent message, with its originator and state. It also checks how unregistering and
 * registering again affect delivery. A second test sends the same tracked message through the
 * usage monitor's service and reads the client log written to a temporary folder.
 */
using System;
using System.Collections;
using System.IO;

using SylaRio;
using Xunit;

namespace Melsatia.Tests
{
	public class MessageBusTests : CoreEnvironment
	{
		/// <summary>
		/// Keeps every message it gets, in order of arrival, and returns true for each one.
		/// </summary>
		private class Recorder : IMessageSubscriber
		{
			public readonly ArrayList Received = new ArrayList();

			public bool Receive(IMessage message)
			{
				Received.Add(message);
				return true;
			}
		}

		[Fact]
		public void ASubscribedServiceReceivesThePublishedMessageWithItsStateAndAnOtherDoesNot()
		{
			MessageServiceImpl publisher = new MessageServiceImpl("Tests.Publisher", MessageServiceType.Publisher);
			// The publisher maps the Tracking category to the tab-clicked kind alone; the
			// subscription made below is by that category.
			publisher.AddMessageMapping(MessageCategory.Tracking, new int[] { (int)MiscMessageType.TabClickedMsg });
			Assert.True(publisher.RegisterService());
			Recorder subscribed = new Recorder();
			Recorder notSubscribed = new Recorder();
			MessageServiceImpl subscriber = new MessageServiceImpl("Tests.Subscriber", null, subscribed);
			MessageServiceImpl bystander = new MessageServiceImpl("Tests.Bystander", null, notSubscribed);
			// The bystander is registered but never subscribed, so its empty list shows that
			// delivery follows subscriptions and not registration.
			bystander.RegisterService();
			Assert.True(subscriber.RegisterService());
			Assert.True(MessageController.Instance.Subscribe(subscriber, publisher, MessageCategory.Tracking));

			MessageImpl message = new MessageImpl("anyone", (int)MiscMessageType.TabClickedMsg);
			message.State = new TabClickedMsgState("633", Tabtype.Help);
			Assert.True(publisher.Send(message));

			Assert.Single(subscribed.Received);
			IMessage got = (IMessage)subscribed.Received[0];
			// The originator "anyone" passed to the constructor comes back as the sending
			// service's name.
			Assert.Equal("Tests.Publisher", got.OriginatorId);
			Assert.Equal(Tabtype.Help, ((TabClickedMsgState)got.State).Tab);
			Assert.Empty(notSubscribed.Received);

			// Unregistered, the subscriber hears nothing; registered again, it hears what it subscribed to.
			Assert.True(subscriber.UnregisterService());
			Assert.True(publisher.Send(message));
			// Still one: the send while unregistered was not queued for later.
			Assert.Single(subscribed.Received);
			Assert.True(subscriber.RegisterService());
			Assert.True(publisher.Send(message));
			// Two, without a new Subscribe call, so the subscription made before unregistering was
			// kept.
			Assert.Equal(2, subscribed.Received.Count);
		}

		[Fact]
		public void UsageMonitorWritesAClientLogRecordForATrackedMessage()
		{
			MiscTrackerEventService.Instance.RegisterService();
			UsageMonitor.Instance.Initialize();
			string logs = TempFolder();
			UsageMonitor.Instance.SetLogFilePath(logs);

			MessageImpl message = new MessageImpl("anyone", (int)MiscMessageType.TabClickedMsg);
			message.State = new TabClickedMsgState("633", Tabtype.Help);
			MiscTrackerEventService.Instance.Send(message);
			UsageMonitor.Instance.SaveAllLogs();
			UsageMonitor.Instance.ProcessEarlierLogs();

			// Written to ClientLogWrite.txt, then moved aside as ClientLogRead.txt for the upload.
			string written = File.ReadAllText(Path.Combine(logs, "ClientLogRead.txt"));
			// The record holds TabClicked, Client, the tab and the id 633 given to the state,
			// joined by #.
			Assert.Contains("TabClicked#Client#Help#633", written);
		}
	}
}
