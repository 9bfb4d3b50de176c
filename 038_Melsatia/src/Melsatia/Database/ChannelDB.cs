using core = Melsatia;
using System;
using System.IO;
using System.Xml;
using System.Collections;
using Melsatia.Subscriptions;
using Melsatia.Store;
using Melsatia.Update;
using Melsatia.Localize;
using log4net;

namespace Melsatia.Database
{
    
	/// <summary>
	/// Entity transform 
	/// </summary>
	public enum ChannelEntity
	{
		contentdesc,
		channel,
		subchannel,
		topic,
		package,
		content
	}
   
	/// <summary>
	/// Store Channel Info
	/// </summary>
	[System.Runtime.Remoting.Contexts.Synchronization]
	public class ChannelDB : ContextBoundObject
	{
		/// <summary>
		/// Synchronization on a ContextBoundObject makes the runtime serialize calls into an
		/// instance; the static lock below guards only creation of the singleton.
		/// </summary>
		private static readonly ILog LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private XmlDocument _xmlDocument = null;
		private string _strXmlFilePath;

        /// <summary>
        /// Channel ID to an ArrayList of ServerSubscription, one entry per "sub" child of the
        /// document root.
        /// </summary>
        private Hashtable m_subscriptionListByChannelID = new Hashtable(10);

		private static object _syncRoot = new object();
		private static ChannelDB _self = null;

		/// <summary>
		/// Caches keyed by ID so subscriptions naming the same channel, subchannel or topic share
		/// one object. Refresh clears them, and rebuilding refills the same instances.
		/// </summary>
		private Hashtable m_channels = new Hashtable(10);
		private Hashtable m_subchannels = new Hashtable(10);
		private Hashtable m_topics = new Hashtable(10);		

		public static ChannelDB Instance
		{
			get
			{
				lock(_syncRoot)
				{
					// The first access builds
					// CommonApplicationData\Melsatia\Database\channelInfo.xml, creating the folder
					// if needed.
					if (_self == null)
					{
						//get the path for default store
                        string strPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melsatia");
						strPath = Path.Combine(strPath, "Database");
						if (!Directory.Exists(strPath))
						{
							Directory.CreateDirectory(strPath);
						}
						//create the channelinfo.xml containing channel information
						strPath = Path.Combine(strPath, "channelInfo.xml");
						_self = new ChannelDB(strPath);
					} else {
						// Each later access checks the file again, so a deleted file is fetched
						// and the tables rebuilt.
						_self.GetChannelInfo(true);
					}
				}
				return _self;				
			}
		}

		/// <summary>
		/// Loads the given file directly without trying to fetch it; the int argument is not read.
		/// </summary>
		public ChannelDB(string strXmlFilePath, int ignore)
		{
			_strXmlFilePath = strXmlFilePath;			
			Load();						
		}

		private ChannelDB(string strXmlFilePath)
		{
			_strXmlFilePath = strXmlFilePath;			
			// The fetch comes before Load so a missing file can be obtained first; false skips
			// Refresh because Load follows anyway.
			GetChannelInfo(false);
			Load();
		}

		private void GetChannelInfo(bool refreshDB)
		{
			if(!File.Exists(_strXmlFilePath))
			{
				//get and save the channel info
				try
				{
					// Runs only when the file is absent. Any error is logged and swallowed,
					// leaving the tables as they were.
					UpdateManager.Instance.GetChannelInfoFile(false);
					if(refreshDB)
					{ 
						this.Refresh();
					}
				}
				catch(Exception ex)
				{
                    LOG.Error(ex.Message, ex);
				}				
			}
		}

