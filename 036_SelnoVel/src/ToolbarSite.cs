using System;
using SHDocVw;

namespace SelnoVel
{
    // The other half of Toolbar: Internet Explorer hands the button its site (IObjectWithSite.SetSite)
    // before any Exec; the browser and its document are asked of the site's service provider.
    public partial class Toolbar
    {
        public virtual void SetSite(object pUnkSite)
        {
            Explorer = null;
            document = null;
            ToolbarSite = pUnkSite as IInputObjectSite;

            _IServiceProvider serviceProvider = pUnkSite as _IServiceProvider;
            if (serviceProvider == null)
                return;

            Guid guid = ExplorerGUIDs.IID_IWebBrowserApp;
            Guid riid = ExplorerGUIDs.IID_IUnknown;
            object browser;
            serviceProvider.QueryService(ref guid, ref riid, out browser);
            Explorer = browser as WebBrowserClass;
            if (Explorer == null)
                return;

            document = Explorer.Document as mshtml.HTMLDocument;
            OnExplorerAttached(EventArgs.Empty);
        }
    }
}
