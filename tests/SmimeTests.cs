/*
 * A class fixture builds sender and recipient certificates once for all S/MIME tests. It creates
 * keys and self-signed certificates with openssl and loads them into Mono's My store under a
 * private XDG_CONFIG_HOME. Each test passes that directory to Example.exe so that the library
 * finds the certificates there. The tests check signed output, encrypted output that every party
 * can decrypt, and the failure when a certificate is missing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Certificates for alice (sender), bob and carol (recipients), made by openssl and put with their keys
// into a Mono certificate store of their own (XDG_CONFIG_HOME), as the user's personal store.
public class Certificates
{
	/// <summary>
	/// This directory holds the key files and also serves as XDG_CONFIG_HOME, so the certificate
	/// store belongs to this fixture alone.
	/// </summary>
	public readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

	public Certificates()
	{
		Directory.CreateDirectory(Dir);
		foreach (string user in new[] { "alice", "bob", "carol" })
		{
			string name = Path.Combine(Dir, user);
			// Key generation repeats until MonoKeepsKey accepts the key.
			do Host.Run("openssl", Dir, "genrsa", "-traditional", "-out", name + ".key", "2048");
			while (!MonoKeepsKey(name + ".key"));
			// The e-mail address in the subject ties each certificate to the address used in the
			// message headers.
			Host.Run("openssl", Dir, "req", "-x509", "-key", name + ".key", "-days", "2",
				"-subj", "/CN=" + user + "@example.com/emailAddress=" + user + "@example.com", "-out", name + ".crt");
			// The password "pw" must match the one that certmgr -importKey receives below.
			Host.Run("openssl", Dir, "pkcs12", "-export", "-in", name + ".crt", "-inkey", name + ".key", "-out", name + ".pfx",
				"-passout", "pass:pw", "-certpbe", "PBE-SHA1-3DES", "-keypbe", "PBE-SHA1-3DES", "-macalg", "sha1");
			Host.Run("certmgr", Dir, "-add", "-c", "My", name + ".crt");
			// The certificate goes into My first, and the key from the PKCS#12 file is imported
			// next to it.
			Host.Run("certmgr", Dir, "-importKey", "-c", "-p", "pw", "My", name + ".pfx");
		}
	}

	// Mono's store drops a private key when d, dp, dq or qInv is a byte shorter than usual (about one
	// key in twenty), and then cannot sign with it; such a key is made again.
	static bool MonoKeepsKey(string key)
	{
		// This collects the byte length of each primitive INTEGER in the PKCS#1 RSAPrivateKey, in
		// the order version, n, e, d, p, q, dp, dq, qInv.
		int[] lengths = Regex.Matches(Host.Run("openssl", null, "asn1parse", "-in", key), @"l=\s*(\d+) prim: INTEGER")
			.Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
		// For a 2048-bit key, index 3 (d) must be 256 bytes and indices 4 and up must be 128 bytes
		// each. A 255-byte d, for example, makes the key fail this check.
		return lengths[3] >= 256 && lengths.Skip(4).All(length => length >= 128);
	}
}

public class SmimeTests : IClassFixture<Certificates>
{
	readonly Certificates certs;
	/// <summary>
	/// xUnit injects the one shared fixture, so the certificates are generated only once for the
	/// class.
	/// </summary>
	public SmimeTests(Certificates certs) { this.certs = certs; }

	[Fact]
	public void SignedMessageIsMultipartSigned()
	{
		var sm = Host.Message("signed");
		sm.isigned = true;
		string output = Host.Job("SendMime", Host.Connection(), sm, certs.Dir);
		Assert.Contains("Content-Type: multipart/signed;", output);
		Assert.Contains("protocol=\"application/pkcs7-signature\"", output);
		Assert.Contains("micalg=sha-256", output);
		// A signed send writes only "finished" to the window.
		Assert.EndsWith("wParam=0: finished", Host.Window(output).Single());
	}

	[Fact]
	public void EncryptedMessageDecryptsWithEachRecipientsAndTheSendersKey()
	{
		var sm = Host.Message("encrypted");
		sm.icc = "carol@example.com";
		sm.iencrypt = true;
		string output = Host.Job("SendMime", Host.Connection(), sm, certs.Dir);
		Assert.Contains("Content-Type: application/pkcs7-mime; smime-type=enveloped-data;", output);
		Assert.DoesNotContain("plain body", output);
		string eml = Path.Combine(certs.Dir, "encrypted.eml");
		// The window lines come before the message, so the text is cut at the first "\nFrom: " to
		// give openssl just the message.
		File.WriteAllText(eml, output.Substring(output.IndexOf("\nFrom: ") + 1));
		// The sender, alice, must be able to decrypt as well as bob in To and carol in Cc.
		foreach (string user in new[] { "bob", "carol", "alice" })
			Assert.Contains("plain body", Host.Run("openssl", certs.Dir, "smime", "-decrypt", "-in", eml, "-inkey", Path.Combine(certs.Dir, user + ".key")));
	}

	[Theory]
	[InlineData("dave@example.com", "bob@example.com", true)]
	[InlineData("alice@example.com", "bob@example.com, dave@example.com", false)]
	public void MissingCertificateGivesNoMessage(string from, string to, bool signedOnly)
	{
		var sm = Host.Message("no certificate");
		sm.ifrom = from;
		sm.ito = to;
		sm.isigned = signedOnly;
		sm.iencrypt = !signedOnly;
		string output = Host.Job("SendMime", Host.Connection(), sm, certs.Dir);
		string[] window = Host.Window(output);
		Assert.Contains("wParam=12: HandleSMIME: ", window[0]);
		// The error text must contain "Kein Zertifkat" exactly as written here.
		Assert.Contains("Kein Zertifkat", window[0]);
		Assert.EndsWith("wParam=12: Erro Send ", window[1]);
		Assert.DoesNotContain("Content-Type:", output);
	}
}
