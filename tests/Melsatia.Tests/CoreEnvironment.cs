using System;
using System.IO;

// The tests share the process-wide data store, settings and language state: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Melsatia.Tests
{
	/// <summary>
	/// The data folder is a fresh temp folder (MELSATIA_DATA_PATH); each test runs in the output
	/// folder (Config.xml, db.xsd, LanguageResources are opened relative to it) and restores the
	/// working directory afterwards, as the other test assemblies share the process.
	/// </summary>
	public abstract class CoreEnvironment : IDisposable
	{
		public static readonly string DataFolder;
		public static readonly string BinFolder = Path.GetDirectoryName(typeof(CoreEnvironment).Assembly.Location);
		private readonly string savedDirectory;

		static CoreEnvironment()
		{
			// Test assemblies run in one process: an earlier one may have set the data folder and
			// opened the data store in it already.
			DataFolder = Environment.GetEnvironmentVariable("MELSATIA_DATA_PATH");
			if (DataFolder == null)
			{
				DataFolder = Path.Combine(Path.GetTempPath(), "melsatia-core-" + Guid.NewGuid().ToString("N"));
				Environment.SetEnvironmentVariable("MELSATIA_DATA_PATH", DataFolder);
			}
			Directory.CreateDirectory(DataFolder);
		}

		protected CoreEnvironment()
		{
			savedDirectory = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(BinFolder);
		}

		public static string TempFolder()
		{
			string path = Path.Combine(DataFolder, Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return path;
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(savedDirectory);
		}
	}
}
