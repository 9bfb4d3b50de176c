/*
 * Copies a user's profile fields into a new row built from the database's user table, without
 * adding it to that table.
 */
using System.Data;
using Melsatia.Users;
using Melsatia.Database;
using Melsatia.ErrorCodes;
using Melsatia.ExceptionHandling;

namespace Melsatia.Store
{
	internal class UserDataBaseObject : IDatabaseObject
	{
		private User m_objUser;
		
		public UserDataBaseObject(User objUser)
		{
			m_objUser  = objUser;
		}
		
		public DataRow GetRow()
		{
			DataTable dt = MelsatiaDB.Instance.GetTable(MelsatiaEntity.user);
			DataRow dr = dt.NewRow();
			
			dr["Name"] = m_objUser.Name;
			dr["Email"] = m_objUser.EmailID;
			dr["ZipCode"] = m_objUser.ZipCode;
			dr["Country"] = m_objUser.Country;
			dr["Language"] = m_objUser.Language;
			// The password bytes are decoded as UTF-8 text, and the remember-me flag becomes "yes"
			// or "no".
			dr["Password"] = System.Text.Encoding.UTF8.GetString(m_objUser.Password);
			dr["Active"] = m_objUser.RememberMeAsActiveUser==true?"yes":"no";
			dr["Registered"] = m_objUser.Registered;
			
			return dr;
		}
	}
}
