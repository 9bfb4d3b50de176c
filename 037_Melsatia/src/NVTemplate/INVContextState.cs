using NVelocity.Context;

namespace Melsatia.NVTemplate
{
    /// <summary>
    /// This class is the interface which models the data context of the WebServer template. 
    /// This does not only model the dynamic data but also other context parameters like determining which 
    /// page to load. Classes implementing this class are responsible for creating all the data which needs to be impregnated 
    /// into the template that is merged.
    /// </summary>
	public interface INVContextState
	{
		/// <summary>
		/// The NVelocity context that LoadContextState fills and the template reads.
		/// </summary>
		IContext Context { get; }
		/// <summary>
		/// Returns true once the context has been filled.
		/// </summary>
		bool LoadContextState();
	}
}
