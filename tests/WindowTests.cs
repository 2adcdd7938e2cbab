/*
 * These tests check how messages reach the host window: by a stored handle when no class name is
 * set, not at all when there is neither, through the idle variant with its own dwData, and through
 * the log export, which depends on iwithlog.
 */
using System.IO;
using System.Text.RegularExpressions;
using CyraLor;
using Xunit;

public class WindowTests
{
	[Fact]
	public void SendMimeReachesTheWindowByStoredHandle()
	{
		var sc = Host.Connection();
		sc.ihwnd = 4711;
		// With an empty class name, the stored handle 4711 is used directly, as the printed hwnd
		// shows.
		sc.iclassname = "";
		string output = Host.Job("SendMime", sc, Host.Message("by handle"));
		Assert.Equal(new[] { "hwnd=4711 dwData=100 wParam=0: finished" }, Host.Window(output));
		Assert.Contains("Subject: by handle", output);
	}

	[Fact]
	public void SendWMCopyDataSendsNothingWithoutAWindow()
	{
		var sc = Host.Connection();
		sc.iclassname = "";
		// With no class name and no handle set, nothing is sent and the call returns 0.
		Assert.Equal(0, gcSource.SendWMCopyData(0, "nobody", sc));
	}

	[Fact]
	public void SendWMCopyDataIdleTagsItsMessage()
	{
		// The idle variant takes no connection, yet it is expected to reach a window with dwData
		// 121.
		string output = Host.Run("csharp", null, "-r:GcMail.dll", "-e", "CyraLor.gcSource.SendWMCopyDataIdle(3, \"idle\");");
		Assert.Matches(@"^hwnd=[1-9]\d* dwData=121 wParam=3: idle$", Assert.Single(Host.Window(output)));
	}

	[Fact]
	public void ExportLogFileSendsAccountAndLinesOnlyWithLog()
	{
		string log = gcTools.TempFileName(".log");
		File.WriteAllLines(log, new[] { "line one", "line two" });
		var sc = Host.Connection();
		string line = Assert.Single(Host.Window(Host.Run("mono", null, "Example.exe", "ExportLogFile", Host.Write(sc), log, "Konto", "SMTP")));
		const string time = @"\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d";
		// The window expects the account name followed by each log line, prefixed with a timestamp
		// and the suffix, joined by literal backslash-n.
		Assert.Matches("^hwnd=[1-9]\\d* dwData=100 wParam=11: Konto\\\\n" + time + " - SMTP line one\\\\n" + time + " - SMTP line two$", line);

		sc.iwithlog = false;
		// Without iwithlog, the export prints nothing at all.
		Assert.Equal("", Host.Run("mono", null, "Example.exe", "ExportLogFile", Host.Write(sc), log, "Konto"));
	}
}
