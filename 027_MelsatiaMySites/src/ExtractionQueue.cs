namespace Melsatia.MySites
{
    /// <summary>
    /// Useful when you have to indicate a new step in the program
    /// </summary>
    public delegate void ExtractionQEmpty();
}