		/// <summary>
		/// Load xml document into public accessible data structure
		/// </summary>
		private void Load()
		{				
			FileStream fs = null;
			try
			{
				//load the channel info document
				fs=new FileStream(_strXmlFilePath,FileMode.Open,FileAccess.Read,FileShare.Read);
				_xmlDocument=new XmlDocument();
				// A null resolver stops the parser from resolving external entities or DTDs named
				// in the file.
				_xmlDocument.XmlResolver = null;
				_xmlDocument.Load(fs);
				fs.Close();
				CreateDataStructure();
			}
			catch (Exception ex)
			{
				// A missing or unreadable file leaves the tables as they were, empty at first.
				LOG.Error(ex.Message, ex);
				if (fs != null)
					fs.Close();
			}
		}

		public void Refresh()
		{
			// Clearing comes first, so if the reload fails the lookups see empty tables rather
			// than stale ones.
			if(m_channels!=null)
				m_channels.Clear();
			if(m_topics!=null)
				m_topics.Clear();
			if(m_subchannels!=null)
				m_subchannels.Clear();
			if(m_subscriptionListByChannelID!=null)
				m_subscriptionListByChannelID.Clear();

			this.Load();
		}
	
        /// <summary>
        /// Cross-referencing in-memory data structures (few hashtables) used for faster search (retrieval)
        /// </summary>
		private void CreateDataStructure() 
		{
			//create the channel info data objects
			try
			{
                // Tables are created once and reused, so a Refresh refills the cleared instances.
                if (m_subscriptionListByChannelID == null)
                {
                    m_subscriptionListByChannelID = new Hashtable(10);
                }

				if(m_channels==null)
					m_channels = new Hashtable(10);
			
				if(m_subchannels==null)
					m_subchannels = new Hashtable(10);

				if(m_topics==null)
					m_topics = new Hashtable(10);

				//store subscriptions by channels
				XmlElement channeldbRoot=_xmlDocument.DocumentElement;
			    XmlNodeList subnodes = channeldbRoot.ChildNodes;
			    
                for (int psub = 0; psub < subnodes.Count; psub++)
                {
                    XmlNode subnode = subnodes[psub];
                    // Only children named "sub" give a subscription; other nodes come back null
                    // and are skipped.
                    Melsatia.Store.ServerSubscription ss = this.CreateServerSubscription(subnode);
                    if (ss != null)
                    {
                        // A subscription with no channel child throws here. The catch then ends
                        // the build, keeping the entries already added.
                        if (!m_subscriptionListByChannelID.ContainsKey(ss.SubscriptionChannel.ID))
                        {
                            m_subscriptionListByChannelID[ss.SubscriptionChannel.ID] = new ArrayList();
                        }
                        ((ArrayList)m_subscriptionListByChannelID[ss.SubscriptionChannel.ID]).Add(ss);
                    }
                }
                
			}
			catch
			{
				return;
			}
		}


        /// <summary>
        /// Retrieves all the subscriptions stored based on the channel id
        /// </summary>
        /// <param name="channelID">the channel to be retrieved</param>
        /// <returns>An array of subscriptions corresponding to the channel</returns>
        public Melsatia.Store.ServerSubscription[] GetServerSubscriptionsByChannelID(long channelID)
        {
            // The channel ID must be in the table; an unknown ID gives null and the call then
            // throws.
            ArrayList subs = (ArrayList)m_subscriptionListByChannelID[channelID];
            return (Melsatia.Store.ServerSubscription[])subs.ToArray(typeof(Melsatia.Store.ServerSubscription));
        }

        /// <summary>
        /// Optimized (looped only through items in the channelinfo.xml related to the same channel) search for a matching subscription based on the channel and subChannel of the requested subscription
        /// The matched ChannelInfo item will contain all the package types in the XML node with its package list.
        /// </summary>
        /// <param name="sub">the requested subscription</param>
        /// <returns>An array of matched packageTypes for the subscription</returns>
        public Melsatia.Store.Packagetype[] GetPackageTypesForSubscription(Subscription sub)
        {
            ArrayList list = new ArrayList();  
            
            // The channel must be in the table. Entries match on subchannel ID and Size, and every
            // match adds its package types, so duplicates are kept.
            ArrayList subsByChannel = (ArrayList) m_subscriptionListByChannelID[sub.ChannelID];
            int subsCount = subsByChannel.Count;
            
            for (int psub = 0; psub < subsCount; psub++)
            {
                Melsatia.Store.ServerSubscription ss = (Melsatia.Store.ServerSubscription)subsByChannel[psub];
                // A subscription read without a sub-channel child throws here.
                if (ss.SubscriptionSubChannel.Id == sub.SubChannelID && ss.Size == sub.Size)
                {
                    list.AddRange(ss.PackageTypes);
                }
            }
            
            return (Packagetype[]) list.ToArray(typeof(Packagetype));
        }
        

