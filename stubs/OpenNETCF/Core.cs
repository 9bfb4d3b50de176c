// Stand-in for OpenNETCF.Win32.Core (Smart Device Framework): the kernel event calls the device program
// makes (CreateEvent, SetEvent, WaitForSingleObject, ReleaseMutex, CloseHandle), on the full framework's
// wait handles. Handles are numbers into a table; events with the same name share one wait handle, so a
// named event signalled by one thread wakes a waiter in another part of the program.
using System;
using System.Collections;
using System.Threading;

namespace OpenNETCF.Win32
{
	public static class Core
	{
		public const int WAIT_OBJECT_0 = 0;
		public const int WAIT_TIMEOUT = 0x102;
		public const int WAIT_FAILED = -1;
		private const int INFINITE = -1;

		private static readonly Hashtable handles = new Hashtable();
		private static readonly Hashtable named = new Hashtable();
		private static readonly Hashtable namedCount = new Hashtable();
		private static int nextHandle = 0x100;

		private class NamedHandle
		{
			public WaitHandle Handle;
			public string Name;
		}

		public static IntPtr CreateEvent(bool manualReset, bool initialState, string name)
		{
			lock (handles)
			{
				WaitHandle wh = name == null ? null : (WaitHandle)named[name];
				if (wh == null)
				{
					wh = new EventWaitHandle(initialState, manualReset ? EventResetMode.ManualReset : EventResetMode.AutoReset);
					if (name != null)
					{
						named[name] = wh;
						namedCount[name] = 0;
					}
				}
				if (name != null)
					namedCount[name] = (int)namedCount[name] + 1;
				IntPtr h = new IntPtr(++nextHandle);
				NamedHandle nh = new NamedHandle();
				nh.Handle = wh;
				nh.Name = name;
				handles[h] = nh;
				return h;
			}
		}

		private static WaitHandle Get(IntPtr handle)
		{
			lock (handles)
			{
				NamedHandle nh = (NamedHandle)handles[handle];
				return nh == null ? null : nh.Handle;
			}
		}

		public static bool SetEvent(IntPtr handle)
		{
			EventWaitHandle e = Get(handle) as EventWaitHandle;
			return e != null && e.Set();
		}

		/// <summary>Waits for the handle; timeouts of 0x7FFFFFFF ms and more wait without end.</summary>
		public static int WaitForSingleObject(IntPtr handle, int milliseconds)
		{
			WaitHandle wh = Get(handle);
			if (wh == null)
				return WAIT_FAILED;
			try
			{
				return wh.WaitOne(milliseconds >= 0x7FFFFFFF || milliseconds < 0 ? INFINITE : milliseconds, false)
					? WAIT_OBJECT_0 : WAIT_TIMEOUT;
			}
			catch (ObjectDisposedException)
			{
				return WAIT_FAILED;
			}
		}

		public static bool ReleaseMutex(IntPtr handle)
		{
			Mutex m = Get(handle) as Mutex;
			if (m == null)
				return false;
			m.ReleaseMutex();
			return true;
		}

		public static bool CloseHandle(IntPtr handle)
		{
			lock (handles)
			{
				NamedHandle nh = (NamedHandle)handles[handle];
				if (nh == null)
					return false;
				handles.Remove(handle);
				if (nh.Name != null)
				{
					int left = (int)namedCount[nh.Name] - 1;
					namedCount[nh.Name] = left;
					if (left > 0)
						return true;
					named.Remove(nh.Name);
					namedCount.Remove(nh.Name);
				}
				nh.Handle.Close();
				return true;
			}
		}
	}
}
