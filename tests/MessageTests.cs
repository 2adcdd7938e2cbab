/*
 * Tests for message building and small helpers. The main theory calls SendMime in-process and
 * parses the returned text with MimeKit to check headers, bodies, embedded images and attachments.
 * The error test runs Example.exe so it can read the window messages. The rest check size strings,
 * temporary file names and the XML job-file round trip.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using CyraLor;
using MimeKit;
using Xunit;

public class MessageTests
{
	[Theory]
	[InlineData("2", "2 (High)")]
	[InlineData("0", "4 (Low)")]
	[InlineData("1", null)]
	public void SendMimeWithoutSendingBuildsTheMessage(string priority, string xpriority)
	{
		// A fresh directory named by a GUID keeps the files of parallel or repeated runs apart.
		string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		Directory.CreateDirectory(dir);
		// The space in the attachment name is expected to come back as %20 in the
		// Content-Disposition file name.
		string image = Path.Combine(dir, "logo.png"), attachment = Path.Combine(dir, "Bericht 1.txt");
		// The contents only need to exist as a file; the test later finds this part by its
		// image/png content type.
		File.WriteAllBytes(image, new byte[] { 137, 80, 78, 71 });
		File.WriteAllText(attachment, "report");
		string mail = Path.Combine(dir, "mail.eml");
		// A saved message given as an attachment is expected to become a MessagePart whose inner
		// subject is "inner".
		File.WriteAllText(mail, "From: c@example.com\r\nSubject: inner\r\n\r\ninner body\r\n");
		var sm = Host.Message("Grüße");
		// The InlineData maps "2" to "2 (High)" and "0" to "4 (Low)", and expects no X-Priority
		// header for "1".
		sm.ipriority = priority;
		sm.ito = "a@example.com, Bob <b@example.com>";
		sm.icc = "c@example.com";
		sm.ibcc = "d@example.com";
		sm.ireplyto = "reply@example.com";
		sm.idisponotify = "notify@example.com";
		// The local image path should be rewritten to a cid: reference to an embedded part, while
		// the http URL is left as it is.
		sm.ibodyhtml = "<p>Hi</p><img src=\"" + image + "\"><img src=\"http://example.com/x.png\">";
		// Attachments are given as one string, with the paths separated by ';'.
		sm.iattachments = attachment + ";" + mail;

		string result = gcSmime.SendMime(Host.Write(Host.Connection()), Host.Write(sm));

		// The result is read back as UTF-8 bytes, so the umlauts and ß in the subject must survive
		// parsing.
		MimeMessage m = MimeMessage.Load(new MemoryStream(gcSource.StringToByteArrayUtf8(result)));
		Assert.Equal("GcMail tests", m.Headers[HeaderId.XMailer]);
		Assert.Equal("Grüße", m.Subject);
		Assert.Equal(xpriority, m.Headers[HeaderId.XPriority]);
		Assert.Equal("reply@example.com", m.ReplyTo.Mailboxes.Single().Address);
		Assert.Equal("notify@example.com", m.Headers[HeaderId.DispositionNotificationTo]);
		Assert.Equal("alice@example.com", m.From.Mailboxes.Single().Address);
		Assert.Equal(new[] { "a@example.com", "b@example.com" }, m.To.Mailboxes.Select(a => a.Address));
		Assert.Equal("c@example.com", m.Cc.Mailboxes.Single().Address);
		Assert.Equal("d@example.com", m.Bcc.Mailboxes.Single().Address);
		Assert.Equal("plain body", m.TextBody);
		MimePart png = m.BodyParts.OfType<MimePart>().Single(p => p.ContentType.MimeType == "image/png");
		Assert.Contains("src=\"cid:" + png.ContentId + "\"", m.HtmlBody);
		Assert.Contains("src=\"http://example.com/x.png\"", m.HtmlBody);
		Assert.Equal(new[] { "Bericht%201.txt", "mail.eml" }, m.Attachments.Select(a => a.ContentDisposition.FileName));
		Assert.Equal("inner", ((MessagePart)m.Attachments.Last()).Message.Subject);
		// Every text part, plain and HTML, is expected to use quoted-printable transfer encoding.
		Assert.All(m.BodyParts.OfType<TextPart>(), p => Assert.Equal(ContentEncoding.QuotedPrintable, p.ContentTransferEncoding));
	}

	[Fact]
	public void MissingAttachmentReportsAnErrorAndGivesNoMessage()
	{
		var sm = Host.Message("no attachment");
		sm.iattachments = "/nonexistent/file.pdf";
		string output = Host.Job("SendMime", Host.Connection(), sm);
		string[] window = Host.Window(output);
		// wParam 12 carries errors. The first message names the failing step, and the last one is
		// "Erro Send " with its trailing space.
		Assert.Contains(window, l => l.Contains("wParam=12: CreateMessageAndGetBody "));
		Assert.EndsWith("wParam=12: Erro Send ", window.Last());
		Assert.DoesNotContain("Subject:", output);
	}

	[Fact]
	public void GetSizeStringPicksTheLargestUnit()
	{
		// The invariant culture makes the decimal separator '.'. Worked values: 1536/1024 = 1.5
		// gives "1.5 KB", 2415919104/1024³ = 2.25 gives "2.25 GB", and 1023 stays in bytes.
		CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
		Assert.Equal("1023 B", gcTools.GetSizeString(1023));
		Assert.Equal("1.5 KB", gcTools.GetSizeString(1536));
		Assert.Equal("1 MB", gcTools.GetSizeString(1048576));
		Assert.Equal("2.25 GB", gcTools.GetSizeString(2415919104));
	}

	[Fact]
	public void TempFileNameDefaultsToTxt()
	{
		// An empty suffix gives a .txt name. Any other suffix is appended as given, so "-x.eml"
		// ends the name.
		Assert.StartsWith(Path.GetTempPath(), gcTools.TempFileName(""));
		Assert.EndsWith(".txt", gcTools.TempFileName(""));
		Assert.EndsWith("-x.eml", gcTools.TempFileName("-x.eml"));
	}

	[Fact]
	public void JobFileReadsBack()
	{
		// The angle brackets, umlaut, newline and euro sign check that XML escaping and decoding
		// return the same text.
		var sm = Host.Message("Prüfung <1>");
		sm.ibodyplain = "zwei\nZeilen €";
		sm.iencrypt = true;
		var back = gcSource.DeserializeXmlToObject<gcSource.SourceMessage>(gcSource.SerializeObjectToXml(sm));
		Assert.Equal(sm.isubject, back.isubject);
		Assert.Equal(sm.ibodyplain, back.ibodyplain);
		Assert.True(back.iencrypt);
		var sc = gcSource.DeserializeXmlToObject<gcSource.SourceConnect>(gcSource.SerializeObjectToXml(Host.Connection()));
		Assert.Equal(100, sc.idwdata);
		Assert.Equal("2525", sc.iport);
	}
}
