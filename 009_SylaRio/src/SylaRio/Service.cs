/*
 * An in-process publish/subscribe bus. Services register under a ServiceId with the
 * MessageController singleton, declare which message ids they export in each category, and
 * subscribe to ids of other services; subscriptions are stored under the publisher id plus the
 * message id. Send stamps the message with the sender's id, looks up that key and calls Receive on
 * each subscriber in turn. Unregistering parks a service's subscriptions so that registering the
 * same id again restores them. The service table and the subscription tables have separate locks,
 * and no method here takes one while holding the other.
 */
using System;
using System.Collections;

namespace SylaRio
{
	public class ServiceIdInfo
	{
		#region Constants

		public const string SESSION_SERVICE = "Melsatia.SessionService";
		public const string SYNC_SERVICE = "Melsatia.Sync";
		public const string UPDATE_SERVICE = "Melsatia.UpdateManager";
		public const string PACK_UPDATE_SERVICE = "Melsatia.PackUpdateManager";
		public const string SITE_UPDATE_SERVICE = "Melsatia.SiteUpdateManager";
		public const string MYSITE_MANAGER_SERVICE = "Melsatia.MySiteManager";
		public const string TRACKER_MISCEVENT_SERVICE = "Melsatia.MiscTrackerEvent";
		public const string TRACKER_USAGE_SERVICE = "Melsatia.TrackingUsageMonitor";
		public const string STATUS_DISPLAY_SERVICE = "Melsatia.StatusWindow";
		public const string SUB_BUI_SERVICE = "Melsatia.SubBui";
        public const string TRAY_STATUS_SERVICE = "Melsatia.TrayStatus";
        public const string LANG_DOWNLOAD_SERVICE = "Melsatia.GetLanguageResource";

		#endregion
	}

	/// <summary>
	/// A message with an originator id, a numeric message id and an optional state that supplies
	/// its key, its text and how it merges.
	/// </summary>
	[System.Serializable]
	public class MessageImpl : IMessage
	{
		protected string _originatorId;
		protected int _messageId;
		protected string _description = String.Empty;
		protected IMessageState _state = null;
		protected bool _checkStateEquality = false;
		
		public MessageImpl(string originatorId, int messageId)
		{
			_originatorId = originatorId;
			_messageId = messageId;
		}

		public string OriginatorId
		{
			get
			{
				return _originatorId;
			}
			set
			{
				_originatorId = value;
			}
		}

		public int MessageId
		{
			get
			{
				return _messageId;
			}
			set
			{
				_messageId = value;
			}
		}

		/// <summary>
		/// The state's key wins when set; otherwise originator and id are concatenated, so
		/// "Melsatia.Sync" and 5 give "Melsatia.Sync5", the same form MessageController uses for
		/// subscription keys.
		/// </summary>
		public string Key
		{
			get
			{
				string key = string.Empty;
				
				if(_state != null && _state.Key != null)
					key = _state.Key;
				else
					key = _originatorId + _messageId.ToString();
				
				return key;
			}
		}

		public string Description
		{
			get
			{
				return _description;
			}
			set
			{
				_description = value;
			}
		}

		public IMessageState State
		{
			get
			{
				return _state;
			}
			set
			{
				_state = value;
			}
		}

		public bool CheckStateEquality
		{
			get
			{
				return _checkStateEquality;
			}
			set
			{
				_checkStateEquality = value;
			}
		}

		/// <summary>
		/// Merges msg's state into this one through the state's own Process. Returns false when
		/// this message has no state or msg is null; a null msg.State is passed on as is.
		/// </summary>
		public bool Process(IMessage msg)
		{
			bool returnValue = false;

			if(_state != null && msg != null)
				returnValue = _state.Process(msg.State);

			return returnValue;
		}

		/// <summary>
		/// States are compared only when this message has a state and CheckStateEquality is set;
		/// otherwise the originator, id and key decide.
		/// </summary>
		public override bool Equals(System.Object obj)
		{
			if(Object.ReferenceEquals(this, obj))
				return true;

			IMessage imsg = obj as IMessage;

			if( imsg == null ||
				_originatorId != imsg.OriginatorId ||
				_messageId != imsg.MessageId ||
				Key != imsg.Key)
				return false;

			if(_state != null && this._checkStateEquality)
				return _state.Equals(imsg.State);

			return true;
		}

