namespace Melsatia.NVTemplate
{
    /// <summary>
    /// Merges a context state into a template and returns the resulting text.
    /// </summary>
	public interface INVTemplate
	{
		/// <summary>
		/// The state is expected to load its context before merging.
		/// </summary>
		string MergeContextState(INVContextState state);
	}
}
