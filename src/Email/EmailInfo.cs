/*
 * Holds an email's ID and subject; construction with only an ID gives an empty subject, and
 * NonEmptySubject gives callers a display fallback.
 */
using SelraNia.EmailGateway.Logic.Errors;

namespace SelraNia.EmailGateway.Logic.Email
{
    public class EmailInfo : IEmailInfo
    {
        private string id;
        private string subject;

        public EmailInfo( string id )
            : this( id, string.Empty )
        {
        }

        public EmailInfo( string id, string subject )
        {
            // The ID must be non-null and non-empty, while the subject may be empty but not null.
            ExceptionHelper.ThrowIfArgumentNullOrEmpty( id, "id" );
            ExceptionHelper.ThrowIfArgumentNull( subject, "subject" );

            this.id = id;
            this.subject = subject;
        }

        public string ID
        {
            get { return id; }
            set { id = value; }
        }

        public string Subject
        {
            get { return subject; }
            set { subject = value; }
        }

        public string NonEmptySubject
        {
            get
            {
                // Both an empty subject and a null one assigned through the setter read as "No
                // subject".
                return ( string.IsNullOrEmpty( subject ) ) ? "No subject" : subject;
            }
        }
    }
}
