using System;
using System.Collections;

using log4net;

namespace SylaRio {

  #region IMessage
  public enum MessageCategory {
    None,
    Generic,	//application status
    Tracking,
    All
  }
  #region IMessageState
  public interface IMessageState {
    // Get the key
    string Key { get; }

    // process the state. True if incoming state is accepted, false otherwise.
    bool Process(IMessageState stateToBeProcessed);

    // string representation of the state
    string ToString();

    bool Equals(IMessageState state);
  }
  #endregion

  #region IMessage
  public interface IMessage {
    // sender of the message
    string OriginatorId { get; set; }

    // message id. holds specific meaning in context of the service exporting the message 
    int MessageId { get; set; }

    // useful as key during subscription. Combines OriginatorId, MsgId and possibly some state into one string.
    string Key { get; }

    // holds state information; may be null
    IMessageState State { get; set; }

    // should the state be checked for equality while checking if two IMessage objects are the same?
    // Note: State.Equals should be implemented too
    bool CheckStateEquality { get; set; }

    // description of nature of task; to be used for debugging
    string Description { get; set; }
    // combines state information from passed message
    bool Process(IMessage message);

    // string representation of the message
    string ToString();

    // check if two messages are the same
    bool Equals(object obj);
  }
  #endregion
  #endregion

  #region IMessageService
  public enum MessageServiceType {
    Publisher,
    Subscriber,
    Both
  }
  #region IMessageController
  public interface IMessageController {

    // Register message source service
    bool Register(IMessageService source);

    // unregister given service
    bool Unregister(string serviceId);
    bool Unregister(IMessageService source);

    // get the registered IMessageService with the given id
    IMessageService GetMessageService(string messageServiceId);

    // subscribe to any and all msgs from specified service with given id
    bool Subscribe(IMessageService subscriber, int messageId);

    // Subscribe to all msgs with given id from specified service
    bool Subscribe(IMessageService subscriber, IMessageService publisher, int messageId);

    // Subscribe to all messages with given given ids
    bool Subscribe(IMessageService subscriber, IMessageService publisher, int[] messageIds);

    // subscribe to all messages which are associated with given category
    bool Subscribe(IMessageService subscriber, IMessageService publisher, MessageCategory categoryId);

    // Pass on msg to all interested parties
    bool Send(IMessageService source, IMessage message);
  }
  #endregion
  public interface IMessageService {
    string ServiceId { get; }

    MessageServiceType ServiceType { get; }

    // Important: This method should return ALL ids that subscribers can expect messages for
    // NOTE: All categories specified in enum should be covered
    int[] GetExportedMessageIds(MessageCategory categoryId);

    // allows one to send its own messages
    bool Send(IMessage message);

    // receives message and passes it on to its subscribers ONLY
    bool Receive(IMessage message);
  }
  #endregion

  #region MessageServiceImpl
  /// <summary>
  /// Acts as publisher, subscriber or both. If a publisher or subscriber object is given, Send or
  /// Receive is passed on to it. Otherwise Send goes through the MessageController singleton with
  /// this service as the source.
  /// </summary>
  public class MessageServiceImpl : IMessageService, IMessagePublisher, IMessageSubscriber {

    protected IMessagePublisher _publisher = null;
    protected IMessageSubscriber _subscriber = null;

    protected String _serviceId;
    protected MessageServiceType _serviceType;
    protected System.Collections.Hashtable _categoryToMessageMap = new System.Collections.Hashtable();

    public MessageServiceImpl(string serviceId) {
      this._serviceId = serviceId;
      _serviceType = MessageServiceType.Both;
    }

    public MessageServiceImpl(string serviceId, MessageServiceType serviceType) {
      this._serviceId = serviceId;
      this._serviceType = serviceType;
    }

    public MessageServiceImpl(string serviceId, IMessagePublisher publisher, IMessageSubscriber subscriber) {
      this._serviceId = serviceId;
      this._publisher = publisher;
      this._subscriber = subscriber;

      _serviceType = MessageServiceType.Both;
      // Only a publisher given makes this a Publisher, and only a subscriber given makes it a
      // Subscriber. Both given, or neither, leaves it as Both.
      if (publisher != null && subscriber == null) {
        this._serviceType = MessageServiceType.Publisher;
      } else {
        if (publisher == null && subscriber != null) {
          this._serviceType = MessageServiceType.Subscriber;
        }
      }
    }

    #region IMessageService Members

    public string ServiceId {
      get {
        return _serviceId;
      }
    }

