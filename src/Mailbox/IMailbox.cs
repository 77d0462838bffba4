/*
 * Describes one mailbox the gateway serves as a set of read-only settings: the protocol and
 * credentials used to reach it, defaults for the items it creates, subject and description
 * formats, duplicate-search and image-resize options, culture and extra properties.
 */
#region Using

using System.Collections.Generic;
using System.Collections.Specialized;
using SelraNia.Common.Types;
using SelraNia.EmailGateway.Logic.Email;

#endregion

namespace SelraNia.EmailGateway.Logic.Mailbox {
    public interface IMailbox {
        string Email { get; }
        IEmailProtocol Protocol { get; }
        string Address { get; }
        string Username { get; }
        string Password { get; }
        long DefaultTypeId { get; }
        long DefaultUserId { get; }
        List<long> RecipientsIds { get; }
        string SubjectFormat { get; }
        string SubjectIgnore { get; }
        string DescriptionFormat { get; }
        int ResponseLength { get; }
        long SenderFieldId { get; }
        DocRightsEnum ToUserDocRight { get; }
        DocRightsEnum CcUserDocRight { get; }
        string ControlEmail { get; }
        bool ControlEnabled { get; }
        string AttachmentName { get; }
        Dictionary<long, Dictionary<long, long>> TemplateCreatedBy { get; }
        Dictionary<long, Dictionary<long, long>> TemplateCreatedByDelegate { get; }
        int NumberOfParseForFields { get; }
        List<ParseForField> ParseForFields { get; }
        string CustomerName { get; }
        long DuplicatesSearchXDaysBefore { get; }
        bool DuplicatesIncludeSubject { get; }
        bool AtachLinkDocOnPublish { get; }
        int DelayInSeconds { get; }
        int ResizeImageRatio { get; }
        int ResizeImageMinimalSize { get; }
        string ResizeImageNewExtension { get; }
        string ExternalParametersCSV { get; }
        string Culture { get; }
        /// <summary>
        /// Same NameValueCollection type that IEmailProtocol.Connect takes as its properties
        /// argument.
        /// </summary>
        NameValueCollection Properties { get; }
        MailboxMode Mode { get; }
    }
    
    /// <summary>
    /// Unknown is the zero value, so a MailboxMode left unassigned reads as Unknown rather than New
    /// or Update.
    /// </summary>
    public enum MailboxMode {
        Unknown,
        New,
        Update
    }
}
