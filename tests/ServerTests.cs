/*
 * These tests run full jobs through Example.exe against live SMTP and IMAP servers that write the
 * mail they receive under /tmp/gcmail-servers. Each test then checks both the window messages and
 * the stored mail. A GUID in each subject lets a test find its own message among those left by
 * earlier runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Needs the mail servers that tests/servers.sh starts: MailDev (SMTP 2525) and Dovecot (IMAP 1143).
public class ServerTests
{
	/// <summary>
	/// The SMTP server writes into the smtp subfolder, and IMAP mailboxes sit under
	/// imap/USER/Maildir.
	/// </summary>
	const string Servers = "/tmp/gcmail-servers";

	static string Received(string folder, string subject)
	{
		// Delivery to disk lags behind the job, so the folder is polled up to 50 times with 100 ms
		// between tries, about five seconds, before the test gives up.
		for (int i = 0; i < 50; i++, Thread.Sleep(100))
		{
			// A folder that does not exist yet counts as no match, and the search covers all
			// subfolders.
			string file = Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
				.FirstOrDefault(f => File.ReadAllText(f).Contains("Subject: " + subject)) : null;
			if (file != null) return File.ReadAllText(file);
		}
		throw new Exception("nothing with subject " + subject + " in " + folder);
	}

	[Fact]
	public void SendMimeSendsAndFilesTheSentCopy()
	{
		string subject = "send " + Guid.NewGuid();
		var sm = Host.Message(subject);
		sm.ito = "bob@example.com, carol@example.com";
		sm.isendit = true;
		sm.imboxsent = "Sent";
		string[] window = Host.Window(Host.Job("SendMime", Host.Connection(), sm));
		// Exactly two messages are expected: wParam 1 with the path of the saved .eml, then wParam
		// 0 "finished".
		Assert.Equal(2, window.Length);
		// The offset 10 is the length of "wParam=1: ", so what remains is the file path.
		string eml = window[0].Substring(window[0].IndexOf("wParam=1: ") + 10);
		Assert.EndsWith(".eml", eml);
		Assert.Contains("Subject: " + subject, File.ReadAllText(eml));
		Assert.EndsWith("wParam=0: finished", window[1]);
		Assert.Contains("To: bob@example.com, carol@example.com", Received(Servers + "/smtp", subject));
		// The copy filed in the imboxsent mailbox "Sent" shows up in the Maildir folder ".Sent".
		Received(Servers + "/imap/tester/Maildir/.Sent", subject);
	}

	[Fact]
	public void SentOutBoxSendsTheSavedMessage()
	{
		string subject = "outbox " + Guid.NewGuid();
		var sm = Host.Message("");
		sm.imessagefile = gcTools.TempFileName(".eml");
		File.WriteAllText(sm.imessagefile, "From: alice@example.com\r\nTo: bob@example.com\r\nSubject: " + subject + "\r\n\r\nsaved\r\n");
		sm.ifilepos = "7";
		string output = Host.Job("SentOutBox", Host.Connection(), sm);
		string[] window = Host.Window(output);
		// The wParam 4 message joins the message file, the user and ifilepos "7", separated by a
		// literal backslash-n in the printed line.
		Assert.Matches(@"^hwnd=\d+ dwData=100 wParam=4: /.*\.eml\\ntester\\n7$", window[1]);
		Assert.EndsWith("wParam=0: finished", window[2]);
		Assert.StartsWith("End", output.Split('\n')[3]);
		Received(Servers + "/smtp", subject);
	}

	[Theory]
	[InlineData("SendMime")]
	[InlineData("SentOutBox")]
	public void NothingListeningReportsAnErrorAndNoEml(string verb)
	{
		var sm = Host.Message("refused");
		sm.isendit = true;
		sm.imessagefile = gcTools.TempFileName(".eml");
		File.WriteAllText(sm.imessagefile, "From: alice@example.com\r\nSubject: refused\r\n\r\nsaved\r\n");
		// Port 1 has nothing listening, so the connection fails for both verbs.
		string output = Host.Job(verb, Host.Connection("1"), sm);
		string[] window = Host.Window(output);
		Assert.Contains("wParam=12: ConnectAndSend: ", window[0]);
		Assert.EndsWith("wParam=12: Erro Send ", window.Last());
		Assert.DoesNotContain(window, l => l.Contains("wParam=1:") || l.Contains("finished"));
		Assert.DoesNotContain("Subject:", output);
	}
}
