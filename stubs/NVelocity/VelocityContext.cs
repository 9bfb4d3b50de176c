// Stand-in for NVelocity's IContext and VelocityContext (part of the NVelocity stand-in, see
// Velocity.cs). A context made over an inner context reads through to it for keys it does not hold
// itself; Put always writes to the outer one.
using System.Collections;

namespace NVelocity.Context
{
	public interface IContext
	{
		object Put(string key, object value);
		object Get(string key);
	}
}

namespace NVelocity
{
	using NVelocity.Context;

	public class VelocityContext : IContext
	{
		private readonly Hashtable values = new Hashtable();
		private readonly IContext inner;

		public VelocityContext()
		{
		}

		public VelocityContext(IContext innerContext)
		{
			inner = innerContext;
		}

		public object Put(string key, object value)
		{
			lock (values)
			{
				object old = values[key];
				values[key] = value;
				return old;
			}
		}

		public object Get(string key)
		{
			lock (values)
			{
				if (values.ContainsKey(key))
					return values[key];
			}
			return inner == null ? null : inner.Get(key);
		}
	}
}
