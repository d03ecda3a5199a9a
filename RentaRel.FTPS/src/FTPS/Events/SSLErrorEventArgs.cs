/*
 * Carries an SSL error code with two flags, Fatal and Remote, all fixed at construction through
 * private setters.
 */
using System;

namespace RentaRel.FTPS.Events
{
    internal sealed class SSLErrorEventArgs : EventArgs
    {
        public int ErrorCode { get; private set; }
        public bool Fatal { get; private set; }
        public bool Remote { get; private set; }


        public SSLErrorEventArgs(int ErrorCode, bool Fatal, bool Remote)
        {
            this.ErrorCode = ErrorCode;
            this.Fatal = Fatal;
            this.Remote = Remote;
        }
    }
}
