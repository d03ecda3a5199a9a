/*
 * Carries the outcome of loading one certificate to event handlers: the file, its type, a success
 * flag and a failure reason text. Every value is fixed by the constructor, since all setters are
 * private.
 */
using System;

namespace RentaRel.FTPS.Events
{
    /// <summary>
    /// Event args for dealing with certificate loading.
    /// </summary>
    internal sealed class CertificateLoadedEventArgs : EventArgs
    {
        public string CertificateFile { get; private set; }
        public string CertificateType { get; private set; }
        public bool Success { get; private set; }
        public string FailureReason { get; private set; }


        public CertificateLoadedEventArgs(string certFile, string certType, bool success, string failureReason)
        {
            CertificateFile = certFile;
            CertificateType = certType;
            Success = success;
            FailureReason = failureReason;
        }
    } // CertificateLoadedEventArgs
} // RentaRel.FTPS.Events
