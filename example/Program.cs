// Example host program: does the host's part and no more. It calls the library with the job
// files named on the command line and prints what the call returns. The host's window is the
// user32 stand-in (stubs/user32), which prints each message it receives.
using System;
using System.IO;
using CyraLor;

class Program
{
	static int Main(string[] args)
	{
		if (args.Length == 3 && args[0] == "SendMime")
			Console.WriteLine(gcSmime.SendMime(args[1], args[2]));
		else if (args.Length == 3 && args[0] == "SentOutBox")
			Console.WriteLine(gcSmime.SentOutBox(args[1], args[2]));
		else if ((args.Length == 4 || args.Length == 5) && args[0] == "ExportLogFile")
		{
			gcSource.SourceConnect sc = gcSource.DeserializeXmlToObject<gcSource.SourceConnect>(File.ReadAllText(args[1]));
			if (args.Length == 5)
				gcTools.ExportLogFile(sc, args[2], args[3], args[4]);
			else
				gcTools.ExportLogFile(sc, args[2], args[3]);
		}
		else
		{
			Console.Error.WriteLine("usage: Example.exe SendMime|SentOutBox CONNECTION.xml MESSAGE.xml\n"
				+ "       Example.exe ExportLogFile CONNECTION.xml LOGFILE ACCOUNTNAME [SUFFIX]");
			return 2;
		}
		return 0;
	}
}
