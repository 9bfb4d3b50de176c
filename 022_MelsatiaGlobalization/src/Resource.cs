/*
 * Looks up localized UI strings for the whole process. A lazily created shared instance reads the
 * language-country code from the language settings and builds a CultureInfo from it. On the first
 * string request it loads a ResourceManager from a resource library in the configured language
 * folder. That manager is cached until FreeResources or refreshResource clears it, and the next
 * lookup then reloads it with the current code. Instance creation, GetResource and CurrentCulture
 * share one lock, but the GetString calls take no lock.
 */
using System.IO;

using System;

using System.Reflection;

using System.Resources;

using System.Globalization;

using Melsatia;



namespace Melsatia.Globalization
{
	public class Resource
	{
		private const string LANUGUAGE_RESOURCES="LanguageResources";
		private const string DEFUALT_CULTURE="en-GB";
		private const string CALRONIX="CalroNix";
		/// <summary>
		/// Shared instance. FreeResources sets it to null, so the next Instance call builds a fresh
		/// one that reads the current language code.
		/// </summary>
		private static Resource _self=null;
		private CultureInfo _current;
		private ResourceManager objResourceManager;
        private static object instanceLock = new object();

		public static Resource Instance
		{
			get
			{
                // The check and the creation both sit inside the lock, so callers racing on first
                // use all get a single instance.
                lock (instanceLock)
                {
                    if (_self == null)
                    {
                        _self = new Resource();
                    }
                }
                return _self;
			}
		}

        /// <summary>
        /// Culture code such as "en-GB", read in the constructor and again in refreshResource. It
        /// selects both the culture and the resource base name.
        /// </summary>
        private string LanguageCulture = "";
		
		protected Resource() 
		{
            LanguageCulture = Melsatia.LanguageSetting.LanguageOptions.GetLanguageCountryCode();
                        
            lock (instanceLock)
            {
                try
                {
                    // If the code is not a valid culture name, the exception is swallowed and
                    // CurrentCulture stays null.
                    _current = CultureInfo.CreateSpecificCulture(LanguageCulture);
                }
                catch (Exception) { }
            }            
			
		}

		public CultureInfo CurrentCulture
		{
			get
			{
                lock (instanceLock)
                {
                    return _current;
                }                
			}
		}

		/// <summary> 
		/// GetResource:Function to initialise the Resource Manager with the caller's resource object.	
		/// </summary> 
		public Resource GetResource()
		{
            lock (instanceLock)
            {
                // Loads the manager on this object, then returns the shared instance, which need
                // not be this object.
                GetResourceFrom("Melsatia.Globalization");
                return Instance;
            }			
		}

        /// <summary>
        /// GetResourceFrom:Function to initialise the Resource Manager with object resource object.	
        /// </summary>
        public ResourceManager GetResourceFrom(string strResourceFile)
        {
            // Once a manager is loaded it is reused whatever prefix is passed, so a later call
            // with another name gets the first manager back.
            if ( objResourceManager != null )
            {
                return objResourceManager;
            }
            try
            {
                string strResourceFilePAt = string.Empty;                

                string strApplicationDir = string.Empty;

                try
                {
                    strResourceFilePAt = strResourceFile+".Resources.UI." + LanguageCulture;
                    strApplicationDir = Melsatia.LanguageSetting.LanguageOptions.GetLanguageResourceDir();

                    strApplicationDir = System.IO.Path.Combine(strApplicationDir, "Globalization.resources.dll");

                    // The base name joins the given prefix, ".Resources.UI." and the culture code,
                    // so "en-GB" gives "Melsatia.Globalization.Resources.UI.en-GB"; the library
                    // itself always comes from Globalization.resources.dll in the language folder.
                    objResourceManager = new ResourceManager(strResourceFilePAt, Assembly.LoadFrom(strApplicationDir));                    
                }
                catch (Exception e)
                {
                    // Any load failure is rewrapped here, and the outer handler turns it into an
                    // ApplicationException whose message starts with the app domain's friendly
                    // name.
                    throw new Exception(e.Message, e);
                }
            }
            catch (Exception e)
            {
                throw new System.ApplicationException(AppDomain.CurrentDomain.FriendlyName.ToString() + " :GetResource Unable to get Resource info\n" + e.Message);
            }
            return objResourceManager;            
        }

		public void FreeResources()
		{
			if (objResourceManager != null)
			{
				objResourceManager.ReleaseAllResources();
				objResourceManager = null;
			}
			_self = null;
		}

        public string GetString(string messageID)        
		{
            if (objResourceManager == null)
			{
				objResourceManager = GetResourceFrom("Melsatia.Globalization");
			}
			// Uses the thread's current UI culture. ResourceManager returns null for a key it
			// cannot find.
			return objResourceManager.GetString(messageID);            
		}

        public string GetString(string messageID, CultureInfo CurrentCulture)
		{
            if ( objResourceManager == null )
            {
                objResourceManager = GetResourceFrom("Melsatia.Globalization");                
            }            
            // The given culture replaces the thread's UI culture for this one lookup.
            return objResourceManager.GetString(messageID, CurrentCulture);            
		}

        public void refreshResource()
        {
            // The manager is cleared first so that GetResourceFrom cannot return the cached one
            // and must reload with the newly read code.
            objResourceManager = null;
            LanguageCulture = Melsatia.LanguageSetting.LanguageOptions.GetLanguageCountryCode();
            _self = new Resource();
            objResourceManager = GetResourceFrom("Melsatia.Globalization");
        }
	}
}
