/*
 * Receives Location objects, keeps the latest one, fills in its city and writes a location log
 * line; null settings leave no Locator, so Dispose and the finalizer close nothing.
 */
using Melsatia.WebServer.Logger;


namespace Melsatia.WebServer.GPS
{
	using AccessGPS;

	public class GPSTracker : IGPSData
	{

		Location location;
        Locator gpsTracker = null;

		public GPSTracker(GpsSettings gs)
		{
			if(gs == null)
                return;
            gpsTracker = new Locator(this, gs);
		}

        public void Dispose()
        {
            if (gpsTracker != null)
                gpsTracker.CloseGPS();
        }

        ~GPSTracker()
        {
            if (gpsTracker != null)
                gpsTracker.CloseGPS();
        }
        
        public void push(Location l)
		{
			location = l;
			// Resolves City before it is logged.
			l.GetCity();
			
			EventLogger.LocationLog(l.Latitude, l.Longitude, location.City);
		}
	}	

}
