/*
 * Keeps a list of task ids. The list is loaded from tasks.xml under the user's application data
 * folder when an instance is constructed, and is written back in full on each Add. It is static,
 * so Instance and any other instance share it, and Add serializes the append and the rewrite with
 * _syncRoot.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using log4net;

namespace Melsatia.WebServer.Requests.Handler
{
	public class TaskList
	{
		/// <summary>
		/// Double-checked creation under _syncRoot, so concurrent first callers get the same
		/// instance.
		/// </summary>
		public static TaskList Instance 
		{ 
			get 
			{ 
				if(_self == null) 
				{ 
					lock(_syncRoot) 
					{ 
						if(_self == null) 
						{ 
							_self = new TaskList(); 
						}
					}	
				}
				
				return _self;
			}  
		}

		private static ArrayList taskList = new ArrayList();
		private static readonly ILog LOG = LogManager.GetLogger
				(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType); 

		public TaskList()
		{
			// Reading the tasks.xml file and Creating the tasks list.
			try
			{
				string path = System.Environment.ExpandEnvironmentVariables("%APPDATA%") + "\\Melsatia\\Database\\tasks.xml";
				if (File.Exists(path)) 
				{
					XmlDocument xmlDoc = new XmlDocument();
					// With no resolver, external resources referenced by the file are not fetched.
					xmlDoc.XmlResolver = null;
					xmlDoc.Load(path);
					// Every Task element in the file is added by its inner text. A missing file
					// leaves the list empty, and a read error is logged at debug level only.
					XmlNodeList xmlNode = xmlDoc.GetElementsByTagName("Task");
				
					for(int i = 0; i < xmlNode.Count; i++) 
					{
						// Each node holds a task id
						taskList.Add(xmlNode[i].InnerText);
					}
				}
			}
			catch (Exception ex)
			{
				LOG.Debug("Exception while reading tasks.xml file.", ex);
			}
		}

		/// <summary>
		/// Returns the live shared list, not a copy.
		/// </summary>
		public ArrayList GetTaskList()
		{
			return taskList;
		}
		
		private static object _syncRoot = new object(); 
		private static TaskList _self = null;

		public void Add(string task_id)
		{
			lock(_syncRoot)
			{
				taskList.Add(task_id);
				Save();
			}
		}

		private void Save()
		{
			try
			{
				// Passing false overwrites the file, so it is rebuilt as one Tasks root holding
				// one Task element per entry, in list order.
				StreamWriter tasksFile = 
					new StreamWriter(System.Environment.ExpandEnvironmentVariables("%APPDATA%") + "\\Melsatia\\Database\\tasks.xml", false);
				
				//Creating a text writer to write tasks in the file
				XmlTextWriter tw = new XmlTextWriter(tasksFile);
			
				tw.WriteStartElement("Tasks");
				for(int i = 0; i < taskList.Count; i++)
				{
					//Write each task to the file
					tw.WriteElementString("Task", taskList[i].ToString());
				}
				tw.WriteEndElement();

				tw.Close();
				tasksFile.Close();
			}
			catch (Exception ex)
			{
				LOG.Debug("Exception while writing to tasks.xml file.", ex);
			}
			return;
		}
	}
}
