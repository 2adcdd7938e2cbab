using System;
using MailKit.Net.Imap;
using MailKit.Security;

namespace CyraLor
{
	public class gcImap
	{
		/// <summary>
		/// Connects (idossl: SSL on connect, else STARTTLS when offered) and logs in. Returns the
		/// client, or null after reporting the error to the window with wParam_Error.
		/// </summary>
		public static ImapClient ImapConnect(gcSource.SourceConnectbase sc)
		{
			ImapClient client = new ImapClient();
			try
			{
				int port;
				if (!int.TryParse(sc.iport, out port))
					port = sc.idossl ? 993 : 143;
				client.Connect(sc.ihost, port, sc.idossl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
				client.Authenticate(sc.iuser, sc.ipassword);
				return client;
			}
			catch (Exception ex)
			{
				client.Dispose();
				gcSource.SendWMCopyData(gcSource.wParam_Error, "ImapConnect: " + ex.Message, sc);
				return null;
			}
		}
	}
}
