// Stand-in for NVelocity.Runtime.RuntimeConstants (part of the NVelocity stand-in, see Velocity.cs):
// the names of the melsatianv.properties keys the engine reads.
namespace NVelocity.Runtime
{
	public class RuntimeConstants
	{
		public const string FILE_RESOURCE_LOADER_PATH = "file.resource.loader.path";
		public const string INPUT_ENCODING = "input.encoding";
		public const string COUNTER_NAME = "velocityCount";
	}
}
