/*
 * Represents one handheld as seen from the desktop, reached over an IP connection to software
 * running on the device, over RAPI, or both. Over IP, each request method locks lockObject and
 * sends a UTF-8 text message: a numeric request code and its fields, each followed by
 * OwnMarshaller.DELIMITER. It then calls getData to take the reply from the MessageQueue and read
 * the reply's leading code. Private Parse helpers read the rest of that reply from the shared
 * buffer, moving the shared start cursor. A reply that cannot be parsed usually ends in Stop,
 * which closes the connection, tears down RAPI and raises DisconnectedEvent once. The RAPI half
 * works directly on the device file system and registry for installing, and most of it returns
 * early when RAPI is not connected.
 */
using System;
using System.Threading;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

using OpenNETCF.Desktop.Communication;

using Melsatia.Utilities;
using Melsatia.Store;
using Melsatia.Subscriptions;
using Melsatia.Update;
using Melsatia.Configuration;

using WrapperServices;
using DeviceClientCommunicator;
using InstallerLib;
using Package = Melsatia.Store.Package;
using ClientVersion = SylaRio.ClientVersion;

namespace DeviceManager
{
	/// <summary>
	/// Request codes sent below: 0 card info, 1 clear logs, 2 folder path, 3 stop, 6 storage cards,
	/// 7 add subscription, 8 remove subscription, 9 sync, 10 version, 11 log file, 12 delete log,
	/// 13 kill, 14 RAPI check, 15 list subscriptions, 16 subscription size.
	/// </summary>
	public class Device : IDevice
	{
		/// <summary>
		/// Serializes every IP request/reply exchange and Stop, because all replies are parsed
		/// through the shared buffer, start, bytesRead, length and temp fields below.
		/// </summary>
		object lockObject = new object();

		IConnection conn = null;
		/// <summary>
		/// Used as the key removed from KeyManager when Stop drops the IP connection.
		/// </summary>
		private string id = null;
		private bool device = false;
		/// <summary>
		/// Cached result of the last isConnected check; Stop clears it unless events are
		/// suppressed.
		/// </summary>
		private bool connected = false;
		/// <summary>
		/// knowIsRapiDevice says whether isRapiDevice has been decided; for a device that came in
		/// over IP, isconnectedByRapi fills both lazily on first read.
		/// </summary>
		private bool knowIsRapiDevice = false;
		private bool isRapiDevice = false;
		/// <summary>
		/// When true, Stop still drops the IP connection but skips raising DisconnectedEvent,
		/// tearing down RAPI and closing the registry.
		/// </summary>
		private bool suppressAllEvents = false;
		private bool melsatiaInstalled = false;
		public event DisconnectedDelegate DisconnectedEvent;
		private OpenNETCF.Desktop.Communication.RAPI rapi = null;
		private MelsatiaRegistry _melsatiaRegistry = null;
		/// <summary>
		/// Guards against adding the Stop handler to RAPIDisconnected more than once.
		/// </summary>
		private bool registeredRapiEvents = false;

		MessageQueue mq = null;
		MessageSwitcher ms = null;
		ServiceProviderClass musService = null;
		/// <summary>
		/// Reply-parsing state shared by all request methods: buffer and bytesRead hold the last
		/// reply taken from mq, start is the read cursor reset to 0 before each request, and
		/// length, action and temp receive values from OwnMarshaller reads.
		/// </summary>
		byte[] buffer = null;
		int start = 0, bytesRead = 0, length = 0, action = 0;
		string temp = null;
		/// <summary>
		/// Last card list parsed by ParseAllStorageCards or ParseStorageCards;
		/// populateSubscriptions attaches subscription arrays to its entries.
		/// </summary>
		CardInfo[] cInfo = null;

		//For msgs from desktop.
		public Device (IConnection conn)
		{
			// The MessageSwitcher gets Stop as its callback, so it can end this device; it is
			// started on a pool thread inside a SafeThread wrapper.
			this.conn = conn;
			this.mq = new MessageQueue();
			ms = new MessageSwitcher(conn, mq, new WaitCallback(Stop));
			SafeThread ms_start = new SafeThread("MSStartThread", new WaitCallback(ms.Start));
			ThreadPool.QueueUserWorkItem(new WaitCallback(ms_start.WrapPoolThread));

			//Must create the service layer here itself, since services need to register
			// themselves with the MessageSwitcher
			musService = new ServiceProviderClass(conn, ms, mq);
			// The service's request loop runs on its own pool thread; removeAndDeleteSubscription
			// and SyncSubscription later swap its sync callbacks.
			SafeThread MUSReqHandlerThread = new SafeThread("MUSReqHandlerThread", new WaitCallback(musService.HandleRequests));
			ThreadPool.QueueUserWorkItem(new WaitCallback(MUSReqHandlerThread.WrapPoolThread));

			// The connection is taken as live at once; isConnected rechecks conn.IsConnected on
			// every read.
			connected = true;
			knowIsRapiDevice = false;
			suppressAllEvents = false;
		}

		//For DeviceSearch... Not required NOW. But maybe later if
		//We want the consistency of device object in Desktop to device IService interface
		public Device (RAPI rapi)
		{
			// rapi must be non-null here, since registerRapiDisconnectEvents subscribes to its
			// RAPIDisconnected event. conn and mq stay null in this form, so the IP request
			// methods have nothing to send on.
			this.rapi = rapi;
			isDevice = true;
			melsatiaInstalled = false;
			registerRapiDisconnectEvents();
			knowIsRapiDevice = true;
			isRapiDevice = true;
			suppressAllEvents = false;
		}

		public string ID
		{
			get{return id;}
			set{id = value;}
		}
		public bool isConnected
		{
			// Under the lock, an IP device stays connected only while conn reports connected and
			// no Stop has cleared the flag. With no IP connection, a known RAPI device reports
			// rapi.Connected, and anything else is false. Once connected is false, the IP branch
			// cannot set it back to true.
			get
			{
				lock(lockObject)
				{
					//if conn != null(means WT is running on the device. Check IP based connection)
					if(conn != null && conn.IsConnected && connected == true)
						connected = true;
					//if conn == null, check the RAPI status if connection is via RAPI
					else if(conn == null && rapi != null && knowIsRapiDevice == true && isRapiDevice == true)
						connected = rapi.Connected;
					else
						connected = false;
				}
				return connected;
				}
		}
		public bool isDevice
		{
			get{return device;}
			set{device = value;}
		}
		public bool isMelsatiaInstalled
		{
			// An IP connection means the device software is running, so the install is assumed.
			// Otherwise the registry install key is read over RAPI, creating the MelsatiaRegistry
			// on first use, and any failure reads as not installed. When neither branch applies,
			// the last stored value is returned.
			get
			{
				if(conn != null)
				{
					//For WinMo6 machine, if Melsatia is running, we do not need to check for Melsatia installed
					melsatiaInstalled = true;
				}
				else
				{
					if(isconnectedByRapi == true)
					{
						try
						{
							if(melsatiaRegistry == null)
								melsatiaRegistry = new MelsatiaRegistry();
							melsatiaInstalled = isWelraRio();
						}					
						catch 
						{
							melsatiaInstalled = false;
						}
					}
				}
				return melsatiaInstalled;
			}
			// Setting only stores the value; the next get may overwrite it.
			set{melsatiaInstalled = value;}
		}
		public IConnection setConn
		{
			// Replaces the IP connection without closing the old one or touching the message
			// switcher.
			set{conn = value;}
		}

