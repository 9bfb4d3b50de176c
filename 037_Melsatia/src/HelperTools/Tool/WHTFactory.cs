using System;
using System.Collections;
using System.IO;

namespace Melsatia.HelperTools.Tool
{
	/// <summary>
	/// A helper tool: one folder under the tools folder, with its static files in "static" and, when it
	/// has a "cgi-bin" folder, scripts whose output is served.
	/// </summary>
	public class MelsatiaHelperTool
	{
		public string display_name;
		public string folder;
		public bool interested_in_cgi;

		public MelsatiaHelperTool(string folder)
		{
			this.folder = folder;
			display_name = Path.GetFileName(folder);
			interested_in_cgi = Directory.Exists(Path.Combine(folder, "cgi-bin"));
		}
	}

	/// <summary>The tools by name (names compare without case).</summary>
	public class WHTCollection : Hashtable
	{
		public WHTCollection() : base(StringComparer.OrdinalIgnoreCase)
		{
		}
	}

	/// <summary>Finds the helper tools in the tools folder of the program folder.</summary>
	public class WHTFactory
	{
		public const string TOOLS_FOLDER = "tools";

		private static WHTFactory _self;
		private static object _syncRoot = new Object();

		public static WHTFactory Instance
		{
			get
			{
				lock (_syncRoot)
				{
					if (_self == null)
						_self = new WHTFactory();
				}
				return _self;
			}
		}

		/// <summary>Every tool in the tools folder, read afresh so newly copied tools show.</summary>
		public WHTCollection All
		{
			get
			{
				WHTCollection tools = new WHTCollection();
				if (Directory.Exists(TOOLS_FOLDER))
				{
					foreach (string dir in Directory.GetDirectories(TOOLS_FOLDER))
						tools[Path.GetFileName(dir)] = new MelsatiaHelperTool(Path.GetFullPath(dir));
				}
				return tools;
			}
		}

		public MelsatiaHelperTool ToolByName(string name)
		{
			return (MelsatiaHelperTool)All[name];
		}
	}
}
