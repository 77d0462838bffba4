using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Text;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Utilities;
using SelraNia.EmailGateway.Logic.Email;
using SelraNia.EmailGateway.Logic.Errors;
using SelraNia.EmailGateway.Logic.Mailbox;
using SelraNia.EmailGateway.Logic.Tools;
using SelraNia.Server.Data;
using SelraNia.Server.Logic;

namespace SelraNia.EmailGateway.Logic.Tasks
{
    /// <summary>
    /// Represents a simple email gateway task.
    /// </summary>
    public abstract class GatewayTask : IGatewayTask, IDisposable
    {
        #region Constants

        /// <summary>
        /// Pattern of configuration files.
        /// </summary>
        private const string configFilePattern = "*.config";

        /// <summary>
        /// Pattern of Plugin files.
        /// </summary>
        private const string pluginFilePattern = "SelraNia.Plugins.*.dll";

        /// <summary>
        /// Name of "Bad Items" folder.
        /// </summary>
        private const string badItemsFolderName = "Bad Items";

        /// <summary>
        /// Value of error subject.
        /// </summary>
        protected const string errorSubject = "SelraNia ProcessBridge Error";

        #endregion Constants

        #region Variables

        /// <summary>
        /// Flag that determines whether the object is disposed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool disposed;

        /// <summary>
        /// The object used for synchronizing access to the shared data.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private object syncRoot = new object();

        /// <summary>
        /// Name of the task.
        /// </summary>
        private string name;

        /// <summary>
        /// Flag that indicate whether the task is currently processing any messages.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Mailboxes managed by current instance.
        /// </summary>
        private List<SimpleMailbox> mailboxes;

        /// <summary>
        /// Task attemps count for multi-programing.
        /// </summary>
        private Dictionary<string, int> attempts;

        /// <summary>
        /// List of server plugins.
        /// </summary>
        private List<IABServerPlugIn> plugins;

        /// <summary>
        /// Failed mailboxes.
        /// </summary>
        private List<string> failedMailboxes;

        /// <summary>
        /// Failed messages (also permanently failed ones).
        /// </summary>
        private List<string> failedMessages;

        /// <summary>
        /// Configuration.
        /// </summary>
        private GatewayOptions options;

        /// <summary>
        /// Flage that determines whether the instance configured.
        /// </summary>
        private bool configured;

        #endregion Variables

        #region Construction

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public GatewayTask()
        {
            // The runtime type name, as shown in logs and used by Program for failed runs.
            this.name = this.GetType().Name;
            this.mailboxes = new List<SimpleMailbox>();
            this.attempts = new Dictionary<string, int>();
            this.plugins = new List<IABServerPlugIn>();

            this.failedMailboxes = new List<string>();
            this.failedMessages = new List<string>();
        }

        /// <summary>
        /// Destroys the instance.
        /// </summary>
        ~GatewayTask()
        {
            // The finalizer path unloads plugins but leaves mailbox connections and lists alone.
            this.Dispose(false);
        }

        #endregion Construction

        #region IGatewayTask Members

        /// <summary>
        /// Gets name of the task.
        /// </summary>
        public string Name
        {
            [DebuggerNonUserCode]
            get { return this.name; }
        }

        /// <summary>
        /// Gets a value indicate whether the instance is currently doing a task.
        /// </summary>
        public bool Busy
        {
            [DebuggerNonUserCode]
            get { return this.busy; }
        }

        /// <summary>
        /// Gets Task configuration.
        /// </summary>
        public GatewayOptions Options
        {
            [DebuggerNonUserCode]
            get { return this.options; }
        }

