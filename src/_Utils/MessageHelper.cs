using System;
using System.Runtime.InteropServices;
using System.Text;

namespace _Utils
{
	/// <summary>
	/// Finds the host's window and hands it strings with WM_COPYDATA.
	/// </summary>
	public class MessageHelper
	{
		public const int WM_COPYDATA = 0x004A;

		[StructLayout(LayoutKind.Sequential)]
		public struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			[MarshalAs(UnmanagedType.LPStr)]
			public string lpData;
		}

		[DllImport("user32.dll")]
		public static extern int FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll")]
		public static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

		/// <summary>
		/// Sends the string as an ANSI string with its terminating zero; dwdata goes into the
		/// struct's dwData. Returns what SendMessage returns.
		/// </summary>
		public int sendWindowsStringMessage(int dwdata, int hwnd, int wparam, string msg)
		{
			COPYDATASTRUCT cds = new COPYDATASTRUCT();
			cds.dwData = (IntPtr)dwdata;
			cds.cbData = Encoding.Default.GetByteCount(msg) + 1;
			cds.lpData = msg;
			return SendMessage((IntPtr)hwnd, WM_COPYDATA, (IntPtr)wparam, ref cds);
		}
	}
}
