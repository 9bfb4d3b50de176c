/*
 * Turns one Subscription into a new row of the database's subscription table. It also creates,
 * adds and links one child row for each store the subscription is subscribed to. Date values are
 * stored as tick counts in text. A pack (type Subscription) fills the descriptive columns, while
 * any other type is cast to Site and fills the crawl columns. The subscription row itself comes
 * back detached, so adding it to the table is left to the caller.
 */
using System;
using System.Data;

using Melsatia.Database;
using Melsatia.Subscriptions;
using Melsatia.MySites;


namespace Melsatia.Store
{
	/// <summary>
	/// Summary description for SubscriptionDataBaseObject.
	/// </summary>
	internal class SubscriptionDataBaseObject: IDatabaseObject
	{

		#region private members

		/// <summary>
		/// The subscription being flattened; for anything other than a pack (type Subscription) GetRow
		/// treats it as a Site.
		/// </summary>
		private Subscription m_objSubscriptions;

		#endregion

		#region constructor
		/// <summary>
		/// Keeps a reference only. GetRow reads the subscription's values at the time it is called.
		/// </summary>
		public SubscriptionDataBaseObject ( Subscription objSubscription )
		{
			m_objSubscriptions  = objSubscription;
		}

		#endregion

		#region IDatabaseObject Members

		public DataRow GetRow()
		{
            // Marks every relation in the shared DataSet as nested, so that when it is written as
            // XML, store rows appear inside their subscription element. This affects the whole
            // DataSet, not only this table.
            DataTable tblSubscriptions = MelsatiaDB.Instance.GetTable(MelsatiaEntity.subscription);
            for (int index = 0; index < tblSubscriptions.DataSet.Relations.Count; index++)
            {
                (tblSubscriptions.DataSet.Relations[index]).Nested = true;
            }

			// NewRow gives a row shaped by the table's columns, but the row is not yet part of the
			// table.
			DataRow row = tblSubscriptions.NewRow();

			row["Categories"]							= m_objSubscriptions.Categories;				
			row["Type"]									= m_objSubscriptions.Type;				
            row["Name"]                                 = m_objSubscriptions.Name;
            // The boolean flag is saved as the text "Yes" or "No", not as a bool.
            row["ImageCopyOption"]                      = m_objSubscriptions.ImageCopyFlag ? "Yes" : "No";
            // Ticks are 100-nanosecond intervals since the start of year 1. DateTime.MinValue, for
            // example, is stored as "0".
            row["LastUpdateTime"]                       = m_objSubscriptions.LastUpdatedTime.Ticks.ToString();
            row["AutoUpdateFrequency"]                  = m_objSubscriptions.AutoUpdateFrequency;
            row["NextUpdateDueTime"]                    = m_objSubscriptions.NextUpdateDueTime.Ticks.ToString();
            row["CreatedOn"]                            = m_objSubscriptions.CreatedOn.Ticks.ToString();
            row["DataPath"]                             = m_objSubscriptions.DataPath;				
       
            // Add the Subscribed stores to the DB.
            //
            DataTable tblStores = MelsatiaDB.Instance.GetTable(MelsatiaEntity.SubscribedStore);

            // SubscribedStore must be non-null. An empty array simply yields no store rows.
            for ( int index = 0 ; index < m_objSubscriptions.SubscribedStore.Length ; index ++ )
            {
                DataRow storeRow = tblStores.NewRow();

                storeRow["SubscribedStore_Text"] = m_objSubscriptions.SubscribedStore[index];

                // Each store row is added to its table before being linked. It is tied to this
                // subscription row through the store table's first parent relation.
                MelsatiaDB.Instance.AddRow ( storeRow , MelsatiaEntity.SubscribedStore );

                storeRow.SetParentRow ( row ,  storeRow.Table.ParentRelations[0] );
            }

            // Only packs take this branch. Every other type goes to the else branch and is treated
            // as a Site.
            if ( m_objSubscriptions.Type == Subscription.SubscriptionType.Subscription )
            {
                row["Size"]                                 = m_objSubscriptions.Size.ToString();
                row["id"]									= m_objSubscriptions.Id;
                // An empty or null description falls back to the name. For example, Description ""
                // with Name "News" stores "News".
                if ( m_objSubscriptions.Description != null && m_objSubscriptions.Description != string.Empty)
                {
                    row["Description"]                      = m_objSubscriptions.Description;
                }
                else
                {
                    row["Description"]                      = m_objSubscriptions.Name;
                }
                row["UpdateserverUrl"]						= m_objSubscriptions.UpdateserverUrl;
                row["Homepage"]								= m_objSubscriptions.Homepage;				
                row["Imageurl"]								= m_objSubscriptions.Imageurl;				
                row["Language"]								= m_objSubscriptions.Language;				
                row["Maxsize"]								= m_objSubscriptions.Maxsize;				
                row["RegistryUrl"]							= m_objSubscriptions.RegistryUrl;				
                row["Smallimageurl"]						= m_objSubscriptions.Smallimageurl;				
                row["Author"]								= m_objSubscriptions.Author;				
                row["Application"]							= m_objSubscriptions.Application;
            }
            else
            {
                // The cast goes through object, and it throws InvalidCastException if the instance
                // is not actually a Site.
                Site site = (Site)(object)m_objSubscriptions;

                row["id"]                                   = site.Id;
                row["SiteURL"]								= site.SiteURL;
                row["LinkLevel"]							= site.SiteLinkLevel;				
                row["Size"]                                 = site.Size.ToString();
                // The filter is stored as its numeric value in text, not as the member name.
                row["DomainFilterOption"]					= ((int)site.SiteFilterType).ToString();
                row["PageLimit"]							= site.SitePageLimit;				
                row["SizeLimit"]							= site.SiteSizeLimit;				
                row["FileTypes"]                            = site.FileTypes;
                row["DisplayUrl"]							= site.DisplayUrl;				
                // A null cached URL is written as an empty string, so the column never receives
                // null from here.
                row["CachedUrl"]                            = (site.CachedUrl != null) ? site.CachedUrl : string.Empty;
                row["Source"]					            = site.Source;				
                // Unlike the dates above, this value is written with ToString rather than as
                // ticks.
                row["LastEditTime"]			                = site.LastEditTime.ToString();				
                row["UpdateTime"]							= site.UpdateTime;				
                row["FileSize"]								= site.FileSize;				
                row["Tags"]									= site.Tags;				
            }

			// The returned row has not been added to tblSubscriptions, although its store rows
			// already have been added to their table.
			return row;
		}

		#endregion
	}
}
