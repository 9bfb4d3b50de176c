/*
 * Shared names and numbers for the application: a main window title, a mutex name, a reload event
 * name with a data key and two one-letter reload modes, and a custom window message number.
 */
using System;

namespace Melsatia.IPC
{
	/// <summary>
	/// Summary description for Constants.
	/// </summary>
	public class Constants
	{
	    public Constants()
	    {
	    }

	    #region Melsatia main form window tile and Mutex
	    public const String MELSATIA_WINDOW_TITLE	= "Melsatia";
	    public const String MELSATIA_MUTEX			= "Melsatia_Mutex";
	    #endregion
	    
	    #region reload Event key names and shared information keys
	    public const String MELSATIA_RELOAD_EVENT	= "Melsatia_Reload";
	    public const String MELSATIA_RELOAD_DATA_KEY	= "reloaddata";
	    public const String MELSATIA_RELOAD_MODE_DELETE= "d";
	    public const String MELSATIA_RELOAD_MODE_ADD	= "a";
	    #endregion
	    

	    public const int WM_USER					= 0x400;
	    /// <summary>
	    /// WM_USER is 0x400 (1024), so this message number is 1053.
	    /// </summary>
	    public const int WM_MELSATIA					= WM_USER + 29;
	    
	    
	}
}