		public MelsatiaRegistry melsatiaRegistry
		{
			get{return _melsatiaRegistry;}
			set{_melsatiaRegistry = value;}
		}

		public OpenNETCF.Desktop.Communication.RAPI Rapi
		{
			get
			{return rapi;}
			// Setting also builds a fresh MelsatiaRegistry; if that throws, the earlier registry,
			// possibly null, is kept. The Stop handler is attached to the new rapi only if this
			// object has not attached one before.
			set
			{rapi = value;
				try
				{
					melsatiaRegistry = new MelsatiaRegistry();
				}
				catch
				{
					//MelsatiaRegistry object not initialised.
				}
				registerRapiDisconnectEvents();
			}
		}

		/// <summary>
		/// Attaches Stop to rapi.RAPIDisconnected at most once per Device; rapi must be non-null.
		/// </summary>
		void registerRapiDisconnectEvents()
		{
			if(!registeredRapiEvents)
			{
				rapi.RAPIDisconnected += new RAPIConnectedHandler(Stop);

				registeredRapiEvents = true;
			}
		}

		/// <summary>
		/// Stop raises DisconnectedEvent once and then clears it, so a callback fires for at most
		/// one disconnect and must be added again after that.
		/// </summary>
		public void Subscribe(DisconnectedDelegate callback)
		{
			DisconnectedEvent += new DisconnectedDelegate(callback);
		}

