/*
 * Turns either a store or a card-info record into a new row shaped by the database's store table.
 * Each constructor sets only one source, so GetRow must be used with an object built from a store
 * and GetRowFromCardInfo with one built from card info; the other source field stays unset.
 */
using System.Data;
using System.AirTightServices.BMSInterface;
using Melsatia.Database;
using Melsatia.ErrorCodes;
using Melsatia.ExceptionHandling;
using Melsatia.Store;

namespace Melsatia.Store
{
	internal class StoreDataBaseObject : IDatabaseObject
	{
		private IStore m_objStore;
		private DeviceManager.CardInfo m_objCardInfo;
		public StoreDataBaseObject(IStore objStore)
		{
			m_objStore  = objStore;
		}
		
		public StoreDataBaseObject(DeviceManager.CardInfo cInfo)
		{
			m_objCardInfo  = cInfo;
		}
		
		public DataRow GetRow()
		{
			DataTable dt = MelsatiaDB.Instance.GetTable(MelsatiaEntity.store);
			
			// NewRow only creates a row with the table's columns; it is not added to the table
			// here.
			DataRow dr = dt.NewRow();
			
			dr["id"] = m_objStore.Id.ToString();
			dr["UserName"] = m_objStore.UserName;
			dr["Name"] = m_objStore.Name;
			dr["RootPath"] = m_objStore.RootPath;
			// Times are stored as DateTime ticks.
			dr["LastUpdateTime"] = m_objStore.LastUpdateTime.Ticks;
			dr["AllocatedStorage"] = m_objStore.AllocatedStorage;
			dr["AvailableStorage"] = m_objStore.AvailableStorage;
			dr["TotalStorage"] = m_objStore.TotalStorage;
			dr["metadatapath"] = m_objStore.MetaDataPath;
			dr["storeType"] = (int)(m_objStore.getStoreType());	
			return dr;
		}

		public DataRow GetRowFromCardInfo()
		{
			DataTable dt = MelsatiaDB.Instance.GetTable(MelsatiaEntity.store);
			
			DataRow dr = dt.NewRow();
			
			dr["id"] = m_objCardInfo.storeid;
			dr["UserName"] = m_objCardInfo.userid;
			dr["Name"] = m_objCardInfo.cardname;
			dr["RootPath"] = m_objCardInfo.fullPath;
			dr["LastUpdateTime"] = m_objCardInfo.lastUpdateTime.Ticks;
			dr["AllocatedStorage"] = m_objCardInfo.allocatedSpace;
			dr["AvailableStorage"] = m_objCardInfo.freeSpace;
			dr["TotalStorage"] = m_objCardInfo.totalSpace;
			// Unlike GetRow, no metadatapath is set, so that column keeps its default.
			dr["storeType"] = (int)m_objCardInfo.storeType;

			return dr;
		}
	}
}
