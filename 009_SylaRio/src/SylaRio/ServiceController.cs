/*
 * Keeps one shared registry of services keyed by string id and a publish/subscribe table that maps
 * a message key to its list of subscribers. Registry calls share one lock, and subscription and
 * delivery share another, so Send holds that lock while calling each subscriber's Receive. The key
 * joins the text of the message Id with the text of the originator's hash code, and Send rebuilds
 * it the same way. Most operations catch exceptions and report false or null instead of throwing.
 */
using System;
using System.Collections;

namespace SylaRio
{
	public class ServiceController: IServiceController
	{
		/// <summary>
		/// Protected, so outside code gets the instance through Instance.
		/// </summary>
		protected ServiceController()
		{
			_allServices = new Hashtable();
			_allMessages = new Hashtable();
		}
		/// <summary>
		/// The null check runs under the lock, so concurrent first callers still create only one
		/// instance.
		/// </summary>
		public static ServiceController Instance
		{
			get
			{
				lock(obj)
				{
					if( servicecontroller == null)
					{
						servicecontroller = new ServiceController();
					}
				}
				return servicecontroller;					
			}
		}
		/// <summary>
		/// A duplicate id keeps the existing service and still returns true, while a null id makes
		/// Hashtable throw, which gives false.
		/// </summary>
		public bool Register(IService service, string serviceId)
		{
			try
			{
				lock(obj_Ser)
				{
					if( !_allServices.ContainsKey( serviceId ) )
					{
						_allServices.Add(serviceId, service );
					}
				}
				return true;
			}
			catch(System.Exception)
			{
				return false;
			}
		}
		/// <summary>
		/// Returns true whether or not the id was registered.
		/// </summary>
		public bool Unregister(string serviceId)
		{
			try
			{
				lock(obj_Ser)
				{
					if( _allServices.ContainsKey( serviceId ) )
					{
						_allServices.Remove( serviceId );
					}
				}
				return true;
			}
			catch(System.Exception)
			{
				return false;
			}
		}
		public IService GetService(string serviceId)
		{
			IService service;
			try
			{
				lock(obj_Ser)
				{
					// An unknown id gives null from the indexer, and a stored value that is not an
					// IService also becomes null.
					service =  _allServices[ serviceId ] as IService;
				}
				return service;
			}
			catch(System.Exception)
			{
				return null;
			}
		}
		public IMessageService GetMessageService(string serviceId)
		{
			IService service;
			IMessageService message;
			try
			{
				lock(obj_Ser)
				{
					service =  _allServices[ serviceId ] as IService;
				}
				// With an unknown id the service is null, and the resulting exception is caught
				// and turned into null.
				message = service.MessageCommunicator;
				return message;
			}
			catch(System.Exception)
			{
				return null;
			}
		}
		public bool Subscribe( IMessageService subscriber , IMessage message )
		{
			try
			{
				lock(obj_Mes)
				{
					// Example: Id text "7" and originator hash code 42 give the key "742".
					string hash = message.Id.ToString() + message.Originator.GetHashCode().ToString();
					if( _allMessages.ContainsKey( hash ) )
					{
						ArrayList _al = _allMessages[hash] as ArrayList;
						// An entry under this key that is not an ArrayList rejects the
						// subscription.
						if ( _al == null)
						{
							return false;
						}

						// Each subscriber is stored once per key, so Send delivers to it once.
						if( !_al.Contains( subscriber ) )
						{
							_al.Add( subscriber );
						}
					}
					else
					{
						ArrayList _al = new ArrayList();
						_al.Add( subscriber );
						_allMessages.Add( hash , _al );
					}
				}
				return true;
			}
			catch(System.Exception)
			{
				return false;
			}
		}
		public bool Subscribe( IMessageService subscriber , IMessage[] messages )
		{
			try
			{
				if( messages.Length < 1)
				{
					return true;
				}
				
				// Results of the single-message calls are ignored, so true only means nothing
				// threw.
				for( int i = 0 ; i < messages.Length ; i++ )
				{
					(this as IServiceController).Subscribe( subscriber , messages[i] );
				}
				return true;
			}
			catch(System.Exception)
			{
				return false;
			}
		}
		
		public bool Subscribe( IMessageService subscriber , IMessageService publisher )
		{	
			try
			{
				IMessage [] _allMessages = publisher.ExportedMessages;
				return  (this as IServiceController).Subscribe( subscriber , _allMessages);
			}
			catch(System.Exception)
			{
				return false;
			}
		}

		public bool Send( IMessage message )
		{
			string id = message.Id.ToString();
			int org = message.Originator.GetHashCode();
			string hash = id + org.ToString();
			
			try
			{
				lock(obj_Mes)
				{
					ArrayList Subscribers = _allMessages[ hash ] as ArrayList;
					if( Subscribers == null)
					{
						return true;
					}

					// Iterating a copy keeps a Receive that subscribes again on the same thread,
					// which the reentrant lock allows, from changing the list during the loop.
					IMessageService [] _list = (IMessageService [])Subscribers.ToArray( typeof(IMessageService) );
				
					foreach( IMessageService mes in _list )
					{
						// If one Receive throws, later subscribers are skipped and Send returns
						// false.
						mes.Receive(message);
					}
					return true;
				}
			}
			catch(System.Exception)
			{
				return false;
			}
		}
		static ServiceController servicecontroller=null;
		static object obj = new object();
		Hashtable _allServices;
		static object obj_Ser = new object();
		Hashtable _allMessages;
		static object obj_Mes = new object();
	}
	public interface IServiceController
	{
		bool Register(IService service, string serviceId)	;
		bool Unregister(string serviceId);
		IService GetService(string serviceId);
		IMessageService GetMessageService(string serviceId);
		bool Subscribe( IMessageService subscriber , IMessage message );
		bool Subscribe( IMessageService subscriber , IMessage[] messages  );
		bool Subscribe( IMessageService subscriber , IMessageService publisher );
		bool Send( IMessage message );
	}

	/// <summary>
	/// Values count up from 0 in declaration order, from QueryMsg at 0 to SubsDeleteMsg at 19.
	/// </summary>
	public enum MessageType : int
	{
		QueryMsg,
		RewriteMsg,
		PageMsg,
		EditorPickMsg,
		TopicMsg,
		TopicResultMsg,
		TabClickedMsg,
		MelsatiaStartMsg,
		MelsatiaStopMsg,
		PackUpdateMsg,
		SiteUpdateMsg,
		PackageUpdateMsg,
		UpdateSettingsMsg,
		DeviceStatusMsg,
		SyncMsg,
		MySiteClickMsg,
		InternalClickThroughMsg,
		PackClickedMsg,
		TopicClickedMsg,
		SubsDeleteMsg
	}
}
