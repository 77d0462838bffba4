#region Using

using SelraNia.EmailGateway.Logic.Errors;

#endregion

namespace SelraNia.EmailGateway.Logic.Email {

    /// <summary>
    /// Defines the interface for an email header.
    /// </summary>
    public interface IEmailInfo {
        string ID { get; set; }
        string Subject { get; set; }
        string NonEmptySubject { get; }
    }
}
