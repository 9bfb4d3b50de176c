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
	///   click TEXT  clicks the visible button or link TEXT of any window ("clicked", or "no control")
	///   select TEXT selects the node TEXT of a visible tree view ("selected", or "no node")
	///   expand TEXT expands the node TEXT of a visible tree view ("expanded", or "no node")
	///   forms       the visible windows: "Type: texts of its controls" (a progress bar's as
	///               "bar VALUE"), joined by " | "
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
			if (line.StartsWith("click "))
			{
				Control control = null;
				foreach (Form form in Application.OpenForms)
					if (form.Visible && control == null)
						control = Find(form, line.Substring(6));
				if (control == null)
					return "no control";
				tray.BeginInvoke(new MethodInvoker(delegate() { Click(control); }));
				return "clicked";
			}
			if (line.StartsWith("select ") || line.StartsWith("expand "))
			{
				TreeNode node = null;
				foreach (Form form in Application.OpenForms)
					if (form.Visible && node == null)
						node = FindNode(form, line.Substring(7));
				if (node == null)
					return "no node";
				if (line.StartsWith("expand "))
				{
					node.TreeView.BeginInvoke(new MethodInvoker(node.Expand));
					return "expanded";
				}
				node.TreeView.BeginInvoke(new MethodInvoker(delegate() { node.TreeView.SelectedNode = node; }));
				return "selected";
			}
			if (line == "forms")
				return (string)tray.Invoke(new Func<string>(VisibleForms));
			return "unknown command";
		}

		private static Control Find(Control parent, string text)
		{
			foreach (Control child in parent.Controls)
			{
				if (child.Visible && child.Text == text && (child is Button || child is LinkLabel))
					return child;
				Control found = Find(child, text);
				if (found != null)
					return found;
			}
			return null;
		}

		private static TreeNode FindNode(Control parent, string text)
		{
			foreach (Control child in parent.Controls)
			{
				TreeNode found = child is TreeView && child.Visible ? FindNode(((TreeView)child).Nodes, text) : FindNode(child, text);
				if (found != null)
					return found;
			}
			return null;
		}

		private static TreeNode FindNode(TreeNodeCollection nodes, string text)
		{
			foreach (TreeNode node in nodes)
			{
				TreeNode found = node.Text == text ? node : FindNode(node.Nodes, text);
				if (found != null)
					return found;
			}
			return null;
		}

		private static void Click(Control control)
		{
			LinkLabel link = control as LinkLabel;
			if (link == null)
				((Button)control).PerformClick();
			else
				typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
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
				if (child.Visible && child is ColorProgressBar.ColorProgressBar)
					all.Append(" [bar ").Append(((ColorProgressBar.ColorProgressBar)child).Value).Append("]");
				Texts(child, all);
			}
		}
	}
}
