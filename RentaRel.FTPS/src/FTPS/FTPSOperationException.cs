using System;

namespace RentaRel.FTPS
{
    /// <summary>
    /// An FTPS operation that cannot go on, such as an invalid size unit or a certificate that does not load.
    /// </summary>
    internal sealed class FTPSOperationException : Exception
    {
        public FTPSOperationException(string Message)
            : base(Message)
        {
        }
    } // FTPSOperationException
} // RentaRel.FTPS
