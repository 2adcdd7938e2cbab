/*
 * Provides helpers that forward a log file to the host window, format byte counts and build
 * temporary file names.
 */
using System;
using System.IO;

public class gcTools
{
	/// <summary>
	/// Does nothing unless sc.iwithlog is set. Otherwise it reads the whole file, prefixes each
	/// line with the current local time in sortable form and the suffix, and sends accountname, a
	/// newline and the joined lines as one wParam_Log message. A missing file throws from
	/// File.ReadAllLines.
	/// </summary>
	public static void ExportLogFile(CyraLor.gcSource.SourceConnectbase sc, string logfilename, string accountname, string suffix = "IMAP")
	{
		if(sc.iwithlog)
		{
			string[] lines = File.ReadAllLines(logfilename);
			System.Collections.Generic.List<string> alist = new System.Collections.Generic.List<string>();
			foreach (var item in lines)
			{
				alist.Add(DateTime.Now.ToString("s") + " - " + suffix + " " + item);
			}	
			CyraLor.gcSource.SendWMCopyData(CyraLor.gcSource.wParam_Log, accountname+"\n"+string.Join(Environment.NewLine, alist), sc);
		}
	}
	/// <summary>
	/// Divides by the largest binary unit that is not above length and rounds to two places: 1536
	/// gives 1.5 KB, while 1023 stays 1023 B. The number is formatted with the current culture.
	/// </summary>
	public static string GetSizeString(uint length)
	{
		long B = 0, KB = 1024, MB = KB*1024, GB = MB *1024, TB = GB *1024;
		double size = length;
		string suffix = nameof(B);
		if (length >= TB) {
			size = Math.Round((double)length / TB ,2);
			suffix = nameof(TB);
		}
		else if (length >= GB) {
			size = Math.Round((double)length / GB, 2);
			suffix = nameof(GB);
		} else if (length >= MB) {
			size = Math.Round((double)length / MB, 2);
			suffix = nameof(MB);
		} else if (length >= KB) {
			size = Math.Round((double)length / KB, 2);
			suffix = nameof(KB);
		}

		return String.Format("{0} {1}", size, suffix);
	}
	/// <summary>
	/// An empty extension becomes .txt. Otherwise the extension is appended exactly as given, so it
	/// needs its leading dot. Only a name is built; no file is created.
	/// </summary>
	public static string TempFileName(string myext)
	{
		if (myext == string.Empty) myext = ".txt";
		return System.IO.Path.GetTempPath() + Guid.NewGuid().ToString() + myext;
	}
}
