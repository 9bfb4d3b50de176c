using System;


namespace SylaRio
{
	#region Messages
	#region Interfaces
	/// <summary>
	/// Resembles a notifyiable message
	/// </summary>
	public interface IMessage
	{
		/// <summary>
		/// Unique messageid
		/// </summary>
		string OriginatorId{get;set;}
		/// <summary>
		/// Description of the message id
		/// </summary>
		int MessageId{get;set;}
		/// <summary>
		/// Key identifying the message
		/// </summary>
		string Key{get;}
		/// <summary>
		/// Message description
		/// </summary>
		string Description{get;set;}
		/// <summary>
		/// Associated action
		/// </summary>
		IMessageState State{get;set;}
		/// <summary>
		/// Process an incoming message
		/// </summary>
		/// <param name="msg"></param>
		/// <returns></returns>
		bool Process(IMessage msg);
	}

	/// <summary>
	/// State attached to a message through IMessage.State.
	/// </summary>
	public interface IMessageState
	{
		/// <summary>
		/// name of the write behind process
		/// </summary>
		string Key{get;}
		/// <summary>
		/// Write Behind
		/// </summary>
		/// <returns></returns>
		bool Process(IMessageState msgState);
	}

	/// <summary>
	/// Context in which Subscribers are notified with messages
	/// </summary>
	public interface IMessageController
	{
		/// <summary>
		/// Provides means
		/// for a publish source to register with feed
		/// Note: Could be called by a notifier
		/// </summary>
		bool Register(IMessageService service);

		/// <summary>
		/// Provides means
		/// for a publish source to uregister with feed
		/// Note: Could be called by a notifier
		/// </summary>
		bool Unregister(IMessageService service);

		/// <summary>
		/// Unregister
		/// </summary>
		/// <param name="serviceId"></param>
		/// <returns></returns>
		bool Unregister(string serviceId);

		/// <summary>
		/// Retrieve the message service controller
		/// </summary>
		/// <param name="messageServiceId"></param>
		/// <returns></returns>
		IMessageService GetMessageService(string messageServiceId);

		/// <summary>
		/// Subscribes for a particular message
		/// </summary>
		/// <param name="subscriber"></param>
		/// <param name="messageId"></param>
		/// <returns></returns>
		bool Subscribe(IMessageService subscriber, int messageId);

		/// <summary>
		/// Subscribe for messages
		/// From the given publish source, subscribe for messages id
		/// </summary>
		/// <param name="subscriber"></param>
		/// <param name="publisher"></param>
		/// <param name="messageIds"></param>
		/// <returns></returns>
		bool Subscribe(IMessageService subscriber, IMessageService publisher, int messageId);
		
		/// <summary>
		/// Subscribe for messages
		/// From the given publish source, subscribe for messages id
		/// </summary>
		/// <param name="subscriber"></param>
		/// <param name="publisher"></param>
		/// <param name="messageIds"></param>
		/// <returns></returns>
		bool Subscribe(IMessageService subscriber, IMessageService publisher, int[] messageIds);

		/// <summary>
		/// Subscribe for messages
		/// From the given publish source, subscribe for messages id
		/// </summary>
		/// <param name="subscriber"></param>
		/// <param name="publisher"></param>
		/// <param name="messageIds"></param>
		/// <returns></returns>
		bool Subscribe(IMessageService subscriber, IMessageService publisher, MessageCategory categoryId);

		/// <summary>
		/// Send Message to all interested and available listeners
		/// </summary>
		/// <param name="source"></param>
		/// <param name="message"></param>
		/// <returns></returns>
		bool Send(IMessageService source, IMessage message);
	}

	/// <summary>
	/// Provides means of Publish notification feed
	/// </summary>
	public interface IMessagePublisher
	{
		/// <summary>
		/// Send Message to all interested and available listeners
		/// </summary>
		/// <param name="source"></param>
		/// <param name="message"></param>
		/// <returns></returns>
		bool Send(IMessage message);
	}



	/// <summary>
	/// Base interface for subscriber
	/// </summary>
	public interface IMessageSubscriber
	{
		/// <summary>
		/// Receive information notification
		/// </summary>
		/// <param name="source"></param>
		/// <param name="message"></param>
		/// <returns></returns>
		bool Receive(IMessage message);
	}

	/// <summary>
	/// Service class
	/// </summary>
	public interface IMessageService : IMessagePublisher, IMessageSubscriber
	{
		/// <summary>
		/// Identify a given publisher
		/// </summary>
		string ServiceId
		{
			get;
		}

		/// <summary>
		/// MessageRemotingServiceType is publisher or subscriber
		/// </summary>
		MessageServiceType ServiceType
		{
			get;
		}

		/// <summary>
		/// Provides means of retrieving exported message Id from publisher
		/// </summary>
		/// <param name="a_categoryId"></param>
		/// <returns></returns>
		int[] GetExportedMessageIds(MessageCategory categoryId);
	}

	#endregion Interfaces

	/// <summary>
	/// Values start at 1024, above the PredefinedMessages range of 0 to 6, so the two sets of ids
	/// do not overlap.
	/// </summary>
	public enum MiscMessageType
	{
		QueryMsg = 1024,
		RewriteMsg = 1025, 
		PageMsg = 1026,
		EditorPickMsg = 1027,
		TopicMsg = 1028, 
		TopicResultMsg = 1029,
		TabClickedMsg = 1030,
		MelsatiaStartMsg = 1031,
		MelsatiaStopMsg = 1032,
		UpdateSettingsMsg = 1033,
		DeviceStatusMsg = 1034,
		SubsDeleteMsg = 1035,
		AddSubscriptionMsg = 1036,
		Automatic_Backup_Done = 1037
	}

	/// <summary>
	/// Querytype
	/// </summary>
	public enum Querytype {
		All=0,
		Site=1,
		Web=2,
		Topic=3
	}

	/// <summary>
	/// Tabtype
	/// </summary>
	public enum Tabtype 
	{
		Search=0,
		Content=1,
		Preferences=2, 
		Help=3
	};

	/// <summary>
	/// Values are implicit, 0 for Site and 1 for Pack, so reordering changes them.
	/// </summary>
	public enum SubsType {
		Site,
		Pack
	}

	/// <summary>
	/// Provides a categorized message id group
	/// </summary>
	public enum MessageCategory
	{
		All = 0,
		Action = 1,
		Tracking = 2,
		Status=3,
		Common = 4,
		Notification = 5,
		Synchronization = 6,
		Send = 7,
		Receive = 8,
		ERROR = 9
	}
	#endregion Messages
}
