/*
 * Serializable exception type for protocol errors, adding nothing beyond the three standard
 * ApplicationException constructors it passes through.
 */
using System;

namespace SelraNia.EmailGateway.Logic.Errors
{
    [Serializable]
    public class ProtocolException : ApplicationException
    {
        public ProtocolException()
        {
        }

        public ProtocolException( string message )
            : base( message )
        {
        }

        public ProtocolException( string message, Exception innerException )
            : base( message, innerException )
        {
        }
    }
}
