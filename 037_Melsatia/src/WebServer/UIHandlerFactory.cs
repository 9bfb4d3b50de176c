namespace Melsatia.WebServer {
	using Melsatia.Subscriptions;
	using Melsatia.Store;
	/// <summary>
	/// This class is used to get the appropriate UIHandler for each subscription type.
	/// </summary>
	public class UIHandlerFactory {
		#region Declarations

		/// <summary>
		/// The instance is created lazily, and every Instance access takes _syncRoot.
		/// </summary>
		private static UIHandlerFactory _self = null;
		private static object _syncRoot = new object();
		private System.Collections.Hashtable m_HandlerTab;// The table for holding the UIHandler objects
		/// <summary>
		/// tabLock guards every read and write of m_HandlerTab.
		/// </summary>
		private object tabLock;//Private object to do the locking
		#endregion Declarations

		#region Constructors

		/// <summary>
		/// Constructor for the class.
		/// </summary>
		protected UIHandlerFactory() {
			m_HandlerTab = new System.Collections.Hashtable();
			tabLock = new object();
		}

		#endregion Constructors

		#region Methods 

		#region Singleton Pattern implementation
		/// <summary>
		/// Returns a singleton instance of the component
		/// </summary>
		public static UIHandlerFactory Instance {
			get{
				lock (_syncRoot) {
					if (_self == null)
						_self = new UIHandlerFactory();
					return _self;
				}
			}
		}
		#endregion Singleton Pattern implementation

		#region ClearHandler
		/// <summary>
		/// This is a public function used to clear particular handler.
		/// </summary>
		/// <param name="id">The id of the handler to be removed.</param>
		public void ClearHandler(string id)
		{
			lock (tabLock)
			{
				// A null or blank id clears the whole table, the same as ClearAllHandler.
				if(id == null || id.Trim() == string.Empty)
					m_HandlerTab.Clear();
				else if(m_HandlerTab.Contains(id))
					m_HandlerTab.Remove(id);
			}
		}
		#endregion ClearHandler

		#region ClearAllHandler
		/// <summary>
		/// This is a public function used to clear all handlers.
		/// </summary>
		public void ClearAllHandler()
		{
			lock (tabLock)
			{
				m_HandlerTab.Clear();
			}
		}
		#endregion ClearAllHandler

		#region GetUIHandler
		/// <summary>
		/// This is the method which will be called in most cases.This method does the required checks and returns the UIHandler for the subscription.
		/// </summary>
		/// <param name="subsId">The subscription id for which the UIHandler is desired.</param>
		/// <returns>Returns the UIHandler object.</returns>
		public UIHandler GetUIHandler(string subsId)
		{
			UIHandler uiHandler = null;
			lock (tabLock)
			{
				// A handler is cached per subscription id and reused until it is cleared, so
				// changed packages are only picked up after ClearHandler.
				if(m_HandlerTab.ContainsKey(subsId)) //We check if we already have the request in the cache.
				{
					uiHandler = m_HandlerTab[subsId] as UIHandler;
				}
				else
				{
					//If not in the cache we will have to fetch the data and create the handler and store it in the cache.
					Subscription subscription = StoreManager.Instance.GetSubscription(subsId);
					Subscription.SubscriptionType type = subscription.Type;
					Package[] packs = StoreManager.Instance.GetPackages(subsId);

					switch (type)
					{
						// For EditorPicks no handler is built or cached, and the method returns
						// null.
						case Subscription.SubscriptionType.EditorPicks :
							break;
						default:							
							uiHandler = new RooPackUIHandler(packs, subsId);
							m_HandlerTab.Add(subsId, uiHandler);
							break;
					}
				}
			}
			return uiHandler;	
		}
		#endregion GetUIHandler

		#endregion Methods 
}
} // end namespace