    public MessageServiceType ServiceType {
      get {
        return _serviceType;
      }
    }

    /// <summary>
    /// An unmapped category yields an empty array. Subscribing to that category then returns false,
    /// because Subscribe rejects an empty id list.
    /// </summary>
    public int[] GetExportedMessageIds(MessageCategory categoryId) {
      if (_categoryToMessageMap.Contains(categoryId))
        return (int[])_categoryToMessageMap[categoryId];
      return new int[0];
    }
    #endregion

    #region IMessagePublisher, IMessageSubscriber Members

    /// <summary>
    /// Without its own publisher, the message is routed through the controller with this service as
    /// the source. The controller overwrites the message's OriginatorId with ServiceId.
    /// </summary>
    public virtual bool Send(IMessage message) {
      if (_serviceType == MessageServiceType.Subscriber) {
        throw new Exception("NotImplemented: MS.Send not present for: " + _serviceId);
      }
      if (_publisher == null)
        return MessageController.Instance.Send(this, message);
      return _publisher.Send(message);
    }

    /// <summary>
    /// This throws whenever no subscriber object was given, even for type Both. Services built with
    /// the single-id constructors must override Receive.
    /// </summary>
    public virtual bool Receive(IMessage message) {
      if ((_serviceType == MessageServiceType.Publisher) || (_subscriber == null))
        throw new Exception("NotImplemented: MS.Receive not present for: " + _serviceId);
      return _subscriber.Receive(message);
    }
    #endregion

    /// <summary>
    /// Equality is by ServiceId alone. The controller's subscriber lists use this, so two instances
    /// with the same id count as one subscriber.
    /// </summary>
    public override bool Equals(object obj) {
      if (this == obj)
        return true;
      MessageServiceImpl temp = obj as MessageServiceImpl;
      if ((temp != null) && (_serviceId == temp._serviceId))
        return true;
      return false;
    }

    public bool RegisterService() {
      return MessageController.Instance.Register(this);
    }
    public bool UnregisterService() {
      return MessageController.Instance.Unregister(this);
    }

    /// <summary>
    /// This replaces any earlier mapping for the category. Subscribe(subscriber, messageId) looks
    /// only at the All mapping, so ids must be listed there too.
    /// </summary>
    public void AddMessageMapping(MessageCategory msgCategory, int[] messageIds) {
      _categoryToMessageMap[msgCategory] = messageIds;
    }
  }
  #endregion

  #region MessageController
  public class MessageController : IMessageController {
    private static MessageController messageController = null;
    private static object obj = new object();
    private static readonly log4net.ILog LOG =log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    private Hashtable _allServices = null;
    private Hashtable _allMessages = null;
    private object obj_Ser = new object();
    private object obj_Mes = new object();
    MessageController() {
      _allServices = new Hashtable();
      _allMessages = new Hashtable();
    }
    /// <summary>
    /// The lock makes concurrent first calls share a single instance.
    /// </summary>
    public static MessageController Instance {
      get {
        lock (obj) {
          if (messageController == null)
            messageController = new MessageController();
        }
        return messageController;
      }
    }
    
#region IMessageController Members
    /// <summary>
    /// A duplicate id keeps the first registered service and still returns true.
    /// </summary>
    public bool Register(IMessageService service) {
      if (service == null || service.ServiceId == null || service.ServiceId.Trim() == string.Empty)
        return false;
      try {
        lock(obj_Ser) {
          if (!_allServices.Contains(service.ServiceId))
            _allServices.Add(service.ServiceId, service);
        }
        return true;
      } catch(Exception e) {
        LOG.Error("In MC Register", e);
      }
      return false;
    }

    /// <summary>
    /// This returns true even when the id was not registered.
    /// </summary>
    public bool Unregister(string serviceId) {
      if (serviceId == null || serviceId.Trim() == string.Empty)
        return false;
      try {
        lock(obj_Ser) {
          if (_allServices.Contains(serviceId))
            _allServices.Remove(serviceId);
        }
        return true;
      } catch(Exception e) {
        LOG.Error("In MC Unregister serviceId", e);
      }
      return false;
    }

    public bool Unregister(IMessageService service) {
      if (service == null || service.ServiceId == null || service.ServiceId.Trim() == string.Empty)
        return false;
      try {
        lock(obj_Ser) {
          if (_allServices.Contains(service.ServiceId))
            _allServices.Remove(service.ServiceId);
        }
        return true;
      } catch(Exception e) {
        LOG.Error("In MC Unregister", e);
      }
      return false;
    }

