// Stand-in for NVelocity.Template (part of the NVelocity stand-in, see Velocity.cs): a parsed
// template that merges a context into a writer.
using System.IO;
using NVelocity.Context;
using NVelocity.Runtime;

namespace NVelocity
{
	public class Template
	{
		private readonly Node[] nodes;

		internal Template(Node[] nodes)
		{
			this.nodes = nodes;
		}

		/// <summary>
		/// #set and #foreach variables go to a context of this merge only, over the given one, so a
		/// context shared between pages and threads is only read.
		/// </summary>
		public void Merge(IContext context, TextWriter writer)
		{
			Render(new VelocityContext(context), writer);
		}

		internal void Render(VelocityContext context, TextWriter writer)
		{
			Node.RenderAll(nodes, context, writer);
		}
	}
}
