using System;
using System.Threading;
using OpenNETCF.IO.Serial.GPS;
using System.IO;
using System.Reflection;

namespace AccessGPS
{
	/// <summary>
	/// The CurrentLocation class provide the service to get the current location of the device.
	/// Every time Fetch is called, current location is updated in a given object implementing
	/// IGPSData interface (push function required in it).
	/// The GPS device is read first from its port to get latitude and longitude.
	/// </summary>
	public class CurrentLocation
	{
		#region Private

		// GPS reference
		private OpenNETCF.IO.Serial.GPS.GPS _gps = null;
		private Location location;
		private IGPSData gpsData;

		#endregion Private

		/// <summary>
		/// Creates CurrentLocation based on the GPSSettings passed.
		/// </summary>
		/// <param name="gs"></param>
		public CurrentLocation(GpsSettings gs)
		{
			_gps = new OpenNETCF.IO.Serial.GPS.GPS();
			_gps.BaudRate = gs.BaudRate;
			_gps.ComPort = gs.ComPort;
			_gps.Start();
		}

		/// <summary>
		/// Fetches the current location and pushes it to the given GpsData object.
		/// </summary>
		/// <param name="gd"></param>
		public void Fetch(IGPSData gd)
		{
			if(_gps == null)
				return;
			// Skips the push while the receiver is not running, so the caller simply gets no
			// update for that tick.
			if(_gps.State != OpenNETCF.IO.Serial.GPS.States.Running)
				return;

            // A new Location each time, so an object already pushed is never changed afterwards.
            location = new Location();
            location.Longitude = (float)_gps.Pos.Longitude_Decimal;
            location.Latitude = (float)_gps.Pos.Latitude_Decimal;
            gd.push(location);
		}

		/// <summary>
		/// Closes this object.
		/// </summary>
		public void Close()
		{
			if(_gps != null)
				_gps.Stop();
			// Once closed, every later Fetch returns without pushing.
			_gps = null;

        }
    }

    public class Location
    {
        public float Latitude;
        public float Longitude;
        public string LatitudeString;
        public string LongitudeString;
        public string City;

        public Location()
        {
            Latitude = Longitude = 0f;
            LatitudeString = LongitudeString = "";
        }

        public void GetCity()
        {
            // Exactly zero on both axes is taken as no fix, and City is left as it was.
            if (Latitude == 0f && Longitude == 0f)
            { // Invalid location
                return;
            }
            StreamReader sr = null;
            try
            {
                // Location gives the folder the assembly was loaded from, so the list must sit
                // beside the library.
                string applicationpath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                sr = new StreamReader(applicationpath + "\\capitals.txt");
                float
                    lat2, lon2,
                    record_distance = 999999.0f,
                    current_distance = 0.0f;
                string
                    line,
                    record_city = "Unknown";
                while ((line = sr.ReadLine()) != null)
                {
                    // Each line is latitude, tab, longitude, tab, city name. A line without two
                    // tabs makes Substring or Parse throw, which ends the whole search.
                    var first_tab = line.IndexOf("\t");
                    var second_tab = line.IndexOf("\t", first_tab + 1);
                    lat2 = (float)decimal.Parse(line.Substring(0, first_tab));
                    lon2 = (float)decimal.Parse(line.Substring(first_tab + 1, second_tab - first_tab - 1));
                    // Squared degree difference, used only for ranking; lat and lon are weighted
                    // equally and no square root is needed. Example: 1 degree lat and 2 degrees
                    // lon off gives 5.
                    current_distance = (Latitude - lat2) * (Latitude - lat2) + (Longitude - lon2) * (Longitude - lon2);
                    if (current_distance < record_distance)
                    {
                        record_distance = current_distance;
                        record_city = line.Substring(second_tab + 1);
                    }
                }
                City = record_city;
            }
            catch (Exception)
            {
                // Any failure, including a missing capitals.txt or a badly formed line, replaces
                // the city with this fixed value.
                City = "CEU";
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
            }
        }
    }

    /// <summary>
    /// The Locator class is a services that updates the current location every set number of minutes
    /// by fetching the GPS information from the GPS device outside. This runs in a thread started by
    /// a timer.
    /// </summary>
    public class Locator
	{
		#region Private

		private System.Threading.Timer GPSReadTimer;
		private CurrentLocation		cl = null;
		private GpsSettings			settings = null;

		#endregion Private


		/// <summary>
		/// Constructor: makes a Locator and sends it the interval on which it's supposed to update
		/// current Location.
		/// </summary>
		/// <param name="gd"></param>
		/// <param name="gs"></param>
		public Locator(IGPSData gd, GpsSettings gs)
		{
			settings = gs;
			cl = new CurrentLocation(settings);
			// Only negative values are replaced; zero gives a period of 0, so the timer fires once
			// and then stops.
			if(settings.Minutes < 0)
				settings.Minutes = 30;

			try
			{
				// start immediately the first time!!
				GPSReadTimer = new Timer(new TimerCallback(ReadGPS), gd, 100, settings.Minutes*60*1000);

			}
			catch(Exception e)
			{
				throw e;
			}
		}

		/// <summary>
		/// Resets the timer.
		/// </summary>
		/// <param name="minutes"></param>
		public void Reset(int minutes)
		{
			if(GPSReadTimer == null)
				return;
			// Zero or less disposes the timer for good; the field stays set, so later calls reach
			// a disposed timer.
			if(minutes <= 0)
			{
				GPSReadTimer.Dispose();
				return;
			}
			GPSReadTimer.Change(100, minutes*60*1000);
		}

		#region Private functions

		// timer event - fetches the current location from the GPS device
		void ReadGPS(object gd)
		{
			// This runs on a timer thread, so push is called from that thread and not from the
			// caller's.
			cl.Fetch((IGPSData) gd);
		}

		#endregion Private functions

		/// <summary>
		/// Closes the GPS completely.
		/// </summary>
		public void CloseGPS()
		{
			if(cl != null)
				cl.Close();
			// Any value of zero or less works here to dispose the timer.
			Reset(-1);
		}

	}
}
