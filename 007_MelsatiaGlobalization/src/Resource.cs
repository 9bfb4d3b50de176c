/*
 * Provides a lazily created, process-wide localizer that resolves the device's language code to a
 * CultureInfo and loads a satellite resource assembly from a fixed folder under the device's
 * program files path, falling back to en-GB when the culture or the assembly cannot be loaded.
 * Instance builds the object under a static lock, and the constructor fixes the culture.
 * GetResourceFrom then builds and caches a ResourceManager on first use, and both GetString
 * overloads trigger that load lazily. FreeResources and refreshResource drop the cached manager
 * and the singleton reference, so the next lookup rereads the language setting and reloads.
 */
namespace Melsatia.Globalization
{
    #region Using directives.

    using System;
    using System.Text;
    using System.Resources;
    using System.Globalization;
    using System.IO;
    using System.Reflection;

    using Melsatia.Utilities;

    #endregion

    /// <summary>
    /// This is a singleton class that is used to get the resource for giving localized messages.
    /// </summary>
    public class Resource
    {
        /// <summary>
        /// These folder names, together with the culture code, form the path &lt;program
        /// files&gt;\CalroNix\LanguageResources\&lt;culture&gt;\DeviceGlobalization.resources.dll.
        /// </summary>
        private const string LANUGUAGE_RESOURCES = "LanguageResources";
        private const string DEFUALT_CULTURE     = "en-GB";
        private const string CALRONIX      = "CalroNix";
        private const string LANGUAGE_NOT_SUPPORTED_CAPTION = "Language Not Supported";
        /// <summary>
        /// The {0} placeholder receives the language display name, or "current" when no name is
        /// found.
        /// </summary>
        private const string LANGUAGE_NOT_SUPPORTED_TEXT    = "This device does not support the {0} language. Melsatia will run in English.";

        private const string DEFUALT_LANGUAGE_NAME = "current";

        /// <summary>
        /// Public key to get the instance of the Resource object.
        /// </summary>
        public static Resource Instance
        {
            get
            {
                lock (instanceLock)
                {
                    // The check sits inside the lock so concurrent first callers create only one
                    // object. The constructor takes the same lock again, which works because
                    // Monitor locks are reentrant on the same thread.
                    if (_self == null)
                    {
                        _self = new Resource();
                    }
                }

                return _self;
            }
        }

        private CultureInfo _current = null;
        private ResourceManager objResourceManager = null;

        /// <summary>
        /// Holds a culture code such as "en-GB". It is used both in the resource base name and as a
        /// folder name in the assembly path.
        /// </summary>
        private string LanguageCulture = "";

        /// <summary>
        /// Creats a new intance of the Resource object.
        /// </summary>
        protected Resource()
        {
            LanguageCulture = LanguageOptions.GetLanguageCountryCode();            

            lock (instanceLock)
            {
                try
                {
                    // CreateSpecificCulture throws for names the platform does not know, which
                    // sends control to the fallback below.
                    _current = CultureInfo.CreateSpecificCulture(LanguageCulture);
                }
                catch (Exception)
                {
                   // The display name is looked up only to word the message. An empty result is
                   // replaced so the message still reads sensibly.
                   String stLanguageDisplayName = LanguageOptions.GetNameFromCulture(LanguageOptions.GetLanguageCountryCode());
                   if (stLanguageDisplayName.Equals(String.Empty))
                   {
                        stLanguageDisplayName = DEFUALT_LANGUAGE_NAME;
                   }

                   System.Windows.Forms.MessageBox.Show(String.Format(LANGUAGE_NOT_SUPPORTED_TEXT,stLanguageDisplayName), LANGUAGE_NOT_SUPPORTED_CAPTION);

                   // The en-GB default is stored through LanguageOptions and then read back, so
                   // LanguageCulture matches whatever LanguageOptions now reports. If that culture
                   // also fails, the exception escapes the constructor and Instance.
                   LanguageOptions.updateLanguageInformation(DEFUALT_CULTURE);
                   LanguageCulture = LanguageOptions.GetLanguageCountryCode();

                   _current = CultureInfo.CreateSpecificCulture(LanguageCulture);
                }
            }
        } //endof : protecetd Resource()

        /// <summary>
        /// The current CultureInfo for the device
        /// </summary>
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
        /// This is just a convenience method to get an instance of the Resource object.
        /// </summary>
        /// <returns></returns>
        public Resource GetResource()
        {
            lock (instanceLock)
            {
                // GetResourceFrom runs while this lock is held and may take it again in its
                // fallback path, which is allowed on the same thread.
                GetResourceFrom("Melsatia.Globalization");
                return Instance;
            }
        } //endof : public Resource GetResource()