        /// <summary>
        /// Retrieves the Server Subscription data based on an XmlNode having a "sub" tag
        /// Note: the XmlNode may have the following tags: sizes, channel, sub-channel, topic 
        /// </summary>
        /// <param name="serverSubNode">The XmlNode representing the server subscription tags</param>
        /// <returns>A server subscription instance containing Size, Id, Description, ImageURL(nothing to do with package)
        /// ,Channel Info, SubChannel Info and Topic Info</returns>
        private Melsatia.Store.ServerSubscription CreateServerSubscription(XmlNode serverSubNode)
        {
            // Tag names are compared case-insensitively, but the attributes SIZE, ID, DESCR and
            // IMG must be present; a missing one throws and ends the whole build.
            switch (serverSubNode.LocalName.ToUpper())
            {
                case "SUB":
                    Melsatia.Store.ServerSubscription sub = new Melsatia.Store.ServerSubscription();
                    //extract size
                    sub.Size = long.Parse(serverSubNode.Attributes["SIZE"].Value);
                    //extract ID
                    sub.ID = long.Parse(serverSubNode.Attributes["ID"].Value);
                    //extract description
                    sub.Description = serverSubNode.Attributes["DESCR"].Value;
                    //extract imageURL
                    sub.ImageURL = serverSubNode.Attributes["IMG"].Value;
                    
                    // Parse DateTime
                    // This is a very hacky solution, somehow mobile pocket pc always return the wrong String into DateTime
                    // so we need to define our culture info and force the parsing
                    try
                    {
                        string time = serverSubNode.Attributes["TS"].Value;
                        // The en-US culture fixes the month and day order whatever the machine
                        // culture. A missing or unparsable TS falls back to the current local
                        // time.
                        System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo("en-US",false);
                        sub.LastUpdateTime = DateTime.Parse(time, cultureInfo);
                    }
                    catch(Exception)
                    {
                        sub.LastUpdateTime=DateTime.Now;
                    }

                    try
                    {
                        // REALSIZE is optional; if it is missing or unparsable it takes Size, so
                        // SIZE "300" gives RealSize 300.
                        sub.RealSize = float.Parse(serverSubNode.Attributes["REALSIZE"].Value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch(Exception)
                    {
                        sub.RealSize = sub.Size;
                    }
                    
                    //visit all the sub child tags and decide the subscription channel and type
                    foreach (XmlNode subnode in serverSubNode)
                    {
                        switch (subnode.LocalName.ToUpper())
                        {
                            case "CHANNEL":
                                sub.SubscriptionChannel = GetChannel(subnode);
                                break;
                            case "SUB-CHANNEL":
                                sub.SubscriptionSubChannel = this.GetSubChannel(subnode);
                                break;
                            case "TOPIC":
                                //not implemented yet
                                break;
                            case "PKG-LIST":
                                sub.PackageTypes = this.getPackageTypes(subnode);
                                break;
                            default:
                                break;
                        }
                    }
                    return sub;
                default:
                    return null;
            }

        }

		

		/// <summary>
		/// Channels stored in hashtable for constant time look-up
		/// </summary>
		/// <param name="channelnode"></param>
		/// <returns></returns>
		private Channel GetChannel(XmlNode channelnode)
		{
			// The first node seen for an ID sets the channel's Name; later nodes with that ID
			// reuse the cached channel whatever NAME they carry.
			long id = long.Parse(channelnode.Attributes["ID"].Value);
			if(m_channels.ContainsKey(id))
			{
				return (Channel) m_channels[id];
			}
			else
			{
				Channel ch = new Channel();
				ch.ID = id;
				ch.Name=(string) channelnode.Attributes["NAME"].Value;
				m_channels.Add(id, ch);
				return (Channel) m_channels[id];
			}
		}

		/// <summary>
		/// Subchannels stored in hashtable for constant time look-up
		/// </summary>
		/// <param name="subchannelnode"></param>
		/// <returns></returns>
		private SubChannel GetSubChannel(XmlNode subchannelnode)
		{
			// As with channels, the first node for an ID sets Language and Region for every later
			// use.
			long id = long.Parse(subchannelnode.Attributes["ID"].Value);
			if(m_subchannels.ContainsKey(id))
			{
				return (SubChannel) m_subchannels[id];
			}
			else
			{
				SubChannel subch = new SubChannel();
				subch.Id=id;
				subch.Language=(string) subchannelnode.Attributes["LANG"].Value;
				subch.Region=(string) subchannelnode.Attributes["REGION"].Value;
				m_subchannels.Add(id, subch);
				return (SubChannel) m_subchannels[id];
			}
		}

		/// <summary>
		/// Topics stored in hashtable for constant time look-up
		/// </summary>
		/// <param name="topicNode"></param>
		/// <returns></returns>
		private Topic CreateTopic(XmlNode topicNode)
		{
			// Caches one topic per ID, named from its TEXT attribute.
			long id = long.Parse(topicNode.Attributes["ID"].Value);
			
            if(m_topics.ContainsKey(id))
			{
				return (Topic) m_topics[id];
			}
			else
			{
				Topic t = new Topic();
				t.ID = id;				
				t.Name = (string) topicNode.Attributes["TEXT"].Value;
				m_topics.Add(id, t);
				return (Topic) m_topics[id];
			}
		}


        /// <summary>
        /// Retrieves the list of packagetypes under a package list
        /// </summary>
        /// <param name="packageListNode"></param>
        /// <returns>List of packageTypes</returns>
        public Melsatia.Store.Packagetype[] getPackageTypes(XmlNode packageListNode)
        {
            ArrayList list=new ArrayList();

            // Every child must carry CT and ST; a child without attributes, such as text or a
            // comment, throws. An empty list gives an empty array.
            if (packageListNode.ChildNodes.Count > 0)
            {
                foreach (XmlNode childNode in packageListNode)
                {
                        Packagetype pktype = new Packagetype();
                        pktype.ContentType = Convert.ToInt64(childNode.Attributes["CT"].Value);
                        pktype.SummaryType = Convert.ToInt64(childNode.Attributes["ST"].Value);
                        list.Add(pktype);

                }
            }
            return (Packagetype[])list.ToArray(typeof(Packagetype));
        }

        /// <summary>
        /// Gets the list of all channel ids in store
        /// </summary>
        /// <returns>An array of long containing list of channel Ids</returns>
        public long[] GetAllChannelIds()
        {
            int counter = 0;
            // The order follows the Hashtable's enumeration, which is not sorted.
            long[] ret = new long[m_channels.Keys.Count];
            foreach (long l in m_channels.Keys)
            {
                ret[counter] = l;
                counter++;
            }
            return ret;
        }

        /// <summary>
        /// Gets channelname from channelId
        /// </summary>
        /// <param name="channelId">source channelId</param>
        /// <returns>Channel name if found true, otherwise empty string</returns>
        public string GetChannelName(long channelId)
        {
            string name = string.Empty;
            // An unknown ID gives an empty string, not null.
            if (m_channels.ContainsKey(channelId))
            {
                Melsatia.Store.Channel channel = m_channels[channelId] as Melsatia.Store.Channel;
                name = channel.Name;
            }
            return name;
        }
	
	}
}