        /// <summary>
        /// Configures the instance.
        /// </summary>
        /// <param name="options">Configuration.</param>
        public void Configure(GatewayOptions options)
        {
            // Check configuration location.
            if (!Directory.Exists(options.ConfigLocation))
            {
                throw new TaskException(string.Format("Configuration location not found in '{0}'.", options.ConfigLocation));
            }

            // Process-wide settings, set again by every task that is configured.
            GlobalSettings.IsServer = true;
            ServerSetup.Setup();

            // Load mailboxes.
            string[] configFiles = Directory.GetFiles(options.ConfigLocation, configFilePattern);
            // Every *.config file in the folder becomes a mailbox; a folder with none stops
            // Configure.
            if (configFiles.Length == 0)
            {
                throw new TaskException(string.Format("'{0}' not found in '{1}'.", configFilePattern, options.ConfigLocation));
            }

            for (int i = 0; i < configFiles.Length; i++)
            {
                // Encrypt configuration file only when is configured and not already encrypted.
                ConfigTool.Encrypt(configFiles[i], options.EncryptConfig);

                // Constructing the mailbox connects it, so a bad file or a failed connection
                // throws out of Configure and so out of startup.
                var mailbox = new SimpleMailbox(configFiles[i]);

                // Create "Bad Items" folder.
                try
                {
                    // A failed folder creation is only a warning; when a later move fails,
                    // HandleBadItem falls back to saving a local file.
                    mailbox.Protocol.CreateFolder(badItemsFolderName);
                }
                catch (Exception ex)
                {
                    LogTool.Instance.Warn(string.Format("Failed to create '{0}' folder.", badItemsFolderName), ex);
                }

                this.mailboxes.Add(mailbox);
            }

            // Load plugins
            foreach (string name in options.PluginNames)
            {
                // Each file can contain multiple plugins in the AssemblyName.TypeName format.
                int offset = name.LastIndexOf('.');
                // "A.B.C" loads assembly "A.B" and creates type "A.B.C". A name without a dot
                // can't be split and is skipped.
                if (offset == -1)
                {
                    LogTool.Instance.WarnFormat("Wrong plugin name: '{0}'.", name);
                    continue;
                }

                // Check for duplicate plugins.
                if (this.plugins.Exists(x => name.Equals(x.ToString())))
                {
                    LogTool.Instance.WarnFormat("Duplicate plugin: '{0}'.", name);
                    continue;
                }

                try
                {
                    Assembly assembly = Assembly.Load(name.Substring(0, offset));
                    // A missing type yields null, so OnLoad throws and the plugin is logged as
                    // failed. Plugin errors never stop Configure.
                    var plugin = (IABServerPlugIn)assembly.CreateInstance(name);
                    plugin.OnLoad();
                    this.plugins.Add(plugin);
                }
                catch (Exception ex)
                {
                    LogTool.Instance.Error(string.Format("Failed to load '{0}' plugin.", name), ex);
                    continue;
                }
            }

            // Alright...
            this.options = options;
            // Set last, so a Configure that threw leaves the task unconfigured and Run refuses it.
            this.configured = true;
        }

        /// <summary>
        /// Begins to run the task.
        /// </summary>
        public void Run()
        {
            if (!this.configured)
            {
                throw new TaskException("Task is not configured.");
            }

            // Program reads Busy to skip ticks that overlap this run; finally clears it even when
            // InternalRun throws.
            this.busy = true;
            try
            {
                this.InternalRun();
            }
            finally
            {
                this.busy = false;
            }
        }

        #endregion IGatewayTask Members

        #region Protected Methods