        /// <summary>
        /// Gets the ResourceManager object associated with the provided
        /// assembly name.
        /// </summary>
        /// <param name="strResourceFile"></param>
        /// <returns></returns>
        public ResourceManager GetResourceFrom(string strResourceFile)
        {
            // Once a manager is cached, the argument is ignored until FreeResources or
            // refreshResource clears it.
            if (objResourceManager != null)
            {
                return objResourceManager;
            }

            try
            {
                string strBuiltResource = string.Empty;
                string strBuiltDllPath = string.Empty;

                try
                {
                    // For example, "Melsatia.Globalization" with culture "fr-FR" gives the base
                    // name "Melsatia.Globalization.Resources.Device.fr-FR" and a path ending in
                    // LanguageResources\fr-FR\DeviceGlobalization.resources.dll.
                    strBuiltResource = strResourceFile + ".Resources.Device." + LanguageCulture;

                    strBuiltDllPath = Path.Combine(Utils.GetProgramFilesPathOnDevice(),CALRONIX);
                    strBuiltDllPath = Path.Combine(strBuiltDllPath, LANUGUAGE_RESOURCES);
                    strBuiltDllPath = Path.Combine(strBuiltDllPath, LanguageCulture);
                    strBuiltDllPath = Path.Combine(strBuiltDllPath, "DeviceGlobalization.resources.dll");

                    // in case of user can not find the server machine, we should use the default language, i.e en-GB
                    objResourceManager = new ResourceManager(strBuiltResource, Assembly.LoadFrom(strBuiltDllPath));
                }
                catch (Exception)
                {
                    // change the language to the default culture
                    LanguageCulture = DEFUALT_CULTURE;

                    // On fallback, both the culture code and _current switch to en-GB, so
                    // CurrentCulture matches the assembly actually loaded.
                    lock (instanceLock)
                    {
                        _current = CultureInfo.CreateSpecificCulture(LanguageCulture);
                    }

                    strBuiltResource = strResourceFile + ".Resources.Device." + LanguageCulture;

                    strBuiltDllPath = Path.Combine(Utils.GetProgramFilesPathOnDevice(), CALRONIX);
                    strBuiltDllPath = Path.Combine(strBuiltDllPath, LANUGUAGE_RESOURCES);
                    strBuiltDllPath = Path.Combine(strBuiltDllPath, LanguageCulture);
                    strBuiltDllPath = Path.Combine(strBuiltDllPath, "DeviceGlobalization.resources.dll");

                    // If the en-GB assembly also fails to load, control passes to the outer catch,
                    // and LanguageOptions keeps the previous language.
                    objResourceManager = new ResourceManager(strBuiltResource, Assembly.LoadFrom(strBuiltDllPath));

                    // change correspondingly
                    LanguageOptions.updateLanguageInformation(LanguageCulture);
                }
            }
            catch (Exception e)
            {
                // Every failure from either attempt is rethrown as an ApplicationException that
                // carries only the inner message text.
                throw new ApplicationException(" :GetResource Unable to get Resource info\n" + e.Message);
            }

            return objResourceManager;           
        }

        /// <summary>
        /// This releases all the resources associated with the resouce manager object.
        /// </summary>
        public void FreeResources()
        {
            // The manager is cleared so the next lookup loads again. _self is also cleared without
            // the lock, so the next Instance call constructs a fresh object that rereads the
            // language code.
            if (objResourceManager != null)
            {
                objResourceManager.ReleaseAllResources();

                // set it to null so that it will get the new resource and not a cached one
                objResourceManager = null;
            }

            // set it to null something odd happening while development so 
            // this is a safe call
            _self = null;
        }

        /// <summary>
        /// Gets a string from the ResourceManager object.
        /// </summary>
        /// <param name="messageID">The messageID key.</param>
        /// <returns>The language specified string.</returns>
        public string GetString(string messageID)
        { 
            if (objResourceManager == null)
            {
                objResourceManager = GetResourceFrom("Melsatia.Globalization");
            }

            // ResourceManager.GetString without a culture looks the key up for the thread's
            // current UI culture and returns null when the key is absent.
            return objResourceManager.GetString(messageID);
        }

        /// <summary>
        /// Gets a string from the ResourceManager object and formated to 
        /// the specified CultureInfo object.
        /// </summary>
        /// <param name="messageID">The messageID key</param>
        /// <param name="CurrentCulture">The current CultureInfo object.</param>
        /// <returns>The language specified string.</returns>
        public string GetString(string messageID, CultureInfo CurrentCulture)
        {
            if (objResourceManager == null)
            {
                objResourceManager = GetResourceFrom("Melsatia.Globalization");
            }

            // The parameter hides the CurrentCulture property, so the caller's culture is what
            // gets passed on.
            return objResourceManager.GetString(messageID, CurrentCulture);
        }

        /// <summary>
        /// This force the language to reload from flash/storage card
        /// </summary>
        public void refreshResource()
        {
            // The cache must be cleared first, otherwise GetResourceFrom would return the old
            // manager.
            objResourceManager       = null;

            LanguageCulture    = LanguageOptions.GetLanguageCountryCode();
            // Later Instance calls return this new object, which loads its own manager lazily. The
            // next line reloads only the current object's manager.
            _self = new Resource();

            objResourceManager = GetResourceFrom("Melsatia.Globalization");
        }

        private static Resource _self = null;
        /// <summary>
        /// A single static lock guards creation of _self and reads and writes of _current.
        /// </summary>
        private static object instanceLock = new object();
    }  //end: class Resource
}
