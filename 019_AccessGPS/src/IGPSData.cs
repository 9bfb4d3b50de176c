namespace AccessGPS
{
	/// <summary>
	/// IGPSData is an interface with push for locations, required by class CurrentLocation.
	/// </summary>
	public interface IGPSData
	{ 
        /// <summary>
        /// Called once for each successful timer read, on the timer thread.
        /// </summary>
        void push(Location l);
	}
}
