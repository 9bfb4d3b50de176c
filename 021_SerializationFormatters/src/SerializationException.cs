using  System;


namespace  Serialization.Formatters
{
	/// <summary>
	/// Raised by CompactInspector.SummonClass when restoring field values fails.
	/// </summary>
	public class SerializationException : Exception  
	{
		// Constructor without parameters returns an empty Exception
		public SerializationException(): base("An Exception occurred during serialization")
		{}
			
		// return an exception with a custom message
		public SerializationException(String s) : base(s) 
		{}
	}
}
