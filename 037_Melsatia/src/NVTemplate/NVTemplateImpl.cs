/*
 * Wraps one NVelocity template. The engine is set up once per process from a properties file under
 * the web root. Each instance then loads its template from the web root or the language resource
 * directory, and merges a caller's context state into it to get a string. Failures are logged and
 * surface as a null template or a null result, never as exceptions.
 */
using System;
using System.IO;
using log4net;
using NVelocity;
using NVelocity.App;
using NVelocity.Runtime;
using Melsatia.Settings;
using Melsatia.LanguageSetting;
namespace Melsatia.NVTemplate
{
	/// <summary>
	/// Summary description for NVTemplateImpl.
	/// </summary>
	public class NVTemplateImpl : INVTemplate
	{
		private static readonly ILog LOG = LogManager.GetLogger(typeof(NVTemplateImpl));
		protected string nvTemplateFile;
		protected Template nvTemplate;
		/// <summary>
		/// Shared by all instances; stays false if Velocity.Init threw, so the next construction
		/// retries.
		/// </summary>
		private static bool NVInitialized = false; //flag to tell us when things are initialized
		private static object initLock = new object();
		public static void InitializeNVelocity()
		{
			lock(initLock)
			{
			// Tested inside the lock so concurrent callers run Velocity.Init only once.
			if (NVInitialized == true)
				return;
			try
			{
				Velocity.Init(Path.Combine(MelsatiaSettings.Instance.WebRoot,"melsatianv.properties"));
				NVInitialized = true;
			}
			catch(Exception e)
			{
				LOG.Error("Error initializing NVelocity : ",e);
			}
			}
		}
		public NVTemplateImpl(string templateFile ) : this(templateFile,false)
		{

		}
		public NVTemplateImpl(string templateFile, bool internationalized):base()
		{
			InitializeNVelocity();
			try
			{
				if (internationalized == true)
					nvTemplateFile = Path.Combine(LanguageOptions.GetLanguageResourceDir(), templateFile);
				else
					nvTemplateFile = Path.Combine(MelsatiaSettings.Instance.WebRoot, templateFile);
				nvTemplate = Velocity.GetTemplate(nvTemplateFile);
			}
			catch (Exception e)
			{
				// On failure nvTemplate stays null, which MergeContextState rejects.
				LOG.Error("Could not create template: " + templateFile, e);
			}
		}


		public string MergeContextState(INVContextState state)
		{
			if (NVInitialized == false || this.nvTemplate == null || state == null || state.Context == null)
			{
				LOG.Error("Invalid parameters to MergeContextState: " + this.nvTemplateFile);
				return null;
			}
			try
			{
				// Returning false aborts the merge with null.
				if (state.LoadContextState() == false)
				{
					LOG.Error("Could not load ContextState for: " + this.nvTemplateFile);
					return null;
				}
				StringWriter writer = new StringWriter();
				nvTemplate.Merge( state.Context, writer );
				return writer.ToString();
			}
			catch (Exception e)
			{
				LOG.Error("Could not merge context state for: " + this.nvTemplateFile,e);
				return null;
			}
		}
	}
}
