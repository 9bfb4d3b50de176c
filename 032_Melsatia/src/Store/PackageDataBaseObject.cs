/*
 * Turns a Package into a DataRow shaped by the package table's schema, so the package can be
 * handed on as an IDatabaseObject. The row is only created with NewRow and is not added to the
 * table.
 */
using System.Data;
using Melsatia.Database;

namespace Melsatia.Store
{
    class PackageDataBaseObject: IDatabaseObject
    {
        private Package m_objPackage;

        public PackageDataBaseObject(Package objPackage)
        {
            m_objPackage = objPackage;
        }


        #region IDatabaseObject Members

        public DataRow GetRow()
        {
	        DataTable activeTable = MelsatiaDB.Instance.GetTable(MelsatiaEntity.package);

	        DataRow row = activeTable.NewRow();

	        row["DataPath"] = m_objPackage.DataPath;
	        row["DependenciesPath"] = m_objPackage.DependenciesPath;
	        row["MetadataPath"] = m_objPackage.MetadataPath;
	        row["CreationTime"] = m_objPackage.CreationTime;
	        row["Number"] = m_objPackage.Number;
	        row["IndexPath"] = m_objPackage.IndexPath;
            // PackageSubscription is stored as its ToString text.
            row["packagesubscription"] = m_objPackage.PackageSubscription.ToString();

	        return row;

        }

        #endregion
    }
}
