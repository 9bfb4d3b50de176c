/*
 * Collects two-letter language codes from language strings and writes them as an XML list to
 * language.xml in a package output folder. After Cleanup the instance can no longer be used.
 */
using System;
using System.IO;
using System.Collections;
using log4net;

namespace Melsatia.MySites.WriteLanguages
{
	public class WriteLanguage
	{
		private const string LANGUAGE_XML = "language.xml";
		private string DataBaseDir;
		private Hashtable allLanguages;

		public WriteLanguage(string PackageOutputDir) 
		{
			DataBaseDir = PackageOutputDir;
			allLanguages = new Hashtable();
		}

		public void addLanguage(string lang)
		{
			if(lang == null || lang.Length == 0) return;

			char[] delimiters = new char[]{',', ';', ' '};

			string[] languages = lang.Split(delimiters);

			for(int i = 0;i < languages.Length;i++)
			{
				// Fragments shorter than two characters, such as the empty ones between a comma
				// and a space, are skipped; "en-US, fr" yields en and fr.
				if(languages[i].Length >= 2)
				{
					string tmp = languages[i].Substring(0, 2).ToLower();
					if(!allLanguages.ContainsKey(tmp))
					{
						allLanguages.Add(tmp, null);
					}
				}
			}
		}

		public void writeConfiguration()
		{
			string outputFile = DataBaseDir + "\\" + LANGUAGE_XML;
			// Removes any file:\ text from the path before the file is created, and an existing
			// file is overwritten.
			outputFile = outputFile.Replace ("file:\\", "");

			StreamWriter writer = null;

			try
			{
				FileStream fs = new FileStream(outputFile, FileMode.Create, FileAccess.Write);
				writer = new StreamWriter(fs);
				writer.WriteLine("<lang>");
				ICollection keys = allLanguages.Keys;
				foreach(string key in keys)
				{
					writer.WriteLine("<language>" + key.ToString() + "</language>");
				}
				writer.WriteLine("</lang>");
			}
			finally
			{
				if(writer != null)
				{
					writer.Close();
					writer = null;
				}
			}
		}

		public void Cleanup()
		{
			allLanguages.Clear();
			allLanguages = null;
		}

		/// <summary>
		/// The match is case-sensitive and keys are stored lowercase, so only lowercase two-letter
		/// codes are found.
		/// </summary>
		public bool isPresent(string lang)
		{
			return allLanguages.ContainsKey(lang);
		}
	}
}
