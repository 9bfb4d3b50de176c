namespace Melsatia.Update
{
	using System;
	using System.Collections;
	using SylaRio;
	using Melsatia.Utilities;
	using Melsatia.Store;

	/// <summary>
	/// Class that holds a package's download urls and fetch state
	/// </summary>
	internal class RemotePackage  : WrapperServices.Package 
	{
		//Marker class for each package's fetch state
		internal PackFetchInfo packageFetchState;

		//Marker class for each package's dependencies' fetch state
		internal PackFetchInfo dependenciesFetchState;

		//Subscription of the package. 
		protected string _packagesubscription;
		internal string PackageSubscription
		{
			get
			{
				return _packagesubscription;
			}
			set
			{
				_packagesubscription=value;
			}
		}

		//PackageKey for the package, created from the packageid and the creationtime
		internal PackageKey Key
		{
			get
			{
				return new PackageKey(this.id, this.creationtime);
			}
		}

		//Queue of package urls if there are multiple urls. Will try to download a pack from the next url if it fails from the current one
		internal Queue packageUrls;

		//Queue of image urls if there are multiple urls. Will try to download image from the next url if it fails from the current one
		internal Queue imageUrls;

		/// <summary>
		/// RemotePackage constructor.  Copies the package's fields and splits its comma separated urls into queues.
		/// </summary>
		/// <param name="package"></param>
		internal RemotePackage(WrapperServices.Package package)
		{
			// Copies the inherited package fields one by one, so a field added to the base package
			// type is not carried over unless it is added here.
			this.id = package.id;
			this.creationtime = package.creationtime;
			this.packageurl = package.packageurl;
			this.imagesurl = package.imagesurl;
			this.packagesize = package.packagesize;
			this.imagessize = package.imagessize;
			this.packageUrls = new Queue();
			if(package.packageurl!=null && package.packageurl!=string.Empty)
			{
				// Split keeps empty and space-padded entries, so "a,,b" queues three urls, one of
				// them empty, and none are trimmed.
				string[] urls = package.packageurl.Split(',');
				for(int i=0;i<urls.Length;i++)
				{
					this.packageUrls.Enqueue(urls[i]);
				}
			}
			// Both queues always exist after construction and are simply empty when the source url
			// is null or empty.
			this.imageUrls = new Queue();
			if(package.imagesurl!=null && package.imagesurl!=string.Empty)
			{
				string[] imgurls = package.imagesurl.Split(',');
				for(int i=0;i<imgurls.Length;i++)
				{
					this.imageUrls.Enqueue(imgurls[i]);
				}
			}
		}

		/// <summary>
		/// Builds the locally stored package record; the data and dependency paths stay null until
		/// the matching fetch has a download destination.
		/// </summary>
		internal Melsatia.Store.Package ToClientPackage()
		{
			Melsatia.Store.Package clientPackage = new Melsatia.Store.Package();
			clientPackage.CreationTime = this.creationtime;
			clientPackage.Number = this.id;
			clientPackage.PackageSubscription = this.PackageSubscription;
			clientPackage.DataPath= null;
			// Any missing link in the fetch state chain leaves the path null rather than throwing.
			if(this.packageFetchState!=null)
			{
				if(this.packageFetchState.FetchData!=null)
				{
					if(this.packageFetchState.FetchData.DownloadInfo!=null)
					{
						clientPackage.DataPath = this.packageFetchState.FetchData.DownloadInfo.Destination;
					}
				}
			}
			clientPackage.DependenciesPath=null;
			if(this.dependenciesFetchState!=null)
			{
				if(this.dependenciesFetchState.FetchData!=null)
				{
					if(this.dependenciesFetchState.FetchData.DownloadInfo!=null)
					{
						clientPackage.DependenciesPath = this.dependenciesFetchState.FetchData.DownloadInfo.Destination;
					}
				}
			}
			return clientPackage;
		}
	}
}
