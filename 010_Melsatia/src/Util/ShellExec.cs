/*
 * Launches a file through the native ShellExecuteEx in coredll. The path and optional arguments
 * are copied as UTF-16 text into LocalAlloc buffers, passed by pointer in a SHELLEXECUTEEX
 * structure, and freed after the call returns. The structure class uses sequential layout, so its
 * field order is what gets marshalled to the native call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Melsatia.Util
{
	/// <summary>
	/// Summary description for ShellExec.
	/// </summary>
	public class ShellExec
	{
		public ShellExec()
		{
		}


		public void Open(string strPath,string strArguments)
		{
			// Two bytes per character plus two more for the terminating null; for example "a.exe"
			// gives 12 bytes, of which only the first 10 are copied.
			int length = strPath.Length * 2 + 2;
			IntPtr dest2 =(IntPtr) LocalAlloc(0x40,length );
			if(dest2 == IntPtr.Zero)
			{
				return;
			}
			Marshal.Copy( Encoding.Unicode.GetBytes(strPath),0,dest2,length -2);
			
			IntPtr dest3 = IntPtr.Zero;
			if(strArguments != null)
			{
				length = strArguments.Length * 2 +2;
				dest3 = (IntPtr )LocalAlloc(0x40,length);
				if(dest3 == IntPtr.Zero)
				{
					// If the argument buffer cannot be allocated, the path buffer is freed and
					// nothing is launched.
					if(dest2 != IntPtr.Zero)
					{
						LocalFree( dest2);
					}
					
					return;
				}
				Marshal.Copy(Encoding.Unicode.GetBytes(strArguments),0,dest3,length -2);
			}

			SHELLEXECUTEEX exInfo = new SHELLEXECUTEEX();
			exInfo.cbSize = (uint)60;
			exInfo.dwHotKey =0;
			exInfo.fMask = 0;
			exInfo.hIcon = IntPtr.Zero;
			exInfo.hInstApp = IntPtr.Zero;
			exInfo.hProcess = IntPtr.Zero;
			exInfo.lpClass = IntPtr.Zero;
			exInfo.lpDirectory = IntPtr.Zero;
			exInfo.lpIDList = IntPtr.Zero;
			exInfo.lpParameters = dest3;
			exInfo.lpVerb = IntPtr.Zero;
			exInfo.nShow = 0;
			exInfo.lpFile= dest2;
			// The return value is ignored, and both buffers are released only after the call
			// returns.
			ShellExecuteEx(exInfo);
			LocalFree(dest2);
			if(dest3 != IntPtr.Zero)
			{
				LocalFree(dest3);
			}
		}

		public void Open(string strPath)
		{
			this.Open(strPath,null);
		}
		[DllImport("coredll", EntryPoint="ShellExecuteEx")]
		private static extern int ShellExecuteEx(SHELLEXECUTEEX ex);
		[DllImport("coredll", EntryPoint="LocalAlloc")]
		private static extern IntPtr LocalAlloc(int flags, int size);
		[DllImport("coredll", EntryPoint="LocalFree")]
		private static extern void LocalFree(IntPtr ptr);
	}
	
	/// <summary>
	/// Fields are marshalled in declaration order, so reordering or removing one changes what the
	/// native call reads.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	class SHELLEXECUTEEX
	{
		public uint cbSize;
		public uint fMask;
		public IntPtr hwnd;
		public IntPtr lpVerb;
		public IntPtr lpFile;
		public IntPtr lpParameters;
		public IntPtr lpDirectory;
		public int nShow;
		public IntPtr hInstApp;
		public IntPtr lpIDList;
		public IntPtr lpClass;
		public IntPtr hkeyClass;
		public uint dwHotKey;
		public IntPtr hIcon;
		public IntPtr hProcess;
	}
}