		/// <summary>
		/// Reachable only through IDevice. Sends code 0 with the card name and returns a CardInfo
		/// with total, free and library sizes. It returns null when there is no connection or no
		/// reply, or when the reply cannot be parsed, and in that last case it also stops the
		/// device.
		/// </summary>
		CardInfo IDevice.GetCardInfo(Cards card)
		{
			lock(lockObject)
			{
				string message = 0 + OwnMarshaller.DELIMITER + card.cardName + OwnMarshaller.DELIMITER;
				if(conn == null) return null;
				if(conn.IsConnected)
					conn.SendData(System.Text.Encoding.UTF8.GetBytes(message), 0, System.Text.Encoding.UTF8.GetByteCount(message));
				else return null;
				// Every request resets the cursor to 0 before getData, which then consumes the
				// leading reply code.
				start = 0;
				if(getData())
				{
					try
					{
						return ParseResponseCard(card);
					}
					catch
					{
						Console.WriteLine("Garbage recvd, in GetCardInfo, stopping");
						Stop();
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Work on the connection and on RAPI is done under the lock; the event is raised after the
		/// lock is released.
		/// </summary>
		public void Stop()
		{
			bool triggerEvent = false;

			lock(lockObject)
			{
				// The IP connection is dropped and its key removed even when events are
				// suppressed; only the connected flag and the event depend on suppressAllEvents.
				if(conn != null)
				{
					if(conn.IsConnected)
						conn.Close();
					if(!suppressAllEvents)
					{
						triggerEvent = true;
						connected = false;
					}
					conn = null;

					KeyManager.Instance.RemoveKey(id);
				}

				// RAPI is torn down only for a device known to be on RAPI and only when events are
				// not suppressed. rapi is then set to null, so a new Rapi must be assigned before
				// the RAPI helpers are used again.
				if(rapi != null && knowIsRapiDevice == true && isRapiDevice == true && !suppressAllEvents)
				{
					if(rapi.Connected)
					{
						rapi.Disconnect();
					}
					rapi.RAPIDisconnected -= new RAPIConnectedHandler(Stop);
					rapi.ActiveSync.Terminated -= new TerminatedHandler(Stop);
					rapi.ActiveSync.Inactive -= new InactiveHandler(Stop);
					rapi = null;
					triggerEvent = true;
				}
				if(melsatiaRegistry != null && !suppressAllEvents)
				{
					melsatiaRegistry.Close();
				}

			}
			try
			{
				// Handlers are cleared after the call returns, and any exception they throw is
				// swallowed.
				if(DisconnectedEvent != null)
				{
					if(triggerEvent)
					{
						DisconnectedEvent(this);
						DisconnectedEvent = null;
					}
				}
			}
			catch
			{
				//Eat up event handler exceptions.
			}
		}

		/// <summary>
		/// Adapter with the object-parameter signature needed for the WaitCallback handed to the
		/// MessageSwitcher.
		/// </summary>
		public void Stop(object o)
		{
			this.Stop();
		}

		/// <summary>
		/// Code 1; returns the device's boolean reply, or false when not connected or when the
		/// reply is bad.
		/// </summary>
		public bool ClearLogs()
		{
			lock(lockObject)
			{
				string message = 1 + OwnMarshaller.DELIMITER;
				if(conn == null) return false;
				if(conn.IsConnected)
					conn.SendData(System.Text.Encoding.UTF8.GetBytes(message), 0, System.Text.Encoding.UTF8.GetByteCount(message));
				else return false;
				start = 0;
				if(getData())
				{
					try
					{
						return ParseResponseBoolean();
					}
					catch
					{
						Console.WriteLine("Garbage recvd, in ClearLogs, stopping");
						Stop();
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Request 3. The boolean is appended as "True" or "False" text. If the connection is down
		/// the request is not sent and false is returned.
		/// </summary>
		public bool StopMelsatia(bool deleteContent)
		{
			lock(lockObject)
			{
				if(conn == null) return false;
				StringBuilder sb = new StringBuilder();
				sb.Append(3);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(deleteContent);
				sb.Append(OwnMarshaller.DELIMITER);

				string message = sb.ToString();
				if(conn != null && conn.IsConnected)
					conn.SendData(System.Text.Encoding.UTF8.GetBytes(message), 0, System.Text.Encoding.UTF8.GetByteCount(message));
				else return false;
				start = 0;
				if(getData())
				{
					try
					{
						return ParseResponseBoolean();
					}
					catch
					{
						Console.WriteLine("Garbage recvd, in StopMelsatia, stopping");
						Stop();
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Code 2 with the folder name; returns the string reply or null. The local temp shadows
		/// the field of the same name, which ParseResponseString still uses to hold the result.
		/// </summary>
		public string getFolderPath(string folderEnum)
		{
			string temp = null;
			lock(lockObject)
			{
				if(conn == null) return null;
				temp = 2 + OwnMarshaller.DELIMITER + folderEnum + OwnMarshaller.DELIMITER;
				if(conn != null && conn.IsConnected)
					conn.SendData(System.Text.Encoding.UTF8.GetBytes(temp), 0, System.Text.Encoding.UTF8.GetByteCount(temp));
				else return null;
				start = 0;
				if(getData())
				{
					try
					{
						return ParseResponseString();
					}
					catch
					{
						Console.WriteLine("Garbage recvd, in getFolderPath, stopping");
						Stop();
					}
				}
			}
			return null;
		}


		/// <summary>
		/// Code 6. Replaces the cached cInfo with the parsed list. Returns null when there are no
		/// cards, no connection, or a reply that cannot be parsed, which also stops the device.
		/// </summary>
		public CardInfo[] getStorageCardsInfo()
		{
			lock(lockObject)
			{
				string temp = 6 + OwnMarshaller.DELIMITER;
				if(conn != null && conn.IsConnected)
					conn.SendData(System.Text.Encoding.UTF8.GetBytes(temp), 0, System.Text.Encoding.UTF8.GetByteCount(temp));
				else return null;
				start = 0;
				if(getData())
				{
					try
					{
						return ParseAllStorageCards();
					}
					catch
					{
						Console.WriteLine("Garbage recvd, in getPkgSize, stopping");
						Stop();
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Code 15 with a store id. The parsed array is also stored on the first cached CardInfo
		/// whose storeid matches, so that link only happens after getStorageCardsInfo has filled
		/// cInfo. A parse error is only logged, does not stop the device, and returns null.
		/// </summary>
		public Subscription[] populateSubscriptions(string storeId)
		{
			lock(lockObject)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(15);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(storeId);
				sb.Append(OwnMarshaller.DELIMITER);
				if(conn != null && conn.IsConnected)
					conn.SendData(System.Text.Encoding.UTF8.GetBytes(sb.ToString()), 0, System.Text.Encoding.UTF8.GetByteCount(sb.ToString()));
				else return null;
				start = 0;
				if(getData())
				{
					Subscription[] subs = null;
					try
					{
						subs = ParseSubscriptions();
						if(cInfo != null)
						{
							foreach(CardInfo cf in cInfo)
							{
								if(cf.storeid == storeId)
								{
									cf.subs = subs;
									break;
								}
							}
						}
					}
					catch(Exception e)
					{
						Console.WriteLine(e.Message);
					}
					return subs;
				}
			}
			return null;
		}

		/// <summary>
		/// Code 16 with subscription and store ids; returns the int64 reply, or 0 on any failure.
		/// Local variables stand in for the length and temp fields in this read.
		/// </summary>
		public long getSubscriptionSize(string subscriptionId, string storeId)
		{
			lock(lockObject)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(16);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(subscriptionId);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(storeId);
				sb.Append(OwnMarshaller.DELIMITER);

				if(conn != null && conn.IsConnected)
					conn.SendData(System.Text.Encoding.UTF8.GetBytes(sb.ToString()), 0, System.Text.Encoding.UTF8.GetByteCount(sb.ToString()));
				else return 0;
				start = 0;
				if(getData())
				{
					try
					{
						int tempInt = 0;
						string tempString = string.Empty;
						long tempLong = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref tempInt, ref tempString);
						return tempLong;
					}
					catch{}
				}
			}
			return 0;
		}


		/// <summary>
		/// Code 7. A subscription with no local packages is first registered for manual updates,
		/// then marshalSubscription builds the message, and an unknown id returns false without
		/// sending. On a true reply the device's store id follows; it is parsed as a Guid and the
		/// subscription is recorded against that store locally.
		/// </summary>
		public bool addSubscriptionToMobileStore(string SubscriptionId, string cardId)
		{
			bool retVal = false;
			lock(lockObject)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(7);
				sb.Append(OwnMarshaller.DELIMITER);
				//Add the subscription in your store
				Package[] packages = StoreManager.Instance.GetPackages(SubscriptionId);
				if(packages == null || packages.Length == 0)
					UpdateManager.Instance.AddSubscription(SubscriptionId, UpdateType.Manual);
				String IMessageConstant = this.marshalSubscription(sb, SubscriptionId, cardId);
				if(IMessageConstant == null) return false;
				if(conn != null && conn.IsConnected)
					conn.SendData(System.Text.Encoding.UTF8.GetBytes(IMessageConstant),
						0, System.Text.Encoding.UTF8.GetByteCount(IMessageConstant));
				else return false;
				start = 0;
				if(getData())
				{
					try
					{
						retVal = ParseResponseBoolean();//returns mobileStoreId
						if(retVal)
						{
							string tempStoreId = string.Empty;
							// The store id directly follows the boolean in the same reply, so the
							// cursor must not be reset between the two reads.
							OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref tempStoreId);
							Guid g = new Guid(tempStoreId);
							StoreManager.Instance.SubscribeStore(g, SubscriptionId);
						}
					}
					catch
					{
						Console.WriteLine("Error in recv, in AddSubscription. Stopping");
						Stop();
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Code 8. The sync callbacks are swapped in before sending, so later sync notifications
		/// from the service go to this caller. The reply holds success, then busy, and only when
		/// success is true and busy is false, the store id used to unsubscribe locally.
		/// </summary>
		public bool removeAndDeleteSubscription(string SubscriptionId, string cardId, out bool subscriptionBusy,
			syncStart syncStartCallback, syncProgress progressCallback, syncEnd endCallback)
		{
			bool retVal;
			lock(lockObject)
			{
				musService.replaceSyncCallbacks(syncStartCallback, progressCallback, endCallback);
				subscriptionBusy = false;
				retVal = false;
				StringBuilder sb = new StringBuilder();
				sb.Append(8);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(SubscriptionId);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(cardId);
				sb.Append(OwnMarshaller.DELIMITER);
				string IMessageConstant = sb.ToString();
				if(conn != null && conn.IsConnected)
					conn.SendData(System.Text.Encoding.UTF8.GetBytes(IMessageConstant),
						0, System.Text.Encoding.UTF8.GetByteCount(IMessageConstant));
				else return false;
				start = 0;
				if(getData())
				{
					try
					{
						retVal = ParseResponseBoolean();
						subscriptionBusy = ParseResponseBoolean();
						if(retVal == true && subscriptionBusy == false)
						{
							string mobileStoreId = string.Empty;
							OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref mobileStoreId);
							Guid g = new Guid(mobileStoreId);
							StoreManager.Instance.UnsubscribeStore(g, SubscriptionId);
						}
					}
					catch
					{
						Console.WriteLine("Error in RemoveSubs, stopping");
						Stop();
					}
				}
				return retVal;
			}
		}

		/// <summary>
		/// Code 9. Layout: store id, number of ids, then each id followed by its local
		/// LastUpdatedTime in ticks; for ids [a, b] in store s that is 9 D s D 2 D a D ta D b D tb
		/// D, with D the delimiter. A null or empty array sends a count of 0. GetSubscription must
		/// return a subscription for every id, since its time is read directly.
		/// </summary>
		public bool SyncSubscription(string[] subscriptionIds, string storeId, syncStart syncStartCallback,
			syncProgress progressCallback, syncEnd endCallback)
		{
			lock(lockObject)
			{
				musService.replaceSyncCallbacks(syncStartCallback, progressCallback, endCallback);
				StringBuilder sb = new StringBuilder();
				sb.Append(9);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(storeId);
				sb.Append(OwnMarshaller.DELIMITER);
				if(subscriptionIds == null || subscriptionIds.Length == 0)
				{
					sb.Append(0);
					sb.Append(OwnMarshaller.DELIMITER);
				}
				else
				{
					sb.Append(subscriptionIds.Length);
					sb.Append(OwnMarshaller.DELIMITER);
					Subscription subscri = null;
					for(int i=0; i<subscriptionIds.Length; i++)
					{
						//Add the subscription in your store
						Package[] packages = StoreManager.Instance.GetPackages(subscriptionIds[i]);
						if(packages == null || packages.Length == 0)
							UpdateManager.Instance.AddSubscription(subscriptionIds[i], UpdateType.Manual);
						sb.Append(subscriptionIds[i]);
						sb.Append(OwnMarshaller.DELIMITER);
						subscri = StoreManager.Instance.GetSubscription(subscriptionIds[i]);
						sb.Append(subscri.LastUpdatedTime.Ticks);
						sb.Append(OwnMarshaller.DELIMITER);				
					}
				}
				if(conn != null && conn.IsConnected)
					conn.SendData(System.Text.Encoding.UTF8.GetBytes(sb.ToString()),
						0, System.Text.Encoding.UTF8.GetByteCount(sb.ToString()));
				else return false;
				start = 0;
				if(getData())
				{
					try
					{
						return ParseResponseBoolean();
					}
					catch
					{
						Console.WriteLine("Error in Update Subs, stopping");
						Stop();
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Code 10. The device replies with its version string, and the desktop version comes from
		/// version.xml under the install directory for getPlatform() and arm. Returns true when the
		/// device version is the same or newer, and false when the desktop file is newer. It also
		/// returns false on any error or when the document element has a non-element child such as
		/// a comment.
		/// </summary>
		public bool isNewerVersion()
		{
			lock(lockObject)
			{
				if(conn == null) return false;
				string message = 10 + OwnMarshaller.DELIMITER;
				if(conn.IsConnected)
					conn.SendData(System.Text.Encoding.UTF8.GetBytes(message), 0, System.Text.Encoding.UTF8.GetByteCount(message));
				else return false;
				start = 0;
				if(getData())
				{
					try
					{
						string str = ParseResponseString();
						string versionId = string.Empty;
						System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
						// With no resolver, external resources referenced by the file are not
						// fetched.
						doc.XmlResolver = null;
						doc.Load(Path.Combine(DeviceConstants.WELRARIO_INSTALL_DIR_PATH, getPlatform(), "arm", DeviceConstants.WELRARIO_DIR, "version.xml"));
						System.Xml.XmlNode docElement = doc.DocumentElement;
						foreach(System.Xml.XmlNode item in docElement.ChildNodes)
						{
							if(item.NodeType == System.Xml.XmlNodeType.Element)
							{
								if(String.Compare(item.Name, "VersionID", true) == 0)
								{
									versionId = Convert.ToString(item.InnerText);
								}
							}
							else
							{
								return false;
							}
						}
						
						// The comparison uses ClientVersion's > operator, not string order.
						ClientVersion currVersion = new ClientVersion(str);
						ClientVersion newVersion = new ClientVersion(versionId);
						
						return (newVersion > currVersion)?false:true;
					}
					catch
					{
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Code 11 with store id, start offset and length. The raw reply is handed back unparsed:
		/// CardLogs gets the whole buffer, the cursor just past the reply code, and buffer.Length
		/// as its length. Inside this method, length is the parameter, not the field.
		/// </summary>
		public CardLogs getLogFile(long beginAt, int length, CardInfo inf)
		{
			lock(lockObject)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(11);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(inf.storeid);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(beginAt);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(length);
				sb.Append(OwnMarshaller.DELIMITER);
				string IMessageConstant = sb.ToString();
				try
				{
					if(conn != null && conn.IsConnected)
						conn.SendData(System.Text.Encoding.UTF8.GetBytes(IMessageConstant),
							0, System.Text.Encoding.UTF8.GetByteCount(IMessageConstant));
					else return null;
					start = 0;
					CardLogs ret;
					if(getData())
					{
						ret = new CardLogs();
						ret.id = inf.cardname;
						ret.start = start;
						ret.buffer = buffer;
						ret.length = buffer.Length;
						return ret;
					}
				}
				catch
				{
				}
			}
			return null;
		}

		/// <summary>
		/// Code 12; any exception yields false rather than stopping the device.
		/// </summary>
		public bool deleteLogFile(string id)
		{
			lock(lockObject)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(12);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(id);
				sb.Append(OwnMarshaller.DELIMITER);
				string IMessageConstant = sb.ToString();
				try
				{
					if(conn != null && conn.IsConnected)
						conn.SendData(System.Text.Encoding.UTF8.GetBytes(IMessageConstant),
							0, System.Text.Encoding.UTF8.GetByteCount(IMessageConstant));
					else return false;
					start = 0;
					if(getData())
					{
						return ParseResponseBoolean();
					}
				}
				catch
				{
				}
			}
			return false;
		}

		/// <summary>
		/// Decided once: the first read for an IP device asks isDeviceConnectedOnRapi and caches
		/// the answer, and a non-RAPI result also clears rapi.
		/// </summary>
		public bool isconnectedByRapi
		{
			get
			{

				if(knowIsRapiDevice == false)
				{
					isRapiDevice = isDeviceConnectedOnRapi();
					knowIsRapiDevice = true;

					if(isRapiDevice == false)
					{
						rapi = null; //it was not initialised anyways, so no probs in setting it to null!.
					}
				}
				return isRapiDevice;
			}
		}

		/// <summary>
		/// Code 13. The reply is awaited but its content is ignored.
		/// </summary>
		public void killAllMelsatia()
		{
			lock(lockObject)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(13);
				sb.Append(OwnMarshaller.DELIMITER);
				start = 0;
				if(conn != null && conn.IsConnected)
					conn.SendData(System.Text.Encoding.UTF8.GetBytes(sb.ToString()), 0, System.Text.Encoding.UTF8.GetByteCount(sb.ToString()));
				else return;
				getData();
			}
		}

		/// <summary>
		/// Returns the cached list without contacting the device; null until a card list has been
		/// parsed.
		/// </summary>
		public CardInfo[] getCardInfo
		{ 
			get
			{
				return cInfo;
			}
		}

		/// <summary>
		/// Reads total, free and library sizes in that order from the cursor and clamps negatives
		/// to 0. card may be null, leaving cardname for the caller to fill.
		/// </summary>
		private CardInfo ParseResponseCard(Cards card)
		{
			CardInfo inf = new CardInfo();
			if(card != null)
				inf.cardname = card.cardName;
			inf.totalSpace = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref length, ref temp);
			inf.freeSpace = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref length, ref temp);
			inf.librarysize = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref length, ref temp);
			inf.card = card;
			if(inf.totalSpace < 0)
				inf.totalSpace = 0;
			if(inf.librarysize < 0)
				inf.librarysize = 0;
			if(inf.freeSpace < 0)
				inf.freeSpace = 0;
			return inf;
		}

		/// <summary>
		/// These helpers read the next field at the current cursor, so they must be called in the
		/// order the device wrote the fields.
		/// </summary>
		private bool ParseResponseBoolean()
		{
			return OwnMarshaller.getBoolean(buffer, bytesRead, ref start, ref length, ref temp);
		}

		/// <summary>
		/// The string lands in the shared temp field, which the next read may overwrite.
		/// </summary>
		private string ParseResponseString()
		{
			OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref temp);
			return temp;
		}

		/// <summary>
		/// Returns 0 for an empty reply or a negative size.
		/// </summary>
		private long ParseResponsePackageSize()
		{
			if(bytesRead < 1) return 0;
			long rt = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref length, ref temp);
			if(rt < 0) return 0;
			return rt;
		}

		/// <summary>
		/// Takes the next reply from the queue; when mq is null, the previous buffer is kept. A
		/// dropped connection gives false. The leading int32 is the reply code, stored in action;
		/// if it cannot be read, the device is stopped and false is returned.
		/// </summary>
		private bool getData()
		{
			if(mq != null)
				buffer = mq.devGetData(out bytesRead);
			if(conn != null && conn.IsConnected == false)
				return false;
			try
			{
				action = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref length, ref temp);
			}
			catch
			{
				this.Stop();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Card list in a second layout: a count, then for each card the three sizes read by
		/// ParseResponseCard followed by its name. A parse error returns null without stopping the
		/// device, and cInfo may then hold a partly filled array.
		/// </summary>
		private CardInfo[] ParseStorageCards()
		{
			try
			{
				int count = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref length, ref temp);
				cInfo = new CardInfo[count];
				for(int i = 0; i < count; i++)
				{
					this.cInfo[i] = this.ParseResponseCard(null);
					OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref this.cInfo[i].cardname);
				}
				return cInfo;
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// <para>
		/// checks if the device is connected by rapi or not.
		/// </para>
		/// <para>
		/// To check for that, it checkes if the connection was local(handled by the same initialization thread).
		/// if so it returns true, else makes a device request message(defined by id 14) to the
		/// device to check if it is connected by rapi. If yes, it is supposed.
		/// </para>
		/// </summary>
		/// <returns></returns>
		private bool isDeviceConnectedOnRapi()
		{
			// A null conn throws here and returns false through the outer catch; a loopback peer
			// counts as RAPI without asking the device.
			try
			{
				if(conn.getRemoteIP.Equals(System.Net.IPAddress.Loopback))
				{
					return true;
				}
				else
				{
					// Otherwise code 14 asks the device, which answers with a boolean.
					string message = 14 + OwnMarshaller.DELIMITER;
					lock(lockObject)
					{
						if(conn.IsConnected == true)
							conn.SendData(System.Text.Encoding.UTF8.GetBytes(message), 0, System.Text.Encoding.UTF8.GetByteCount(message));
						else
							return false;
						start = 0;
						if(getData())
						{
							try
							{

								return ParseResponseBoolean();
							}
							catch
							{
							}
						}
					}
					return false;
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Disconnects RAPI sync. doesnt touch IP sync.
		/// </summary>
		public void disconnect()
		{
			// Unlike Stop, this leaves rapi, its handlers and DisconnectedEvent in place.
			if(rapi != null)
			{
				rapi.Disconnect();
			}
		}

		/// <summary>
		/// synchornously connect the device to desktop rapi sync.
		/// </summary>
		/// <returns></returns>
		public void connect()
		{
			if(rapi != null)
			{
				if(rapi.Connected == false)
					rapi.Connect();
			}
		}

		/// <summary>
		/// asynchronously connect over rapi.
		/// </summary>
		public void asyncConnect()
		{
			if(rapi != null)
			{
				if(rapi.Connected == false)
					rapi.Connect(false, -1);
			}
		}

		/// <summary>
		/// <para> Returns device storage(not for memorycards) path where melsatia is installed.
		/// </para>
		/// <para>
		/// this information is stored in melsatia registry path.
		/// </para>
		/// </summary>
		/// <returns></returns>
		public string getInstallPath()
		{
			// rapi must be non-null; returns an empty string when disconnected or when no registry
			// was built.
			if(rapi.Connected == false)
			{
				return string.Empty;
			}
			if(melsatiaRegistry == null)
			{
				return string.Empty;
			}
			return melsatiaRegistry.getInstallPath();
		}


		/// <summary>
		/// applicable only for rapi devices. 
		/// recursively deletes a directory.
		/// </summary>
		/// <param name="dirPath"></param>
		/// <returns></returns>
		public void removeDirectory(string dirPath, bool throwException)
		{
			if(rapi.Connected == false)
			{
				return;
			}
			// Nothing is done when the path does not exist.
			if(this.fileExists(dirPath))
			{
				rapi.RemoveDeviceDirectory(dirPath, true, throwException);
			}
		}

		/// <summary>
		/// applicable only for rapi connected device.
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		public bool fileExists(string filePath)
		{
			if(rapi.Connected == false)
			{
				return false;
			}
			return rapi.DeviceFileExists(filePath);
		}

		/// <summary>
		/// applicable only for rapi device
		/// deletes a file.
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		public bool deleteFile(string filePath)
		{
			if(rapi.Connected == false)
			{
				return false;
			}
			try
			{
				// A missing file counts as success; false comes only from a disconnected device or
				// a delete that throws.
				if(rapi.DeviceFileExists(filePath) == true)
				{
					rapi.DeleteDeviceFile(filePath, true);
				}
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// applicable only for rapi device.
		/// clears all registry keys installed by melsatia.
		/// </summary>
		/// <returns></returns>
		public bool clearSettings(bool isUpgrading)
		{
			try
			{
				// True only when connected and a registry exists; errors from clearSettings become
				// false.
				if(rapi.Connected == true)
				{
					if(melsatiaRegistry != null)
					{
						melsatiaRegistry.clearSettings(isUpgrading);
						return true;
					}
				}
			}
			catch(Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// applicable only for rapi device.
		/// checks if the device has melsatia installed in it or not.
		/// <para> Takes help of registry to check that information.
		/// </para>
		/// </summary>
		/// <returns></returns>
		public bool isWelraRio()
		{
			try
			{
				// Needs melsatiaRegistry; when it is null the call throws and the catch gives
				// false.
				IDeviceSetting.INSTALLSTATUS status = melsatiaRegistry.readDeviceInstallKey();
				if(status == IDeviceSetting.INSTALLSTATUS.INSTALLED)
				{
					return true;
				}
			}
			catch{}
			return false;
		}

		/// <summary>
		/// <para>
		/// applicable only for rapi device.
		/// uses rapi to create melsatia shortcut on the device.
		/// </para>
		/// <para>
		/// Obsolete. Dont use it any way.
		/// </para>
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="appName"></param>
		/// <returns></returns>
		public bool createMelsatiaProgramShortcut(SystemFolders folder, string appName)
		{
			// An existing shortcut is deleted before it is created again; an empty folder path or
			// any RAPI error gives false.
			string path = this.getProgramFolderPath(folder);
			try
			{
				if(path != string.Empty)
				{
					if(this.fileExists(Path.Combine(path, DeviceConstants.MELSATIA_SHORTCUT)))
					{
						deleteFile(Path.Combine(path, DeviceConstants.MELSATIA_SHORTCUT));
					}
					rapi.CreateDeviceShortcut(Path.Combine(path, DeviceConstants.MELSATIA_SHORTCUT), appName);
					return true;
				}

			}
			catch
			{
			}
			return false;

		}

		/// <summary>
		/// applicable only for rapi device.
		/// </summary>
		/// <param name="folder"></param>
		/// <returns></returns>
		public string getProgramFolderPath(SystemFolders folder)
		{
			if(rapi == null || rapi.Connected == false)
			{
				return string.Empty;
			}
			string path = string.Empty;
			try
			{
				path = rapi.GetDeviceSystemFolderPath(folder);
			}
			catch
			{
			}
			// null and empty both become empty, which the callers treat as "no folder".
			if(path == null || path == string.Empty) path = string.Empty;
			return path;
		}

		/// <summary>
		/// Also used as a folder name in the version.xml path read by isNewerVersion.
		/// </summary>
		public string getPlatform()
		{
			return "PocketPCSDK2003";
		}

		/// <summary>
		/// Every processor type, listed or not, yields "arm".
		/// </summary>
		public string getProcessor(ProcessorType processorType)
		{
			string proc = "arm";
			switch(processorType)
			{
				case ProcessorType.SHx_SH3:
				case ProcessorType.SHx_SH4:
				case ProcessorType.Intel_386:
				case ProcessorType.PPC_403:
				case ProcessorType.Intel_486:
				case ProcessorType.Intel_Pentium:
				case ProcessorType.PPC_601:
				case ProcessorType.PPC_603:
				case ProcessorType.PPC_604:
				case ProcessorType.PPC_620:
				case ProcessorType.Intel_PentiumII:
				case ProcessorType.Motorola_821:
				case ProcessorType.ARM720:
				case ProcessorType.ARM820:
				case ProcessorType.Intel_IA64:
				case ProcessorType.ARM920:
				case ProcessorType.StrongARM:
				case ProcessorType.MIPS_R4000:
				case ProcessorType.Hitachi_SH3:
				case ProcessorType.Hitachi_SH3E:
				case ProcessorType.Hitachi_SH4:
				case ProcessorType.Alpha_21064:
					break;
				case ProcessorType.ARM_7TDMI:
					proc = "arm";
					break;
				default:
					proc = "arm";
					break;
			}
			return proc;
		}

		public void mkDir(string dirPath)
		{
			if(rapi.Connected == false)
			{
				return;
			}
			// Skips a path that already exists.
			if(rapi.DeviceFileExists(dirPath) == false)
			{
				rapi.CreateDeviceDirectory(dirPath);
			}

		}

		public void mkDir(string dirPath, bool hiddentrue)
		{
			if(rapi.Connected == false)
			{
				return;
			}
			// Creates the folder without checking whether it exists, then marks it hidden.
			rapi.CreateDeviceDirectory(dirPath);
			rapi.SetDeviceFileAttributes(dirPath, RAPI.RAPIFileAttributes.Hidden);
		}

		/// <summary>
		/// Builds each prefix in turn and creates the missing ones. For \a\b the parts are "", "a"
		/// and "b": the empty first prefix is skipped, then \a and \a\b are checked and created as
		/// needed. Any exception gives false.
		/// </summary>
		public bool mkDirs(string dirPath)
		{
			/*RAPI mkdir creates directories recursively. 
			 * if melsatia = \a\b\c\d, and at the time of this method call, a,
			 * c, d, dont exist and b exists, then this method will try 
			 * to create a, c, d, and at the time of the above call will fail, and we want melsatia to be created.
			 * thats why this method.
			 */
			try
			{
				if(rapi.Connected == false)
				{
					return false;
				}
				if(dirPath.Length <= 0)
					return false;
				string[] paths = dirPath.Split('\\');
				string path = "";
				foreach(string dir in paths)
				{
					path += dir;
					if(path.Length != 0 && this.fileExists(path) == false)
					{
						this.mkDir(path);
					}
					path += "\\";
				}
				return true;
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// copies a file, overwrites if the file already exists.
		/// </summary>
		/// <param name="srcFilePath"></param>
		/// <param name="targetFilePath"></param>
		/// <returns></returns>
		public bool copyFile(string srcFilePath, string targetFilePath)
		{
			if(rapi.Connected == false)
			{
				return false;
			}
			// The target is removed first and the copy also asks to overwrite; copy errors are not
			// caught here.
			if(this.fileExists(targetFilePath))
			{
				this.deleteFile(targetFilePath);
			}

			rapi.CopyFileToDevice(srcFilePath, targetFilePath, true);	
			return true;
		}

		/// <summary>
		/// <para>
		/// copies the entires in srcDirectoryPath to to targetDirectoryPath.
		/// </para>
		/// for each file copy operation, executes the progressEvent array specified.
		/// </summary>
		/// <param name="srcDirectoryPath"></param>
		/// <param name="targetDirectoryPath"></param>
		/// <param name="progressEvents"></param>
		/// <returns></returns>
		public bool copyFileRecursively(string srcDirectoryPath, string targetDirectoryPath, InstallProgressEvent[] progressEvents)
		{
			if(rapi.Connected == false)
			{
				return false;
			}
			// Creates the target folder if missing, copies each file, and calls every non-null
			// progress event once per file; for 3 files and 2 events that is 6 calls at this
			// level. Subfolders are then handled by recursion, with device paths joined by
			// backslashes.
			this.mkDir(targetDirectoryPath);
			DirectoryInfo d = new DirectoryInfo(srcDirectoryPath);
			FileInfo[] files = d.GetFiles();
			foreach(FileInfo file in files)
			{
				Console.WriteLine(file.FullName);
				this.copyFile(file.FullName, (targetDirectoryPath+"\\"+file.Name));
				if(progressEvents != null)
				{
					foreach(InstallProgressEvent progressEvent in progressEvents)
					{
						if(progressEvent != null)
						{
							progressEvent();
						}
					}
				}
			}
			DirectoryInfo[] infos = d.GetDirectories();
			foreach(DirectoryInfo dInfos in infos)
			{
				this.copyFileRecursively(srcDirectoryPath + "\\" + dInfos.Name, targetDirectoryPath + "\\" + dInfos.Name, progressEvents);
			}
			return true;
		}


		public string getDeviceProgramFilesFolderPath()
		{
			// Falls back to DeviceConstants.DEFAULT_PROGRAM_FILES when RAPI gives no path.
			string path = this.getProgramFolderPath(SystemFolders.ProgramFiles);			
			if(path != null && path != string.Empty)
			{
				return path;
			}
			return DeviceConstants.DEFAULT_PROGRAM_FILES;
		}

		public bool registerAsWelraRio(string installPath)
		{

			try
			{
				// Writes the installed status, the install path and the tracking key; true only
				// when all three calls succeed on a connected device with a registry.
				if(rapi.Connected == true)
				{
					if(melsatiaRegistry != null)
					{
						melsatiaRegistry.setDeviceInstallKey(IDeviceSetting.INSTALLSTATUS.INSTALLED);
						melsatiaRegistry.setInstallPath(installPath);
						melsatiaRegistry.setTrackingKey();
						return true;
					}
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// changes a true to rapi conneccted type.
		/// </summary>
		public void changeToRapiDevice()
		{
			// Marks the device as RAPI-connected without asking it; rapi must already be set for
			// the handler registration.
			isRapiDevice = true;
			knowIsRapiDevice = true;
			registerRapiDisconnectEvents();
		}

		public bool SuppressAllEvents
		{
			set
			{
				// Turning suppression on also makes sure the Stop handler is attached, so rapi
				// must be set; turning it off leaves handlers as they are.
				if(value == true)
				{
					this.registerRapiDisconnectEvents();
				}
				suppressAllEvents = value;
			}
		}

		/// <summary>
		/// attempts to create a shortcut on the "Programs" folder of windows explorer in the device.
		/// first tries to create in user's Programs folder, if fails, tries to crate it in any of
		/// the all users's programs folder. need to handle it on wrapper side, since it does not make
		/// any sense on desktop as what an all user's folder is.
		/// applicable only for rapi device.
		/// </summary>
		/// <param name="installPath"></param>
		public bool createShortcuts(string installPath)
		{
			// make sure the app path is appropriately quoted
			string appName = '"' + Path.Combine(installPath, 
				DeviceConstants.DeviceCalroNixExe) + '"';
			try
			{
				// allUser stays true unless the StartMenu folder holds at least 7 entries that are
				// not directories, attribute 16 being the Win32 directory flag. For example, 9
				// entries of which 3 are directories leave a count of 6, so a StartMenu shortcut
				// is created. The Programs shortcut is always attempted afterwards, and its result
				// is returned.
				bool allUser = true;
				string programs = getProgramFolderPath(SystemFolders.Programs);
				if(programs != string.Empty)
				{
					string userPrograms = getProgramFolderPath(SystemFolders.StartMenu);
					if(userPrograms != string.Empty)
					{
						FileList files = rapi.EnumFiles(userPrograms + "\\*");
						if(files.Count >= 7)
						{
							int count = files.Count;
							for(int i = 0; i < files.Count; i++)
							{
								if(files[i].FileAttributes == 16)
								{
									count--;
								}
							}
							if(count >= 7)
							{
								allUser = false;
							}
						}
					}
				}
				if(allUser)
					this.createMelsatiaProgramShortcut(SystemFolders.StartMenu, appName);
			}
			catch
			{
			}
			return this.createMelsatiaProgramShortcut(SystemFolders.Programs, appName);
		}

		/// <summary>
		/// creates a alphanumeric GUID which is used to identify the device.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public string createOwnId(string path)
		{
			// false overwrites any existing ownid.txt; the GUID string is written on one line and
			// returned.
			StreamWriter w = new StreamWriter(Path.Combine(path, "ownid.txt"), false);
			string str;
			str = System.Guid.NewGuid().ToString();
			w.WriteLine(str);
			w.Close();
			return str;
		}

		public void setVitalOperationBegins()
		{
			// Both calls need the registry built by the Rapi setter or by isMelsatiaInstalled, and
			// they use the backing field directly.
			this._melsatiaRegistry.operationBegins();
		}

		public void setVitalOperationEnds()
		{
			this._melsatiaRegistry.operationCompleted();
		}



		/// <summary>
		/// Record layout for each card, in read order: name, full path, free space, library size,
		/// store id, total space, user id. A count of 0 or less leaves cInfo null. Unlike
		/// ParseResponseCard, sizes are not clamped.
		/// </summary>
		CardInfo[] ParseAllStorageCards()
		{
			cInfo = null;
			int count = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref length, ref temp);
			if(count > 0)
			{
				cInfo = new CardInfo[count];
				for(int i = 0; i < count; i++)
				{
					cInfo[i] = new CardInfo();
					OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref cInfo[i].cardname);
					OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref cInfo[i].fullPath);
					cInfo[i].freeSpace = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref length, ref temp);
					cInfo[i].librarysize = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref length, ref temp);
					OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref cInfo[i].storeid);
					cInfo[i].totalSpace = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref length, ref temp);
					OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref cInfo[i].userid);
				}
			}
			return cInfo;
		}

		/// <summary>
		/// Reads a count, then for each entry a site flag and the type-specific fields. The common
		/// fields follow: description, id, last-updated ticks, name, size and the subscribed store
		/// Guid. A count of 0 or less returns null.
		/// </summary>
		Subscription[] ParseSubscriptions()
		{
			Subscription[] ret = null;
			int countSubs = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref length, ref temp);
			if(countSubs > 0)
			{
				ret = new Subscription[countSubs];
				for(int i = 0; i < ret.Length; i++)
				{
					bool isSite = OwnMarshaller.getBoolean(buffer, bytesRead, ref start, ref length, ref temp);
					if(isSite)
					{
						Melsatia.MySites.Site sub = new Melsatia.MySites.Site();
						ret[i] = sub;
						string tempString = "";
						OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref tempString);
						sub.SiteURL = tempString;
						int tempInt = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref length, ref temp);
						sub.SiteFilterType = getEnum(tempInt);
						sub.SiteLinkLevel = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref length, ref temp);
						tempString = "";
						OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref tempString);
						sub.Tags = tempString;
						tempString = "";
						OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref tempString);
						sub.Source = tempString;
						sub.SitePageLimit = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref length, ref temp);
						sub.SiteSizeLimit = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref length, ref temp);
						sub.UpdateTime = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref length, ref temp);
						tempString = "";
						OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref tempString);
						// An empty file type list is stored as "0".
						if(tempString.Length == 0)
						{
							sub.FileTypes = "0";
						}
						else
						{
							sub.FileTypes = tempString;
						}
						sub.FileSize = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref length, ref temp);
						sub.Type = Subscription.SubscriptionType.MySites;
					}
					else
					{
						Subscription sub = new Subscription();
						ret[i] = sub;
						string tempString = string.Empty;
						OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref tempString);
						sub.Categories = tempString;
						string updateUrl = string.Empty;
						OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref updateUrl);
						// An empty update URL falls back to the configured update server.
						sub.UpdateserverUrl = (updateUrl != string.Empty) ? updateUrl : ConfigurationManager.GetUpdateServer();
						string regUrl = string.Empty;
						OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref regUrl);
						sub.RegistryUrl = regUrl;
						string tempStr = string.Empty;
						OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref tempStr);
						sub.Imageurl = tempStr;
						tempStr = string.Empty;
						OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref tempStr);
						sub.Smallimageurl = tempStr;
						tempStr = string.Empty;
						OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref tempStr);
						sub.Homepage = tempStr;
						tempStr = string.Empty;
						OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref tempStr);
						sub.Language = tempStr;
						sub.Maxsize = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref length, ref temp);
						tempStr = string.Empty;
						OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref tempStr);
						sub.Author = tempStr;
						tempStr = string.Empty;
						OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref tempStr);
						sub.Application = tempStr;
						sub.Type = Subscription.SubscriptionType.Subscription;
					}
					string temp2 = "";
					OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref temp2);
					ret[i].Description = temp2;

