// Stand-in for SecureBlackbox's simple FTPS client, which no registry serves: only what FTPSObject calls,
// handed on to FluentFTP. SSL 2 and 3 have nothing to map to and are skipped; FTP proxies are not supported.
using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using FluentFTP;
using FluentFTP.Exceptions;

namespace SBSimpleFTPS
{
    /// <summary>A reply that the server refused; ErrorCode is the reply's code, for example 550.</summary>
    public class EElFTPSUnacceptedReplyError : Exception
    {
        public EElFTPSUnacceptedReplyError(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public class TElSimpleFTPSClient : IDisposable
    {
        private FtpClient _client;

        public string Address { get; set; }
        public int Port { get; set; } = 21;
        public string Username { get; set; }
        public string Password { get; set; }
        public bool ImplicitTLS { get; set; }
        public bool EncryptDataChannel { get; set; } = true;
        public bool PassiveMode { get; set; } = true;
        public bool AsciiTransfers { get; set; }
        public bool AllowSelfSigned { get; set; }
        public bool AllowTLS1 { get; set; }
        public bool AllowTLS11 { get; set; }
        public bool AllowTLS12 { get; set; } = true;
        public X509Certificate2 ClientCertificate { get; set; }
        /// <summary>0 is a direct connection; any other proxy type makes Open fail.</summary>
        public int ProxyType { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }

        /// <summary>The last reply from the server, code and text.</summary>
        public string LastReply => _client == null || string.IsNullOrEmpty(_client.LastReply.Code) ? string.Empty
            : _client.LastReply.Code + " " + _client.LastReply.Message;

        public event Action<string> CommandSent;
        public event Action<string> ReplyReceived;
        /// <summary>Total and sent bytes of the file in transfer.</summary>
        public event Action<long, long> Progress;

        public void Open()
        {
            if (ProxyType != 0)
                throw new NotSupportedException("The SecureBlackbox stand-in has no FTP proxy support.");
            _client = new FtpClient(Address, Username, Password, Port);
            _client.Config.EncryptionMode = ImplicitTLS ? FtpEncryptionMode.Implicit : FtpEncryptionMode.Explicit;
            _client.Config.DataConnectionEncryption = EncryptDataChannel;
            _client.Config.DataConnectionType = PassiveMode ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive;
            _client.Config.UploadDataType = AsciiTransfers ? FtpDataType.ASCII : FtpDataType.Binary;
#pragma warning disable SYSLIB0039
            _client.Config.SslProtocols = (AllowTLS1 ? SslProtocols.Tls : 0) | (AllowTLS11 ? SslProtocols.Tls11 : 0) | (AllowTLS12 ? SslProtocols.Tls12 : 0);
#pragma warning restore SYSLIB0039
            if (ClientCertificate != null)
                _client.Config.ClientCertificates.Add(ClientCertificate);
            _client.ValidateCertificate += (control, e) => e.Accept = e.PolicyErrors == SslPolicyErrors.None
                || (AllowSelfSigned && e.PolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors && IsSelfSigned(e.Certificate));
            _client.LegacyLogger = (level, text) =>
            {
                if (text.StartsWith("Command:"))
                    CommandSent?.Invoke(text.Substring(8).Trim());
                else if (text.StartsWith("Response:"))
                    ReplyReceived?.Invoke(text.Substring(9).Trim());
            };
            Run(() => _client.Connect());
        }

        private static bool IsSelfSigned(X509Certificate certificate) => certificate.Subject == certificate.Issuer;

        public void Close()
        {
            _client?.Disconnect();
        }

        public void Upload(string localFile, string remoteFile)
        {
            long total = new FileInfo(localFile).Length;
            Run(() => _client.UploadFile(localFile, remoteFile, FtpRemoteExists.Overwrite, false, FtpVerify.None,
                progress => Progress?.Invoke(total, progress.TransferredBytes)));
        }

        public void MakeDir(string directory) => Run(() => Check(_client.Execute("MKD " + directory)));

        public void ChangeDir(string directory) => Run(() => _client.SetWorkingDirectory(directory));

        /// <summary>FluentFTP's ".." is refused by its path check, so CDUP is sent as it is and its cached directory dropped.</summary>
        public void ChangeDirUp() => Run(() =>
        {
            Check(_client.Execute("CDUP"));
            _client.Status.LastWorkingDir = null;
        });

        public string GetCurrentDir()
        {
            string directory = null;
            Run(() => directory = _client.GetWorkingDirectory());
            return directory;
        }

        private static void Check(FtpReply reply)
        {
            if (!reply.Success)
                throw new FtpCommandException(reply);
        }

        /// <summary>Turns a refused reply, wherever FluentFTP wraps it, into EElFTPSUnacceptedReplyError.</summary>
        private static void Run(Action command)
        {
            try
            {
                command();
            }
            catch (Exception ex)
            {
                for (var inner = ex; inner != null; inner = inner.InnerException)
                    if (inner is FtpCommandException refused && int.TryParse(refused.CompletionCode, out int code))
                        throw new EElFTPSUnacceptedReplyError(code, refused.Message);
                throw;
            }
        }

        public void Dispose()
        {
            _client?.Dispose();
        }
    }
}
