/*
 * Turns one incoming email into work on a task item. It checks the sender, then looks for gateway
 * session data, first in the subject and then in the body. With no session it builds a new task
 * from mailbox settings, template defaults and an optional key=value parameter set, or publishes
 * an existing Word document when a link key is given. With a session it applies the reply,
 * comment, complete or reject action to the item named in the session. All changes run in one
 * transaction on the current ConnectionContext. Several steps replace the thread session user, so
 * each later call runs as whichever user was set last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SelraNia.Common.EmailGateway;
using SelraNia.Common.Entities;
using SelraNia.EmailGateway.Logic.Mailbox;
using SelraNia.EmailGateway.Logic.Email;
using SelraNia.Common.Types;
using SelraNia.Common.Config;
using SelraNia.Common.Utilities;
using SelraNia.Server.Logic.PrincipalValidators;
using SelraNia.EmailGateway.Logic.Tools;
using SelraNia.Common.Logging;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Helpers;
using System.Threading;
using SelraNia.Common.Meeting;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using System.Globalization;
using SelraNia.Server.Common.Helpers;
using System.Drawing;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;

namespace SelraNia.EmailGateway.Logic.Tasks
{
    /// <summary>
    /// Gateway task that treats each email either as a request for a new task or as an action on an
    /// existing item. State is passed through locals and parameters; the only shared field is the
    /// static assembly version.
    /// </summary>
    class GenericTask : GatewayTask
    {
        /// <summary>
        /// Keys matched against the lower-cased keys that collectDataFromCSV reads from the
        /// parameter text, so they must stay lower case.
        /// </summary>
        private const string TEMPLATE_ID = "templateid";
        private const string SUBJECT = "subject";
        private const string DESCRIPTION = "description";
        private const string FROM = "from";
        private const string TO = "to";
        private const string CC = "cc";
        /// <summary>
        /// Due date value, parsed with the mailbox culture in CreateItem.
        /// </summary>
        private const string DUE_DATE = "duedate";
        /// <summary>
        /// Link to a document created elsewhere, added to the new task as a Link attachment.
        /// </summary>
        private const string TASK_LINK = "newlink";
        /// <summary>
        /// Meeting date value used only by HandleActionDocPublish.
        /// </summary>
        private const string DOC_DATE = "date";
        /// <summary>
        /// Its presence switches CreateItem into the document publish path instead of creating a
        /// task.
        /// </summary>
        private const string DOC_LINK = "link";
        /// <summary>
        /// Compared with the upper-cased MailSection of a ParseForFields entry; only BODY selects
        /// the body, and any other value falls back to the subject.
        /// </summary>
        private const string MAIL_SECTION_SUBJECT = "SUBJECT";
        private const string MAIL_SECTION_BODY = "BODY";
        /// <summary>
        /// Assembly version of this class, read once and passed into every session that
        /// setSessionUser creates.
        /// </summary>
        private static Version _version;

        /// <summary>
        /// Caches the version in the static constructor so setSessionUser does not read assembly
        /// metadata on each call.
        /// </summary>
        static GenericTask()
        {
            _version = typeof(GenericTask).Assembly.GetName().Version;
        }

        /// <summary>
        /// Validates the message, then opens a transaction and either creates an item (no session)
        /// or updates the session's item. It queues a distribution event for the result and
        /// commits. Invalid messages are logged and dropped before any database work. Failures roll
        /// back and surface as TaskException carrying the item id when it is known.
        /// </summary>
        protected override void ProcessMessage(IMailbox mailbox, EmailMessage message)
        {
            // Each check below can clear this flag; once it is false, later checks are skipped and
            // the method returns before opening the transaction.
            bool valid = true;
            GatewaySession session = null;
            long itemID = 0;

            // A message with no sender cannot be matched to a user, and later code reads
            // message.From.Email without a null check.
            if (message.From == null)
            {
                valid = false;
                LogTool.Instance.WarnFormat("Message '{0}' has no sender.", message.NonEmptySubject);
            }
            else
            if (String.Compare(mailbox.Email, message.From.Email, true) == 0)
            {
                // Messages whose sender address equals the mailbox's own address
                // (case-insensitive) are dropped.
                valid = false;
                LogTool.Instance.WarnFormat("Message from the mailbox owner '{0}' is ignored.", message.From);
            }

            if (valid)
            {
                try
                {
                    // Subject takes precedence; the body is parsed only when the subject yields no
                    // session. A null result here means a new-item request, not an error.
                    session = GatewaySession.Parse(message.Subject);
                    if (session == null) session = GatewaySession.Parse(message.Body);
                }
                catch (ArgumentException ex)
                {
                    valid = false;
                    LogTool.Instance.WarnFormat("Failed to retrieve '{0}' session data: {1}", message.Subject, ex.Message);
                }
            }

            // Set only on the update path; the cast further down depends on the PrincipalType
            // check made here.
            User fromUser = null;
            // These checks apply only to replies that carry a session; new-item requests skip
            // them.
            if (valid && session != null)
            {
                if (Options.ValidateSender)
                {
                    // The authentication lookups below run under a thread session whose user id is
                    // -1.
                    CommonSessionInfo.SetThreadSession(new CommonSessionInfo(-1));
                    PrincipalAuthenticationDataSet ds = LoginValidator.Current.PrincipalsByEmail(message.From.Email);
                    // The sender's email must match at least one authentication record, or the
                    // message is dropped.
                    if (ds == null || ds.ABPrincipalAuthentication.Count == 0)
                    {
                        valid = false;
                        LogTool.Instance.WarnFormat("'{0}' isn't an SelraNia user.", message.From);
                    }
                    else
                    {
                        Principal principal = GlobalSettings.Logic.PrincipalLogic.PrincipalByEmail(message.From.Email, false);
                        // The sender's principal must be the same user recorded in the session.
                        // This stops a reply that carries another user's session data from acting
                        // on that user's item.
                        if (principal == null || principal.EntityID != session.UserId)
                        {
                            valid = false;
                            LogTool.Instance.WarnFormat("'{0}' doesn't match user #{1}.", message.From, session.UserId);
                        }
                    }
                }
                if (valid)
                {
                    // Even when sender validation is off, the session user must exist and be a
                    // plain user. Groups or other principal types are rejected here so the cast to
                    // User below cannot fail.
                    Principal user = PrincipalCache.GetPrincipal(session.UserId);
                    if (user == null)
                    {
                        valid = false;
                        LogTool.Instance.WarnFormat("User #{0} not found.", session.UserId);
                    }
                    else
                    if (user.PrincipalType != PrincipalTypeEnum.User)
                    {
                        valid = false;
                        LogTool.Instance.WarnFormat("User #{0} is of wrong type.", session.UserId);
                    }
                    else
                    {
                        valid = true;
                        fromUser = (User)user;
                    }
                }
            }

            // Dropped messages return without throwing, so the caller sees them as handled; only
            // the warnings record why.
            if (!valid) return;

            // The context is opened and the transaction begun before the try block.
            // RollbackTransaction checks InTransaction, so a failure in BeginTransaction does not
            // cause a second error.
            using (ConnectionContext context = ConnectionContext.Current)
            {
                DistributionEventTypeEnum eventType;
                StatusEnum previousStatus;
                // User ids passed along with the distribution event; only filled on the update
                // path.
                List<long> MessageFromUsers = new List<long>();
                context.Open();
                context.BeginTransaction("EmailGateway");
                try
                {
                    // A new item is created as the mailbox's default user with the
                    // application-administrator flag set. CreateItem later replaces the thread
                    // session with the resolved sender.
                    if (session == null)
                    {
                        CommonSessionInfo.SetThreadSession(new CommonSessionInfo(mailbox.DefaultUserId));
                        PrincipalInfo.IsApplicationAdministrator = true;
                        // CreateItem returns -1 for a document publish and 0 when no task was
                        // created. The itemID > 0 check below keeps both cases out of
                        // distribution.
                        itemID = CreateItem(mailbox, message);
                        eventType = DistributionEventTypeEnum.Created;
                        // New items have no earlier status, so the enum default is passed to
                        // distribution.
                        previousStatus = default(StatusEnum);
                    }
                    else
                    {
                        // Updates run as the session user, whose identity was checked above.
                        CommonSessionInfo.SetThreadSession(new CommonSessionInfo(session.UserId));
                        itemID = session.ItemId;
                        eventType = UpdateItem(mailbox, message, session, out previousStatus);
                        // Users of type AllocatedByExternalUsers are left out of this list; all
                        // other senders are added to the distribution entry.
                        if (fromUser.UserType != UserTypesEnum.AllocatedByExternalUsers)
                            MessageFromUsers.Add(session.UserId);                        
                    }

                    // Events are queued only for a real item and an action that produced an event.
                    // Every update action sets one; a create that returns -1 or 0 does not pass.
                    if (eventType != DistributionEventTypeEnum.None && itemID > 0)
                    {
                        ConnectionContext.GetDistributionCollection().Add(itemID, eventType, previousStatus, false, MessageFromUsers);
                        // Marking the item read is best-effort. A failure is logged and the
                        // transaction still commits.
                        try
                        {
                            // The user marked as having read the item is the mailbox default user
                            // for new items and the session user for updates.
                            DocCommands.SetIsReadItem(session == null ? mailbox.DefaultUserId : session.UserId, itemID);
                        }
                        catch (Exception isReadEx)
                        {
                            EmailGateway.Logic.Tools.LogTool.Instance.Error("setIsRead failed for item " + itemID, isReadEx);
                        }
                    }

                    // Commit comes after the distribution entry is added. An exception anywhere
                    // before it rolls back the created or changed item.
                    context.Commit();
                }
                catch (TaskException ex)
                {
                    // TaskExceptions keep their own message. Only a missing item id is filled in
                    // before the same exception is rethrown.
                    RollbackTransaction(context);
                    if (ex.ItemId == 0) ex.ItemId = itemID;
                    throw;
                }
                catch (Exception ex)
                {
                    RollbackTransaction(context);
                    // Any other failure is wrapped with the task name and the item id reached so
                    // far. The id is 0 when CreateItem itself threw.
                    throw new TaskException(String.Format("Task '{0}' failed to process item #{1}. See inner exception.", this.Name, itemID), ex, itemID);
                }
                finally
                {
                    // Runs after commit or rollback. Closing the context is the last step on every
                    // path.
                    context.Close();
                }
            }
        }

        /// <summary>
        /// Builds TaskDetails and custom field values from, in order: the parameter attachment,
        /// mailbox settings, template defaults, delegation maps and parsing rules. It then creates
        /// the task and copies template and email attachments onto it. Returns the new id, 0 if
        /// CreateTask returned null, or -1 when the parameters asked for a document publish
        /// instead.
        /// </summary>
        private Int64 CreateItem(IMailbox mailbox, EmailMessage message)
        {
            // Passed by ref to CreateTask and not read afterwards.
            HashSet<long> assignedUsers = null;
            long AttachmentTemplateID = -1;
            long senderID = -1;
            // Cleared by a bad due date or by any custom field value that cannot be applied. A
            // false value turns the task into a draft instead of failing it.
            bool input_params_valid = true;
            // The parameter attachment to strip from the email before copying attachments. It
            // stays on the message when the input is invalid, so the draft shows what was
            // received.
            EmailAttachment attachmentToDel = null;
            bool isTaskTypeFromAdditionalProps = false;
            TaskDetails details = new TaskDetails();
            //parameters taken from attachment of email
            Dictionary<long, string> attachTaskCustomFieldValues = new Dictionary<long, string>();//full parameters for task cusom fields (ex. {ID=str})
            Dictionary<string, string> attachTaskSystemFieldValues = new Dictionary<string, string>();//full paramters for task system fields (ex. {To=str})

            // Parameters are read only when the email has at least one attachment. This holds even
            // when the mailbox supplies ExternalParametersCSV, which GetAttachmentParameters uses
            // in preference to any attachment.
            if (message.Attachments.Count > 0)
                AttachmentTemplateID = GetAttachmentParameters(mailbox, message, out attachTaskCustomFieldValues, out attachTaskSystemFieldValues, out attachmentToDel, out isTaskTypeFromAdditionalProps);

            // A "link" key in the parameters sends the message down the publish path; nothing in
            // the rest of this method runs.
            if (isTaskTypeFromAdditionalProps)
            {
                HandleActionDocPublish(mailbox, message, attachTaskSystemFieldValues);
                return -1; //At this point the publish is done! don't get into anything else
            }
            else
            {
                // A positive templateid from the parameters wins; otherwise the mailbox default
                // type is used. For example, templateid=12 selects template 12, while a missing or
                // unparseable id selects DefaultTypeId.
                long templateID = AttachmentTemplateID > 0 ? AttachmentTemplateID : mailbox.DefaultTypeId;
                Template template = TemplateCache.GetTemplate(templateID);
                if (template == null)
                {
                    throw new TaskException(String.Format("Type #{0} doesn't exist.", templateID));
                }

                details.Subject = message.Subject;
                details.MailOptionsKeys = SendMailEnum.None;
                details.DescriptionHtml = message.Body;
                details.TemplateID = templateID;
                details.Priority = TranslateImportance(message.Importance);
                // New tasks are always filed in the in-memory dashboard folder.
                details.FolderID = (long)CommonEntity.InMemoryIDsEnum.DashboardID;
                details.DocParentIDs = new long[0];
                details.Reference = GuidHelper.CreateReference();
                // Duplicate detection uses the mailbox's subject flag and look-back window in
                // days.
                details.PerformDuplicationCheck = true;
                details.DuplicatesIncludeSubject = mailbox.DuplicatesIncludeSubject;
                details.DuplicatesSearchXDaysBefore = mailbox.DuplicatesSearchXDaysBefore;


                // Determine From user
                // ------------------------------------------------------------------
                if (mailbox.SenderFieldId < 0)
                {
                    // SenderFieldId values below zero mean the sender is matched to a principal by
                    // email. -1 makes the sender the From user, -2 adds them to To, and -3 adds
                    // them to Cc. Only the first matching principal is used.
                    long[] ids = ResolveEmailAddresses(new string[] { message.From.Email });
                    senderID = ids.Length > 0 ? ids[0] : -1;
                }

                // Example: with SenderFieldId -1 and a sender resolving to user 57, From starts as
                // 57. With any other setting, or an unknown sender, it starts as the mailbox
                // default user.
                var initialFromUserID = senderID > 0 && mailbox.SenderFieldId == -1 
                    ? senderID 
                    : mailbox.DefaultUserId;

                // A "from" parameter overrides the choice above with its first resolved user.
                // CollectUsers throws, after mailing the sender, if a named address is not found.
                if (attachTaskSystemFieldValues.ContainsKey(FROM))
                {
                    var attachmentFromUsers = CollectUsers(attachTaskSystemFieldValues[FROM], FROM, -1, mailbox, message);
                    if (attachmentFromUsers.Count > 0)
                    {
                        initialFromUserID = attachmentFromUsers[0];
                    }
                }

                // Later lookups, the delegation checks and CreateTask run under the initial From
                // user, not under the mailbox default user set by ProcessMessage.
                CommonSessionInfo.SetThreadSession(new CommonSessionInfo(initialFromUserID));

                // TemplateCreatedBy maps a user and a template to a different creator. For
                // example, a map {57: {12: 90}} with From 57 and template 12 makes user 90 the
                // task's From. With no entry the initial user is kept.
                var newFromUserId = (mailbox.TemplateCreatedBy != null &&
                                     mailbox.TemplateCreatedBy.ContainsKey(initialFromUserID) &&
                                     mailbox.TemplateCreatedBy[initialFromUserID].ContainsKey(templateID))
                    ? mailbox.TemplateCreatedBy[initialFromUserID][templateID]
                    : initialFromUserID;


                details.From = newFromUserId;

                // Task delegators replacement
                // ------------------------------------------------ 
                if (mailbox.TemplateCreatedByDelegate != null && mailbox.TemplateCreatedByDelegate.Count > 0)
                {
                    foreach (var TCB in mailbox.TemplateCreatedByDelegate)
                    {
                        LogTool.Instance.Debug("TemplateCreatedByDelegate is checking " + TCB.Key + " to find a match for " + initialFromUserID);

                        Principal checkedGroup = PrincipalCache.GetPrincipal(TCB.Key);

                        if (checkedGroup != null)
                        {
                            if (checkedGroup.IsGroup())
                            {
                                // Group members are listed directly from the dashboard model
                                // rather than from the principal cache.
                                List<Members> groupMembers = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.GetGroupMembers(TCB.Key, false);

                                LogTool.Instance.Debug("TemplateCreatedByDelegate delegate is group! members: " + string.Join(",", groupMembers.Select(g => g.ID)));

                                foreach (Members member in groupMembers)
                                {
                                    if (member.ID == initialFromUserID)
                                    {
                                        foreach (var templatesMap in TCB.Value)
                                        {
                                            // The shared template variable is reassigned here, so
                                            // the To, Cc, date and field steps below read the
                                            // replacement template's defaults and fields.
                                            template = TemplateCache.GetTemplate(templatesMap.Key);
                                            LogTool.Instance.Debug("TemplateCreatedByDelegate found match! " + member.ID + ", template: " + (template != null ? template.EntityID : -1));

                                            if (template == null)
                                            {
                                                throw new TaskException(String.Format("Type #{0} doesn't exist.", templatesMap.Key));
                                            }

                                            details.TemplateID = templatesMap.Key;
                                            details.From = templatesMap.Value;

                                            // Jumps out of all three loops at once after the first
                                            // template pair of the matching key. Any further pairs
                                            // under that key are never used.
                                            goto FoundMatch;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Not a group - do a direct check of delegates
                                foreach (Principal singleDelegate in checkedGroup.Delegates)
                                {
                                    LogTool.Instance.Debug("TemplateCreatedByDelegate delegate is not a group! " + singleDelegate.EntityID);

                                    if (singleDelegate.EntityID == initialFromUserID)
                                    {
                                        foreach (var templatesMap in TCB.Value)
                                        {
                                            template = TemplateCache.GetTemplate(templatesMap.Key);
                                            LogTool.Instance.Debug("TemplateCreatedByDelegate found match! " + singleDelegate.EntityID + ", template: " + (template != null ? template.EntityID : -1));

                                            if (template == null)
                                            {
                                                throw new TaskException(String.Format("Type #{0} doesn't exist.", templatesMap.Key));
                                            }

                                            details.TemplateID = templatesMap.Key;
                                            details.From = templatesMap.Value;

                                            goto FoundMatch;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            FoundMatch:

                if (initialFromUserID <= Group.AllGroupID || PrincipalCache.GetPrincipal(initialFromUserID) == null)
                {
                    throw new TaskException(String.Format("User #{0} is invalid.", initialFromUserID));
                }


                // Determine To
                // ------------------------------------------------------------------
                List<long> templateUsers = new List<long>();//use template default setting
                // A template default applies to To only when its custom field, field and lookup
                // ids are all -1 and its name is "to". Its value is a comma-separated id list. A
                // non-numeric entry makes long.Parse throw, which ProcessMessage wraps and rolls
                // back.
                if (template.FieldsDefaults != null && template.FieldsDefaults.Count > 0)
                {
                    foreach (var defSetting in template.FieldsDefaults)
                    {
                        if (defSetting.CustomFieldID == -1 && defSetting.FieldID == -1 && defSetting.LookupID == -1 && defSetting.Name == TO)
                        {
                            string userIDsStr = defSetting.Value;
                            // An empty value ends the search with no template users; the break
                            // also stops any later matching entry from being used.
                            if (string.IsNullOrEmpty(userIDsStr)) break; //not set
                            templateUsers.AddRange(userIDsStr.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(x => long.Parse(x)).ToList());
                            break;
                        }
                    }
                }

                // Mailbox recipients, when configured, replace the template's To defaults
                // entirely. Either way, users from the "to" parameter are appended only if not
                // already listed.
                var to = mailbox.RecipientsIds.Count > 0
                         ? new List<long>(mailbox.RecipientsIds)
                         : (templateUsers != null ? templateUsers : new List<long>());

                if (attachTaskSystemFieldValues.ContainsKey(TO))
                {
                    var attachToUsers = CollectUsers(attachTaskSystemFieldValues[TO], TO, -1, mailbox, message);
                    foreach (var toUserID in attachToUsers)
                    {
                        if (!to.Contains(toUserID))
                        {
                            to.Add(toUserID);
                        }
                    }
                }

                // The final To list adds message recipients whose mailbox right is View, plus the
                // sender when SenderFieldId is -2. MergeTargetUsers also removes the mailbox's own
                // accounts.
                details.ToRecipients = MergeTargetUsers(
                    mailbox,
                    to.ToArray(),
                    senderID > 0 && mailbox.SenderFieldId == -2 ? senderID : -1,
                    CollectMessageUsers(mailbox, message, DocRightsEnum.View));

                // A task with no To recipient cannot be created. This check also ensures
                // ToRecipients[0] exists for the work-date lookup below.
                if (details.ToRecipients.Count() == 0)
                {
                    throw new TaskException(String.Format("Type '{0}' doesn't contain recipients.", template.Name));
                }

                // Determine Cc
                // ------------------------------------------------------------------
                List<long> templateCCUsers = new List<long>();//use template default setting
                // Same template-default lookup as for To, keyed by the name "cc".
                if (template.FieldsDefaults != null && template.FieldsDefaults.Count > 0)
                {
                    foreach (var defSetting in template.FieldsDefaults)
                    {
                        if (defSetting.CustomFieldID == -1 && defSetting.FieldID == -1 && defSetting.LookupID == -1 && defSetting.Name == CC)
                        {
                            string userIDsStr = defSetting.Value;
                            if (string.IsNullOrEmpty(userIDsStr)) break; //not set
                            templateCCUsers.AddRange(userIDsStr.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(x => long.Parse(x)).ToList());
                            break;
                        }
                    }
                }


                // Unlike To, Cc has no mailbox-level list. Template defaults are the starting
                // point, and "cc" parameter users are added without duplicates.
                List<long> cc = templateCCUsers != null ? templateCCUsers : new List<long>();
                if (attachTaskSystemFieldValues.ContainsKey(CC))
                {
                    var attachCCUsers = CollectUsers(attachTaskSystemFieldValues[CC], CC, -1, mailbox, message);
                    foreach (var ccUserID in attachCCUsers)
                    {
                        if (!cc.Contains(ccUserID))
                        {
                            cc.Add(ccUserID);
                        }
                    }
                }
                // Recipients with the CopyTo right and the sender (when SenderFieldId is -3) are
                // merged into Cc.
                details.CcRecipients = MergeTargetUsers(
                    mailbox,
                    cc.ToArray(),
                    senderID > 0 && mailbox.SenderFieldId == -3 ? senderID : -1,
                    CollectMessageUsers(mailbox, message, DocRightsEnum.CopyTo));



                // Determine dates
                // ------------------------------------------------------------------
                details.DateStart = DateTime.Now;
                // For templates that use date and time, the start moves to the next work date of
                // the first To recipient.
                if (DashboardModal.Modal.UseDateTime(details.TemplateID, null))
                {
                    details.DateStart = SelraNia.Server.Logic.TaskLogic.GetNewWorkDateForPrincipal(details.DateStart, details.ToRecipients[0]);
                }
                // A due date given in the parameters takes precedence over any template Duration
                // default.
                if (attachTaskSystemFieldValues.ContainsKey(DUE_DATE))
                {
                    DateTime DueDate;
                    // Only the exact name "en-US" is used as given; every other mailbox culture
                    // parses as he-IL.
                    string culture = mailbox.Culture == "en-US" ? mailbox.Culture : "he-IL";
                    // A failed parse leaves DueDate at DateTime.MinValue, which the next test
                    // treats the same as a date not after the start.
                    DateTime.TryParse(attachTaskSystemFieldValues[DUE_DATE], CultureInfo.CreateSpecificCulture(culture), DateTimeStyles.None, out DueDate);
                    // Unparsed dates and dates not after the start are replaced by the start. The
                    // input still counts as valid only when it is the start's own calendar day at
                    // midnight, the usual form of a plain "today". Anything else, such as
                    // yesterday or text that will not parse, makes the task a draft.
                    if (DueDate == DateTime.MinValue || DateTime.Compare(DueDate, details.DateStart) <= 0)
                    {
                        if (DueDate.Date != details.DateStart.Date || DueDate.TimeOfDay != new TimeSpan(0, 0, 0))
                            input_params_valid = false;

                        details.DatePlannedComplete = details.DateStart;
                    }
                    else
                    {
                        // A date given without a time is moved to the current hour and minute of
                        // processing. For example, midnight becomes 14:30 when the email is
                        // handled at 14:30.
                        if (DueDate.Hour == 0 && DueDate.Minute == 0) //entered as date without hours and minutes
                        {
                            DueDate = DueDate.AddHours(DateTime.Now.Hour);
                            DueDate = DueDate.AddMinutes(DateTime.Now.Minute);
                        }
                        details.DatePlannedComplete = DueDate;
                    }
                }
                else if (template.FieldsDefaults != null && template.FieldsDefaults.Count > 0)
                {
                    // The template Duration default is a whole number of hours added to the start.
                    // For example, "48" gives a planned completion two days after the start; a
                    // non-numeric value leaves it unset.
                    foreach (var defSetting in template.FieldsDefaults)
                    {
                        if (defSetting.CustomFieldID == -1 && defSetting.FieldID == -1 && defSetting.LookupID == -1 && defSetting.Name == "Duration")
                        {
                            int Duration;
                            if (!int.TryParse(defSetting.Value, out Duration)) break; //not set

                            DateTime DueDate = details.DateStart;
                            details.DatePlannedComplete = DueDate.AddHours(Duration);

                            break;
                        }
                    }
                }

                // Determine Subject and Description
                // ------------------------------------------------------------------

                // Ignore the email if the subject contians any of the words defined
                if (mailbox.SubjectIgnore != null && mailbox.SubjectIgnore != string.Empty)
                {
                    // SubjectIgnore is a comma-separated word list matched case-sensitively
                    // against the trimmed subject. A match throws a plain Exception, which
                    // ProcessMessage wraps as a TaskException and rolls back.
                    foreach (string subjectIgnore in mailbox.SubjectIgnore.Split(','))
                    {
                        if (subjectIgnore.Trim() != string.Empty && message.Subject.Trim().Contains(subjectIgnore.Trim())) // Subject contains any of the words -> throw exception
                        {
                            throw new Exception("Message contains subject with words defined to be ignored");
                        }
                    }
                }

                // One configured customer name gets a subject built from markers in the email
                // subject instead of the usual subject format.
                if (mailbox.CustomerName == "Contoso")
                {
                    string trimmedSubject = message.Subject.Trim();
                    // The subject is cut to start at the DNIS marker when present, so text before
                    // it is ignored.
                    int index = trimmedSubject.IndexOf("[DNIS=");
                    if (index != -1)
                    {
                        trimmedSubject = trimmedSubject.Substring(index);
                    }
                    string area = string.Empty;
                    string segment = string.Empty;
                    string number = string.Empty;

                    string start = "[DNIS=";

                    // TrimStart removes any leading run of characters from the set in the marker,
                    // not the marker as a unit. Digits are not in that set, so a value such as
                    // "[DNIS=12307]" still yields "12307".
                    trimmedSubject = trimmedSubject.TrimStart(start.ToCharArray());
                    trimmedSubject = trimmedSubject.TrimEnd(']');

                    // The first three characters become the area and the next two the segment
                    // code. Codes 06, 07 and 08 map to fixed localized labels; other codes are
                    // kept as they are.
                    if (index != -1 && trimmedSubject.Length >= 5)
                    {
                        area = trimmedSubject.Substring(0, 3);
                        segment = trimmedSubject.Substring(3, 2);
                        segment = segment == "06" ? "פרטית" : segment == "07" ? "עסקית" : segment == "08" ? "כללית" : segment;
                    }
                        

                    // Text after the "[ANI=" marker becomes the number. Example:
                    // "[DNIS=12307][ANI=555]" trims to "12307][ANI=555"; the marker sits at index
                    // 6, so the number starts at index 11 and is "555".
                    int numberEnds = trimmedSubject.IndexOf("[ANI=");
                    if (numberEnds != -1)
                    {
                        numberEnds += 5;
                        number = trimmedSubject.Substring(numberEnds, trimmedSubject.Length - numberEnds);
                    }
                    // The resource format receives the area, segment label and number as its three
                    // arguments; an empty part is passed as an empty string.
                    details.Subject = string.Format(Properties.Resources.ResourceManager.GetString("MercantilSubjectFormat"), area, segment, number);
                }
                else
                {
                    // The "subject" parameter, when present, replaces the mailbox subject format;
                    // the email subject and sender are passed in as values for it.
                    details.Subject = FormatSubject(
                        attachTaskSystemFieldValues.ContainsKey(SUBJECT) ? attachTaskSystemFieldValues[SUBJECT] : mailbox.SubjectFormat,
                        details.Subject,
                        message.From.ToString());
                }
                
                // The description follows the same rule: the "description" parameter replaces the
                // mailbox format, and it is filled from the email body and sender.
                details.DescriptionHtml = FormatDescription(
                    attachTaskSystemFieldValues.ContainsKey(DESCRIPTION) ? attachTaskSystemFieldValues[DESCRIPTION] : mailbox.DescriptionFormat,
                    details.DescriptionHtml,
                    message.From.ToString());
                // A plain-text copy of the finished HTML description is stored alongside it.
                details.DescriptionText = HtmlToText(details.DescriptionHtml);


                // Template type defaults are applied to details after the explicit values above
                // are set.
                TypeDefaults<TaskDetails> defaults = new TypeDefaults<TaskDetails>(template, DocTypeEnum.Task);
                defaults.ApplyDefaults(ref details);


                List<CustomFieldStruct> cfss = new List<CustomFieldStruct>(template.Fields.Count);
                // Field Setters
                // ------------------------------------------------------------------
                Dictionary<long, CustomFieldStruct> fieldsDic = new Dictionary<long, CustomFieldStruct>();
                // Only enabled fields with Regular or Optional usage, on which the current thread
                // user has some right, get a value; all others are left out of the task.
                foreach (TemplateField tf in template.Fields)
                {
                    if (!tf.Enabled) continue;

                    if (tf.Usage != FieldUsageEnum.Regular && tf.Usage != FieldUsageEnum.Optional)
                    {
                        continue;
                    }

                    Field field = FieldCache.GetField(tf.FieldID);
                    if (!field.HasAnyRight)
                    {
                        continue;
                    }

                    CustomFieldStruct cfs = new CustomFieldStruct();
                    cfs.FieldID = tf.FieldID;
                    // A positive SenderFieldId names a text field that receives the sender's
                    // address. Otherwise a parameter value keyed by the field id is used, and
                    // failing that the field's configured default.
                    if (tf.FieldID == mailbox.SenderFieldId && field.DataType == FieldDataTypeEnum.Text)
                    {
                        cfs.StringValue = message.From.Email;
                    }
                    else
                    if (attachTaskCustomFieldValues.ContainsKey(tf.FieldID))
                    {
                        string valueStr = attachTaskCustomFieldValues[tf.FieldID];
                        // SetCustomFieldValue runs first, so it always sets the field. The &&
                        // keeps the flag false once any earlier field has failed.
                        input_params_valid = SetCustomFieldValue(field, valueStr, mailbox, message, ref cfs) && input_params_valid;
                    }
                    else
                    {
                        SetCustomFieldValueDefault(field, ref cfs);
                    }
                    cfss.Add(cfs);
                    // Indexes the same values by field id for the parsing step. A template listing
                    // one field twice would make Add throw.
                    fieldsDic.Add(tf.FieldID, cfs);
                }

                //set fields according to parse for fields configuration 
                if (mailbox.ParseForFields != null && mailbox.ParseForFields.Count > 0) 
                {
                    // Parsing rules apply only to fields that passed the filter above. Subject and
                    // body are trimmed once for all rules.
                    var subject = message.Subject.Trim();
                    var body = message.Body.Trim();
                    Log.GetLog().Debug("Parsing field from ParseForFields, mailbox.ParseForFields.Count = " + mailbox.ParseForFields.Count);
                    foreach (var parseForField in mailbox.ParseForFields)
                    {
                        Log.GetLog().Debug("Parsing field: " + parseForField.FieldID);
                        if (fieldsDic.ContainsKey(parseForField.FieldID))
                        {
                            Log.GetLog().Debug("fieldsDic contains " + parseForField.FieldID);
                            Log.GetLog().Debug("Mail section to parse: " + parseForField.MailSection.ToUpper());
                            // A MailSection of BODY in any case selects the body; every other
                            // value parses the subject.
                            string strToParse = (parseForField.MailSection.ToUpper() == MAIL_SECTION_BODY) ? body : subject;
                            Log.GetLog().Debug("Full text to parse: " + strToParse);
                            Field f = FieldCache.GetField(parseForField.FieldID);
                            // Field contains String or Number
                            if (f.DataType == FieldDataTypeEnum.Text || f.DataType == FieldDataTypeEnum.Numeric)
                            {
                                CustomFieldStruct cfs = fieldsDic[parseForField.FieldID];                                
                                // Null means the start marker was not found, and the field keeps
                                // the value set above.
                                string valueStr = GetParseForFieldValue(strToParse, parseForField);
                                if (valueStr == null) continue; // the field keeps its value
                                
                                // HTML tags are stripped so body markup does not end up in the
                                // field value.
                                valueStr = HtmlHelper.HtmlStripTags(valueStr, false);
                                Log.GetLog().Debug("value after strip html: " + valueStr);
                                if (f.DataType == FieldDataTypeEnum.Numeric)
                                {
                                    long val = 0;  
                                    // Numeric fields accept whole numbers only. A value such as
                                    // "12.5" fails, is logged and leaves the field as it was.
                                    if (long.TryParse(valueStr, out val))
                                    {
                                        cfs.FloatValue = val;                                      
                                    }
                                    else
                                    {
                                        LogTool.Instance.Error("FieldID: " + parseForField.FieldID + " is a number and value: '" + valueStr + "' is not");
                                    }
                                }
                                else
                                {
                                    cfs.StringValue = valueStr;
                                }
                            }
                            else // Field doesn't contain a string or a number
                            {
                                LogTool.Instance.Error("FieldID: " + parseForField.FieldID + " Is not Text");
                            }
                        }

                    }
                }

                // Create Task
                // ------------------------------------------------------------------
                if (input_params_valid && attachmentToDel != null)
                {
                    // With valid input, the parameter attachment is removed from the email so it
                    // is not copied to the task.
                    message.Attachments.Remove(attachmentToDel);
                }
                else
                if (!input_params_valid)
                {
                    // With invalid input the task is saved as a draft, flagged at the top of its
                    // description for the user to fix.
                    details.SaveAsDraft = true;
                    details.DescriptionHtml = "Invalid input parameters, check file attached!!!  \n" + details.DescriptionHtml;

                }

                if (!details.SaveAsDraft)
                {
                    try
                    {
                        // Numerator bookmarks are replaced only for non-draft tasks. A failure
                        // here is logged and the task is still created.
                        ItemDetailsNumeratorHelper.Instance.ReplaceDocNumeratorBookmarks(ref details, ref cfss, AttachmentTemplateID);

                    }
                    catch (Exception ex)
                    {
                        LogTool.Instance.Error(String.Format("Error in Replacing Numerator bookmarks for Doc {0}", details.Subject), ex);
                    }
                }
                if (mailbox.DelayInSeconds > 0)
                {
                    // The delay blocks this thread while the transaction is open.
                    Thread.Sleep(mailbox.DelayInSeconds * 1000);

                }

                // An empty field list is passed as null. The details and the values of enabled
                // fields go in as built above.
                var newTaskDoc = GlobalSettings.Logic.TaskLogic.CreateTask(details, cfss.Count == 0 ? null : cfss.ToArray(), true, ref assignedUsers, false);
                long resTaskID = 0;
                if (newTaskDoc != null)
                {
                    resTaskID = newTaskDoc.EntityID;

                    //insert all pre setted template attachments
                    List<string> whiteListArr = ConfigTool.ReadSettings("AttachmentsWhiteList", "").Replace(" ", "").ToLower().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();

                    // Template attachments of type File are copied with their stored data, and
                    // Link attachments without data. Any other type is skipped, with the same
                    // white-list message in the log.
                    if (template.Attachments != null)
                    {
                        foreach (Attachment attach in template.Attachments)
                        {
                            byte[] attachData = null;
                            if (attach.AttachType == AttachmentTypeEnum.File)
                            {
                                attachData = GlobalSettings.Logic.DocLogic.GetAttachmentData(attach.EntityID);
                            }
                            if ((attach.AttachType == AttachmentTypeEnum.File || attach.AttachType == AttachmentTypeEnum.Link) && this.isLegalAttachment(attach.Name, whiteListArr))
                            {
                                GlobalSettings.Logic.DocLogic.AddAttachment(resTaskID, attach.Name, attach.AttachType, String.Empty, attachData);
                                continue;
                            }
                            LogTool.Instance.ErrorFormat("The Attachment {0} was not added to the item because it is not in the white list.", attach.Name);
                        }
                    }

                    //insert the email attachments
                    foreach (EmailAttachment emailAttachment in message.Attachments)
                    {
                        // Email attachments are copied only if their extension is allowed and they
                        // carry data. Empty ones are logged and skipped.
                        if (this.isLegalAttachment(emailAttachment.Name, whiteListArr))
                        {
                            if (emailAttachment.Data != null && emailAttachment.Data.Length > 0)
                            {
                                GlobalSettings.Logic.DocLogic.AddAttachment(resTaskID, emailAttachment.Name, AttachmentTypeEnum.File, String.Empty, emailAttachment.Data, null, true);
                            }
                            else
                            {
                                LogTool.Instance.ErrorFormat("The Attachment {0} was not added to the item because it has no data.", emailAttachment.Name);

                            }
                            continue;
                        }
                        LogTool.Instance.ErrorFormat("The Attachment {0} was not added to the item because it is not in the white list.", emailAttachment.Name);
                    }

                    //insert link to document created on doc publish API
                    if (attachTaskSystemFieldValues.ContainsKey(TASK_LINK))
                    {
                        // The link name itself is checked against the white list by its text after
                        // the last dot.
                        if (this.isLegalAttachment(attachTaskSystemFieldValues[TASK_LINK], whiteListArr))
                        {
                            GlobalSettings.Logic.DocLogic.AddAttachment(resTaskID, attachTaskSystemFieldValues[TASK_LINK], AttachmentTypeEnum.Link, String.Empty, null, null, true);
                        }
                        else
                        {
                            LogTool.Instance.ErrorFormat("The Attachment {0} was not added to the item because it is not in the white list.", attachTaskSystemFieldValues[TASK_LINK]);
                        }
                    }
                              
                }

                // Zero here means CreateTask returned no document.
                return resTaskID;
            }
        }
        
        /// <summary>
        /// Scales an image to fit inside w by h while keeping its aspect ratio. With keepSize it
        /// centres the result on a transparent w by h canvas. Example: a 400x200 image into 100x100
        /// gives ratios 0.25 and 0.5. The smaller, 0.25, yields 100x50, drawn at (0, 25) when
        /// keepSize is set.
        /// </summary>
        public Bitmap Resize(Image originalImage, int w, int h,bool keepSize)
        {
            int originalWidth = originalImage.Width;
            int originalHeight = originalImage.Height;
            LogTool.Instance.DebugFormat("Helper.Resize: originalWidth: {0} ; originalHeight: {1})", originalWidth, originalHeight);
            // Figure out the ratio
            double ratioX = (double)w / originalWidth;
            double ratioY = (double)h / originalHeight;
            // use whichever multiplier is smaller
            double ratio = ratioX < ratioY ? ratioX : ratioY;

            // now we can get the new height and width
            int newHeight = Convert.ToInt32(originalHeight * ratio);
            int newWidth = Convert.ToInt32(originalWidth * ratio);

            // Rounding can give 0 for a very thin image, and a zero side would make the Bitmap
            // invalid. For example, 1000x1 into 100x100 gives height 0.1, which rounds to 0 and is
            // replaced by the original 1.
            if (newHeight == 0)
                newHeight = originalHeight;
            if (newWidth == 0)
                newWidth = originalWidth;
            LogTool.Instance.DebugFormat("Helper.Resize: newWidth: {0} ; newHeight: {1})", newWidth, newHeight);
            // create a new Bitmap the size of the new image
            Bitmap newImage = keepSize ? new Bitmap(w, h) : new Bitmap(newWidth,newHeight);
            // Now, using the graphics object, draw the resized
            // image into the bitmap
            using (Graphics graphicsHandle = Graphics.FromImage(newImage))
            {
                // Set the resize quality modes to high quality
                graphicsHandle.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                // Fill the background--if the new dimensions are smaller than the
                // old ones, etc.
                graphicsHandle.Clear(Color.Transparent);
                if (keepSize)
                {
                    // Integer division centres the image; an odd leftover pixel goes to the right
                    // or bottom margin.
                    graphicsHandle.DrawImage(originalImage, (w - newWidth) / 2, (h - newHeight) / 2, newWidth, newHeight);
                }
                else
                {
                    graphicsHandle.DrawImage(originalImage, 0, 0, newWidth, newHeight);
                }
            }
            // return the image
            return newImage;
        }


        /// <summary>
        /// An entry of "*" allows every name. Otherwise the text after the last dot, lower-cased,
        /// must appear in the list, so "report.PDF" matches "pdf". A name with no dot is compared
        /// whole. An empty name, or one made only of dots, is rejected.
        /// </summary>
        private bool isLegalAttachment(string attachmentName, List<string> whiteList)
        {
            bool isLegal = false;
            if (whiteList.Contains("*"))
            {
                isLegal = true;
            }
            else
            {
                List<string> attachmentNameArr = attachmentName.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (attachmentNameArr != null && attachmentNameArr.Count > 0)
                {
                    string ext = attachmentNameArr[attachmentNameArr.Count - 1];
                    if (whiteList.Contains(ext.ToLower()))
                    {
                        isLegal = true;
                    }
                }
            }
            return isLegal;
        }

        /// <summary>
        /// Returns the text after parseForField.Start and before the next End, or to the end of the
        /// string when End is empty or not found. The result is then optionally cut to SubStart and
        /// SubLength. Example: Start "Order:" and End ";" on "Order:123;x" give start index 6, end
        /// index 9 and "123".
        /// </summary>
        public string GetParseForFieldValue(string str, ParseForField parseForField)
        {
            Log.GetLog().Debug("Entering GetParseForFieldValue, str: " + str + ", parseForField: " + parseForField.FieldID);
            int startIndex = str.IndexOf(parseForField.Start);
            if (startIndex == -1)
            {
                // The text holds no start: there is nothing to parse
                return null;
            }
            // The search for End begins after the start marker, so an End that also appears before
            // Start is not matched.
            startIndex += parseForField.Start.Length;
            Log.GetLog().Debug("Start index = " + startIndex);
            int endIndex = -1;
            if (!string.IsNullOrEmpty(parseForField.End))
            {
                endIndex = str.IndexOf(parseForField.End, startIndex);
            }
            Log.GetLog().Debug("End index = " + endIndex);
            string parseVal = String.Empty;
            if (endIndex > -1)
            {
                parseVal = str.Substring(startIndex, endIndex - startIndex);
            }
            else // endIndex = -1
            {
                parseVal = str.Substring(startIndex);
            }
            Log.GetLog().Debug("Parsed value = " + parseVal);
            // A substring is taken when SubStart is non-zero or SubLength is positive. SubStart 2
            // with SubLength 0 gives an empty string. Bounds past the parsed value make Substring
            // throw, which fails the whole item.
            if (parseForField.SubStart != 0 || parseForField.SubLength > 0)
            {
                parseVal = parseVal.Substring(parseForField.SubStart, parseForField.SubLength);
                Log.GetLog().Debug("Parsed sub value = " + parseVal);
            }

            Log.GetLog().Debug("Exiting GetParseForFieldValue");
            return parseVal;
        }

        /// <summary>
        /// Reads task parameters either from the mailbox's ExternalParametersCSV or from the first
        /// email attachment named like mailbox.AttachmentName (case-insensitive). Returns the
        /// template id found, which is -1 when none was given.
        /// </summary>
        private long GetAttachmentParameters(IMailbox mailbox, EmailMessage message, out Dictionary<long, string> TaskCustomFieldValues, out Dictionary<string, string> SystemFieldValues, out EmailAttachment attachmentToDel, out bool isActionDocTask)
        {
            long attachmentTemplateID = -1;
            isActionDocTask = false;
            TaskCustomFieldValues = new Dictionary<long, string>();
            SystemFieldValues = new Dictionary<string, string>();
            attachmentToDel = null;
            bool deleteAttachment;

            if (!string.IsNullOrEmpty(mailbox.ExternalParametersCSV))
            {
                // Mailbox-level parameters win. No attachment is then read or marked for removal.
                collectDataFromCSV(mailbox.ExternalParametersCSV, ref TaskCustomFieldValues, ref SystemFieldValues, ref attachmentToDel, ref isActionDocTask, ref attachmentTemplateID, out deleteAttachment);
            }
            else
            {
                foreach (EmailAttachment attachment in message.Attachments)
                {
                    LogTool.Instance.Debug(string.Format("Collecting attachmnet parameters - checked attachment is {0}", attachment.Name.ToLower()));
                    // Only the first attachment with the configured name is read; its bytes are
                    // decoded as UTF-8 text.
                    if (attachment.Name.ToLower() == mailbox.AttachmentName.ToLower())
                    {
                        string taskParams = System.Text.Encoding.UTF8.GetString(attachment.Data);
                        collectDataFromCSV(taskParams, ref TaskCustomFieldValues, ref SystemFieldValues, ref attachmentToDel, ref isActionDocTask, ref attachmentTemplateID, out deleteAttachment);
                        // The attachment is marked for removal only when it carried a positive
                        // template id or a link key. Otherwise it stays and is copied to the task
                        // like any other attachment.
                        if (!deleteAttachment)
                            break;

                        attachmentToDel = attachment;
                        break;
                    }
                }
            }

            LogTool.Instance.Debug(string.Format("Collecting attachmnet parameters finished! typeID: {0}, system fields: {1} custom fields: {2}, is action doc task: {3}", attachmentTemplateID, SystemFieldValues.Count, TaskCustomFieldValues.Count, isActionDocTask.ToString()));

            return attachmentTemplateID;
        }

        void collectDataFromCSV(string csv, ref Dictionary<long, string> TaskCustomFieldValues, ref Dictionary<string, string> SystemFieldValues, ref EmailAttachment attachmentToDel, ref bool isActionDocTask, ref long typeID, out bool deleteAttachment)
        {
            string[] taskDetailsParams = csv.Split(';');
            deleteAttachment = false;
            foreach (string taskParam in taskDetailsParams)
            {
                // Entries without '=' are skipped. Only the first '=' splits, so values may
                // themselves contain '='.
                int index = taskParam.IndexOf('=');
                if (index >= 0)
                {
                    string key = taskParam.Substring(0, index).Trim();
                    string val = taskParam.Substring(index + 1, taskParam.Length - index - 1).Trim();
                    long fieldID;
                    if (key.ToLower() == TEMPLATE_ID)
                    {
                        // TryParse writes 0 on failure, so an unparseable templateid replaces an
                        // earlier -1 with 0. Callers treat both as "no template".
                        long.TryParse(val, out typeID);
                        if (typeID > 0)
                            deleteAttachment = true;
                    }
                    else if (long.TryParse(key, out fieldID) && !TaskCustomFieldValues.ContainsKey(fieldID))
                    {
                        TaskCustomFieldValues.Add(fieldID, val);
                    }
                    else
                    {
                        if (key.ToLower() == DOC_LINK)
                        {
                            // A "link" key turns the whole message into a document publish and
                            // marks the parameter attachment for removal.
                            isActionDocTask = true;
                            deleteAttachment = true;
                        }
                        // Add throws on a repeated system key, for example two "to" entries. The
                        // error reaches ProcessMessage as a failed item.
                        SystemFieldValues.Add(key.ToLower(), val);
                    }
                }
            }
        }

        /// <summary>
        /// Publishes an existing document from a Word attachment. It loads the document data, finds
        /// the matching stored document, and applies the from, to, cc, subject and date parameters.
        /// Child documents are reset to the original From user, and the document is then published
        /// without emails. Any failure is logged, mailed to the document's original From user when
        /// known, and rethrown as a TaskException.
        /// </summary>
        void HandleActionDocPublish(IMailbox mailbox, EmailMessage message, Dictionary<string, string> SystemFieldValues)
        {
            // When the NoDescription setting is on, the published document's HTML and text
            // descriptions are emptied.
            bool NoDescription = ConfigTool.ReadSettings("NoDescription", false);
            long originalFromUserID = -1;
            EmailAttachment ActionDocAttachment = null;
            try
            {
                ActionDocAttachment = GetActionDocAttachment(message);
                if (ActionDocAttachment == null)
                {
                    throw new TaskException(string.Format("Could not find documet attached to email message {0}", message.Subject));
                }
                DocumentData docData = GlobalSettings.Logic.MeetingLogic.GetAsposeDocFromFile(ActionDocAttachment.Data);
                CDocDataSet docSet = docData.GetMainItem().Datasource;
                if (NoDescription)
                {
                    docSet.PrimaryDoc.DescriptionHTML = "";
                    docSet.PrimaryDoc.DescriptionText = "";
                }
                // The DocID inside the attached file must match a document already stored, or the
                // publish fails.
                Doc curDoc = DocCache.GetDoc(docData.GetMainItem().Datasource.PrimaryDoc.DocID, true);
                if (curDoc == null)
                    throw new TaskException(string.Format("The specified document does not exist in the system, document name: {0}", ActionDocAttachment.Name));

                // Recorded before any change so the error path knows whom to alert. It is also the
                // user that the child updates and the publish run as.
                long toUpdateFromUserId = originalFromUserID = curDoc.From;
                // The thread session becomes the document's From user, with the cached assembly
                // version.
                setSessionUser(originalFromUserID);

                if (SystemFieldValues.ContainsKey(FROM))
                {
                    var attachmentFromUsers = CollectUsers(SystemFieldValues[FROM], FROM, docSet.PrimaryDoc.DocID, mailbox, message);
                    if (attachmentFromUsers.Count > 0)
                    {
                        // The same TemplateCreatedBy mapping as in CreateItem, keyed by the first
                        // "from" user and the document's template id.
                        var newFromUserId = (mailbox.TemplateCreatedBy != null &&
                            mailbox.TemplateCreatedBy.ContainsKey(attachmentFromUsers[0]) &&
                            mailbox.TemplateCreatedBy[attachmentFromUsers[0]].ContainsKey(docSet.PrimaryDoc.CustomTemplateID))
                                ? mailbox.TemplateCreatedBy[attachmentFromUsers[0]][docSet.PrimaryDoc.CustomTemplateID]
                                : attachmentFromUsers[0];
                        CDocHelper.SetFromUser(docSet, newFromUserId);
                    }
                }

                if (SystemFieldValues.ContainsKey(TO))
                {
                    var attachmentToUsers = CollectUsers(SystemFieldValues[TO], TO, docSet.PrimaryDoc.DocID, mailbox, message);
                    foreach (var userID in attachmentToUsers)
                    {
                        CDocHelper.SetAsToUser(docSet, userID);
                    }
                }

                if (SystemFieldValues.ContainsKey(CC))
                {
                    var attachmentCCUsers = CollectUsers(SystemFieldValues[CC], CC, docSet.PrimaryDoc.DocID, mailbox, message);
                    foreach (var userID in attachmentCCUsers)
                    {
                        CDocHelper.SetAsCcUser(docSet, userID);
                    }
                }

                if (SystemFieldValues.ContainsKey(SUBJECT))
                {
                    docSet.PrimaryDoc.Subject = SystemFieldValues[SUBJECT];
                }

                string newAttachmentName = String.Empty;
                bool newAttachImage = true;
                // The link value becomes a non-image attachment only when the mailbox enables
                // AtachLinkDocOnPublish. Otherwise the existing document's image or document-link
                // attachments are scanned, and the last one listed supplies the name and kind.
                if (SystemFieldValues.ContainsKey(DOC_LINK) && mailbox.AtachLinkDocOnPublish)
                {
                    newAttachImage = false;
                    newAttachmentName = SystemFieldValues[DOC_LINK];
                }
                else
                if (curDoc.AttachmentCount > 0)
                {
                    foreach (Attachment Curattach in curDoc.Attachments)
                    {
                        if (Curattach.AttachType == AttachmentTypeEnum.Image || Curattach.AttachType == AttachmentTypeEnum.DocLink)
                        {
                            newAttachImage = Curattach.AttachType == AttachmentTypeEnum.Image;
                            newAttachmentName = Curattach.Name;
                        }
                    }
                }

                // A missing attachment name is logged, and publishing goes ahead without one.
                if(newAttachmentName == string.Empty)
                    LogTool.Instance.Error("HandleActionDocPublish - couldent get attachment name!!! " + mailbox.AtachLinkDocOnPublish.ToString());

                if (SystemFieldValues.ContainsKey(DOC_DATE))
                {
                    // The meeting date field id comes from server settings with a default of 0. If
                    // the document has no such field, the date parameter is ignored.
                    long meetingDateID = GlobalSettings.ServerSettings["SelraNia.Logic.Meeting"].AsLong("MeetingDateFieldID", 0);
                    CDocDataSet.CustomFieldsRow meetingField = null;
                    foreach (CDocDataSet.CustomFieldsRow cfr in docSet.CustomFields)
                    {
                        if (cfr.FieldID == meetingDateID)
                        {
                            meetingField = cfr;
                            break;
                        }
                    }
                    if (meetingField != null)
                    {
                        DateTime DocDate;
                        string culture = mailbox.Culture == "en-US" ? mailbox.Culture : "he-IL";
                        DateTime.TryParse(SystemFieldValues[DOC_DATE], CultureInfo.CreateSpecificCulture(culture), DateTimeStyles.None, out DocDate);
                        // An unparseable meeting date stops the publish with a localized message.
                        // Here an invalid date is an error, not a draft.
                        if (DocDate == DateTime.MinValue)
                        {
                            throw new System.Exception("הערך שהתקבל בתאריך הדיון איננו חוקי");
                        }
                        meetingField.DateValue = DocDate;
                    }
                }

                // Update all children docs with: "Performed By"(ActingUser) = From
                List<string> refs = new List<string>();
                // Child documents are collected for a single UpdateDocs call. Their references are
                // passed on to PublishDocument.
                List<CDocDataSet> docs = new List<CDocDataSet>();
                Doc child;
                // Children are deduplicated by Reference. Each kept child gets the original From
                // user and is reset to NotStarted before the update.
                for (int i = 0; i < curDoc.ChildDocs.Length; i++)
                {
                    child = curDoc.ChildDocs[i];
                    if (!refs.Contains(child.Reference))
                    {
                        LogTool.Instance.Debug(String.Format("HandleActionDocPublish - setting user id {0} as from user in doc {1}", toUpdateFromUserId, child.EntityID));

                        CDocDataSet cds = DataUtil.ConvertToClientDocDataSet(child);
                        CDocHelper.SetFromUser(cds, toUpdateFromUserId);
                        cds.PrimaryDoc.Status = (int)StatusEnum.NotStarted;
                        docs.Add(cds);
                        refs.Add(child.Reference);

                    }

                }
                GlobalSettings.Logic.DocLogic.UpdateDocs(toUpdateFromUserId, docs.ToArray());




                // The Word file bytes are sent only when the chosen attachment is an image; a
                // document link is published by name alone.
                CDocDataSet published = GlobalSettings.Logic.MeetingLogic.PublishDocument(toUpdateFromUserId, docSet, refs, newAttachmentName, newAttachImage, newAttachImage ? ActionDocAttachment.Data : null, DocSendActionEnum.PublishWithNoEmails);
                LogTool.Instance.Debug(string.Format("HandleActionDocPublish - succesfully published document id {0}", published.PrimaryDoc.DocID));

            }
            catch (Exception ex)
            {
                LogTool.Instance.Error(String.Format("Error in HandleActionDocPublish for {0}, original from user is {1}", message.Subject, originalFromUserID), ex);
                try
                {
                    // An alert is sent only when the original From user was reached, that is,
                    // after the stored document was found.
                    if (originalFromUserID > 0) //we know the user
                    {
                        Principal origFromuser = PrincipalCache.GetPrincipal(originalFromUserID, true);
                        if (origFromuser != null)
                        {
                            string errorDesc = String.IsNullOrEmpty(ex.Message) ? string.Empty : string.Format("תיאור השגיאה: '{0}'", ex.Message);
                            // The Word attachment is returned to the user with the alert when it
                            // was found.
                            var attachments = ActionDocAttachment == null ? null : new List<KeyValuePair<string, byte[]>> { new KeyValuePair<string, byte[]>(ActionDocAttachment.Name, ActionDocAttachment.Data) };

                            string receivedParameters = string.Empty;
                            foreach (var param in SystemFieldValues)
                            {
                                // All received system parameters are listed in the alert so the
                                // user can see what was sent.
                                receivedParameters += string.Format(" {0} = {1}, ", param.Key, param.Value);
                            }
                            receivedParameters = String.IsNullOrEmpty(receivedParameters) ? receivedParameters : string.Format("הפרמטרים שנתקבלו בפירסום הם: {0}", receivedParameters);
                            LogTool.Instance.Error(String.Format("Error in HandleActionDocPublish for {0}, Got parameters: {1}", message.Subject, receivedParameters));

                            // The alert goes from the mailbox address to the original From user's
                            // primary email.
                            SendSystemAlert(mailbox.Email, origFromuser.EmailPrimary, errorSubject, string.Format("המערכת נכשלה בפירסום מסמך בנושא '{0}'.\r\n {1}\r\n\r\n {2}", message.Subject, receivedParameters, errorDesc), attachments);
                            LogTool.Instance.Error(String.Format("Error in HandleActionDocPublish for {0}, SendSystemAlert succedded", message.Subject));
                        }
                        else
                        {
                            LogTool.Instance.Error(String.Format("Error in HandleActionDocPublish for {0}, Failed getting user's {1} details", message.Subject, originalFromUserID));
                        }
                    }
                }
                catch (Exception exMail)
                {
                    // A failure to send the alert is only logged, so the TaskException below still
                    // reaches the caller.
                    LogTool.Instance.Error(String.Format("Error in HandleActionDocPublish for {0} - can't send an email to from user", message.Subject), exMail);
                }
                // Always rethrows. CreateItem gives no -1 result in this case, and ProcessMessage
                // rolls back.
                throw new TaskException(String.Format("Error in HandleActionDocPublish - Failed to publish ActionDoc {0}", message.Subject), ex);
            }
        }


        /// <summary>
        /// Returns the first attachment whose extension is .doc or .docx in any case, or null when
        /// there is none.
        /// </summary>
        EmailAttachment GetActionDocAttachment(EmailMessage message)
        {
            EmailAttachment doc = null;

            foreach (EmailAttachment attachment in message.Attachments)
            {
                string ext = Path.GetExtension(attachment.Name.ToLower());
                if (ext == ".doc" || ext == ".docx")
                {
                    doc = attachment;
                    break;
                }
            }
            return doc;
        }



        /// <summary>
        /// Applies the session's action to an existing item and reports its status beforehand
        /// through previousStatus. Email attachments are added to the item first. Returns Reply for
        /// Respond and Comment, and Completed for Complete and Reject.
        /// </summary>
        DistributionEventTypeEnum UpdateItem(IMailbox mailbox, EmailMessage message, GatewaySession session, out StatusEnum previousStatus)
        {
            Doc item;
            DistributionEventTypeEnum eventType = DistributionEventTypeEnum.None;

            item = DocCache.GetDoc(session.ItemId);

            if (item == null)
            {
                throw new TaskException(String.Format("Item #{0} doesn't exist.", session.ItemId));
            }
            previousStatus = item.Status;
            // A finalized item still accepts comments and responses but cannot be completed or
            // rejected again.
            if (item.IsFinalized)
            {
                if (session.Action == GatewayAction.Complete || session.Action == GatewayAction.Reject)
                {
                    throw new TaskException(String.Format("Item #{0} is already finalized.", session.ItemId));
                }
            }

            // The white list here comes from the server's AttachmentsWhiteList setting, not the
            // gateway configuration that CreateItem reads.
            List<string> whiteListArr = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("AttachmentsWhiteList", "").Replace(" ", "").ToLower().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Add email attachments to existing item
            foreach (EmailAttachment attachment in message.Attachments)
            {
                if (this.isLegalAttachment(attachment.Name, whiteListArr))
                {
                    if (attachment.Data != null && attachment.Data.Length > 0)
                    {
                        // A failure adding one attachment is logged. The remaining attachments and
                        // the action still go ahead.
                        try
                        {
                            GlobalSettings.Logic.DocLogic.AddAttachment(item.EntityID, attachment.Name, AttachmentTypeEnum.File, String.Empty, attachment.Data, null, true);
                        }
                        catch (Exception ex)
                        {
                            Log.GetLog().Error("Error adding attachment " + attachment.Name + " to item", ex);
                        }

                    }
                    else
                    {
                        LogTool.Instance.ErrorFormat("The Attachment {0} was not added to the item because it has no data.", attachment.Name);

                    }
                    continue;
                }
                LogTool.Instance.ErrorFormat("The Attachment {0} was not added to the item because it is not in the white list.", attachment.Name);

            }

            // The plain-text body is used as the activity or completion comment; the HTML body is
            // kept as the rich version.
            string description = HtmlToText(message.Body);
            // ProcessMessage has already checked that this principal is a User.
            User fromUser = (User)PrincipalCache.GetPrincipal(session.UserId);
            switch (session.Action)
            {
                case GatewayAction.Respond:
                case GatewayAction.Comment:
                    // A response also stores the full HTML body as a file named "sender -
                    // date.htm". The date is formatted in the interface culture of principal 0,
                    // with the invariant culture when that name is not a valid culture.
                    if (session.Action == GatewayAction.Respond)
                    {
                        //create file 
                        string interfaceLanguage = PrincipalCache.GetPrincipal(0).Interface;
                        CultureInfo attachCulture;
                        try
                        {
                            attachCulture = new CultureInfo(interfaceLanguage);
                        }
                        catch
                        {
                            attachCulture = CultureInfo.InvariantCulture;
                        }
                        string attachToSave = "{0} - {1}.htm";
                        string senderMail = fromUser.EmailPrimary;
                        string attachTime = DateTime.Today.Date.ToString("d", attachCulture);
                        string fileName = String.Format(attachToSave, senderMail, attachTime);
                        // EscapeFileName is applied because the email address and the formatted
                        // date form part of the file name.
                        fileName = PathEx.EscapeFileName(fileName);
                        GlobalSettings.Logic.DocLogic.AddAttachment(session.ItemId, fileName, AttachmentTypeEnum.File, String.Empty, Encoding.UTF8.GetBytes(message.Body), null, true);

                        
                        // The comment text is shortened to ResponseLength characters plus "...",
                        // then followed by a blank line and the configured response phrase. For
                        // example, a limit of 10 on a 25-character reply keeps 10 characters.
                        if (description.Length > mailbox.ResponseLength)
                        {
                            description = description.Substring(0, mailbox.ResponseLength) + "...";
                        }
                        description = description + "\r\n\r\n" + Options.ResponsePhrase;
                    }

                    // Start the item automatically if user tries to add comments to the item that has not been started yet
                    if (item.UserStatus(session.UserId) == StatusEnum.NotStarted)
                    {
                        // Commenting on an item the user has not started marks it as started
                        // first.
                        DocCommands.StartItem(session.UserId, session.ItemId);
                    }
                    // For Respond both text arguments are the shortened description. For Comment
                    // the rich argument is the raw email body.
                    GlobalSettings.Logic.StandAloneLogic.AddDocActivity(item.EntityID, ActivityTypeEnum.Comment, description, (session.Action == GatewayAction.Respond ? description : message.Body));
                    eventType = DistributionEventTypeEnum.Reply;
                    break;
                case GatewayAction.Complete:
                    // Completion uses the email text as its comments and leaves the item out of
                    // the recycle bin.
                    TaskComplete tc = new TaskComplete();
                    tc.CompleteAction = CompleteActionEnum.Complete;
                    tc.DateComplete = DateTime.Now;
                    tc.Comment = description;
                    tc.RichComment = message.Body;
                    tc.MoveToRecycle = false;
                    GlobalSettings.Logic.TaskLogic.CompleteTask(new long[] { item.EntityID }, new TaskComplete[] { tc }, false);
                    eventType = DistributionEventTypeEnum.Completed;
                    break;
                case GatewayAction.Reject:
                    GlobalSettings.Logic.TaskLogic.RejectTask(item.EntityID, description, message.Body, SendMailEnum.None);
                    // A rejection is distributed as Completed as well.
                    eventType = DistributionEventTypeEnum.Completed;
                    break;
                default:
                    // Any other session action aborts the item, and ProcessMessage rolls back.
                    throw new NotSupportedException(session.ToString());
            }
            return eventType;
        }

        /// <summary>
        /// Collects recipient addresses, leaving out the mailbox's own address. The comparison is
        /// case-sensitive, so the mailbox address written in different case is kept.
        /// </summary>
        private string[] GetEmailAddresses(IMailbox mailbox, IEnumerable<RecipientInfo> recipients)
        {
            List<string> res = new List<string>();
            foreach (RecipientInfo ri in recipients)
            {
                if (String.Compare(ri.Email, mailbox.Email) != 0)
                {
                    res.Add(ri.Email);
                }
            }
            return res.ToArray();
        }

        /// <summary>
        /// Addresses with no matching principal produce no entry, so the result can be shorter than
        /// the input.
        /// </summary>
        private long[] ResolveEmailAddresses(string[] emails)
        {
            List<Principal> principals = GlobalSettings.Logic.PrincipalLogic.PrincipalsByEmail(emails, false);
            return principals.ConvertAll<long>(x => x.EntityID).ToArray();
        }

        /// <summary>
        /// Resolves a comma-separated list: entries containing '@' are looked up by email, and any
        /// other entry by account name. An unknown email throws with a localized message. On any
        /// failure the sender is mailed the details and the exception is rethrown. An empty or null
        /// list gives an empty result.
        /// </summary>
        List<long> CollectUsers(string userIDsStr, string role, long docID, IMailbox mailbox, EmailMessage message)
        {
            try
            {
                var usersList = new List<long>();
                string[] userIDsArray = string.IsNullOrEmpty(userIDsStr) ? new string[] { } : userIDsStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string userIdOrNumber in userIDsArray)
                {
                    if (userIdOrNumber.Contains("@"))
                    {
                        Principal user = GlobalSettings.Logic.PrincipalLogic.PrincipalByEmail(userIdOrNumber.Trim(), true);
                        if (user == null)
                        {
                            throw new Exception(string.Format("המשתמש {0} לא נמצא במערכת אקשינבייס", userIdOrNumber.Trim()));
                        }
                        usersList.Add(user.EntityID);
                    }
                    else
                    {
                        usersList.Add(SelraNia.Server.Logic.PrincipalLogic.GetAccountIDByName(userIdOrNumber.Trim()));
                    }
                            
                    // Logs the id just added for this entry, with the role and document id for
                    // tracing.
                    LogTool.Instance.Debug(String.Format("CollectUsers - setting user id {0} as {1} user in doc {2}", usersList[usersList.Count - 1], role, docID));
                }
                return usersList;
            }
            catch (Exception ex)
            {
                SendMailToUser(mailbox, message, userIDsStr, ex);

                throw ex;
            }

        }

        /// <summary>
        /// Mails the message sender an alert naming the unresolved input and the error text. The
        /// alert is sent from the mailbox address and carries every attachment of the original
        /// email.
        /// </summary>
        void SendMailToUser(IMailbox mailbox, EmailMessage message, string userIDsStr, Exception ex)
        {
            LogTool.Instance.Error(String.Format("Error in CollectUsers for {0}, failed while searching for users {1}", message.Subject, userIDsStr));
            string ErrDetails = string.Format("המערכת לא זיהתה משתמש מהקלט הבא '{0}' \r\n", userIDsStr);
            ErrDetails += string.IsNullOrEmpty(ex.Message) ? string.Empty : string.Format("תיאור השגיאה: '{0}'", ex.Message);
            var attachments = new List<KeyValuePair<String, Byte[]>>();
            foreach (EmailAttachment attachment in message.Attachments)
                attachments.Add(new KeyValuePair<String, byte[]>(attachment.Name, attachment.Data));

            SendSystemAlert(mailbox.Email, message.From.Email, errorSubject, string.Format("המערכת נכשלה ביצירת משימה בנושא '{0}'.\r\n\r\n {1}", message.Subject, ErrDetails), attachments);
        }

        /// <summary>
        /// Result order is template users, then resolved message recipients, then the sender. The
        /// mailbox default user and the mailbox's own account are removed only when there are
        /// message recipients. Example: template [5], recipients resolving to [7, 3] with default
        /// user 3, sender 9 gives [5, 7, 9].
        /// </summary>
        long[] MergeTargetUsers(IMailbox mailbox, long[] templateUsers, long senderID, IList<RecipientInfo> messageUsers)
        {
            List<long> result = new List<long>();

            if (templateUsers != null && templateUsers.Length > 0)
            {
                result.AddRange(templateUsers);
            }

            if (messageUsers != null && messageUsers.Count > 0)
            {
                string[] emails = GetEmailAddresses(mailbox, messageUsers);
                long[] ids = ResolveEmailAddresses(emails);
                if (ids != null)
                {
                    result.AddRange(ids);
                    // List.Remove drops only the first occurrence, and a template user equal to
                    // the default user can be the one removed.
                    result.Remove(mailbox.DefaultUserId);
                    result.Remove(UserCommands.UserByEmail(mailbox.Email));
                }
            }

            // The sender is added only when passed as positive, and only if not already present.
            if (senderID > 0 && !result.Contains(senderID))
            {
                result.Add(senderID);
            }

            return result.ToArray();
        }

        /// <summary>
        /// The mailbox decides which right each recipient list grants. If To and Cc carry the same
        /// right, both lists are added for that right.
        /// </summary>
        IList<RecipientInfo> CollectMessageUsers(IMailbox mailbox, EmailMessage message, DocRightsEnum right)
        {
            List<RecipientInfo> recipients = new List<RecipientInfo>();
            if (mailbox.ToUserDocRight == right)
            {
                recipients.AddRange(message.To);
            }
            if (mailbox.CcUserDocRight == right)
            {
                recipients.AddRange(message.CC);
            }
            return recipients;
        }

        /// <summary>
        /// Unknown importance values throw, failing the item through ProcessMessage.
        /// </summary>
        PriorityEnum TranslateImportance(EmailImportance importance)
        {
            PriorityEnum priority;
            switch (importance)
            {
                case EmailImportance.Low:
                    priority = PriorityEnum.Low;
                    break;
                case EmailImportance.Normal:
                    priority = PriorityEnum.Normal;
                    break;
                case EmailImportance.High:
                    priority = PriorityEnum.High;
                    break;
                default:
                    throw new NotSupportedException(importance.ToString());
            }
            return priority;
        }

        /// <summary>
        /// Converts a parameter string into the field's value and returns false when the string
        /// could not be used. Failed values fall back to defaults or zero, and the false result
        /// makes CreateItem save the task as a draft. Field types not handled below leave the
        /// structure unchanged and count as valid.
        /// </summary>
        bool SetCustomFieldValue(Field f, string value, IMailbox mailbox, EmailMessage message, ref CustomFieldStruct cfs)
        {
            bool valid = true;
            try
            {
                // Text, MultiLines, Html Text
                if (f.DataType == FieldDataTypeEnum.Text)
                {
                    cfs.StringValue = value;
                }
                else
                if (f.DataType == FieldDataTypeEnum.Bool)
                {
                    // Only "true" or "false" in any case is valid. Any other text stores 0 and
                    // marks the input invalid.
                    valid = (value.ToLower() == "true" || value.ToLower() == "false") ? valid : false;
                    cfs.IntValue = value.ToLower() == "true" ? 1 : 0;
                }
                else
                if (f.DataType == FieldDataTypeEnum.Numeric)
                {
                    double valDouble; //saving as double to be able to parse doubles or longs as string
                    // Parsed as double so both "12" and "12.5" are accepted; a failed parse stores
                    // 0.
                    valid = double.TryParse(value, out valDouble) ? valid : false;
                    cfs.FloatValue = valDouble;
                }
                else
                if (f.DataType == FieldDataTypeEnum.Date)
                {
                    DateTime date; string culture = mailbox.Culture == "en-US" ? mailbox.Culture : "he-IL";
                    // Uses the same culture rule as the due date. An unrecognised date stores
                    // Entity.NULL_DATE instead of DateTime.MinValue.
                    valid = DateTime.TryParse(value, CultureInfo.CreateSpecificCulture(culture), DateTimeStyles.None, out date) ? valid : false;
                    cfs.DateValue = date == DateTime.MinValue ? Entity.NULL_DATE : date; //for cases when date string is not recognized
                }
                else
                // Single Lookup
                if (f.DataType == FieldDataTypeEnum.Lookup)
                {
                    List<long> lookupIDs = GetLookupValues(f, value);
                    if (lookupIDs.Count > 0)
                    {
                        // A single lookup takes the first match in the field's lookup order, not
                        // in the order the values were given.
                        cfs.IntValue = lookupIDs[0];
                    }
                    else
                    {
                        valid = false;
                        SetCustomFieldValueDefault(f, ref cfs);
                    }
                }
                else
                // Multi Lookup
                if (f.DataType == FieldDataTypeEnum.MultiLookup)
                {
                    List<long> lookupIDs = GetLookupValues(f, value);
                    if (lookupIDs.Count > 0)
                    {
                        // Matched lookup ids are stored as a comma-separated string.
                        cfs.StringValue = string.Join(",", lookupIDs.Select(v => v.ToString()).ToArray());
                    }
                    else
                    {
                        valid = false;
                        SetCustomFieldValueDefault(f, ref cfs);
                    }
                }

                else
                if (f.DataType == FieldDataTypeEnum.User)
                {
                    // CollectUsers throws for an unknown email. The catch below turns that into
                    // the default value, after the sender has been mailed.
                    List<long> UserIDs = CollectUsers(value, f.Name, -1, mailbox, message);
                    List<long> multiIds = new List<long>();
                    // The field property ismultiselect equal to 1 marks a multi-user field; any
                    // other number counts as single.
                    Boolean is_multi_select_user_field = int.Parse(f.GetProperty("AB_User", "ismultiselect", "0")) == 1;
                    string strMulti = "";
                    string currSep = "";
                    // collect all multi user id's in to multi ids
                    // temp collection to avoid doubles
                    foreach (long userIdTemp in UserIDs)
                    {
                        if (userIdTemp < 0)  //collectUsers returns all invalid users as '-1'
                        {
                            continue;
                        }
                        Principal userOrGroup = PrincipalCache.GetPrincipal(userIdTemp);
                        // Groups are expanded into their members. Duplicates across groups and
                        // direct users are dropped, and first-seen order is kept.
                        if (userOrGroup.PrincipalType == PrincipalTypeEnum.Group)
                        {
                            Group g = (userOrGroup as Group);
                            foreach (Principal single in g.Members)
                            {
                                if (!multiIds.Contains(single.EntityID))
                                {
                                    multiIds.Add(single.EntityID);
                                    strMulti += currSep + single.EntityID.ToString();
                                    currSep = ",";
                                }
                            }
                        }
                        else if (!multiIds.Contains(userIdTemp))
                        {
                            multiIds.Add(userIdTemp);
                            strMulti += currSep + userIdTemp.ToString();
                            currSep = ",";
                        }
                    }

                    if (!string.IsNullOrEmpty(strMulti))
                    {
                        // A single-user field that resolved to several users keeps only the first
                        // one, and a warning is logged.
                        if (!is_multi_select_user_field && multiIds.Count > 1)
                        {
                            //in case its not a 'multi user' type field (!is_multi_select_user_field) and the string we got contains 
                            //a comma we will inert just the first value to prevent the server from rejecting the task cration
                            cfs.StringValue = multiIds[0].ToString();
                            LogTool.Instance.WarnFormat("Single user field '{0}' can contain one user only, the user '{1}' was the only one inserted", f.EntityID, cfs.StringValue);

                        }
                        else
                        {
                            cfs.StringValue = strMulti;

                        }
                    }
                    else
                    {
                        // No usable user leaves the field at its default and marks the input
                        // invalid.
                        valid = false;
                        LogTool.Instance.WarnFormat("No valid Users enered in field '{0}', the default value will be set", f.EntityID);
                        SetCustomFieldValueDefault(f, ref cfs);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while converting a value falls back to the field default and marks
                // the input invalid instead of failing the task.
                LogTool.Instance.WarnFormat("Failed to read field id '{0}' value: {1} message: {2}", f.EntityID, value, ex.Message);
                valid = false;
                SetCustomFieldValueDefault(f, ref cfs);
            }

            return valid;
        }

        /// <summary>
        /// Matches each lookup value's text exactly against the comma-split input. Entries are not
        /// trimmed, so in "a, b" the second item " b" does not match "b". Results follow the lookup
        /// list order.
        /// </summary>
        private List<long> GetLookupValues(Field f, string values)
        {
            List<long> lookupIDs = new List<long>();
            string[] arrValues = values.Split(new char[] { ',' });
            foreach (LookupValue lookupValue in DocCommands.GetLookupFields(f))
            {
                if (Array.Find<String>(arrValues, v => v.Equals(lookupValue.Value)) != null)
                {
                    lookupIDs.Add(lookupValue.EntityID);
                }
            }
            return lookupIDs;
        }

        /// <summary>
        /// Writes the field's configured default into the structure. Each type reads its default
        /// from its own property group, and each type has its own "not set" marker. When no default
        /// is configured the structure is left as it was.
        /// </summary>
        void SetCustomFieldValueDefault(Field f, ref CustomFieldStruct cfs)
        {
            string strVal = String.Empty;
            long longVal = Int32.MinValue;
            float floatVal = Single.MinValue;
            DateTime datetimeVal = Entity.NULL_DATE;

            switch (f.DataType)
            {
                // Text, MultiLines, Html Text
                case FieldDataTypeEnum.Text:
                case FieldDataTypeEnum.User:
                    // Text fields copy their default property directly, even when it is empty.
                    // User fields are set only when their default is non-empty.
                    if (f.DataType == FieldDataTypeEnum.Text) cfs.StringValue = f.GetProperty("AB_Text", "AB_Text_DefaultValue", String.Empty);
                    else
                    if (f.DataType == FieldDataTypeEnum.User)
                        strVal = f.GetProperty("AB_User", "AB_Text_DefaultValue", String.Empty);

                    if (!String.IsNullOrEmpty(strVal))
                    {
                        cfs.StringValue = strVal;
                        return;
                    }
                    break;
                case FieldDataTypeEnum.Bool:
                    // -1 marks a missing boolean default.
                    longVal = f.GetProperty("AB_Bool", "AB_Bool_DefaultValue", -1);
                    if (longVal != -1)
                    {
                        cfs.IntValue = longVal;
                        return;
                    }
                    break;
                case FieldDataTypeEnum.Numeric:
                    // Single.MinValue marks a missing numeric default.
                    floatVal = f.GetProperty("AB_Numeric", "AB_Numeric_DefaultValue", Single.MinValue);
                    if (floatVal != Single.MinValue)
                    {
                        cfs.FloatValue = floatVal;
                        return;
                    }
                    break;
                case FieldDataTypeEnum.Date:
                    strVal = f.GetProperty("AB_Date", "AB_Date_DefaultValue", String.Empty);
                    //cancel handling defaults - leave date not set
                    if (strVal.Equals(String.Empty))
                    {
                        datetimeVal = Entity.NULL_DATE;
                        return;
                    }
                    else
                    {
                        datetimeVal = DateTime.Now;
                        // A configured default is applied as a day offset from now. For example,
                        // an offset of 3 gives a date three days after processing; 0 gives the
                        // current time.
                        int dateDef = Validation.ValidateDateFieldDefaultValue(strVal);
                        if (dateDef != 0)
                        {
                            datetimeVal = datetimeVal.AddDays(dateDef);
                        }
                        cfs.DateValue = datetimeVal;
                        return;
                    }
                case FieldDataTypeEnum.Lookup:
                    // The lookup default is read from the numeric property group. Without it, the
                    // first of the field's default lookup values is used.
                    longVal = f.GetProperty("AB_Numeric", "AB_Numeric_DefaultValue", Int64.MinValue);
                    if (longVal == Int64.MinValue)
                    {
                        List<ABLookupValue> s = DocCommands.GetDefaultLookupFields(f);
                        if (s.Count > 0)
                            longVal = s[0].LookupID;
                    }

                    if (longVal != Int64.MinValue)
                    {
                        cfs.IntValue = longVal;
                        return;
                    }
                    break;
                case FieldDataTypeEnum.MultiLookup:
                    // Without an explicit default, the distinct ids of the field's default lookup
                    // values are joined with commas.
                    strVal = f.GetProperty("AB_MultiLookup", "AB_Text_DefaultValue", String.Empty);
                    if (strVal == String.Empty)
                    {
                        List<ABLookupValue> s = DocCommands.GetDefaultLookupFields(f);
                        if (s.Count > 0)
                        {
                            List<string> ids = new List<string>(s.Count);
                            foreach (ABLookupValue val in s)
                            {
                                if (!ids.Contains(val.LookupID.ToString()))
                                {
                                    ids.Add(val.LookupID.ToString());
                                }
                            }

                            strVal = String.Join(",", ids.ToArray());
                        }
                    }

                    if (!String.IsNullOrEmpty(strVal))
                    {
                        cfs.StringValue = strVal;
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds a distinct list of everyone on the task details: From first, then To, then Cc, in
        /// order.
        /// </summary>
        private List<long> CreatePrincipalsList(TaskDetails details)
        {
            List<long> principals = new List<long>();
            principals.Add(details.From);
            for (int i = 0; i < details.ToRecipients.Length; i++)
            {
                if (!principals.Contains(details.ToRecipients[i]))
                {
                    principals.Add(details.ToRecipients[i]);
                }
            }
            for (int i = 0; i < details.CcRecipients.Length; i++)
            {
                if (!principals.Contains(details.CcRecipients[i]))
                {
                    principals.Add(details.CcRecipients[i]);
                }
            }
            return principals;
        }

        /// <summary>
        /// Same idea for a stored document: From, then recipients, then viewers, without repeats.
        /// </summary>
        private List<long> CreatePrincipalsList(Doc doc)
        {
            List<long> principals = new List<long>();
            principals.Add(doc.From);
            for (int i = 0; i < doc.Recipients.Length; i++)
            {
                if (!principals.Contains(doc.Recipients[i]))
                {
                    principals.Add(doc.Recipients[i]);
                }
            }
            for (int i = 0; i < doc.Viewers.Length; i++)
            {
                if (!principals.Contains(doc.Viewers[i]))
                {
                    principals.Add(doc.Viewers[i]);
                }
            }
            return principals;
        }

        /// <summary>
        /// Rolls back only when a transaction is actually open, so it can be called after a failed
        /// BeginTransaction.
        /// </summary>
        private void RollbackTransaction(ConnectionContext context)
        {
            if (context != null && context.InTransaction)
            {
                context.Rollback();
            }
        }

        /// <summary>
        /// Installs a session for the given user, passing the id in both user positions along with
        /// the cached assembly version.
        /// </summary>
        private void setSessionUser(long userID)
        {
            CommonSessionInfo.SetThreadSession(new CommonSessionInfo(userID, userID, true, _version));
        }

    }
}
