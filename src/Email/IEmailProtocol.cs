/*
 * Declares what a mail protocol component offers: connecting with an address, credentials and
 * extra properties, listing message headers, and then reading, dumping, deleting or moving a
 * message identified by one of those headers.
 */
#region Using

using System.Collections.Generic;
using System.Collections.Specialized;

#endregion

namespace SelraNia.EmailGateway.Logic.Email {
    /// <summary>
    /// Defines the interface for an email protocol component.
    /// </summary>
    public interface IEmailProtocol {
        bool Connected { get; }
        void Connect(string address, string username, string password, string email, NameValueCollection properties, bool force);
        void Disconnect();
        List<EmailInfo> ReadMessages();
        EmailMessage ReadMessage(IEmailInfo info);
        void DeleteMessage(IEmailInfo info);
        bool CreateFolder(string path);
        bool MoveMessage(IEmailInfo info, string path, out string location);

        string DumpMessage(IEmailInfo info);
    }

    /// <summary>
    /// Low is the first member and so the default value, which is what an EmailMessage's Importance
    /// holds until it is set.
    /// </summary>
    public enum EmailImportance {
        Low,
        Normal,
        High
    }
}
