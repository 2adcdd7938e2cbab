using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CyraLor;

// Runs the example host program as the host would, and reads what its window (the user32
// stand-in) received from its standard output.
static class Host
{
	public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

	public static gcSource.SourceConnect Connection(string port = "2525") => new gcSource.SourceConnect
	{
		ihost = "127.0.0.1", iport = port, iuser = "tester", ipassword = "secret",
		iversion = "GcMail tests", iclassname = "TfmGeMail", idwdata = 100, iwithlog = true
	};

	public static gcSource.SourceMessage Message(string subject) => new gcSource.SourceMessage
	{
		isubject = subject, ifrom = "Alice <alice@example.com>", ito = "bob@example.com", icc = "", ibcc = "",
		ibodyplain = "plain body", ibodyhtml = "", iattachments = "", ipriority = "1", ireplyto = "", idisponotify = "",
		imboxsent = "", iimaphost = "127.0.0.1", iimapport = "1143", imessagefile = "", ifilepos = ""
	};

	public static string Write<T>(T job)
	{
		string file = gcTools.TempFileName(".xml");
		File.WriteAllText(file, gcSource.SerializeObjectToXml(job));
		return file;
	}

	/// <summary>Runs Example.exe VERB with the two job files; the output holds the window's lines and the result.</summary>
	public static string Job(string verb, gcSource.SourceConnect sc, gcSource.SourceMessage sm, string certConfig = null)
		=> Run("mono", certConfig, "Example.exe", verb, Write(sc), Write(sm));

	public static string Run(string program, string certConfig, params string[] args)
	{
		var psi = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
		{
			WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
		};
		if (certConfig != null) psi.EnvironmentVariables["XDG_CONFIG_HOME"] = certConfig;
		using (Process p = Process.Start(psi))
		{
			string output = p.StandardOutput.ReadToEnd();
			string error = p.StandardError.ReadToEnd();
			p.WaitForExit();
			if (p.ExitCode != 0) throw new Exception(program + " failed: " + error + output);
			return output;
		}
	}

	/// <summary>The lines the window printed, each as "hwnd=H dwData=D wParam=W: text".</summary>
	public static string[] Window(string output) => output.Split('\n')
		.Where(l => l.StartsWith("WM_COPYDATA ")).Select(l => l.Substring(12)).ToArray();
}
