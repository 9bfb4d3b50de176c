/*
 * Keeps application data in one XML file loaded into a DataSet through an XmlDataDocument; Cards
 * is a small value type for storage cards. MelsatiaDB is reached through Instance, which makes
 * sure db.xml exists. Instance restores the file from db.xml.bak when it is missing or shorter
 * than the seed, then loads it against the db.xsd schema. Reads use DataTable.Select or XPath,
 * mapping nodes back to DataRows. Each write accepts changes in memory and calls Commit, which
 * saves the whole document and then copies it to the backup. A row is replaced by deleting it and
 * then calling AddRow.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using log4net;
using System.Reflection;
using System.Collections.Specialized;
using System.Data;
using System.Xml;
using SylaRio;
using Melsatia.Utilities;
using Melsatia.Settings;
using Melsatia.Subscriptions;

namespace Melsatia.Store
{
	#region StoreCard
	/// <summary>
	/// Sizes are kept as strings exactly as given, and name and type are fixed at construction.
	/// Equals compares name and type only, so two cards with different sizes count as equal.
	/// </summary>
	public class Cards
	{
		private CardType _cardType;
		private string _cardName = string.Empty;
		private string _totalsize = string.Empty;
		private string _availablesize = string.Empty;

		public Cards(string cardName, CardType cardType)
		{
			_cardName = cardName;
			_cardType = cardType;
		}

		public Cards(string cardName, string availablesize,string totalsize,CardType cardType)
		{
			_cardName = cardName;
			_availablesize = availablesize;
			_totalsize = totalsize;
			_cardType = cardType;
		}

		public string cardName
		{
			get
			{
				return _cardName ;
			}
		}
		
		public CardType cardType
		{
			get
			{
				return _cardType;
			}
		}
		
		public string TotalSize
		{
			get
			{
				return _totalsize;
			}
			set
			{
				_totalsize = value ;
			}
		}
		
		public string AvailableSize
		{
			get
			{
				return _availablesize;
			}
			set
			{
				_availablesize = value ;
			}
		}
		
		public override bool Equals(object obj) 
		{
			if (this == obj) return true; 
			Cards input = obj as Cards;
			return (input != null) && 
				(_cardName == input._cardName) && 
				(cardType == input.cardType);
		}
	}
	#endregion
}

namespace Melsatia.Database
{
	/// <summary>
	/// This is a store for application data which is an Xml file 
	/// that always resides in a specific location.
	/// 
	/// The reason to use this is to use a File as a database which 
	/// is loaded into a dataset
	/// </summary>
	public class MelsatiaDB
	{
		private XmlDataDocument dataDocument;
		private string m_strXmlFilePath ;
		private string m_strSchemaFilePath ;

		/// <summary>
		/// Seed document written when neither db.xml nor its backup exists. Its length in
		/// characters is also the threshold below which Instance replaces an existing db.xml from
		/// backup.
		/// </summary>
		private static readonly string DB_XML = 
			"<?xml version=\"1.0\" standalone=\"yes\"?>" + 
			"\r\n\t\t\t<DataStore>" +
			"\r\n\t\t\t\t<packagetype>" +
			"\r\n\t\t\t\t\t<id>1</id>" +
			"\r\n\t\t\t\t\t<contenttype>-1</contenttype>" +
			"\r\n\t\t\t\t\t<summarytype>-1</summarytype>" +
			"\r\n\t\t\t\t</packagetype>" +
			"\r\n\t\t\t</DataStore>";

		/// <summary>
		/// _syncRoot guards the creation of _self in Instance. Instance also sets m_strDBBakPath,
		/// the backup target of every Commit.
		/// </summary>
		private static object _syncRoot = new Object();
		private static MelsatiaDB _self = null;
		private static int m_intErrorsCount = 0 ;
		private static string m_dbXml = "db.xml";
		private static string m_dbXmlBak = "db.xml.bak";
		private static string m_strDBBakPath ;

		private static readonly ILog LOG= LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


		/// <summary>
		/// Main Loader - you should never call this  
		/// </summary>
		private MelsatiaDB(string strXmlFilePath,string schemaPath)
		{
			// The schema is read before the data so the tables exist when Load fills them. If
			// loading fails, the reader is closed, db.xml is overwritten from the backup, and the
			// load is redone on a fresh document. A failure in that second load surfaces as an
			// ApplicationException carrying only the message. A missing db.xml throws from the
			// first StreamReader, before this recovery can run.
			m_strXmlFilePath = strXmlFilePath;
			m_strSchemaFilePath = schemaPath; 
			dataDocument = new XmlDataDocument();
			ParseSchema(m_strSchemaFilePath);

			StreamReader sr = new StreamReader(m_strXmlFilePath);
			try
			{
				dataDocument.Load(sr);
			}
			catch
			{
				if(sr != null)
				{
					sr.Close();
					sr = null;
				}
				dataDocument = null;
				try
				{
					RecoverXml(m_strXmlFilePath);
					sr = new StreamReader(m_strXmlFilePath);
					dataDocument = new XmlDataDocument();
					ParseSchema(m_strSchemaFilePath);
					dataDocument.Load(sr);
					return;
				}
				catch(Exception ex)
				{
					throw new ApplicationException(ex.Message);
				}
				
			}
			finally
			{
				if(sr != null)
				{
					sr.Close();
				}
			}
		}

		/// <summary>
		/// Loads the given files with no backup recovery; a load failure is logged with both paths
		/// and rethrown. Commit still copies to the static backup path that only Instance sets. If
		/// Instance has not run, that copy fails after the save, and Commit only logs the failure.
		/// </summary>
		public MelsatiaDB(string strXmlFilePath,string schemaPath, int ignore)
		{
			m_strXmlFilePath = strXmlFilePath;
			m_strSchemaFilePath = schemaPath; 
			dataDocument = new XmlDataDocument();
			ParseSchema(m_strSchemaFilePath);

			StreamReader sr = null;
			try 
			{
				sr = new StreamReader(m_strXmlFilePath);
				dataDocument.Load(sr);
			} 
			catch (Exception e) 
			{
				LOG.Error(string.Format("Could not load. db:{0}, schema:{1}", strXmlFilePath, schemaPath), e); 
				throw e;
			}
			finally
			{
				if (sr != null) sr.Close();
			}
		}

		/// <summary>
		/// add a row to the memory
		/// </summary>
		public bool AddRow(DataRow objDataRow, MelsatiaEntity enumMelsatiaEntity)
		{			
			// The table is found by the entity's name and must exist in the schema, and the row
			// must have been created from that table. AcceptChanges also finalizes any row a
			// caller deleted just before, so the saved file no longer holds it. Commit then writes
			// the whole document.
			DataTable dtTable = dataDocument.DataSet.Tables[enumMelsatiaEntity.ToString()];
			dtTable.Rows.Add(objDataRow); 

			dtTable.AcceptChanges();
			dataDocument.DataSet.AcceptChanges();

			this.Commit();

			return true ;
		}

		/// <summary>
		/// add a row to the memory
		/// </summary>
		public bool LoadRow(DataRow objDataRow, MelsatiaEntity enumMelsatiaEntity)
		{			
			// Key columns: package uses Number, while store, user and category use id. An entity
			// without a case leaves the name empty, and indexing the row by it throws.
			string keyColName = string.Empty;
		
			switch (enumMelsatiaEntity)
			{
				case MelsatiaEntity.package:
					keyColName="Number";
					break;
				case MelsatiaEntity.store:
					keyColName="id";
					break;
				case MelsatiaEntity.user:
					keyColName="id";
					break;
				case MelsatiaEntity.category:
					keyColName="id";
					break;	
			}
			if (objDataRow[keyColName] != null)
			{	
				DataRow[] rarrCompleteDataRows = Query(enumMelsatiaEntity.ToString(), keyColName, objDataRow[keyColName].ToString()) ;
				// Exactly one existing match is deleted before the add. With no match or several
				// matches, the row is still added and any duplicates stay beside it.
				if (rarrCompleteDataRows.Length == 1)
				{
					rarrCompleteDataRows[0].Delete(); 
					return AddRow(objDataRow, enumMelsatiaEntity);
				}
			
				return AddRow(objDataRow, enumMelsatiaEntity);
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// add a row to the memory
		/// </summary>
		public bool UpdateRow(DataRow objDataRow, MelsatiaEntity enumMelsatiaEntity)
		{			
			// Unlike LoadRow, user rows are keyed by name here, and subscription has a key column.
			string keyColName = string.Empty;
		
			switch (enumMelsatiaEntity)
			{
				case MelsatiaEntity.package:
					keyColName="Number";
					break;
				case MelsatiaEntity.store:
					keyColName="id";
					break;
				case MelsatiaEntity.user:
					keyColName="name";
					break;
				case MelsatiaEntity.subscription:
					keyColName="id";
					break;	
				case MelsatiaEntity.category:
					keyColName="id";
					break;	
			}
			if (objDataRow[keyColName] != null)
			{	
				DataRow[] rarrCompleteDataRows = Query(enumMelsatiaEntity.ToString(), keyColName, objDataRow[keyColName].ToString()) ;
				// Replaces a single match, or adds the row when nothing matches. Two or more
				// matches return false and leave the table unchanged.
				if (rarrCompleteDataRows.Length == 1)
				{
					rarrCompleteDataRows[0].Delete(); 
					return AddRow(objDataRow, enumMelsatiaEntity);
				}
				else if (rarrCompleteDataRows.Length == 0)
				{
					return AddRow(objDataRow, enumMelsatiaEntity);
				}
			}
			return false;
		}

		/// <summary>
		/// Identifies the package by packagetypeid and storeid together and replaces it only when
		/// exactly one row matches. Otherwise nothing is added and false is returned.
		/// </summary>
		public bool UpdateMySitePackage(DataRow row)
		{
			NameValueCollection query  = new NameValueCollection() ;
			query.Add("packagetypeid", row["packagetypeid"].ToString()); 
			query.Add("storeid",row["storeid"].ToString()) ;

			DataRow[] dtrs = Query(MelsatiaEntity.package.ToString() , query); 

			if(dtrs.Length == 1)
			{
				dtrs[0].Delete() ; 
				return AddRow(row, MelsatiaEntity.package); 
			}
			else 
				return false; 
		}


		/// <summary>
		/// this deletes a row
		/// </summary>
		public bool DeleteRow(string strKey , string strValue, MelsatiaEntity enumMelsatiaEntity)
		{
			// Deletes every matching row and saves once. With no match nothing is saved and false
			// is returned. Any exception, including one from Commit, is rethrown as an
			// ApplicationException holding only the message.
			DataRow[] dtrs = null ; 
			try
			{
				dtrs  = Query(enumMelsatiaEntity.ToString() ,strKey,strValue ); 
				if(dtrs.Length >= 1)
				{
					for(int i = 0 ; i < dtrs.Length ; ++i)
						dtrs[i].Delete(); 

					dataDocument.DataSet.AcceptChanges();

					this.Commit();
					return true;
				}

				return false;
			}

			catch(Exception ex)
			{
				throw new ApplicationException(ex.Message);
			}
			finally 
			{
				dtrs = null ; 
			}
		}

		/// <summary>
		/// Returns the live table, so rows changed through it reach the file only at the next
		/// Commit.
		/// </summary>
		public DataTable GetTable(MelsatiaEntity enumMelsatiaEntity)
		{
			return dataDocument.DataSet.Tables[enumMelsatiaEntity.ToString()]; 
		}

		/// <summary>
		/// this performs a query on the memory store ..
		/// </summary>
		public DataRow[] Query(string table, string key, string val)
		{			
			// An empty key selects every row. Otherwise the value is compared as a quoted string;
			// key id with value 5 gives the filter id='5'.
			DataRow[] dtrs ; 
			if(key.Equals(string.Empty))
				dtrs = dataDocument.DataSet.Tables[table].Select() ; 
			else
				dtrs = dataDocument.DataSet.Tables[table].Select(key + "='" + val + "'") ;
		
			return dtrs ; 
		}

		public DataRow[] Query(string table, string key, Int64 val)
		{			
			// The value goes in unquoted, so the column is compared as a number: key Number with
			// 42 gives Number=42. The Int32 overload below quotes its value instead.
			DataRow[] dtrs = dataDocument.DataSet.Tables[table].Select(key + "=" + val) ;
		
			return dtrs ; 
		}

		public DataRow[] Query(string table, string key, Int32 val)
		{			
			DataRow[] dtrs = dataDocument.DataSet.Tables[table].Select(key + "='" + val + "'") ;
		
			return dtrs ; 
		}

		public DataRow[] Query(string table, NameValueCollection queryParam)
		{
			// Joins the pairs with "and": packagetypeid 2 and storeid abc give packagetypeid='2'
			// and storeid='abc'. An empty collection gives an empty filter, which selects every
			// row.
			string strQuery = string.Empty ;
			for(int i = 0 ; i < queryParam.Keys.Count ; ++i)	
			{	
				if(i!=0)
					strQuery +=  " and "  ;


				strQuery += queryParam.GetKey(i)+"='"+queryParam.Get(i)+"'"  ; 
			}
			
			DataRow[] dtrs = dataDocument.DataSet.Tables[table].Select(strQuery) ; 
			return dtrs ; 
		}

		/// <summary>
		/// performs an XPath(tm) query against the dataset ...
		/// </summary>
		public DataRow[] Query(string strXpath)
		{
			// Every selected node must be an element, since each is cast to XmlElement before
			// being mapped back to its DataRow.
			XmlNodeList xnl = dataDocument.SelectNodes(strXpath);
			ArrayList arrRows = new System.Collections.ArrayList();
			foreach(XmlNode tmpNode in xnl)
			{
				DataRow row  = dataDocument.GetRowFromElement((XmlElement) tmpNode);
				arrRows.Add(row);
			}

			return (DataRow[])arrRows.ToArray(typeof(DataRow));
		}

		/// <summary>
		/// returns the row of the package with the given package type and number
		/// </summary>
		public DataRow QueryPackage(string packageid, string packagenumber)
		{
			XmlNode xn ; 
			// packagetypeid is matched as an attribute and number as a child element.
			// SelectSingleNode yields the first match in document order.
			string strXpath = "/DataStore/package[@packagetypeid='" + packageid + "' and number='" + packagenumber + "']" ; 
			xn = dataDocument.SelectSingleNode(strXpath);
			DataRow row = dataDocument.GetRowFromElement((XmlElement) xn);		
			return row;
		}

		public DataRow[] QueryPackage(string subscriptionId)
		{

            XmlNodeList xnl ; 
            ArrayList arrtRows = new ArrayList() ;
            string strXpath = "//package[packagesubscription='" + subscriptionId + "']" ;

            // An invalid XPath gives null rather than an empty array, so callers must handle both;
            // no match gives an empty array. The QuerySubscriptions overloads below behave the
            // same way.
            try
            {
                xnl = dataDocument.SelectNodes(strXpath);
            }
            catch(Exception)
            {
                return null; 
            }

            for (int i = 0; i < xnl.Count; ++i)
                arrtRows.Add(dataDocument.GetRowFromElement((XmlElement) xnl[i]));

            return (DataRow[])arrtRows.ToArray(typeof(DataRow)); 
		}

		internal DataRow[] QuerySubscriptions(Guid storeId)
		{

            XmlNodeList xnl ; 
            ArrayList arrtRows = new ArrayList() ;
            // The Guid is matched in its default lowercase hyphenated text form, and XPath
            // compares strings exactly. The stored SubscribedStore text must therefore use that
            // same form.
            string strXpath = "//subscription[SubscribedStore='" + storeId.ToString() + "']" ;

            try
            {
                xnl = dataDocument.SelectNodes(strXpath);
            }
            catch(Exception)
            {
                return null; 
            }

            for (int i = 0; i < xnl.Count; ++i)
                arrtRows.Add(dataDocument.GetRowFromElement((XmlElement) xnl[i]));

            return (DataRow[])arrtRows.ToArray(typeof(DataRow)); 
		}

		internal DataRow[] QuerySubscriptions()
		{

            XmlNodeList xnl ; 
            ArrayList arrtRows = new ArrayList() ;
            string strXpath = "//subscription" ;

            try
            {
                xnl = dataDocument.SelectNodes(strXpath);
            }
            catch(Exception)
            {
                return null; 
            }

            for (int i = 0; i < xnl.Count; ++i)
                arrtRows.Add(dataDocument.GetRowFromElement((XmlElement) xnl[i]));

            return (DataRow[])arrtRows.ToArray(typeof(DataRow)); 

		}

		internal DataRow[] QuerySubscriptions(Subscription.SubscriptionType subType)
		{

            XmlNodeList xnl ; 
            ArrayList arrtRows = new ArrayList() ;
            // Type is matched by the enum member's name, for example MySites.
            string strXpath = "//subscription[Type='" + subType.ToString() + "']" ;

            try
            {
                xnl = dataDocument.SelectNodes(strXpath);
            }
            catch(Exception)
            {
                return null; 
            }

            for (int i = 0; i < xnl.Count; ++i)
                arrtRows.Add(dataDocument.GetRowFromElement((XmlElement) xnl[i]));

            return (DataRow[])arrtRows.ToArray(typeof(DataRow)); 

		}

		internal DataRow[] QuerySubscriptions(Guid storeId, Subscription.SubscriptionType subType)
		{

            XmlNodeList xnl ; 
            ArrayList arrtRows = new ArrayList() ;
            string strXpath = "//subscription[SubscribedStore='" + storeId.ToString() + "' and Type='"+ subType.ToString() + "']" ;
        
            try
            {
                xnl = dataDocument.SelectNodes(strXpath);
            }
            catch(Exception)
            {
                return null; 
            }

            for (int i = 0; i < xnl.Count; ++i)
                arrtRows.Add(dataDocument.GetRowFromElement((XmlElement) xnl[i]));

            return (DataRow[])arrtRows.ToArray(typeof(DataRow)); 

		}

		public bool DeletePackage(string table, Int32 packagetypeid, string packagenumber)
		{
			// Only the first matching package is removed, and the change is accepted and saved at
			// once.
			string strXpath = "/DataStore/package[@packagetypeid='" + packagetypeid +"' and number='"+packagenumber+"']" ; 
			XmlNode xn = dataDocument.SelectSingleNode(strXpath);
			if (xn != null)
			{
				DataRow row = dataDocument.GetRowFromElement((XmlElement) xn);		
				if(row != null)
				{
					row.Delete() ; 
					dataDocument.DataSet.AcceptChanges();

					this.Commit();
					return true;
				}
				else
					return false;
			} 
			else
				return false;
			
		}

		/// <summary>
		/// this commits all in memory changes to the permenant source ...
		/// </summary>
		public void Commit()
		{
			// saved becomes true only after the main file is written, so a failing Save is
			// rethrown. The backup is copied from the file just written, so db.xml.bak tracks the
			// last successful save.
			bool saved = false;
			try 
			{
				dataDocument.Save(m_strXmlFilePath);
				saved = true;
				CreateXmlBackup(m_strXmlFilePath);
			}
			catch(Exception ex)
			{
				LOG.Error(ex.Message);
				LOG.Error(ex.StackTrace);
				// A failed backup copy is only logged, as the database file itself was saved.
				if (!saved)
					throw;
			}
		}

		/// <summary>
		/// performs a load of the schema into the dataset
		/// </summary>
		private void ParseSchema(string schema)
		{
			StreamReader sr = null;
			try
			{   
				sr = new StreamReader(schema);
				dataDocument.DataSet.ReadXmlSchema(sr);
			}
			catch(Exception ex)
			{
				// Without the schema no table is defined, so the database cannot be used.
				LOG.Error("Could not read schema " + schema, ex);
				throw;
			}
			finally
			{
				if(sr != null)
				{
					sr.Close();
				}
			}
		}

		/// <summary>
		/// used to get a single instance of this object
		/// </summary>
		public static MelsatiaDB Instance
		{
			get
			{
				lock (_syncRoot)
				{
					if(_self == null)
					{
						// Both db.xml and db.xml.bak live in Melsatia/Database under the data
						// path, and the folder is created on demand.
						string strDir = Path.Combine(DataPath.Instance.GetDataPath(), "Melsatia");
						strDir = Path.Combine(strDir, "Database");
						if(!Directory.Exists(strDir))		
							Directory.CreateDirectory(strDir);
						string strPath = Path.Combine(strDir, m_dbXml);

						m_strDBBakPath = Path.Combine(DataPath.Instance.GetDataPath(), "Melsatia");
						m_strDBBakPath = Path.Combine(m_strDBBakPath, "Database");
						if(!Directory.Exists(m_strDBBakPath))		
							Directory.CreateDirectory(m_strDBBakPath);
						
						m_strDBBakPath = Path.Combine(m_strDBBakPath, m_dbXmlBak);
						
						//only  create the db.xml if it doesn't exist
						if(!File.Exists(strPath))
						{
							// With no backup either, the seed is written as UTF-8. The seed is
							// plain ASCII, so its byte length equals the character count used in
							// the size check below.
							if (!File.Exists(m_strDBBakPath))
							{
								FileStream fs = File.Create(strPath,200, FileOptions.None);
								string contents = DB_XML;
								byte[] arr = new UTF8Encoding().GetBytes(contents);
								fs.Write(arr, 0, arr.Length);
								fs.Close();
							}
							else // open from backup db.xml.bak
							{
								RecoverXml(strPath);
							}

						}
						else
						{
							FileInfo fileDB = new FileInfo(strPath); 
							// A file shorter than the seed, such as a zero-byte file, is deleted
							// and replaced from backup. If no backup exists, RecoverXml throws and
							// Instance fails.
							if (fileDB.Length < DB_XML.Length)
							{
								fileDB.Delete(); 
								RecoverXml(strPath);
							}
						}

						// The schema path is relative, so db.xsd is looked up from the process's
						// current directory.
						_self = new MelsatiaDB(strPath,"db.xsd");
					}

					return _self;
				}
			}
		}

		/// <summary>
		/// Overwrites the backup with the current file. Failures come back as ApplicationException,
		/// which Commit logs without rethrowing once the save has succeeded.
		/// </summary>
		private static void CreateXmlBackup(string strXMLDoc)
		{
			FileInfo fileMyDB ; 
			try 
			{
				fileMyDB = new FileInfo(strXMLDoc); 
				fileMyDB.CopyTo(m_strDBBakPath,true); 
			}
			catch(Exception ex) 
			{
				throw new ApplicationException(ex.Message); 
			}
			finally 
			{
				fileMyDB = null ;
			}
		}

		/// <summary>
		/// Overwrites strXMLDoc with the backup; a missing backup throws an ApplicationException.
		/// </summary>
		private static void RecoverXml(string strXMLDoc)
		{
			FileInfo fileMyDB ; 
			try 
			{
				fileMyDB = new FileInfo(m_strDBBakPath); 
				fileMyDB.CopyTo(strXMLDoc,true); 
			}
			catch(Exception ex) 
			{
				throw new ApplicationException(ex.Message); 
			}
			finally 
			{
				fileMyDB = null ;
			}
		}
	}
}