        /// <summary>
        /// Processes a single message read from the mailbox.
        /// </summary>
        /// <param name="mailbox">Source mailbox.</param>
        /// <param name="message">Message to be proccessed.</param>
        protected abstract void ProcessMessage(IMailbox mailbox, EmailMessage message);

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Actual task.
        /// </summary>
        private void InternalRun()
        {
            // For each mailbox setup with the instance:
            foreach (IMailbox mailbox in this.mailboxes)
            {
                List<EmailInfo> messages;
                // Get all list of messages currently in the mailbox
                try
                {
                    messages = mailbox.Protocol.ReadMessages();
                    // Clearing the mark on success lets the next failure of this mailbox alert
                    // again.
                    this.MarkMailbox(mailbox, false);
                }
                catch (Exception ex)
                {
                    string text = string.Format("Failed to retreive messages from '{0}'.", mailbox.Address);
                    LogTool.Instance.Error(text, ex);

                    // Send system alert only one time through consecutive failures
                    // They may indicate server's outage
                    if (this.MarkMailbox(mailbox, true) && !this.IsExceptionIgnored(ex))
                    {
                        // MarkMailbox returns true only when the mailbox wasn't already marked;
                        // ignored exceptions never alert.
                        SendSystemAlert(mailbox, errorSubject, text + Environment.NewLine + ex.ToString(), null);
                    }

                    // Disconnect to cause new connection in next retry
                    mailbox.Protocol.Disconnect();

                    // Skip to next mailbox
                    continue;
                }

                // For each message to be proccessed
                foreach (EmailInfo info in messages)
                {
                    // Skip permanently failed messages
                    if (this.failedMessages.Contains(info.ID))
                    {
                        // Messages whose deletion failed earlier are in failedMessages. They
                        // aren't processed again, only deleted, and a successful delete clears the
                        // mark.
                        LogTool.Instance.InfoFormat("Skipping the failed message '{0}' ({1}).", info.NonEmptySubject, info.ID);
                        this.TryDeleteMessage(mailbox, info);
                        continue;
                    }

                    EmailMessage message;
                    // Download the message from mailbox
                    try
                    {
                        message = mailbox.Protocol.ReadMessage(info);
                    }
                    catch (Exception ex)
                    {
                        LogTool.Instance.Error(string.Format("Failed to read message '{0}' ({1}).", info.NonEmptySubject, info.ID), ex);
                        // A read failure goes straight to Bad Items without counting attempts,
                        // unless its message ends with "Try again later.", in which case it is
                        // left for the next run.
                        if (!this.IsExceptionIgnored(ex))
                        {
                            this.HandleBadItem(mailbox, info);
                        }

                        // Skip and try next time 
                        continue;
                    }

                    // Process actual message in saved in database
                    Exception taskException = null;
                    long taskItemId = 0;
                    try
                    {
                        this.ProcessMessage(mailbox, message);
                    }
                    catch (TaskException ex)
                    {
                        taskException = ex;
                        // ItemId lets HandleTaskError address the creator of that item instead of
                        // the sender.
                        taskItemId = ex.ItemId;
                        LogTool.Instance.Warn(string.Format("Task '{0}': {1}", this.Name, taskException), ex);
                    }
                    catch (Exception ex)
                    {
                        taskException = ex;
                        LogTool.Instance.Error(string.Format("Task '{0}': Failed to process message '{1}' ({2}).", this.name, message.NonEmptySubject, message.ID), ex);
                    }

                    // Delete the message from the mailbox of necessary
                    if (taskException == null)
                    {
                        // On success the message is deleted; a failed delete marks it for deletion
                        // on the next run.
                        this.TryDeleteMessage(mailbox, info);
                    }
                    else
                    {
                        // Attempts are keyed by Uid, while failedMessages uses ID.
                        lock (this.syncRoot)
                        {
                            // With MaxFailures = 3, the first failure stores 1, the second raises
                            // it to 2, and the third finds 2 + 1 == 3 and gives up.
                            if (this.attempts.ContainsKey(message.Uid))
                            {
                                // Notify administrator
                                if (this.attempts[message.Uid] + 1 == this.options.MaxFailures)
                                {
                                    // A failure while alerting is logged, and the message still
                                    // goes to Bad Items below.
                                    try
                                    {
                                        // Attach original message for 'new' mailboxes 
                                        if (mailbox.Mode == MailboxMode.New)
                                        {
                                            // Only New mailboxes alert the control address with
                                            // the original attachments.
                                            string text = taskException.Message;
                                            if (taskException.InnerException != null)
                                            {
                                                text += Environment.NewLine + taskException.InnerException.Message;
                                            }

                                            // Without a control address, a New mailbox sends no
                                            // alert at all, but the message is still moved away.
                                            if (mailbox.ControlEnabled)
                                            {
                                                var attachments = new List<KeyValuePair<string, byte[]>>();
                                                // Attachments already read are kept when a later one
                                                // fails, and the alert is still sent.
                                                try
                                                {
                                                    foreach (EmailAttachment attachment in message.Attachments)
                                                    {
                                                        attachments.Add(new KeyValuePair<string, byte[]>(attachment.Name, attachment.Data));
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    LogTool.Instance.Error(string.Format("Failed to retrive attachments for message '{0}' ({1}).", message.NonEmptySubject, message.ID), ex);
                                                }

                                                SendSystemAlert(
                                                    mailbox.Email,
                                                    mailbox.ControlEmail,
                                                    errorSubject,
                                                    string.Format("Failed to process message '{0}' sent by {1}.\r\n\r\n{2}\r\n\r\n{3}", message.Subject, message.From, message.Body, text),
                                                    attachments);
                                            }
                                        }
                                        // Inform the sender
                                        else
                                        {
                                            // Update and Unknown modes both land here.
                                            this.HandleTaskError(taskItemId, mailbox, message);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogTool.Instance.Error(string.Format("Failed to send system alert for message '{0}' ({1}).", message.NonEmptySubject, message.ID), ex);
                                    }

                                    // Cleanup
                                    this.attempts.Remove(message.Uid);
                                    // The count is dropped before the message leaves the mailbox,
                                    // so no retry line is logged for it.
                                    this.HandleBadItem(mailbox, info);
                                }
                                else
                                {
                                    // Below the limit the count just rises, leaving the message in
                                    // the mailbox for the next run.
                                    this.attempts[message.Uid]++;
                                }
                            }
                            // Mark for next time
                            else
                            {
                                this.attempts.Add(message.Uid, 1);
                            }

                            // Absent only when the message was just given up on.
                            if (this.attempts.ContainsKey(message.Uid))
                            {
                                LogTool.Instance.WarnFormat("Message '{0}' ({1}) marked for retry {2} time(s).", message.NonEmptySubject, message.ID, this.attempts[message.Uid]);
                            }
                        }
                    }
                } // Next message

                // Disconnect 
                if (!ConfigTool.ReadSettings("NoDisconnection", false))
                {
                    // NoDisconnection keeps connections open between runs; Dispose closes them.
                    mailbox.Protocol.Disconnect();
                }
            }
        }

        /// <summary>
        /// Formats item's subject using the mailbox's format.
        /// </summary>
        /// <param name="pattern">Idem.</param>
        /// <param name="subject">Original subject.</param>
        /// <param name="sender">Sender's name.</param>
        /// <returns>Formatted text.</returns>
        protected string FormatSubject(string pattern, string subject, string sender)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                return subject;
            }

            // "[sender]: [text]" with sender "S" and subject "T" gives "S: T". The sender is
            // replaced first, so a sender containing "[text]" receives the subject too.
            return pattern
                .Replace(Placeholders.Sender, sender)
                .Replace(Placeholders.Text, subject);
        }

