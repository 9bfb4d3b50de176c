using System.Data ;

namespace Melsatia.Store
{
	/// <summary>
	/// Summary description for IDatabaseObject.
	/// </summary>
	public interface IDatabaseObject
	{
        /// <summary>
        /// Returns a populated row.
        /// </summary>
        /// <returns></returns>
        DataRow GetRow() ;

	}
}