    public IMessageService GetMessageService(string messageServiceId) {
      if (messageServiceId == null || messageServiceId.Trim() == string.Empty)
        return null;
      try {
        lock(obj_Ser) {
          return _allServices[messageServiceId] as IMessageService;
        }
      } catch(Exception e) {
        LOG.Error("In MC GetMessageService", e);
      }
      return null;
    }

    /// <summary>
    /// Only publishers registered at the time of the call are matched, and only through their All
    /// mapping. If none export the id, this returns true. Publishers are gathered under obj_Ser,
    /// then subscribed outside it, so this method never holds both locks at once.
    /// </summary>
    public bool Subscribe(IMessageService subscriber, int messageId) {
      // has to subscribe to Total number of services * messageIds
      // ONLY SUBSCRIBE TO THOSE SERVICES THAT ARE SOURCES(Publishers)
      if (subscriber == null)
        return false;
      bool res = false;
      try {
        ArrayList publishers = new ArrayList();
        lock(obj_Ser) {
          foreach(IMessageService e in _allServices.Values)
            if (e.ServiceType != MessageServiceType.Subscriber)
              if ((new ArrayList(e.GetExportedMessageIds(MessageCategory.All))).Contains(messageId))
                publishers.Add(e);
        }
        res = true;
        foreach(IMessageService temp in publishers)
          res = Subscribe(subscriber, temp, messageId) && res;
      } catch(Exception e) {
        LOG.Error("In MC Subscribe (All publishers): " + subscriber.ServiceId + ":" + messageId, e);
      }
      return res;
    }

    public bool Subscribe(IMessageService subscriber, IMessageService publisher, int messageId) {
      if (subscriber == null || publisher == null)
        return false;
      try {
        lock(obj_Mes) {
          // The key is the ServiceId followed by the decimal id, for example "svc" and 12 give
          // "svc12". Send must build the same key.
          string key = publisher.ServiceId + messageId;
          if (_allMessages.Contains(key)) {
            ArrayList temp = _allMessages[key] as ArrayList;

            if (!temp.Contains(subscriber))
              temp.Add(subscriber);
          } else {
            ArrayList tempInit = new ArrayList();
            tempInit.Add(subscriber);
            _allMessages.Add(key, tempInit);
          }
        }
        return true;
      } catch(Exception e) {
        LOG.Error("In MC Subscribe: " + subscriber.ServiceId + ":" + publisher.ServiceId + ":" + messageId, e);
      }
      return false;
    }

    public bool Subscribe(IMessageService subscriber, IMessageService publisher, int[] messageIds) {
      if (subscriber == null || publisher == null || messageIds == null || messageIds.Length < 1)
        return false;
      // Every id is tried even after one fails. The result is true only if all succeed.
      bool res = true;
      for (int i = 0; i < messageIds.Length; i++) {
        res = Subscribe(subscriber, publisher, messageIds[i]) && res;
      }
      return res;
    }

    public bool Subscribe(IMessageService subscriber, IMessageService publisher, MessageCategory categoryId) {
      if (subscriber == null || publisher == null)
        return false;
      try {
        return Subscribe(subscriber, publisher, publisher.GetExportedMessageIds(categoryId));
      } catch(Exception e) {
        LOG.Error("In MC Subscribe CategoryId", e);
      }
      return false;
    }

    public bool Send(IMessageService source, IMessage message) {
      if (source == null || message == null)
        return false;
      try {
        // OriginatorId is overwritten with the sender's id so the key matches the one built at
        // subscription.
        message.OriginatorId = source.ServiceId;   //Patch msg with service info
        string key = message.OriginatorId + message.MessageId;
        // Receivers run while obj_Mes is held, so Send and Subscribe on other threads wait until
        // all receivers return. If nobody subscribed to the key, the result is true.
        lock (this.obj_Mes) {
          bool res = true;
          if (_allMessages.ContainsKey(key)) {
            ArrayList subscribers = _allMessages[key] as ArrayList;
            foreach (IMessageService temp in subscribers) {
              try {
                // A receiver that throws is logged and does not make the result false. The
                // remaining receivers are still called.
                res = temp.Receive(message) && res;
              } catch (System.Exception ee) {
                LOG.Error("Error while forwarding message: " + key + ":" + message.Description, ee);
              }
            }
          }
          return res;
        }

      } catch(Exception e) {
        LOG.Error("In MC Send", e);
      }
      return false;
    }
#endregion    
  }
#endregion
}