        /// <summary>
        /// Formats item's description using the mailbox's format.
        /// </summary>
        /// <param name="pattern">Idem.</param>
        /// <param name="description">Original description.</param>
        /// <param name="sender">Sender's name.</param>
        /// <returns>Formatted text.</returns>
        protected string FormatDescription(string pattern, string description, string sender)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                return description;
            }

            // Find the <body>
            string prefix = string.Empty;
            // A null description leaves body null, which removes [text] from the pattern.
            string body = description;
            string lbody = string.Empty;
            if (description != null)
            {
                // Case-insensitive search for the opening tag; without a complete "<body ...>",
                // the whole description is the text.
                int offset = description.IndexOf("<body", StringComparison.InvariantCultureIgnoreCase);
                if (offset != -1)
                {
                    offset = description.IndexOf('>', offset);
                    if (offset != -1)
                    {
                        // The last closing tag is used; without one, the text runs to the end.
                        int l = description.LastIndexOf("</body", StringComparison.InvariantCultureIgnoreCase);

                        prefix = description.Substring(0, offset + 1);
                        if (l == -1)
                        {
                            body = description.Substring(offset + 1);
                            lbody = string.Empty;
                        }
                        else
                        {
                            body = description.Substring(offset + 1, l - offset - 1);
                            lbody = description.Substring(l);
                        }
                    }
                }
            }

            // Example: description "<html><body x>Hi</body></html>", pattern "[sender]: [text]"
            // and sender "S" give prefix "<html><body x>", body "Hi", lbody "</body></html>" and
            // the final result "<html><div x>S: Hi</div></html>".
            string result = prefix +
                pattern
                .Replace(Placeholders.Sender, sender)
                .Replace(Placeholders.Text, body) + lbody;