		/// <summary>
		/// Uses only the id and the originator, both of which Equals requires to match, so equal
		/// messages hash alike. For example, id 5 gives 155 plus the originator's hash, wrapping on
		/// overflow.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				int h = _messageId;
				if(_originatorId != null)
					h = h * 31 + _originatorId.GetHashCode();
				return h;
			}
		}

		public override string ToString()
		{
			if(_state != null)
				return _state.ToString();

			return "INVALID_STATE:" + Key + ":" + _description;
		}
	}

	/// <summary>
	/// Base state whose key stays null unless a subclass sets _key, in which case MessageImpl.Key
	/// falls back to originator plus id; Process accepts anything.
	/// </summary>
	[System.Serializable]
	public class MessageStateImpl : IMessageState
	{
		protected string _key = null;

		public string Key
		{
			get
			{
				return _key;
			}
		}

		public virtual bool Process(IMessageState msgState)
		{
			return true;
		}
	}

	/// <summary>
	/// Sends through a given publisher or, without one, through MessageController, and receives
	/// only through a given subscriber. Equality is by ServiceId, and ArrayList.Contains relies on
	/// it in the subscription lists.
	/// </summary>
	public class MessageServiceImpl : IMessageService, IMessagePublisher, IMessageSubscriber
	{
		protected string _serviceId;
		protected MessageServiceType _serviceType;

		protected IMessagePublisher _publisher = null;
		protected IMessageSubscriber _subscriber = null;
		protected Hashtable _categoryToMessageMap = new Hashtable();

		public MessageServiceImpl(string serviceId)
		{
			_serviceId = serviceId;
			_serviceType = MessageServiceType.Both;
		}

		public MessageServiceImpl(string serviceId, MessageServiceType serviceType)
		{
			_serviceId = serviceId;
			_serviceType = serviceType;
		}

		/// <summary>
		/// The role follows from which delegates are supplied; supplying neither leaves it as Both.
		/// </summary>
		public MessageServiceImpl(string serviceId, IMessagePublisher publisher, IMessageSubscriber subscriber)
		{
			_serviceId = serviceId;
			_publisher = publisher;
			_subscriber = subscriber;
			_serviceType = MessageServiceType.Both;

			if(publisher != null && subscriber == null)
				_serviceType = MessageServiceType.Publisher;
			else if(publisher == null && subscriber != null)
				_serviceType = MessageServiceType.Subscriber;
		}

		public string ServiceId
		{
			get
			{
				return _serviceId;
			}
		}

		public MessageServiceType ServiceType
		{
			get
			{
				return _serviceType;
			}
		}

		/// <summary>
		/// Returns the stored array itself, so changes a caller makes to it show in later lookups;
		/// an unmapped category gives an empty array.
		/// </summary>
		public int[] GetExportedMessageIds(MessageCategory categoryId)
		{
			if(_categoryToMessageMap.Contains(categoryId))
				return (int[])_categoryToMessageMap[categoryId];

			return new int[0];
		}

		/// <summary>
		/// Without a publisher, the controller stamps this service's id as the originator before
		/// delivery.
		/// </summary>
		public virtual bool Send(IMessage message)
		{
			if(_serviceType == MessageServiceType.Subscriber)
				throw new Exception("NotImplemented: MS.Send not present for: " + _serviceId);

			if(_publisher == null)
				return MessageController.Instance.Send(this, message);
			
			return _publisher.Send(message);
		}

		/// <summary>
		/// The first two constructors set no subscriber, so a service built with them throws here
		/// unless a subclass overrides Receive.
		/// </summary>
		public virtual bool Receive(IMessage message)
		{
			if(_serviceType == MessageServiceType.Publisher || _subscriber == null)
				throw new Exception("NotImplemented: MS.Receive not present for: " + _serviceId);

			return _subscriber.Receive(message);
		}

		public override bool Equals(System.Object obj)
		{
			if(Object.ReferenceEquals(this, obj))
				return true;

			MessageServiceImpl msi = obj as MessageServiceImpl;

			if( msi != null && _serviceId == msi._serviceId)
				return true;

			return false;
		}

        public bool RegisterService()
        {
            return MessageController.Instance.Register(this);
        }

        public bool UnregisterService()
        {
            return MessageController.Instance.Unregister(this);
        }

		/// <summary>
		/// Replaces any earlier array for the category. Subscribing by message id alone consults
		/// only the MessageCategory.All mapping.
		/// </summary>
		public void AddMessageMapping(MessageCategory msgCategory, int[] messageIds)
		{
			_categoryToMessageMap[msgCategory] = messageIds;
		}
	}

	/// <summary>
	/// Lazily created singleton that owns the service registry, the table from publisher id plus
	/// message id to subscriber lists, and the subscriptions parked for each unregistered service
	/// id.
	/// </summary>
	public class MessageController : IMessageController
	{
		private static MessageController messageController = null;
		private static object obj = new object();

		private Hashtable _allServices = null;
		private Hashtable _allMessages = null;
		private Hashtable _parkedSubscriptions = new Hashtable();

		public static MessageController Instance
		{
			get
			{
				lock( obj )
				{

					if(messageController == null)
						messageController = new MessageController();

					return messageController;
				}
			}
		}

		private MessageController()
		{
			_allServices = new Hashtable();
			_allMessages = new Hashtable();
		}
	
		private object obj_Ser = new object();

		/// <summary>
		/// An existing service under the same id is kept, yet true is returned and parked
		/// subscriptions go to the instance passed in. obj_Ser is released before RestoreSubscriber
		/// takes obj_Mes.
		/// </summary>
		public bool Register(IMessageService service)
		{
			if(service == null || service.ServiceId == null || service.ServiceId.Trim() == string.Empty)
				return false;

			try
			{
				lock(obj_Ser)
				{
					if(_allServices.Contains(service.ServiceId) == false)
						_allServices.Add(service.ServiceId, service);
				}
				RestoreSubscriber(service);
				return true;
			}
			catch(Exception ex)
			{ }

			return false;
		}

		public bool Unregister(string serviceId)
		{
			if(serviceId == null || serviceId.Trim() == string.Empty)
				return false;

			try
			{
				lock(obj_Ser)
				{
					if(_allServices.Contains(serviceId) == true)
						_allServices.Remove(serviceId);
				}

				RemoveSubscriber(serviceId);

				return true;
			}
			catch(Exception ex)
			{ }

			return false;
		}

		public bool Unregister(IMessageService service)
		{
			if(service == null || service.ServiceId == null || service.ServiceId.Trim() == string.Empty)
				return false;

			try
			{
				lock(obj_Ser)
				{
					if(_allServices.Contains(service.ServiceId) == true)
						_allServices.Remove(service.ServiceId);
				}

				RemoveSubscriber(service.ServiceId);

				return true;
			}
			catch(Exception ex)
			{ }

			return false;
		}

		private void RemoveSubscriber(string serviceId)
		{
			lock(obj_Mes)
			{
				ArrayList parked = new ArrayList();
				// The keys are copied because the loop assigns into _allMessages while going
				// through them. Each list is replaced rather than edited, so a list being walked
				// elsewhere stays intact.
				ArrayList keys = new ArrayList(_allMessages.Keys);
				foreach(object key in keys)
				{
					ArrayList slist = _allMessages[key] as ArrayList;
					if(slist == null)
						continue;
					ArrayList kept = new ArrayList();
					foreach(IMessageService s in slist)
						if(s == null || s.ServiceId != serviceId)
							kept.Add(s);
					// Only keys that actually lost the service are parked, so a second unregister
					// parks nothing and the earlier parked keys stay.
					if(kept.Count < slist.Count)
						parked.Add(key);
					_allMessages[key] = kept;
				}
				// Registering the service again brings these subscriptions back.
				if(parked.Count > 0)
					_parkedSubscriptions[serviceId] = parked;
			}
		}

		private void RestoreSubscriber(IMessageService service)
		{
			lock(obj_Mes)
			{
				ArrayList parked = _parkedSubscriptions[service.ServiceId] as ArrayList;
				if(parked == null)
					return;
				_parkedSubscriptions.Remove(service.ServiceId);
				foreach(object key in parked)
				{
					// Keys are never removed from _allMessages, only emptied, so each parked key
					// still has a list to copy.
					ArrayList slist = new ArrayList(_allMessages[key] as ArrayList);
					if(slist.Contains(service) == false)
						slist.Add(service);
					_allMessages[key] = slist;
				}
			}
		}

		public IMessageService GetMessageService(string messageServiceId)
		{
			if(messageServiceId == null || messageServiceId.Trim() == string.Empty)
				return null;

			try
			{
				lock(obj_Ser)
				{
					return (IMessageService)_allServices[messageServiceId];
				}
			}
			catch(Exception ex)
			{ }

			return null;
		}

		private object obj_Mes = new object();

		/// <summary>
		/// Subscribes to every registered service that is not subscriber-only and exports messageId
		/// under MessageCategory.All. The publishers are gathered under obj_Ser and subscribed
		/// after it is released; the result is true when none match.
		/// </summary>
		public bool Subscribe(IMessageService subscriber, int messageId)
		{
			if(subscriber == null)
				return false;

			bool returnValue = false;

			try
			{
				ArrayList post = new ArrayList();

				lock(obj_Ser)
				{
					foreach(IMessageService publisher in _allServices.Values)
					{
						if(publisher.ServiceType != MessageServiceType.Subscriber)
						{
							ArrayList alist = new ArrayList(publisher.GetExportedMessageIds(MessageCategory.All));
							if(alist.Contains(messageId) == true)
								post.Add(publisher);
						}
					}
				}

				returnValue = true;

				// The call comes before && so every publisher is tried even after a failure.
				foreach(IMessageService it in post)
					returnValue = Subscribe(subscriber, it, messageId) && returnValue;
			}
			catch(Exception ex)
			{ }

			return returnValue;

		}

		public bool Subscribe(IMessageService subscriber, IMessageService publisher, int messageId)
		{
			if(subscriber == null || publisher == null)
				return false;

			try
			{

				lock(obj_Mes)
				{
					// The publisher need not be registered, and a subscriber already present by
					// Equals is not added twice.
					string keyName = publisher.ServiceId + messageId.ToString();

					if(_allMessages.Contains(keyName))
					{
						ArrayList slist = (_allMessages[keyName] as ArrayList);
						if(slist.Contains(subscriber) == false)
							slist.Add(subscriber);
					}
					else
					{
						ArrayList slist = new ArrayList();
						slist.Add(subscriber);
						_allMessages.Add(keyName, slist);
					}
				}

				return true;
			}
			catch(Exception ex)
			{ }

			return false;
		}
	
		public bool Subscribe(IMessageService subscriber, IMessageService publisher, int[] messageIds)
		{
			if(subscriber == null || publisher == null || messageIds == null || messageIds.Length == 0)
				return false;

			bool returnValue = true;

			for(int i = 0; i < messageIds.Length; i++)
				returnValue = Subscribe(subscriber, publisher, messageIds[i]) && returnValue;

			return returnValue;
		}

		public bool Subscribe(IMessageService subscriber, IMessageService publisher, MessageCategory categoryId)
		{
			if(subscriber == null || publisher == null)
				return false;

			try
			{
				return Subscribe(subscriber, publisher, publisher.GetExportedMessageIds(categoryId));
			}
			catch(Exception ex)
			{ }

			return false;
		}

		public bool Send(IMessageService source, IMessage message)
		{
			if(source == null || message == null)
				return false;

			try
			{
				// Any originator set earlier is overwritten, so the key matches the one Subscribe
				// built from the source's ServiceId.
				message.OriginatorId = source.ServiceId;
				string keyName = message.OriginatorId + message.MessageId.ToString();

				lock(obj_Mes)
				{

					bool returnValue = true;

					if(_allMessages.ContainsKey(keyName))
					{

						ArrayList subsList = (_allMessages[keyName] as ArrayList);

						// Receive runs while obj_Mes is held. The lock is re-entrant, so a
						// subscriber may send from the same thread, while other threads' sends and
						// subscriptions wait. A subscriber that throws is skipped without changing
						// the result, and a key with no subscribers gives true.
						foreach(IMessageService subscriber in subsList)
						{
							try
							{
								returnValue = subscriber.Receive(message) && returnValue;
							}
							catch(Exception ex)
							{ }
						}
					}

					return returnValue;
				}
			}
			catch(Exception ex)
			{ }

			return false;
		}
	}
}