					string temp3 = "";
					OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref temp3);
					ret[i].Id = temp3;

					ret[i].LastUpdatedTime = new DateTime(OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref length, ref temp));

					string temp4 = "";
					OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref temp4);
					ret[i].Name = temp4;

					ret[i].Size = OwnMarshaller.getInt64(buffer, bytesRead, ref start, ref length, ref temp);
					// Sites always end with Size 0, whatever the device sent.
					if(ret[i] is Melsatia.MySites.Site)
					{
						ret[i].Size = 0;
					}

					string temp5 = string.Empty;
					OwnMarshaller.getAction(buffer, bytesRead, ref start, ref length, ref temp5);
					// Each parsed subscription is linked to exactly one store; a malformed Guid
					// string throws to the caller.
					Guid g = new Guid(temp5);
					ret[i].SubscribedStore = new Guid[1] { g };
				}
			}
			return ret;
		}
		
		/// <summary>
		/// Appends the subscription fields after the request code that the caller has already put
		/// in sb. If the subscription is unknown it returns null. In that case
		/// addSubscriptionToMobileStore returns false without sending.
		/// </summary>
		string marshalSubscription(StringBuilder sb, string subId, string cardId)
		{
			Subscription sub = StoreManager.Instance.GetSubscription(subId);
			if(sub == null) return null;
			// Common fields: description, id, image copy flag, last-updated ticks, name, size and
			// card id, then a site flag appended as True or False text.
			sb.Append(sub.Description);
			sb.Append(OwnMarshaller.DELIMITER);
			sb.Append(sub.Id);
			sb.Append(OwnMarshaller.DELIMITER);
			sb.Append(sub.ImageCopyFlag);
			sb.Append(OwnMarshaller.DELIMITER);
			sb.Append(sub.LastUpdatedTime.Ticks);
			sb.Append(OwnMarshaller.DELIMITER);
			sb.Append(sub.Name);
			sb.Append(OwnMarshaller.DELIMITER);
			sb.Append(sub.Size);
			sb.Append(OwnMarshaller.DELIMITER);
			sb.Append(cardId);
			sb.Append(OwnMarshaller.DELIMITER);
			if(sub.Type == Subscription.SubscriptionType.MySites)
			{
				sb.Append(true);
				sb.Append(OwnMarshaller.DELIMITER);
				Melsatia.MySites.Site site = sub as Melsatia.MySites.Site;
				sb.Append(site.SiteURL);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(site.SiteLinkLevel);
				sb.Append(OwnMarshaller.DELIMITER);
				// Sent as its integer value, the same numbers that getEnum maps back.
				sb.Append((int)site.SiteFilterType);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(site.Tags);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(site.Source);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(site.SitePageLimit);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(site.SiteSizeLimit);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(site.UpdateTime);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(site.FileTypes);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(site.FileSize);
				sb.Append(OwnMarshaller.DELIMITER);
			}
			else
			{
				sb.Append(false);
				sb.Append(OwnMarshaller.DELIMITER);
				string unknownCategory = Utils.DefaultCategory;
				// Each occurrence of the default category becomes its text up to and including the
				// first colon, plus the localized word Unknown; a default of the form prefix:rest
				// becomes "prefix:" followed by that word. Without a colon, IndexOf gives -1, so
				// only the localized word remains.
				sb.Append(sub.Categories.Replace(unknownCategory,
					unknownCategory.Substring(0, unknownCategory.IndexOf(":") + 1) +
					Melsatia.Globalization.Resource.Instance.GetResource().GetString("Unknown", Melsatia.Globalization.Resource.Instance.CurrentCulture)));
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(sub.UpdateserverUrl);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(sub.RegistryUrl);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(sub.Imageurl);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(sub.Smallimageurl);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(sub.Homepage);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(sub.Language);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(sub.Maxsize);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(sub.Author);
				sb.Append(OwnMarshaller.DELIMITER);
				sb.Append(sub.Application);
				sb.Append(OwnMarshaller.DELIMITER);
			}

			return sb.ToString();
		}

		Melsatia.MySites.FILTER_TYPE getEnum(int number)
		{
			// 0 to 6 map in order to the seven filter types; any other number falls back to
			// NO_FILTER.
			switch(number)
			{
				case 0:
					return Melsatia.MySites.FILTER_TYPE.NO_FILTER;
				case 1:
					return Melsatia.MySites.FILTER_TYPE.TOP_LEVEL_DOMAIN;
				case 2:
					return Melsatia.MySites.FILTER_TYPE.NEG_TOP_LEVEL_DOMAIN;
				case 3:
					return Melsatia.MySites.FILTER_TYPE.EXACT_DOMAIN;
				case 4:
					return Melsatia.MySites.FILTER_TYPE.NEG_EXACT_DOMAIN;
				case 5:
					return Melsatia.MySites.FILTER_TYPE.SUB_DOMAIN;
				case 6:
					return Melsatia.MySites.FILTER_TYPE.NEG_SUB_DOMAIN;
				default:
					return Melsatia.MySites.FILTER_TYPE.NO_FILTER;
			}
		}
	}
}
