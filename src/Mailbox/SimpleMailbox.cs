/*
 * Reads one mailbox's settings from the configuration at a given path into read-only fields,
 * validating the required ones, and exposes them through get-only properties. The constructor also
 * parses several compound strings: a comma list of recipient IDs, two template-to-user maps,
 * numbered parse rules and a semicolon list of key=value properties. It derives Mode from the
 * default user and type IDs. Its last step loads a protocol type by name from the protocols
 * assembly through reflection and connects it, so a constructed mailbox already holds a connected
 * protocol, and any failure there aborts construction.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Collections.Specialized;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.EmailGateway.Logic.Errors;
using SelraNia.EmailGateway.Logic.Email;
using SelraNia.EmailGateway.Logic.Tools;
using LogTool = SelraNia.EmailGateway.Logic.Tools.LogTool;

namespace SelraNia.EmailGateway.Logic.Mailbox
{
    /// <summary>
    /// This class represents a simple mailbox.
    /// </summary>
    public class SimpleMailbox : IMailbox
    {
        #region Private Fields

        private readonly string email;
        /// <summary>
        /// Serves both as the assembly name to load and as the namespace prefix of the protocol
        /// type name built in CreateProtocol.
        /// </summary>
        private const string protocolsAssembly = "SelraNia.EmailGateway.Protocols";
        private readonly string protocolName;
        private readonly IEmailProtocol protocol;
        private readonly string address;
        private readonly string username;
        private readonly string password;
        private readonly Int64 defaultTypeId;
        private readonly Int64 defaultUserId;
        private readonly string recipientsIdsString;
        /// <summary>
        /// Holds only the entries of RecipientsIds that parse as 64-bit integers; other entries are
        /// dropped without a log.
        /// </summary>
        private readonly List<Int64> recipientsIds = new List<Int64>();
        private readonly string subjectFormat;
        private readonly string subjectIgnore;
        private readonly string descriptionFormat;
        private readonly int responseLength;
        private readonly Int64 senderFieldId;
        private readonly DocRightsEnum toUserDocRight;
        private readonly DocRightsEnum ccUserDocRight;
        private readonly string controlEmail;
        private readonly string attachmentName;
        /// <summary>
        /// Keyed by a from-user ID; each inner map takes a template ID to the user ID set for it.
        /// Built by CreateCreatedByDic.
        /// </summary>
        private readonly Dictionary<Int64, Dictionary<Int64, Int64>> templateCreatedBy;
        /// <summary>
        /// Keyed by a delegate user ID; each inner map takes a template ID to the main user ID.
        /// Built by CreateCreatedByDelegateDic.
        /// </summary>
        private readonly Dictionary<Int64, Dictionary<Int64, Int64>> templateCreatedByDelegate;
        private readonly int numberOfParseForFields;
        private readonly List<ParseForField> parseForFields = new List<ParseForField>();
        private readonly string customerName;
        private readonly Int64 duplicatesSearchXDaysBefore;
        private readonly bool duplicatesIncludeSubject;
        private readonly bool atachLinkDocOnPublish;
        private readonly int delayInSeconds;
        private readonly string culture;
        private readonly NameValueCollection properties;
        private readonly MailboxMode mode;
        private readonly int resizeImageRatio;
        private readonly int resizeImageMinimalSize;
        private readonly string resizeImageNewExtension;
        private readonly string externalParametersCSV;
        /// <summary>
        /// The only rights accepted for ToUserDocRight and CcUserDocRight; any other parsed value
        /// stops construction with NotSupportedException.
        /// </summary>
        private static readonly List<DocRightsEnum> supportedDocRights = new List<DocRightsEnum> { DocRightsEnum.NoRights, DocRightsEnum.ReadOnly, DocRightsEnum.ReadWrite };

        #endregion

        #region Constructors

        /// <summary>
        /// Steps run in order and the first failing check throws, leaving no instance; each
        /// ArgumentException names the setting key that failed.
        /// </summary>
        public SimpleMailbox(string configPath)
        {
            email = ConfigTool.ReadSettings<string>(configPath, "Email");
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(email, "Email" );

            protocolName = ConfigTool.ReadSettings<string>(configPath, "Protocol");
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(protocolName, "Protocol" );

            address = ConfigTool.ReadSettings<string>(configPath, "Address");
            ExceptionHelper.ThrowIfArgumentNullOrEmpty( address,"Address" );

            username = ConfigTool.ReadSettings<string>(configPath, "Username");
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(username, "Username" );

            password = ConfigTool.ReadSettings<string>(configPath, "Password");
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(password, "Password" );

            // Zero is allowed and feeds the Mode decision below; only negative values are
            // rejected.
            defaultUserId = ConfigTool.ReadSettings<Int64>(configPath, "DefaultUserId", 0L);
            ExceptionHelper.ThrowIfArgumentNegative(defaultUserId, "DefaultUserId" );

            recipientsIdsString = ConfigTool.ReadSettings<string>(configPath, "RecipientsIds");

            // Entries are split on commas and parsed one by one; for example "12, 7,x" gives 12
            // and 7, since the parse tolerates surrounding whitespace, and x is skipped.
            if (!string.IsNullOrEmpty(recipientsIdsString))
            {
                Int64 currRecipient;

                var arr = recipientsIdsString.Split(',');
                foreach (var item in arr)
                {
                    if (Int64.TryParse(item, out currRecipient))
                    {
                        recipientsIds.Add(currRecipient);
                    }
                }
            }

            defaultTypeId = ConfigTool.ReadSettings<Int64>(configPath, "DefaultTypeId", 0L);
            // DefaultTypeId follows the same rule as DefaultUserId: 0 is allowed, negative values
            // are rejected.
            ExceptionHelper.ThrowIfArgumentNegative(defaultTypeId, "DefaultTypeId" );

            subjectFormat = ConfigTool.ReadSettings<string>(configPath, "SubjectFormat");
            // An empty format passes; only null is rejected here, and the same holds for
            // DescriptionFormat.
            ExceptionHelper.ThrowIfArgumentNull(subjectFormat, "SubjectFormat" );

            subjectIgnore = ConfigTool.ReadSettings<string>(configPath, "SubjectIgnore", string.Empty);

            descriptionFormat = ConfigTool.ReadSettings<string>(configPath, "DescriptionFormat");
            ExceptionHelper.ThrowIfArgumentNull(descriptionFormat, "DescriptionFormat" );

            responseLength = ConfigTool.ReadSettings<int>(configPath, "ResponseLength",0);
            ExceptionHelper.ThrowIfArgumentNegative(responseLength, "ResponseLength" );
            // SenderFieldId has a default of 0 and no range check.
            senderFieldId = ConfigTool.ReadSettings<Int64>(configPath, "SenderFieldId",0L);

            // An empty setting maps to the enum's default value through ConvertEnum, and a name is
            // matched case-insensitively; the result must still be one of supportedDocRights,
            // otherwise NotSupportedException carries the value's name.
            toUserDocRight = ConvertEnum<DocRightsEnum>(ConfigTool.ReadSettings<string>(configPath, "ToUserDocRight",string.Empty));
            if (!supportedDocRights.Contains(toUserDocRight))
                throw new NotSupportedException(toUserDocRight.ToString());

            ccUserDocRight = ConvertEnum<DocRightsEnum>(ConfigTool.ReadSettings<string>(configPath, "CcUserDocRight", string.Empty));
            if (!supportedDocRights.Contains(ccUserDocRight))
                throw new NotSupportedException(ccUserDocRight.ToString());

            // An empty ControlEmail is allowed and turns ControlEnabled off.
            controlEmail = ConfigTool.ReadSettings<string>(configPath, "ControlEmail", string.Empty);
            ExceptionHelper.ThrowIfArgumentNull(controlEmail, "ControlEmail" );

            attachmentName = ConfigTool.ReadSettings<string>(configPath, "AttachmentName", string.Empty);
            ExceptionHelper.ThrowIfArgumentNull(attachmentName, "AttachmentName" );



            // The raw map strings are checked only for null; malformed entries inside them are
            // logged and skipped by the builders, not thrown.
            var templateCreatedByStr = ConfigTool.ReadSettings<string>(configPath, "TemplateCreatedBy", string.Empty);
            ExceptionHelper.ThrowIfArgumentNull(templateCreatedByStr, "TemplateCreatedBy");

            templateCreatedBy = CreateCreatedByDic(templateCreatedByStr);

            var templateCreatedByDelegateStr = ConfigTool.ReadSettings<string>(configPath, "TemplateCreatedByDelegate", string.Empty);
            ExceptionHelper.ThrowIfArgumentNull(templateCreatedByDelegateStr, "TemplateCreatedByDelegate");

            templateCreatedByDelegate = CreateCreatedByDelegateDic(templateCreatedByDelegateStr);

            numberOfParseForFields = ConfigTool.ReadSettings<int>(configPath, "NumberOfParseForFields",0);

            // Rules are numbered from 1, so a count of 2 reads the Parse1 and Parse2 keys; a count
            // of zero or less reads none.
            if (numberOfParseForFields > 0)
            {
                for (int i = 1; i <= numberOfParseForFields; i++)
                {
                    ParseForField curField = GetParseForField(configPath, i);
                    if (curField != null)
                    {
                        parseForFields.Add(curField);
                    }
                }
            }

            customerName = ConfigTool.ReadSettings<string>(configPath, "CustomerName", string.Empty);
            ExceptionHelper.ThrowIfArgumentNull(customerName, "CustomerName" );


            // Looks back 90 days when the setting is missing.
            duplicatesSearchXDaysBefore = ConfigTool.ReadSettings<Int64>(configPath, "DuplicatesSearchXDaysBefore",90);
            ExceptionHelper.ThrowIfArgumentNull(DuplicatesSearchXDaysBefore,"DuplicatesSearchXDaysBefore");

            // DuplicatesIncludeSubject defaults to false, AtachLinkDocOnPublish to true and
            // DelayInSeconds to 0.
            duplicatesIncludeSubject = ConfigTool.ReadSettings<bool>(configPath, "DuplicatesIncludeSubject", false);
            ExceptionHelper.ThrowIfArgumentNull(DuplicatesIncludeSubject,"DuplicatesIncludeSubject");

            atachLinkDocOnPublish = ConfigTool.ReadSettings<bool>(configPath, "AtachLinkDocOnPublish", true);
            ExceptionHelper.ThrowIfArgumentNull(AtachLinkDocOnPublish, "AtachLinkDocOnPublish");

            delayInSeconds = ConfigTool.ReadSettings<int>(configPath, "DelayInSeconds", 0);
            ExceptionHelper.ThrowIfArgumentNull(DelayInSeconds,"DelayInSeconds" );

            externalParametersCSV = ConfigTool.ReadSettings<string>(configPath, "ExternalParametersCSV", "");

            // Culture falls back to he-IL when unset.
            culture = ConfigTool.ReadSettings<string>(configPath, "Culture", "he-IL");
            ExceptionHelper.ThrowIfArgumentNull(Culture,"Culture" );

            // Both resize numbers default to 0 and are not range-checked.
            resizeImageRatio = ConfigTool.ReadSettings<int>(configPath, "ResizeImageRatio", 0);
            resizeImageMinimalSize = ConfigTool.ReadSettings<int>(configPath, "ResizeImageMinimalSize", 0);
            // Unlike most string settings here, no default is passed and the value is not checked.
            resizeImageNewExtension = ConfigTool.ReadSettings<string>(configPath, "ResizeImageNewExtension");

            // Properties are read before CreateProtocol runs, because Connect receives this
            // collection.
            properties = ReadProperties(ConfigTool.ReadSettings<string>(configPath, "Properties", string.Empty));

            // Negative IDs were rejected above, so the three branches cover every case: both 0
            // gives Update, both positive gives New, and a mix such as user 5 with type 0 gives
            // Unknown.
            if ((defaultUserId == 0) && (defaultTypeId == 0))
            {
                mode = MailboxMode.Update;
            }
            else if ((defaultUserId > 0) && (defaultTypeId > 0))
            {
                mode = MailboxMode.New;
            }
            else
            {
                mode = MailboxMode.Unknown;
            }

            // Kept last because CreateProtocol reads address, username, password, email and
            // properties from the fields set above.
            protocol = CreateProtocol(protocolName);
        }

        #endregion

        #region Public Properties

        public string Email
        {
            get { return email; }
        }

        public IEmailProtocol Protocol
        {
            get { return protocol; }
        }

        public string Address
        {
            get { return address; }
        }

        public string Username
        {
            get { return username; }
        }

        public string Password
        {
            get { return password; }
        }

        public Int64 DefaultTypeId
        {
            get { return defaultTypeId; }
        }

        public Int64 DefaultUserId
        {
            get { return defaultUserId; }
        }

        /// <summary>
        /// Returns the field's own list, so changes made by callers are seen by this mailbox.
        /// </summary>
        public List<Int64> RecipientsIds
        {
            get { return recipientsIds; }
        }

        public string SubjectFormat
        {
            get { return subjectFormat; }
        }

        public string SubjectIgnore
        {
            get { return subjectIgnore; }
        }

        public string DescriptionFormat
        {
            get { return descriptionFormat; }
        }

        public int ResponseLength
        {
            get { return responseLength; }
        }

        public Int64 SenderFieldId
        {
            get { return senderFieldId; }
        }

        public DocRightsEnum ToUserDocRight
        {
            get { return toUserDocRight; }
        }

        public DocRightsEnum CcUserDocRight
        {
            get { return ccUserDocRight; }
        }

        public string ControlEmail
        {
            get { return controlEmail; }
        }

        /// <summary>
        /// True exactly when a non-empty ControlEmail was configured.
        /// </summary>
        public bool ControlEnabled
        {
            get { return !string.IsNullOrEmpty(controlEmail); }
        }

        public string AttachmentName
        {
            get { return attachmentName; }
        }

        public Dictionary<Int64, Dictionary<Int64, Int64>> TemplateCreatedBy
        {
            get
            {
                return templateCreatedBy;
            }
        }

        public Dictionary<Int64, Dictionary<Int64, Int64>> TemplateCreatedByDelegate
        {
            get
            {
                return templateCreatedByDelegate;
            }
        }

        public int NumberOfParseForFields
        {
            get { return numberOfParseForFields; }
        }

        public List<ParseForField> ParseForFields
        {
            get { return parseForFields; }
        }

        public string CustomerName
        {
            get { return customerName; }
        }

        public Int64 DuplicatesSearchXDaysBefore
        {
            get { return duplicatesSearchXDaysBefore; }
        }

        public bool DuplicatesIncludeSubject
        {
            get { return duplicatesIncludeSubject; }
        }

        public bool AtachLinkDocOnPublish
        {
            get { return atachLinkDocOnPublish; }
        }

        public int DelayInSeconds
        {
            get { return delayInSeconds; }
        }

        public string Culture
        {
            get { return culture; }
        }

        public NameValueCollection Properties
        {
            get { return properties; }
        }

        public MailboxMode Mode
        {
            get { return mode; }
        }

        public int ResizeImageRatio
        {
            get { return resizeImageRatio; }
        }

        public int ResizeImageMinimalSize
        {
            get { return resizeImageMinimalSize; }
        }

        public string ResizeImageNewExtension
        {
            get { return resizeImageNewExtension; }
        }

        public string ExternalParametersCSV
        {
            get { return externalParametersCSV; }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Parses ';'-separated entries; each is split on '{' and '}', and an entry with fewer than
        /// three pieces, such as an empty one, is skipped. The template ID is the text between '['
        /// and the first comma, the user ID is the whole text after that comma, and every
        /// comma-separated number inside the braces becomes a from-user key. For example
        /// "[7,3{1,2}" yields 1→{7:3} and 2→{7:3}. For a from-user and template pair already
        /// present, the first user ID stays.
        /// </summary>
        private Dictionary<Int64, Dictionary<Int64, Int64>> CreateCreatedByDic(string templateCreatedByStr)
        {
            var res = new Dictionary<Int64, Dictionary<Int64, Int64>>();


            if (!string.IsNullOrEmpty(templateCreatedByStr))
            {
                var templateCreatedBySplit = templateCreatedByStr.Split(';');
                if ((templateCreatedBySplit != null) && (templateCreatedBySplit.Length > 0))
                {
                    foreach (var currTemplateCreatedBy in templateCreatedBySplit)
                    {
                        try
                        {
                            var splitCurrTemplate = currTemplateCreatedBy.Split(
                                new[]
                                    {
                                        '{',
                                        '}'
                                    });

                            if (splitCurrTemplate.Length > 2)
                            {
                                var currTemplateId = Int64.Parse(splitCurrTemplate[0].Split(
                                    new[]
                                        {
                                            '[',
                                            ','
                                        })[1].Trim());
                                // Trim removes only whitespace, so the text after the comma must
                                // be a bare number, such as "3" in "[7,3"; any other trailing
                                // character makes the parse fail.
                                var currUserId = Int64.Parse(splitCurrTemplate[0].Split(',')[1].Trim());

                                // Each from-user ID maps the template to the same user; keys
                                // already added stay even if a later ID in this entry fails to
                                // parse.
                                var fromUserIds = splitCurrTemplate[1].TrimEnd('}').Split(',');
                                foreach (var currFromUserId in fromUserIds)
                                {
                                    if (!res.ContainsKey(Int64.Parse(currFromUserId)))
                                    {
                                        res.Add(Int64.Parse(currFromUserId), new Dictionary<Int64, Int64>
                                        {
                                            {
                                                currTemplateId,
                                                currUserId
                                            }
                                        });
                                    }
                                    else if (!res[Int64.Parse(currFromUserId)].ContainsKey(currTemplateId))
                                    {
                                        res[Int64.Parse(currFromUserId)].Add(currTemplateId, currUserId);
                                    }
                                }
                            }
                        }
                        catch (Exception err)
                        {
                            // A malformed entry, such as one with a non-numeric ID, is logged with
                            // its raw text and the loop moves on to the next entry.
                            Tools.LogTool.Instance.Error("Error parsing templateCreatedBy values - " + currTemplateCreatedBy, err);
                        }
                    }
                }
            }

            return res;

        }

        /// <summary>
        /// Parses ';'-separated entries that split on commas into at least three pieces: the text
        /// after '[' in the first piece is the template ID, the second piece is the main user ID,
        /// and the third is the delegate user ID with a trailing ']' removed; further pieces are
        /// ignored. For example "[5,8,9]" stores 9→{5:8}. Entries with fewer pieces are skipped,
        /// while a missing '[' or a non-numeric piece is logged and skipped. The first main user
        /// stored for a delegate and template pair is kept.
        /// </summary>
        private Dictionary<Int64, Dictionary<Int64, Int64>> CreateCreatedByDelegateDic(string templateCreatedByDelegateStr)
        {
            var res = new Dictionary<Int64, Dictionary<Int64, Int64>> ();


            if (!string.IsNullOrEmpty(templateCreatedByDelegateStr))
            {
                var templateCreatedByDelegateSplit = templateCreatedByDelegateStr.Split(';');
                if ((templateCreatedByDelegateSplit != null) && (templateCreatedByDelegateSplit.Length > 0))
                {
                    foreach (var currTemplateCreatedBy in templateCreatedByDelegateSplit)
                    {
                        try
                        {
                            var splitCurrTemplate = currTemplateCreatedBy.Split(',');
                            if (splitCurrTemplate.Length > 2)
                            {
                                var currTemplateId = Int64.Parse(splitCurrTemplate[0].Trim().Split('[')[1].Trim());
                                var mainUserId = Int64.Parse(splitCurrTemplate[1].Trim());
                                var delegateUserId = Int64.Parse(splitCurrTemplate[2].Trim().TrimEnd(']').Trim());

                                if (!res.ContainsKey(delegateUserId))
                                {
                                    res.Add(delegateUserId, new Dictionary<Int64, Int64>
                                    {
                                        {
                                            currTemplateId,
                                            mainUserId
                                        }
                                    });
                                }
                                else if (!res[delegateUserId].ContainsKey(currTemplateId))
                                {
                                    res[delegateUserId].Add(currTemplateId, mainUserId);
                                }
                            }

                        }
                        catch (Exception err)
                        {
                            Tools.LogTool.Instance.Error("Error parsing templateCreatedBy values - " + currTemplateCreatedBy, err);
                        }
                    }
                }
            }

            return res;

        }

        /// <summary>
        /// Reads the six Parse{i} keys for rule i, so i=3 reads Parse3FieldID through Parse3From,
        /// and builds a rule from them. Unset keys fall back to 0, an empty string, or "Subject"
        /// for the mail section, so a new rule is returned even when none of the keys exist.
        /// </summary>
        public ParseForField GetParseForField(string configPath, int i)
        {
            Log.GetLog().Debug("Entering GetParseForField, index: " + i + ", configPath: " + configPath);

            var currParseFieldIDKey = "Parse" + i.ToString() + "FieldID";
            var currParseStartKey = "Parse" + i.ToString() + "Start";
            var currParseEndKey = "Parse" + i.ToString() + "End";
            var currParseSubStartKey = "Parse" + i.ToString() + "SubStart";
            var currParseSubLengthKey = "Parse" + i.ToString() + "SubLength";
            var currParseFromKey = "Parse" + i.ToString() + "From";


            // FieldID is read as int and widened to the rule's Int64 property.
            var currParseFieldID = ConfigTool.ReadSettings<int>(configPath, currParseFieldIDKey, 0);
            var currParseStart = ConfigTool.ReadSettings<string>(configPath, currParseStartKey, string.Empty);
            var currParseEnd = ConfigTool.ReadSettings<string>(configPath, currParseEndKey, string.Empty);
            var currParseSubStart = ConfigTool.ReadSettings<int>(configPath, currParseSubStartKey, 0);
            var currParseSubLength = ConfigTool.ReadSettings<int>(configPath, currParseSubLengthKey, 0);
            var currParseFrom = ConfigTool.ReadSettings<string>(configPath, currParseFromKey, "Subject");
            Log.GetLog().Debug("Creating ParseForField, " +
                "FieldID: " + currParseFieldID +
                ", Start: " + currParseStart +
                ", End: " + currParseEnd +
                ", SubStart: " + currParseSubStart +
                ", SubLength: " + currParseSubLength +
                ", MailSection: " + currParseFrom);

            // A fresh object is built on each call, so the rules in ParseForFields never share
            // state.
            var ret = new ParseForField()
                          {
                              FieldID = currParseFieldID,
                              Start = currParseStart,
                              End = currParseEnd,
                              SubStart = currParseSubStart,
                              SubLength = currParseSubLength,
                              MailSection = currParseFrom
                          };

            return ret;

        }


        /// <summary>
        /// Null or empty text yields default(T); otherwise Enum.Parse matches names
        /// case-insensitively, accepts numeric strings, and throws ArgumentException for an unknown
        /// name.
        /// </summary>
        private T ConvertEnum<T>(string s)
        {
            if (string.IsNullOrEmpty(s))
                return default(T);

            return (T)Enum.Parse(typeof(T), s, true);
        }

        /// <summary>
        /// Builds the type name from the assembly name and the setting, so Protocol "Imap" asks for
        /// SelraNia.EmailGateway.Protocols.Imap in the SelraNia.EmailGateway.Protocols assembly.
        /// </summary>
        private IEmailProtocol CreateProtocol(string name)
        {
            var info = Assembly.Load(protocolsAssembly).CreateInstance(string.Format("{0}.{1}",
                                                                                     protocolsAssembly,
                                                                                     name)) as IEmailProtocol;
            // A type that is not found, or one that does not implement IEmailProtocol, leaves info
            // null and ends construction with this exception.
            if (info == null)
                throw new Exception(string.Format("Wrong protocol '{0}'.", name));

            // Connection happens during construction, so whatever Connect throws propagates out of
            // the SimpleMailbox constructor.
            info.Connect(address, username, password, email, properties, false);
            return info;
        }

        /// <summary>
        /// Splits on ';' with empty pieces removed, then splits each piece at its first '=', so
        /// values may themselves contain '='. For example "Port=993;Mode=a=b;junk" gives Port→993
        /// and Mode→a=b, and drops junk. Names are not trimmed, and a repeated name keeps both
        /// values, which NameValueCollection returns comma-joined.
        /// </summary>
        private NameValueCollection ReadProperties(string s)
        {
            var col = new NameValueCollection();

            // The constructor passes string.Empty as the default for this setting.
            var parts = s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var index = part.IndexOf('=');
                if (index != -1)
                {
                    var name = part.Substring(0, index);
                    var value = part.Substring(index + 1);
                    col.Add(name, value);
                }
            }

            return col;
        }

        #endregion
    }
}
