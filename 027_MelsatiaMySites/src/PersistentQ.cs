using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Melsatia.Utilities
{
	/// <summary>
	/// A first-in first-out queue kept in a folder, one file per item (binary serialized), so what is
	/// queued survives the program. Items left in the folder are queued again when it is reopened.
	/// Dequeue and Peek give null when the queue is empty.
	/// </summary>
	public class PersistentQ : IEnumerable
	{
		private const string EXT = ".q";
		private readonly string folder;
		private long head;
		private long tail;
		private readonly object qLock = new object();

		public PersistentQ(string folder)
		{
			this.folder = folder;
			Directory.CreateDirectory(folder);
			long first = long.MaxValue, last = -1;
			foreach (string file in Directory.GetFiles(folder, "*" + EXT))
			{
				long n;
				if (long.TryParse(Path.GetFileNameWithoutExtension(file), out n))
				{
					first = Math.Min(first, n);
					last = Math.Max(last, n);
				}
			}
			head = last < 0 ? 0 : first;
			tail = last + 1;
		}

		private string ItemFile(long n)
		{
			return Path.Combine(folder, n.ToString("D16") + EXT);
		}

		public int Count
		{
			get { lock (qLock) return (int)(tail - head); }
		}

		public void Enqueue(object item)
		{
			lock (qLock)
			{
				using (FileStream fs = new FileStream(ItemFile(tail), FileMode.Create, FileAccess.Write))
					new BinaryFormatter().Serialize(fs, item);
				tail++;
			}
		}

		public object Peek()
		{
			lock (qLock)
				return Read(false);
		}

		public object Dequeue()
		{
			lock (qLock)
				return Read(true);
		}

		private object Read(bool remove)
		{
			while (head < tail)
			{
				string file = ItemFile(head);
				object item = null;
				try
				{
					using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
						item = new BinaryFormatter().Deserialize(fs);
				}
				catch (Exception)
				{
					// a missing or unreadable item is skipped
					remove = true;
				}
				if (remove)
				{
					File.Delete(file);
					head++;
				}
				if (item != null)
					return item;
			}
			return null;
		}

		public void Clear()
		{
			lock (qLock)
			{
				for (; head < tail; head++)
					File.Delete(ItemFile(head));
			}
		}

		/// <summary>
		/// Nothing stays open between calls; the items stay on disk.
		/// </summary>
		public void Close()
		{
		}

		public IEnumerator GetEnumerator()
		{
			ArrayList items = new ArrayList();
			lock (qLock)
			{
				for (long n = head; n < tail; n++)
				{
					try
					{
						using (FileStream fs = new FileStream(ItemFile(n), FileMode.Open, FileAccess.Read))
							items.Add(new BinaryFormatter().Deserialize(fs));
					}
					catch (Exception)
					{
					}
				}
			}
			return items.GetEnumerator();
		}
	}
}
