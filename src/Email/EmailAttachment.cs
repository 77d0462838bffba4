/*
 * Holds one attachment as a name and its raw bytes; the constructor rejects null for either, but
 * the setters accept any value, null included.
 */
using SelraNia.EmailGateway.Logic.Errors;

namespace SelraNia.EmailGateway.Logic.Email
{
    public class EmailAttachment
    {
        private string name;
        private byte[] data;

        public EmailAttachment( string name, byte[] data )
        {
            ExceptionHelper.ThrowIfArgumentNull( name, "name" );
            ExceptionHelper.ThrowIfArgumentNull( data, "data" );

            this.name = name;
            this.data = data;
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }

        public long Size
        {
            // Size is the byte count, and 0 when Data was later set to null.
            get { return ( data == null ) ? 0 : data.Length; }
        }
    }
}