            // Only lower-case tags are renamed; "<BODY" stays as it is.
            return result.Replace("<body", "<div").Replace("</body", "</div");
        }

        /// <summary>
        /// Converts text representation of the given html text.
        /// </summary>
        /// <param name="html">The html.</param>
        /// <returns>Converted text, -or- <see cref="string.Empty" /> if <paramref name="html" /> is <see langword="null" />.</returns>
        protected string HtmlToText(string html)
        {
            return HtmlTool.ConvertToText(html, HtmlTool.Method.BodyOnly);
        }

        /// <summary>
        /// Handles an email message that cannot be proccessed.
        /// </summary>
        /// <param name="mailbox">The mailbox.</param>
        /// <param name="info">Email information.</param>
        /// <returns>Whether the message is succesfully handled.</returns>
        private bool HandleBadItem(IMailbox mailbox, IEmailInfo info)
        {
            // Receives the Bad Items location or the local file path, and is reported in the
            // alert.
            string location = null;

            // Try to move the message to the bad items folder
            bool moved = false;
            try
            {
                moved = mailbox.Protocol.MoveMessage(info, badItemsFolderName, out location);
            }
            catch (Exception ex)
            {
                LogTool.Instance.Warn(string.Format("Failed to move '{0}' to '{1}' at '{2}'.", info.ID, badItemsFolderName, mailbox.Address), ex);
            }

            // Bad message must not stay in the mailbox
            if (!moved)
            {
                // Try to download the message locally instead
                try
                {
                    location = CreateItemLocalPath(info);
                    string text = null;
                    try
                    {
                        text = mailbox.Protocol.DumpMessage(info);
                    }
                    catch (Exception ex)
                    {
                        LogTool.Instance.Warn(string.Format("Failed to get details of message '{0}' ({1}).", info.NonEmptySubject, info.ID), ex);
                    }

                    // Last chance!
                    if (string.IsNullOrEmpty(text))
                    {
                        // A dump that failed or came back empty still leaves a file holding the ID
                        // and subject.
                        text = info.ID + Environment.NewLine + info.NonEmptySubject;
                    }

                    File.WriteAllText(location, text);
                    // Deleted only after the file is written, so a write failure leaves the
                    // message in the mailbox. A failed delete marks it for deletion next run.
                    this.TryDeleteMessage(mailbox, info);

                    moved = true;
                }
                catch (Exception ex)
                {
                    LogTool.Instance.Warn(string.Format("Failed to download '{0}' -> '{1}'.", info.ID, badItemsFolderName), ex);
                }
            }

            // Send bad item alert (if possible)
            if (moved && mailbox.ControlEnabled)
            {
                try
                {
                    string subject = AlertFormatter.CreateSubject(location, null, info, AlertTarget.Admin);
                    string message = AlertFormatter.CreateMessage(location, null, info, AlertTarget.Admin);
                    this.SendSystemAlert(mailbox, subject, message, null);
                }
                catch (Exception ex)
                {
                    LogTool.Instance.Warn("Failed to create system alert'.", ex);
                }
            }

            return moved;
        }

        /// <summary>
        /// Handles an error occurs while proccessing a request email.
        /// </summary>
        /// <param name="itemId">Id of the item above which the exception is occured.</param>
        /// <param name="mailbox">The mailbox.</param>
        /// <param name="message">Message to be proccessed.</param>
        private void HandleTaskError(long itemId, IMailbox mailbox, EmailMessage message)
        {
            Doc item = null;
            // Item ids of 0 or less skip the lookup and are treated as no item.
            if (itemId > 0)
            {
                item = DocCache.GetDoc(itemId);
            }

            string from, to, subject, body;
            List<KeyValuePair<string, byte[]>> attachments;
            if (item == null)
            {
                // No item: reply to the sender from the control address, or from the mailbox
                // address when no control address is set.
                from = mailbox.ControlEnabled ? mailbox.ControlEmail : mailbox.Email;
                to = message.From.Email;
                subject = AlertFormatter.CreateSubject(null, item, message, AlertTarget.Sender);
                body = AlertFormatter.CreateMessage(null, item, message, AlertTarget.Sender);
                attachments = null;
            }
            else
            {
                // Item found: send to the item's creator as if from the original sender, with the
                // message body attached.
                from = message.From.Email;
                to = PrincipalCache.GetPrincipal(item.From).EmailPrimary;
                subject = AlertFormatter.CreateSubject(null, item, message, AlertTarget.Creator);
                body = AlertFormatter.CreateMessage(null, item, message, AlertTarget.Creator);

                string fileName = PathEx.EscapeFileName(message.NonEmptySubject);
                byte[] data = Encoding.UTF8.GetBytes(message.Body);
                // A body containing "<html" in any case is attached as .htm, otherwise as .txt.
                if (message.Body.IndexOf("<html", StringComparison.InvariantCultureIgnoreCase) == -1)
                {
                    fileName += ".txt";
                }
                else
                {
                    fileName += ".htm";
                }

                attachments = new List<KeyValuePair<string, byte[]>>(1);
                attachments.Add(new KeyValuePair<string, byte[]>(fileName, data));
            }

            this.SendSystemAlert(from, to, subject, body, attachments);
        }

        /// <summary>
        /// Creates a path that can be used for strong an item.
        /// </summary>
        /// <param name="info">Email information.</param>
        /// <returns>Path.</returns>
        private string CreateItemLocalPath(IEmailInfo info)
        {
            // Create a path
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, badItemsFolderName);
            // The name, which contains the current time, is escaped before use; the folder beside
            // the program is created on demand.
            string name = string.Format("{0} ({1}).txt", info.NonEmptySubject, DateTime.Now);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            name = PathEx.EscapeFileName(name);
            return Path.Combine(folder, name);
        }

        /// <summary>
        /// Send a system alert to internal administrator through server logic layer.
        /// </summary>
        /// <param name="mailbox">Source mailbox.</param>
        /// <param name="subject">Alert subject.</param>
        /// <param name="body">Alert body.</param>
        /// <param name="attachments">Alert attachments.</param>
        protected void SendSystemAlert(IMailbox mailbox, string subject, string body, List<KeyValuePair<string, byte[]>> attachments)
        {
            // Returns silently when no control address is set.
            if (!mailbox.ControlEnabled)
            {
                return;
            }

            this.SendSystemAlert(mailbox.Email, mailbox.ControlEmail, subject, body, attachments);
        }

        /// <summary>
        /// Send a system alert to internal administrator through server logic layer.
        /// </summary>
        /// <param name="from">Source address.</param>
        /// <param name="to">Destination address.</param>
        /// <param name="subject">Alert subject.</param>
        /// <param name="body">Alert body.</param>
        /// <param name="attachments">Alert attachments.</param>
        protected void SendSystemAlert(string from, string to, string subject, string body, List<KeyValuePair<string, byte[]>> attachments)
        {
            // These checks sit outside the try, so an empty address throws to the caller instead
            // of being logged here.
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(from, "from");
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(to, "to");

            bool result = false;
            try
            {
                var details = new AlertDetails(from, to, subject, body);
                if (attachments != null)
                {
                    foreach (KeyValuePair<string, byte[]> attachment in attachments)
                    {
                        details.Attachments.Add(new AttachmentDetails(attachment.Key, attachment.Value));
                    }
                }

                // A false result means the server rejected the alert; exceptions are logged and
                // swallowed.
                result = GlobalSettings.Logic.AdminLogic.SendSystemAlert(details);
            }
            catch (Exception ex)
            {
                LogTool.Instance.Error("Failed to send system alert.", ex);
                return;
            }

            if (!result)
            {
                LogTool.Instance.Warn("Server logic rejected the system alert. See server log for error.");
            }
        }

        /// <summary>
        /// Deletes a message from mailbox and performs cleanup.
        /// </summary>
        /// <param name="mailbox">The mailbox.</param>
        /// <param name="info">Email information.</param>
        /// <returns>Whether the operation was successfull.</returns>
        private bool TryDeleteMessage(IMailbox mailbox, IEmailInfo info)
        {
            bool result = false;
            try
            {
                mailbox.Protocol.DeleteMessage(info);
                result = true;
            }
            catch (Exception ex)
            {
                LogTool.Instance.Error(string.Format("Failed to delete message '{0} ({1}).'", info.NonEmptySubject, info.ID), ex);
            }

            // Marks a failed delete so later runs skip processing and retry the delete; a
            // successful delete clears the mark.
            this.MarkMessage(info, !result);

            return result;
        }

        /// <summary>
        /// Marks a mailbox.
        /// </summary>
        /// <param name="mailbox">Mailbox to be marked.</param>
        /// <param name="failed">Value that indicates whether the Mailbox is failed.</param>
        /// <returns>Whether the mailbox is marked.</returns>
        private bool MarkMailbox(IMailbox mailbox, bool failed)
        {
            // Keyed by address, so mailboxes sharing an address share one mark.
            return this.AddRemoveItem(this.failedMailboxes, mailbox.Address, failed);
        }

        /// <summary>
        /// Marks a perfectly failed message.
        /// </summary>
        /// <param name="info">Message to be marked.</param>
        /// <param name="failed">Value that indicates whether the Message is perfectly failed.</param>
        /// <returns>Whether the message is marked.</returns>
        private bool MarkMessage(IEmailInfo info, bool failed)
        {
            return this.AddRemoveItem(this.failedMessages, info.ID, failed);
        }

        /// <summary>
        /// Add or remove an item from the given list thread-safely.
        /// </summary>
        /// <typeparam name="T">Type of item.</typeparam>
        /// <param name="list">Source list.</param>
        /// <param name="item">Item to be added or removed.</param>
        /// <param name="add">Add or remove the item.</param>
        /// <returns>Whether the list has been altered.</returns>
        private bool AddRemoveItem<T>(List<T> list, T item, bool add)
        {
            // Returns true only when the list changed; MarkMailbox relies on this to alert once
            // per run of failures.
            var result = false;

            if (add)
            {
                lock (this.syncRoot)
                {
                    if (!list.Contains(item))
                    {
                        list.Add(item);
                        result = true;
                    }
                }
            }
            else
            {
                lock (this.syncRoot)
                {
                    if (list.Contains(item))
                    {
                        list.Remove(item);
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Value that indicates whether the exception should not be handled.
        /// </summary>
        /// <param name="exception">Exception to test.</param>
        /// <returns>Idem.</returns>
        private bool IsExceptionIgnored(Exception exception)
        {
            // Null counts as ignored.
            if (exception == null)
            {
                return true;
            }

            // A message ending with "Try again later." is treated as transient: no alert and no
            // Bad Items move.
            if (exception.Message == null)
            {
                return false;
            }

            // 451 Requested action aborted. Message-ID header missing. Try again later.
            return exception.Message.EndsWith("Try again later.");
        }

        #endregion Private Methods

        #region IDisposable Members

        /// <summary>
        /// Determines whether the finalizer is called from the Dispose method.
        /// </summary>
        /// <param name="disposing">Determines whether the object is disposing by calling the Dispose method.</param>
        private void Dispose(bool disposing)
        {
            // Makes a second call a no-op.
            if (this.disposed)
            {
                return;
            }

            // Unload plugins
            foreach (IABServerPlugIn plugin in this.plugins)
            {
                // Plugins are unloaded on both paths, ignoring their errors.
                try
                {
                    plugin.OnUnload();
                }
                catch
                {
                }
            }

            // Only an explicit Dispose touches the mailboxes and the lists.
            if (disposing)
            {
                // Close the connections that NoDisconnection keeps open
                foreach (IMailbox mailbox in this.mailboxes)
                {
                    try
                    {
                        mailbox.Protocol.Disconnect();
                    }
                    catch
                    {
                    }
                }

                this.mailboxes.Clear();
                this.attempts.Clear();
                this.plugins.Clear();
            }

            this.disposed = true;
        }

        /// <summary>
        /// Releases all un-managed and co-operatively releases <see langword="all" /> managed resources consumed within the instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Members

        #region Structures

        /// <summary>
        /// Placeholders for <see cref="GatewayTask" />.
        /// </summary>
        protected sealed class Placeholders
        {
            /// <summary>
            /// Placeholder for sender's name.
            /// </summary>
            public const string Sender = "[sender]";

            /// <summary>
            /// Placeholder for sender's text.
            /// </summary>
            public const string Text = "[text]";

            /// <summary>
            /// Placeholder for error information.
            /// </summary>
            public const string Error = "[error]";
        }

        #endregion Structures
    }
}
