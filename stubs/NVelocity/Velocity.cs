// Stand-in for NVelocity (the .NET port of the Apache Velocity template engine): Velocity.Init with a
// properties file, Velocity.GetTemplate, Template.Merge, VelocityContext and IContext, the members the
// web server's NVTemplate classes call. The template language it reads is the part of Velocity the
// views use: $ref, $!ref, $a.B, #if/#elseif/#else/#end, #foreach/#end (with $velocityCount), #set,
// #parse.
using System;
using System.Collections;
using System.IO;
using System.Text;
using NVelocity.Runtime;

namespace NVelocity.App
{
	public class Velocity
	{
		private static Hashtable properties = new Hashtable();

		/// <summary>Reads a Java-style properties file ("key = value" lines, # comments).</summary>
		public static void Init(string propertiesFile)
		{
			Hashtable read = new Hashtable();
			foreach (string raw in File.ReadAllLines(propertiesFile))
			{
				string line = raw.Trim();
				int eq = line.IndexOf('=');
				if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("!") || eq < 0)
					continue;
				read[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
			}
			properties = read;
		}

		/// <summary>
		/// Finds the template under each folder of file.resource.loader.path in turn (a rooted name is
		/// taken as it is) and parses it.
		/// </summary>
		public static Template GetTemplate(string name)
		{
			string file = FindTemplate(name);
			Encoding encoding = Encoding.GetEncoding(Property(RuntimeConstants.INPUT_ENCODING, "UTF-8"));
			return new Template(TemplateParser.Parse(File.ReadAllText(file, encoding), name));
		}

		internal static string FindTemplate(string name)
		{
			foreach (string folder in Property(RuntimeConstants.FILE_RESOURCE_LOADER_PATH, ".").Split(','))
			{
				string file = Path.Combine(folder.Trim(), name);
				if (File.Exists(file))
					return file;
			}
			throw new FileNotFoundException("Unable to find resource '" + name + "'", name);
		}

		private static string Property(string key, string defaultValue)
		{
			string value = properties[key] as string;
			return string.IsNullOrEmpty(value) ? defaultValue : value;
		}
	}
}
