/*
 * Defines the message codes, plain settings classes and helpers that carry mail-account data to a
 * window found by handle or class name. Objects become indented UTF-8 XML through
 * SerializeObjectToXml and are read back with DeserializeXmlToObject. String payloads go out
 * through SendWMCopyData or SendWMCopyDataIdle, which choose a target window and hand a wParam
 * code and a dwData tag to _Utils.MessageHelper.sendWindowsStringMessage. The only shared state is
 * dwdata_ImapIdle_hwnd, which SendWMCopyDataIdle reads; while it is zero, the window is looked up
 * by class name on every call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace CyraLor
{
	public class gcSource
	{
		public const string caption = "GcMail";
		public const string FetchDelim = "\n";
		/// <summary>
		/// Codes passed as the wparam argument of SendWMCopyData and SendWMCopyDataIdle;
		/// ExportLogFile sends wParam_Log.
		/// </summary>
		public const int wParam_Finish = 0;
		public const int wParam_Send = 1;
		public const int wParam_raw = 2;
		public const int wParam_user = 3;
		public const int wParam_file = 4;
		public const int wParam_Log = 11;
		public const int wParam_Error = 12;
		public const int wParam_Log_smtp = 31;
		public const int wParam_Log_inbox = 32;
		public const int wParam_Log_smtp_error = 33;
		public const int wParam_Log_inbox_error = 34;
		public const int wParam_Log_check_end = 35;
		/// <summary>
		/// Tags for the dwData argument; SendWMCopyDataIdle always uses dwdata_ImapIdle, while
		/// SendWMCopyData takes the tag from sc.idwdata.
		/// </summary>
		public const int dwdata_smime = 100;
		public const int dwdata_smime_outbox = 101;
		public const int dwdata_ImapOneMessage = 105;
		public const int dwdata_ImapToOtherAccount = 111;
		public const int dwdata_ImapIdle = 121;
		public const int dwdata_GetPOP3Messages = 151;
		public const int dwdata_GetIMAPMessages = 161;

		/// <summary>
		/// Handle read by SendWMCopyDataIdle; zero means the window is found by class name each
		/// time a message is sent.
		/// </summary>
		public static int dwdata_ImapIdle_hwnd = 0;

		/// <summary>
		/// Settings shared by SourceConnect, DestConnect and SourceConnectPop3. ihwnd, iclassname
		/// and idwdata decide where SendWMCopyData sends and how it tags the message, and iwithlog
		/// switches ExportLogFile on or off.
		/// </summary>
		public class SourceConnectbase {
			public string ihost { get; set; }
			public string iport { get; set; }
			public bool idossl { get; set; }
			public string iuser { get; set; }
			public string ipassword { get; set; }
			public string iversion { get; set; }
			public string iclassname { get; set; }
			public int ihwnd { get; set; }
			public int idwdata { get; set; }
			public bool iwithlog { get; set; }
		}

		public class SourceConnect : SourceConnectbase {

		}

		public class SourceMessage
		{
			public string isubject { get; set; }
			public string ifrom { get; set; }
			public string ito { get; set; }
			public string icc { get; set; }
			public string ibcc { get; set; }
			public string ibodyplain { get; set; }
			public string ibodyhtml { get; set; }
			public string iattachments{ get; set; }
			public string ipriority { get; set; }
			public string ireplyto { get; set; }
			public string idisponotify { get; set; }
			public bool isigned { get; set; }
			public bool iencrypt { get; set; }
			public bool isendit { get; set; }
			public string imboxsent { get; set; }
			public bool iisimap { get; set; }
			public string iimaphost { get; set; }
			public string iimapport { get; set; }
			public string imessagefile { get; set; }
			public string ifilepos { get; set; }
		}

		public class DestConnect : SourceConnectbase {

		}

		public class SourceImap
		{
			public string imboxsource { get; set; }
			public string imboxdest { get; set; }
			public bool iisArchivefolder { get; set; }
			public string iisuidorfile { get; set; }
			public bool iparseuid { get; set; }
			public bool imove { get; set; }
			public int iflags { get; set; }
			public List<string> iisuidorfilelist { get; set; }
			public string iMBoxName { get; set; }
			public string iAccountName { get; set; }
			public string iNodeFileName { get; set; }
			public string ilastuid { get; set; }
        }

        public class ClientStatus
        {
            public string AccountName { get; set; }
            public List<CyraLor.gcSource.Mailbox> Item { get; set; }
            public UInt32 AppendLimit { get; set; }
            public MailKit.Net.Imap.ImapCapabilities Capabilities { get; set; }
            public int InternationalizationLevel { get; set; }
            public bool IsIdle { get; set; }
            public bool IsSecure { get; set; }
            public int Timeout { get; set; }

            public string Protocol { get; set; }

        }

        public class Mailbox

        {
            public string Name { get; set; }
            public string FullName { get; set; }
            public MailKit.FolderAccess Access { get; set; }
            public MailKit.FolderAttributes Attributes { get; set; }

            public int Count { get; set; }

            public char DirectorySeparator { get; set; }
            public int FirstUnread { get; set; }
            public bool IsNamespace { get; set; }
            public bool IsSubscribed { get; set; }
            public int Recent { get; set; }
            public string UidNext { get; set; }
            public uint UidValidity { get; set; }
            public int Unread { get; set; }
        }

        public class SourceConnectPop3 : SourceConnectbase {

		}

		public class SourcePop3
		{
			public string iAccountName { get; set; }
			public string iAccountSeparator { get; set; }
			public bool idelete { get; set; }
		}

		public class SourceIdle
		{
			public string ihost { get; set; }
			public string iport { get; set; }
			public string iuser { get; set; }
			public string ipassword { get; set; }
			public string iclassname { get; set; }
			public int ihwnd { get; set; }
			public int idwdata { get; set; }
			public string imboxname { get; set; }
		}
		/// <summary>
		/// Serializes into a MemoryStream through an XmlTextWriter set to UTF-8 with indentation,
		/// then decodes the stream's bytes back into a string with ByteArrayToStringUtf8.
		/// </summary>
		public static string SerializeObjectToXml<T>(T obj)
		{
			var stream = new MemoryStream();
			var serializer = new XmlSerializer(typeof(T));
			var writer = new XmlTextWriter(stream, Encoding.UTF8);
			writer.Formatting = Formatting.Indented;
			serializer.Serialize(writer, obj);
			var xml = ByteArrayToStringUtf8(stream.ToArray());
			writer.Close();
			stream.Close();
			stream.Dispose();
			return xml;
		}

		/// <summary>
		/// Reverses SerializeObjectToXml: the string is encoded to UTF-8 bytes and read through a
		/// UTF-8 StreamReader, so the bytes and the reader agree. Malformed XML or XML for another
		/// type makes XmlSerializer throw InvalidOperationException.
		/// </summary>
		public static T DeserializeXmlToObject<T>(string xml)
		{
			using (var memStream = new MemoryStream(StringToByteArrayUtf8(xml)))
			{
				var serializer = new XmlSerializer(typeof(T));
				using (var reader = new StreamReader(memStream, Encoding.UTF8))
				{
					return ((T)serializer.Deserialize(reader));
				}
			}
		}

		/// <summary>
		/// A byte order mark at the start of value is kept as a U+FEFF character, and invalid byte
		/// sequences are replaced rather than raising an error.
		/// </summary>
		public static string ByteArrayToStringUtf8 (byte[] value)
		{
			var encoding = new UTF8Encoding();
			return encoding.GetString(value);
		}

		/// <summary>
		/// The parameterless UTF8Encoding writes no byte order mark, so the result holds only the
		/// encoded characters of value.
		/// </summary>
		public static byte[] StringToByteArrayUtf8 (string value)
		{
			var encoding = new UTF8Encoding();
			return encoding.GetBytes(value);
		}

		/// <summary>
		/// Uses sc.ihwnd, or, when it is zero, the window that FindWindow finds for sc.iclassname.
		/// If no window is found, nothing is sent and 0 is returned; otherwise the result of
		/// sendWindowsStringMessage is returned. For example, ihwnd 0 with a class name that has no
		/// open window gives 0. A null sc throws before anything is sent.
		/// </summary>
		public static int SendWMCopyData(int wparam, string data, CyraLor.gcSource.SourceConnectbase sc)
		{
			var sendhandler = new _Utils.MessageHelper();
			int res = 0;
			int hwndhandle = sc.ihwnd;
			if(hwndhandle==0)hwndhandle = _Utils.MessageHelper.FindWindow(sc.iclassname, null);
			if (hwndhandle!=0)
			{
				res =sendhandler.sendWindowsStringMessage(sc.idwdata, hwndhandle, wparam, data);
			}
			return res;
		}

		/// <summary>
		/// Follows the same path as SendWMCopyData but with fixed settings: the handle comes from
		/// dwdata_ImapIdle_hwnd or from a lookup of a fixed window class, and dwdata_ImapIdle (121)
		/// is the tag, so no connection object is needed.
		/// </summary>
		public static int SendWMCopyDataIdle(int wparam, string data)
		{
			var sendhandler = new _Utils.MessageHelper();
			int res = 0;
			int hwndhandle = dwdata_ImapIdle_hwnd;
			if (hwndhandle == 0) hwndhandle = _Utils.MessageHelper.FindWindow("TfmGeMail", null);
			if (hwndhandle != 0)
			{
				res = sendhandler.sendWindowsStringMessage(dwdata_ImapIdle, hwndhandle, wparam, data);
			}
			return res;
		}
	}
}
