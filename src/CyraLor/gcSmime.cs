/*
 * Builds a MIME mail from two XML files, one with connection settings and one with the message,
 * and signs, encrypts or leaves it plain before it optionally goes out over SMTP. The caller may
 * also re-send a stored .eml file. SendMime picks HandleSMIME or HandleNormal, which both build
 * the body through CreateMessageAndGetBody and the address lists through AddAddrList. Both then
 * hand the message to ConnectAndSend. After a send, ConnectAndSend may copy the message into an
 * IMAP sent folder and writes it to a temp file. Progress, results and errors go to the calling
 * window through gcSource.SendWMCopyData, while the string return value carries the result.
 */
using HtmlAgilityPack;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;
using MimeKit.Cryptography;
using MimeKit.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace CyraLor
{
    /// <summary>
    /// Static entry points for unmanaged callers. Strings arrive as BSTR and return as LPWStr, and
    /// an empty return string means failure.
    /// </summary>
    public class gcSmime
    {
        #region exportierte Funktioen
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string SendMime([MarshalAs(UnmanagedType.BStr)] string SourceFileN, [MarshalAs(UnmanagedType.BStr)] string SMIMEFileN)
        {
            string rest = string.Empty;
            // Both XML files are read and deserialized before any handler runs. A missing or
            // malformed file throws here, outside any catch, so no window message is sent for it.
            gcSource.SourceConnect sc = gcSource.DeserializeXmlToObject<gcSource.SourceConnect>(File.ReadAllText(SourceFileN));
            gcSource.SourceMessage sm = gcSource.DeserializeXmlToObject<gcSource.SourceMessage>(File.ReadAllText(SMIMEFileN));
            // Any message that needs signing or encryption takes the S/MIME path; all others are
            // built as plain MIME.
            if (sm.isigned | sm.iencrypt)
            {
                rest = HandleSMIME(sc, sm);
            }
            else
            {
                rest = HandleNormal(sc, sm);
            }
            // The window gets wParam_Finish on success and wParam_Error on failure. Failures inside the
            // handlers have already been reported with their own text.
            if (rest != "")
            {
                gcSource.SendWMCopyData(gcSource.wParam_Finish, "finished", sc);
            }
            else
            {
                gcSource.SendWMCopyData(gcSource.wParam_Error, "Erro Send ", sc);
            }

            return rest;
        }

        private static string HandleSMIME(gcSource.SourceConnect sc, gcSource.SourceMessage sm)
        {
            string rest = string.Empty;

            try
            {               
                
                MailboxAddress mbcert;                
                // The sender must parse into name and address, because its address is the key for
                // the certificate lookup below.
                if (!MailboxAddress.TryParse(sm.ifrom, out mbcert))
                {
                    throw new CustomException("Fehler: Kann Absender nicht in Name und Adresse parsen: " + sm.ifrom);
                }
                // The Windows certificate store is searched by subject name using the bare
                // address. The thumbprint of the certificate found is later attached to the
                // sender.
                System.Security.Cryptography.X509Certificates.X509Certificate2 cert = gcCrypto.GetCertificate(mbcert.Address, System.Security.Cryptography.X509Certificates.X509FindType.FindBySubjectName);
                if (cert == null)
                {
                    throw new CustomException("Fehler: Kein Zertifkat für Absender vorhanden: " + sm.ifrom);
                }               
                
                MimeMessage message = CreateMessageAndGetBody(sc, sm);
                if (message != null)
                {                    
                    // SecureMailboxAddress carries the thumbprint, so WindowsSecureMimeContext
                    // selects the signing certificate by fingerprint rather than by address match.
                    SecureMailboxAddress myfrom = new SecureMailboxAddress(mbcert.Name, mbcert.Address, cert.Thumbprint);                    
                    message.From.Add(myfrom);
                    // With encryption on, each recipient needs a certificate, otherwise
                    // AddAddrList throws and the catch below reports it. Signing alone needs only
                    // the sender's certificate.
                    AddAddrList(sm.ito, sm.iencrypt, message.To);
                    AddAddrList(sm.icc, sm.iencrypt, message.Cc);
                    AddAddrList(sm.ibcc, sm.iencrypt, message.Bcc);

                    using (var ctx = new WindowsSecureMimeContext())
                    {   
                        
                        if (sm.isigned | sm.iencrypt)
                        {                            
                            // Encryption takes precedence: an encrypted message is not also
                            // signed. The sender is added to the recipient set so the sent copy
                            // stays readable for the sender.
                            if (sm.iencrypt)
                                message.Body = ApplicationPkcs7Mime.Encrypt(ctx, message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes).Concat(message.From.Mailboxes), message.Body);
                            else
                                message.Body = MultipartSigned.Create(ctx, myfrom, DigestAlgorithm.Sha256, message.Body);
                        }
                    }
                    // The serialized message is the result. It is captured after signing or
                    // encryption and before sending; a failed send empties it.
                    rest = message.ToString();
                    if (sm.isendit)
                    {
                        if (ConnectAndSend(sc, sm, message) == "")
                            rest = "";
                    }
                }
                else
                {
                    // CreateMessageAndGetBody has already reported its error, so only the empty
                    // result is returned.
                    return "";
                }

            }
            catch (Exception ex)
            {
                // Any exception, including the CustomException thrown for a missing certificate,
                // ends up here and leaves rest empty unless the message had already been
                // serialized.
                gcSource.SendWMCopyData(gcSource.wParam_Error, "HandleSMIME: " + ex.Message, sc);
            }
            return rest;
        }

        private static string HandleNormal(gcSource.SourceConnect sc, gcSource.SourceMessage sm)
        {
            string rest = string.Empty;
            try
            {
                
                MailboxAddress mbcert;
                MimeMessage message = CreateMessageAndGetBody(sc, sm);

                // Here an unparsable sender is not an error: the message is simply built without a
                // From address.
                if (MailboxAddress.TryParse(sm.ifrom, out mbcert))
                {                    
                    message.From.Add(new MimeKit.MailboxAddress(mbcert.Name, mbcert.Address));           
                }                
                // Plain messages never need recipient certificates, so encrypt is passed as false
                // for all three lists.
                AddAddrList(sm.ito, false, message.To);
                AddAddrList(sm.icc, false, message.Cc);
                AddAddrList(sm.ibcc, false, message.Bcc);

                rest = message.ToString();
                if (sm.isendit)
                {
                    if (ConnectAndSend(sc, sm, message) == "")
                        rest = "";
                } 

            }
            catch (Exception ex)
            {
                gcSource.SendWMCopyData(gcSource.wParam_Error, "HandleSMIME: " + ex.Message, sc);
            }

            return rest;           
        }
        private static MimeMessage CreateMessageAndGetBody(gcSource.SourceConnect sc, gcSource.SourceMessage sm)
        {
            //Nachricht aufbauen            
            MimeMessage message = new MimeMessage();
            try
            {                
                // The X-Mailer header is taken from the connection settings, not from the message
                // file.
                message.Headers.Add(HeaderId.XMailer, sc.iversion);
                message.Subject = sm.isubject;
                // Priority "2" maps to High and "0" to Low. "1", or any other value, leaves the
                // X-Priority header unset.
                if (sm.ipriority != "1")
                {
                    if (sm.ipriority == "2")
                        message.XPriority = XMessagePriority.High;
                    else if (sm.ipriority == "0")
                        message.XPriority = XMessagePriority.Low;
                }
                if (!string.IsNullOrEmpty(sm.ireplyto))
                {
                    message.Headers[HeaderId.ReplyTo] = new MailboxAddress("", sm.ireplyto).ToString(true);
                }
                if (!string.IsNullOrEmpty(sm.idisponotify))
                {
                    message.Headers[HeaderId.DispositionNotificationTo] = new MailboxAddress("", sm.idisponotify).ToString(true);
                }
                BodyBuilder bodyBuilder = new BodyBuilder();
                if (!string.IsNullOrEmpty(sm.ibodyplain))
                    bodyBuilder.TextBody = sm.ibodyplain;
                if (! string.IsNullOrEmpty(sm.ibodyhtml))
                {                    
                    HtmlDocument doc = new HtmlDocument();
                    doc.LoadHtml(sm.ibodyhtml);
                    // SelectNodes returns null when no img element exists, hence the check before
                    // looping.
                    if (doc.DocumentNode.SelectNodes("//img") != null)
                    {
                        MimeKit.MimeEntity LObj;
                        foreach (HtmlNode img in doc.DocumentNode.SelectNodes("//img"))
                        {
                            HtmlAttribute att = img.Attributes["src"];
                            try
                            {
                                // Only absolute sources get past this point. A relative src makes
                                // the Uri constructor throw, and an img without src yields a null
                                // attribute; both are caught below and that image is left
                                // unchanged.
                                Uri uri = new Uri(att.Value);
                                if (uri != null)
                                {
                                    //kann durch das Mime angehängt werden nur lokale Pfade  aber auch die des Signatursticker
                                    if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                                    {
                                        try
                                        {
                                            // A non-http source such as a local file path is
                                            // loaded from disk and embedded. An image that cannot
                                            // be read is skipped by the empty catch and keeps its
                                            // original src.
                                            LObj = bodyBuilder.LinkedResources.Add(att.Value);
                                            if (LObj != null)
                                            {
                                                // The generated message id serves as Content-ID, and
                                                // the HTML then refers to it as "cid:<id>".
                                                LObj.ContentId = MimeUtils.GenerateMessageId();
                                                string newsrc = "cid:" + LObj.ContentId;
                                                //eine ungestylte URL im HTML ersetzen
                                                sm.ibodyhtml = sm.ibodyhtml.Replace(att.Value, newsrc);
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    // The HTML body is assigned only after all replacements, so it already points
                    // at the embedded resources.
                    bodyBuilder.HtmlBody = sm.ibodyhtml;
                }
                if (!string.IsNullOrEmpty(sm.iattachments))
                {
                    // Attachment paths are separated by ';'. A file that cannot be loaded throws
                    // out of the loop into the outer catch, which drops the whole message.
                    string[] multiattachments = sm.iattachments.Split(';');
                    MimeKit.MimeEntity attach = null;
                    foreach (string attFile in multiattachments)
                    {
                        attach = bodyBuilder.Attachments.Add(attFile);
                        // The file name is percent-encoded, for example "Bericht März.pdf" becomes
                        // "Bericht%20M%C3%A4rz.pdf".
                        attach.ContentDisposition.FileName = Uri.EscapeDataString (Path.GetFileName(attFile));
                    }
                }

                // ToMessageBody picks the multipart structure from what was filled in: text, HTML,
                // linked resources and attachments.
                message.Body = bodyBuilder.ToMessageBody();

                // Every text part, body or attachment alike, is forced to quoted-printable after
                // the body is assembled.
                foreach (MimePart attachpart in message.BodyParts.OfType<MimePart>())
                {
                    if (attachpart.ContentType.MediaType == "text")
                        attachpart.ContentTransferEncoding = ContentEncoding.QuotedPrintable;
                }
                
                
            }
            catch (Exception ex)
            {
                gcSource.SendWMCopyData(gcSource.wParam_Error, "CreateMessageAndGetBody " + ex.Message, sc);
                // A null return tells HandleSMIME to stop. The error has already gone to the
                // window.
                return null;
            }
            return message;
        }

        /// <summary>
        /// Fills one address list from a comma-separated string. Entries that do not parse are
        /// skipped without notice.
        /// </summary>
        private static void AddAddrList(string addresses, bool encrypt, MimeKit.InternetAddressList addresslist)
        {
            if (addresses != "")
            {
                MailboxAddress mbcert;
                // Splitting is on every comma, so a display name containing a comma is split into
                // separate entries.
                string[] multitos = addresses.Split(',');
                foreach (string to in multitos)
                {
                    //Zertifikat von welchen ist nötig
                    if (encrypt)
                    {
                        if (MailboxAddress.TryParse(to, out mbcert))
                        {
                            System.Security.Cryptography.X509Certificates.X509Certificate2 cert = gcCrypto.GetCertificate(mbcert.Address, System.Security.Cryptography.X509Certificates.X509FindType.FindBySubjectName);
                            if (cert == null)
                            {
                                // The exception leaves AddAddrList and aborts the S/MIME message
                                // in HandleSMIME's catch.
                                throw new CustomException("Error: Kein Zertifkat fuer Absender vorhanden: " + mbcert.Address);
                            }
                            // As with the sender, the thumbprint lets the S/MIME context find this
                            // recipient's encryption certificate.
                            addresslist.Add(new MimeKit.Cryptography.SecureMailboxAddress(mbcert.Name, mbcert.Address, cert.Thumbprint));
                        }
                    }
                    else
                    {
                        if (MailboxAddress.TryParse(to, out mbcert))
                        {
                            addresslist.Add(new MimeKit.MailboxAddress(mbcert.Name, mbcert.Address));
                        }
                    }
                }
            }
        }


        private static bool IsImapSpecialfolder(ImapClient client)
        {
            try
            {
                
                // The server counts as supporting special folders if it advertises SPECIAL-USE or
                // the older XLIST extension; reading Capabilities failing counts as no support.
                if ((client.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0)
                {
                    return true;
                }

            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }
        private static bool AddToMBoxSent(gcSource.SourceConnect sc, gcSource.SourceMessage sm, MimeMessage mimemessage)
        {
            // The shared connection object is overwritten with the IMAP host and port, so after
            // this call sc no longer holds the SMTP settings.
            sc.ihost = sm.iimaphost;
            sc.iport = sm.iimapport;
                
            try
            {
                using (ImapClient client = gcImap.ImapConnect(sc))
                if (client!=null)
                {                    
                    MailKit.IMailFolder selfolder = null;
                    // With special-use support, the named folder is tried first and the server's
                    // Sent folder is used as fallback. Without it, only the named folder is tried,
                    // and a missing folder throws into the catch.
                    if (IsImapSpecialfolder(client))
                    {
                        try
                        {
                            selfolder = client.GetFolder(sm.imboxsent);
                        }
                        catch (MailKit.FolderNotFoundException) { }
                        if (selfolder == null)
                            selfolder = client.GetFolder(MailKit.SpecialFolder.Sent);
                    }
                    else
                    {
                        selfolder = client.GetFolder(sm.imboxsent);
                    }
                    if (selfolder != null)
                    {
                        selfolder.Open(MailKit.FolderAccess.ReadWrite);
                        if (selfolder != null )
                        {
                            var format = FormatOptions.Default.Clone();
                            // The message is appended with the Recent flag and in default
                            // formatting, not the international form chosen for SMTP.
                            selfolder.Append(format, new MailKit.AppendRequest(mimemessage, MailKit.MessageFlags.Recent));
                            selfolder.Expunge();                                
                        }
                    }                   

                    if (client.IsConnected)
                    {
                        client.Disconnect(true);
                    }
                }
            }
            catch (Exception ex)
            {
                gcSource.SendWMCopyData(gcSource.wParam_Error, "AddToMBoxSent: " + ex.Message, sc);
            }

            // The result is true even when connecting or appending failed; such failures are only
            // reported to the window.
            return true;
        }

      
        
        /// <summary>
        /// Returns the path of a temp .eml copy after a successful send, or an empty string on any
        /// failure, which callers use as their success test.
        /// </summary>
        private static string ConnectAndSend(gcSource.SourceConnect sc, gcSource.SourceMessage sm, MimeMessage mimemessage)
        {
            string myfile;
            try
            {
                // The callback accepts a server certificate only if no SSL policy error is found.
                // It is assigned to the process-wide ServicePointManager on every call.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                });

                using (var client = new SmtpClient())
                {
                    // With XOAUTH2 removed, Authenticate uses a password-based mechanism with the
                    // user and password from the settings.
                    client.AuthenticationMechanisms.Remove("XOAUTH2");
                    // The timeout is in milliseconds: 2 * 10 * 1000 = 20000, that is 20 seconds
                    // per operation.
                    client.Timeout = 2 * 10 * 1000;
                    client.LocalDomain = "MyHost";
                    int port = 587;
                    // TryParse sets port to 0 when it fails, so the default has to be set again.
                    // For example "abc" or an empty port gives 587.
                    if (!int.TryParse(sc.iport, out port))
                        port = 587;
                    
                    // Auto uses implicit TLS on port 465 and otherwise STARTTLS when the server
                    // offers it.
                    client.Connect(sc.ihost, port, MailKit.Security.SecureSocketOptions.Auto);
                    client.Authenticate(sc.iuser, sc.ipassword);                    
                    var format = FormatOptions.Default.Clone();

                    // Addresses and headers are sent unencoded as UTF-8 only when the server
                    // advertises SMTPUTF8.
                    if (client.Capabilities.HasFlag(MailKit.Net.Smtp.SmtpCapabilities.UTF8))
                        format.International = true;

                    client.Send(format, mimemessage);                    

                    client.Disconnect(true);
                }
                // The sent-folder copy runs only after a successful send, and its own errors do
                // not change the return value.
                if (sm.imboxsent != "")
                {
                    AddToMBoxSent(sc, sm, mimemessage);
                }

            }
            catch (Exception ex)
            {
                gcSource.SendWMCopyData(gcSource.wParam_Error, "ConnectAndSend: " + ex.Message, sc);
                return "";
            }
            //Temporär abspeichern Pfad wird als Rückgabe benutzt
            myfile = Path.GetTempPath() + Guid.NewGuid().ToString() + ".eml"; 
            // The temp file is not deleted here. Its path is reported with wParam_Send and returned to
            // the caller.
            mimemessage.WriteTo(myfile);

            //Dateiname als Information an Programm senden
            gcSource.SendWMCopyData(gcSource.wParam_Send, myfile, sc);
            return myfile;
        }

        /// <summary>
        /// The writer is not disposed, because doing so would close the underlying stream.
        /// Rewinding to position 0 lets the caller read the text back from the start.
        /// </summary>
        private static Stream GenerateStreamFromString(string s)
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }


        /// <summary>
        /// Re-sends a message already stored as an .eml file and reports through the same finish
        /// and error window messages as SendMime.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string SentOutBox([MarshalAs(UnmanagedType.BStr)] string SourceFileN, [MarshalAs(UnmanagedType.BStr)] string SMIMEFileN)
        {
            string rest = string.Empty;
            gcSource.SourceConnect sc = gcSource.DeserializeXmlToObject<gcSource.SourceConnect>(File.ReadAllText(SourceFileN));
            gcSource.SourceMessage sm = gcSource.DeserializeXmlToObject<gcSource.SourceMessage>(File.ReadAllText(SMIMEFileN));            
            // HandleOutbox returns "End" once the message is sent, and an empty result when loading
            // or sending it failed; those failures have already been reported with wParam_Error.
            rest = HandleOutbox(sc, sm);            
            if (rest != "")
            {
                gcSource.SendWMCopyData(gcSource.wParam_Finish, "finished", sc);
            }
            else
            {
                gcSource.SendWMCopyData(gcSource.wParam_Error, "Erro Send ", sc);
            }
            return rest;
        }

        private static string HandleOutbox(gcSource.SourceConnect sc, gcSource.SourceMessage sm)
        {
            try
            {                
                // The stored message is sent as loaded, with no new body, addresses or S/MIME
                // processing.
                MimeMessage message = MimeMessage.Load(sm.imessagefile);                 
                if (message != null)
                {                    
                    string myret = ConnectAndSend(sc, sm, message);
                    // Success needs both a non-empty path and an existing temp file written by
                    // ConnectAndSend.
                    if (myret != "" && File.Exists(myret))
                    {
                        //Rückgabe mit Zeilenumbruch getrennt: Pfad, Benutzer, Position
                        gcSource.SendWMCopyData(gcSource.wParam_file, myret + "\n"+sc.iuser+"\n"+sm.ifilepos, sc);
                    }
                    else
                        return "";
                }
            }
            catch (Exception ex)
            {
                gcSource.SendWMCopyData(gcSource.wParam_Error, "HandleOutbox: " + ex.Message, sc);
                return "";
            }
            return "End";
        }       
    }
    #endregion
    /// <summary>
    /// Thrown in this class for sender parse failures and missing certificates. Its message is what
    /// the handlers' catch blocks pass to the window.
    /// </summary>
    [Serializable]
    public class CustomException : Exception
    {
        public CustomException()
            : base()
        {

        }
        public CustomException(string message)
            : base(message)
        {

        }
        /// <summary>
        /// Formats the message like string.Format, so "{0}" placeholders are filled from args.
        /// </summary>
        public CustomException(string format, params object[] args)
            : base(string.Format(format, args))
        {

        }
        public CustomException(string message, Exception innerException)
            : base(message, innerException)
        {

        }
        public CustomException(string format, Exception innerException, params object[] args)
            : base(string.Format(format, args), innerException)
        {

        }
        /// <summary>
        /// Lets serialization rebuild the exception, which goes with the Serializable attribute.
        /// </summary>
        protected CustomException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

    }
}
