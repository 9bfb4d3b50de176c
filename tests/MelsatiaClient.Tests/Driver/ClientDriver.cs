using System;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Melsatia.ClientUI;

namespace MelsatiaClient.Tests
{
	/// <summary>
	/// Plays the user of MelsatiaClient.exe: starts the client's Main on its own thread, as the
	/// program starts, then answers each line of standard input with a line starting "> ":
	///   menu TEXT   clicks the tray menu item TEXT ("clicked", or "no item")
	///   forms       the visible windows: "Type: texts of its controls", joined by " | "
	/// Before the tray's window is up every answer is "starting".
	/// </summary>
	public static class ClientDriver
	{
		public static void Main(string[] args)
		{
			Thread ui = new Thread(delegate() { MelsatiaNotifyIcon.Main(args); });
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string answer;
				try
				{
					answer = Answer(line.Trim());
				}
				catch (Exception e)
				{
					answer = "error " + e.GetBaseException().Message;
				}
				Console.WriteLine("> " + answer);
			}
		}

		private static string Answer(string line)
		{
			Form tray = null;
			foreach (Form form in Application.OpenForms)
				if (form is MelsatiaNotifyIcon)
					tray = form;
			if (tray == null)
				return "starting";
			if (line.StartsWith("menu "))
			{
				ContextMenu menu = (ContextMenu)typeof(MelsatiaNotifyIcon)
					.GetField("contextMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
				foreach (MenuItem item in menu.MenuItems)
					if (item.Text == line.Substring(5))
					{
						tray.BeginInvoke(new MethodInvoker(item.PerformClick));
						return "clicked";
					}
				return "no item";
			}
			if (line == "forms")
				return (string)tray.Invoke(new Func<string>(VisibleForms));
			return "unknown command";
		}

		private static string VisibleForms()
		{
			StringBuilder all = new StringBuilder();
			foreach (Form form in Application.OpenForms)
			{
				if (!form.Visible)
					continue;
				all.Append(all.Length > 0 ? " | " : "").Append(form.GetType().Name).Append(":");
				Texts(form, all);
			}
			return all.ToString().Replace("\r", " ").Replace("\n", " ");
		}

		private static void Texts(Control control, StringBuilder all)
		{
			foreach (Control child in control.Controls)
			{
				if (child.Visible && child.Text != string.Empty)
					all.Append(" [").Append(child.Text).Append("]");
				Texts(child, all);
			}
		}
	}
}
