using  System;


namespace  Serialization.Formatters
{
	/// <summary>
	/// Marks a field that CompactInspector leaves out: InspectClass does not read it and
	/// SummonClass does not set it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class NotSerializable : Attribute
	{
	}
}
