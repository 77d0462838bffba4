/*
 * Holds a full email (sender, TO and CC recipients, body, importance and attachments) on top of
 * the ID and subject kept by the EmailInfo base. The public constructor checks and copies its
 * arguments. FromInfo instead builds a bare message from only a header's ID and subject, to be
 * filled in later through the setters and Add methods. Recipient lists are exposed read-only, so
 * the Add methods are the only way to grow them, while attachments are exposed as the live list.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Diagnostics;
using SelraNia.EmailGateway.Logic.Errors;

#endregion

namespace SelraNia.EmailGateway.Logic.Email {
    /// <summary>
    /// Container for emailed message
    /// </summary>
    public class EmailMessage : EmailInfo {
        #region Ctor

        /// <summary>
        /// Only FromInfo calls this constructor. It passes a fresh GUID string as the base ID,
        /// which FromInfo then overwrites with the header's ID.
        /// </summary>
        private EmailMessage()
            : base(Guid.NewGuid().ToString()) {
        }

        /// <summary>
        /// All guards run before any field is assigned. The base receives a new GUID string as its
        /// ID, kept apart from uid. AddRange copies the TO entries, so later changes to the
        /// caller's list do not reach the message. CC starts empty, and Importance keeps its
        /// default, Low.
        /// </summary>
        public EmailMessage(string uid, RecipientInfo from, List<RecipientInfo> to, string subject, string body)
            : base(Guid.NewGuid().ToString(), subject) {
            ExceptionHelper.ThrowIfArgumentNull(uid, "uid");
            ExceptionHelper.ThrowIfArgumentNull(from, "from");
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(to, "to");
            ExceptionHelper.ThrowIfArgumentNull(body, "body");

            this.uid = uid;
            this.from = from;
            this.to.AddRange(to);
            this.body = body;
        }
        #endregion

        #region Fields

        private string uid;
        private RecipientInfo from;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<RecipientInfo> to = new List<RecipientInfo>();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<RecipientInfo> cc = new List<RecipientInfo>();

        private string body;
        private EmailImportance importance;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<EmailAttachment> attachments = new List<EmailAttachment>();
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets message's unique identifier
        /// </summary>
        public string Uid {
            get { return uid; }
            set { uid = value; }
        }

        /// <summary>
        /// Gets or sets message's sender
        /// </summary>
        public RecipientInfo From {
            get { return from; }
            set { from = value; }
        }

        /// <summary>
        /// Gets a list of "TO" recipients
        /// </summary>
        public IList<RecipientInfo> To {
            // AsReadOnly returns a wrapper over the live list. Callers cannot add or remove
            // through it, but it still shows recipients added later through AddRecipient.
            get { return to.AsReadOnly(); }
        }

        /// <summary>
        /// Gets a list of "CC" recipients
        /// </summary>
        public IList<RecipientInfo> CC {
            get { return cc.AsReadOnly(); }
        }

        /// <summary>
        /// Gets or sets message body
        /// </summary>
        public string Body {
            get { return body; }
            set { body = value; }
        }

        /// <summary>
        /// Gets or sets message's importance
        /// </summary>
        public EmailImportance Importance {
            get { return importance; }
            set { importance = value; }
        }

        /// <summary>
        /// Gets a list of attachments
        /// </summary>
        public IList<EmailAttachment> Attachments {
            // Unlike To and CC, this returns the underlying list itself rather than a read-only
            // wrapper, so changes made through it change the message.
            get { return attachments; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Copies only ID and Subject. Uid, From and Body stay null and both recipient lists stay
        /// empty until set. A null info throws NullReferenceException when info.ID is read.
        /// </summary>
        public static EmailMessage FromInfo(IEmailInfo info) {
            EmailMessage message = new EmailMessage();
            message.ID = info.ID;
            message.Subject = info.Subject;

            return message;
        }

        /// <summary>
        /// asCC picks the target list: true appends to CC, false to TO. Duplicates are not checked,
        /// so adding the same recipient twice lists it twice.
        /// </summary>
        public void AddRecipient(RecipientInfo recipient, bool asCC) {
            ExceptionHelper.ThrowIfArgumentNull(recipient, "recipient");

            if (asCC)
                cc.Add(recipient);
            else
                to.Add(recipient);
        }

        /// <summary>
        /// Each entry goes through AddRecipient and its null check, in enumeration order. A null
        /// sequence makes foreach throw NullReferenceException.
        /// </summary>
        public void AddRecipients(IEnumerable<RecipientInfo> recipients, bool asCC) {
            foreach (RecipientInfo r in recipients) {
                this.AddRecipient(r, asCC);
            }
        }

        /// <summary>
        /// Adds message attachment
        /// </summary>
        public void AddAttachment(EmailAttachment attachment) {
            ExceptionHelper.ThrowIfArgumentNull(attachment, "attachment");
            attachments.Add(attachment);
        }

        /// <summary>
        /// Adds message attachments
        /// </summary>
        public void AddAttachments(IEnumerable<EmailAttachment> attachments) {
            // Each entry goes through AddAttachment in enumeration order. A null sequence makes
            // foreach throw NullReferenceException.
            foreach (EmailAttachment attachment in attachments) {
                this.AddAttachment(attachment);
            }
        }
        #endregion
    }
}
