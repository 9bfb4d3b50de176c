/*
 * A singleton router that keeps a registry of services by id and delivers messages to subscribers
 * by message kind and originator. Subscribers can be added for a single message, for a message
 * array, or for everything a publisher exports. Send rebuilds the same key from the outgoing
 * message and calls Receive on each subscriber. Two separate locks guard the service table and the
 * subscription table, so registration and message traffic don't wait on each other. Every public
 * method catches exceptions, logs the message and reports failure as false or null instead of
 * throwing.
 */
using System;
using System.Collections;
using MelsaTia.Services;
using log4net;
using System.Reflection;

namespace SylaRio
{
    public class ServiceController : IServiceController
    {
        private static readonly ILog LOG =
                     LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        //Services keyed by their service ids
        private Hashtable _allServices;
        //Lists of subscribing services keyed by message id plus the hash code of the originator
        private Hashtable _allMessages;
        private static ServiceController servicecontroller = null;
        private static object obj = new object();
        private static object obj_Ser = new object();
        private static object obj_Mes = new object();

        /// <summary>
        /// Protected, so other code gets the shared instance through Instance.
        /// </summary>
        protected ServiceController()
        {
            _allServices = new Hashtable();
            _allMessages = new Hashtable();
        }

        public static ServiceController Instance
        {
            get
            {
                lock (obj)
                {
                    if (servicecontroller == null)
                    {
                        servicecontroller = new ServiceController();
                    }
                }

                return servicecontroller;
            }
        }

        #region IServiceController Members

        /// <summary>
        /// A second Register with an existing id keeps the first service and still returns true. A
        /// null id makes Hashtable throw, which ends in false.
        /// </summary>
        public bool Register(IService service, string serviceId)
        {
            try
            {
                lock (obj_Ser)
                {
                    if (!_allServices.ContainsKey(serviceId))
                    {
                        _allServices.Add(serviceId, service);
                    }
}

                return true;
            }
            catch (Exception ex)
            {
                LOG.Error(ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Removing an id that is not present is not an error and returns true.
        /// </summary>
        public bool Unregister(string serviceId)
        {
            try
            {
                lock (obj_Ser)
                {
                    if (_allServices.ContainsKey(serviceId))
                    {
                        _allServices.Remove(serviceId);
                    }

                }

                return true;
            }
            catch (Exception ex)
            {
                LOG.Error(ex.Message);
                return false;
            }

        }

        public IService GetService(string serviceId)
        {
            try
            {
                IService service;
                lock (obj_Ser)
                {
                    // Hashtable returns null for a missing id, so an unknown service yields null
                    // without an exception.
                    service = _allServices[serviceId] as IService;
}

                return service;


            }
            catch (Exception ex)
            {
                LOG.Error(ex.Message);
                return null;
            }
        }

        public IMessageService GetMessageService(string serviceId)
        {   
    try
            {
                IService service;
                lock (obj_Ser)
                {
                    service = _allServices[serviceId] as IService;
}

                // For an unknown id, service is null, so this throws and the catch returns null.
                return service.MessageCommunicator;


            }
            catch (Exception ex)
            {
                LOG.Error(ex.Message);
                return null;
            }
        }

        public bool Subscribe(IMessageService subscriber, IMessage message)
        {
            try
            {
                lock (obj_Mes)
                {
                    // For example, a DeviceStatusMsg from originator X gets the key
                    // DeviceStatusMsg followed by the decimal hash code of X. A null originator
                    // throws and the method returns false.
                    string key = ((MessageType)message.Id).ToString() + message.Originator.GetHashCode().ToString();
                    if (_allMessages.ContainsKey(key)) //Check if this message already exists in the active list
                    {
                        ArrayList existingActiveList = _allMessages[key] as ArrayList;
                        // An entry that is not a list makes the call fail without changing
                        // anything.
                        if (existingActiveList == null)
                            return false;

                        // Contains uses Equals, so a subscriber already in the list is not added
                        // twice.
                        if (!existingActiveList.Contains(subscriber)) //Check if this subscriber already exists in the list
                        {
                            existingActiveList.Add(subscriber);
                        }
                    
                    }
                    else//Same message doesn´t exist so create a new list of subscribers
                    {
                        ArrayList newActiveList = new ArrayList();
                        newActiveList.Add(subscriber);
                        _allMessages.Add(key, newActiveList);
                    }

                }

                return true;
            }
            catch (Exception ex)
            {
                LOG.Error(ex.Message);
                return false;
            }
        }

        public bool Subscribe(IMessageService subscriber, IMessage[] messages)
        {
            try
            {
                // An empty array subscribes nothing and counts as success; a null array throws and
                // gives false.
                if (messages.Length < 1)
                    return true;


                for (int i = 0; i < messages.Length; i++)
                {
                    // The result of each single Subscribe is ignored, so one failed message still
                    // leaves this method returning true.
                    this.Subscribe(subscriber, messages[i]);
                }

                return true;
            }
            catch (Exception ex)
            {
                LOG.Error(ex.Message);
                return false;
            }
        }

        public bool Subscribe(IMessageService subscriber, IMessageService publisher)
        {
            try
            {
                // ExportedMessages may be null, which the array overload turns into false.
                IMessage[] messages = publisher.ExportedMessages;

                return Subscribe(subscriber, messages);
            }
            catch (Exception ex)
            {
                LOG.Error(ex.Message);
                return false;
            }
        }

        public bool Send(IMessage message)
        {
            try
            {

                string key = ((MessageType)message.Id).ToString() + message.Originator.GetHashCode().ToString();
                ArrayList activeSubscribers;

                lock (obj_Mes)
                {
                    // Having no subscribers for this key is normal and returns true.
                    activeSubscribers = _allMessages[key] as ArrayList;
                    if (activeSubscribers == null)
                        return true;

                    // The subscribers are copied to an array before the loop runs.
                    IMessageService[] activeArraySubscribers = (IMessageService[])activeSubscribers.ToArray(typeof(IMessageService));
                    foreach (IMessageService activeServiceSubscriber in activeArraySubscribers)
                    {                        
                        // Receive runs while obj_Mes is held, and its return value is ignored. An
                        // exception from one subscriber stops delivery to the rest and makes Send
                        // return false.
                        activeServiceSubscriber.Receive(message);
                    }
}

                return true;
            }
            catch (Exception ex)
            {
                LOG.Error(ex.Message);
                return false;
            }
        }

        #endregion
    }
}
