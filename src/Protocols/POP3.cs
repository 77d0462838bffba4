/*
 * Adapts a MailKit POP3 client to the gateway's mail protocol interface. Connect parses the
 * address and keeps the credentials, then Open connects, authenticates and stores the server's
 * message UIDs in order. Reading, dumping and deleting a message turn its ID into its position in
 * that list and pass the position to the client, so the list must match the numbering of the
 * current session. Call wraps every client operation so that other exceptions surface as a
 * ProtocolException naming the action. Folder operations always report failure.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;
using SelraNia.EmailGateway.Logic.Email;
using SelraNia.EmailGateway.Logic.Errors;
using SelraNia.EmailGateway.Logic.Tools;

#endregion

namespace SelraNia.EmailGateway.Protocols {
    /// <summary>
    /// POP3 email protocol component. POP3 has no folders; deletions take effect on disconnect.
    /// </summary>
    public class POP3 : IEmailProtocol {
        private const int defaultPort = 110;

        private readonly Pop3Client client = new Pop3Client();
        /// <summary>
        /// Filled by Open in server order, so position i is the client's message index i.
        /// Disconnect clears it.
        /// </summary>
        private List<string> uids = new List<string>();
        private string host;
        private int port;
        private string username;
        private string password;

        #region Properties

        public bool Connected {
            get { return client.IsConnected && client.IsAuthenticated; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Keeps the server's address (host or host:port) and credentials, and connects.
        /// Unless forced, a failure is only logged: the next <see cref="ReadMessages" /> connects again.
        /// </summary>
        public void Connect(string address, string username, string password, string email, NameValueCollection properties, bool force) {
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(address, "address");

            // Splits at the last colon, so "server:995" gives host "server" and port 995, and an
            // address with no colon uses port 110. A non-numeric suffix makes int.Parse throw, and
            // that exception isn't caught here.
            int offset = address.LastIndexOf(':');
            this.host = offset == -1 ? address : address.Substring(0, offset);
            this.port = offset == -1 ? defaultPort : int.Parse(address.Substring(offset + 1));
            this.username = username;
            this.password = password;

            try {
                Open();
            }
            catch (ProtocolException ex) {
                if (force)
                    throw;
                LogTool.Instance.Warn(string.Format("Mailbox '{0}' will connect again on its next read.", email), ex);
            }
        }

        public void Disconnect() {
            Call("disconnect", () => {
                uids.Clear();
                // Passing true sends QUIT, which makes the server apply the deletions marked by
                // DeleteMessage.
                if (client.IsConnected)
                    client.Disconnect(true);
                return true;
            });
        }

        public List<EmailInfo> ReadMessages() {
            // Reconnects only when needed, and a new connection also refreshes uids.
            Open();
            return Call("read the messages", () => {
                var list = new List<EmailInfo>();
                for (int i = 0; i < uids.Count; i++) {
                    // Index i refers to the same message as uids[i] because both come from the
                    // same session. A missing subject becomes an empty string.
                    list.Add(new EmailInfo(uids[i], client.GetMessageHeaders(i)[HeaderId.Subject] ?? string.Empty));
                }
                return list;
            });
        }

        public EmailMessage ReadMessage(IEmailInfo info) {
            // Doesn't call Open, so it relies on the current session and its uids.
            return Call("read the message", () => {
                MimeMessage mime = client.GetMessage(IndexOf(info));
                EmailMessage message = EmailMessage.FromInfo(info);
                message.Uid = info.ID;

                MailboxAddress from = mime.From.Mailboxes.FirstOrDefault();
                if (from != null)
                    message.From = new RecipientInfo(from.Address, from.Name ?? string.Empty);
                message.AddRecipients(mime.To.Mailboxes.Select(x => new RecipientInfo(x.Address, x.Name ?? string.Empty)), false);
                message.AddRecipients(mime.Cc.Mailboxes.Select(x => new RecipientInfo(x.Address, x.Name ?? string.Empty)), true);
                // The HTML body is preferred over plain text.
                message.Body = mime.HtmlBody ?? mime.TextBody ?? string.Empty;
                message.Importance = mime.Importance == MessageImportance.High ? EmailImportance.High
                    : mime.Importance == MessageImportance.Low ? EmailImportance.Low : EmailImportance.Normal;

                // A MimePart is decoded to its raw bytes. Any other attachment is cast to
                // MessagePart and its embedded message is written out whole. Embedded messages and
                // parts without a file name are named "message.eml".
                foreach (MimeEntity entity in mime.Attachments) {
                    using (var stream = new MemoryStream()) {
                        var part = entity as MimePart;
                        if (part != null)
                            part.Content.DecodeTo(stream);
                        else
                            ((MessagePart)entity).Message.WriteTo(stream);
                        message.AddAttachment(new EmailAttachment(part != null && part.FileName != null ? part.FileName : "message.eml", stream.ToArray()));
                    }
                }
                return message;
            });
        }

        public void DeleteMessage(IEmailInfo info) {
            Call("delete the message", () => {
                // Only marks the message. The server removes it when Disconnect sends QUIT.
                client.DeleteMessage(IndexOf(info));
                return true;
            });
        }

        public bool CreateFolder(string path) {
            return false;
        }

        public bool MoveMessage(IEmailInfo info, string path, out string location) {
            location = null;
            return false;
        }

        public string DumpMessage(IEmailInfo info) {
            return Call("dump the message", () => client.GetMessage(IndexOf(info)).ToString());
        }

        /// <summary>
        /// Connects with what <see cref="Connect" /> was given, unless connected.
        /// </summary>
        private void Open() {
            if (Connected)
                return;

            Call(string.Format("connect to '{0}:{1}'", host, port), () => {
                // A connection that isn't authenticated is dropped without QUIT, so no pending
                // deletions are applied, before reconnecting.
                if (client.IsConnected)
                    client.Disconnect(false);
                client.Connect(host, port, SecureSocketOptions.Auto);
                client.Authenticate(username, password);
                uids = client.GetMessageUids().ToList();
                return true;
            });
        }

        private int IndexOf(IEmailInfo info) {
            // A UID missing from the list throws a ProtocolException, which Call rethrows
            // unchanged.
            int index = uids.IndexOf(info.ID);
            if (index == -1)
                throw new ProtocolException(string.Format("Message '{0}' isn't in the mailbox.", info.ID));
            return index;
        }

        private T Call<T>(string action, Func<T> call) {
            try {
                return call();
            }
            catch (ProtocolException) {
                throw;
            }
            catch (Exception ex) {
                throw new ProtocolException(string.Format("POP3: failed to {0}.", action), ex);
            }
        }

        #endregion
    }
}
