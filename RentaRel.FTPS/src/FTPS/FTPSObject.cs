/*
 * Wraps one TElSimpleFTPSClient. The caller sets the public properties (FTPSBaseAction does this
 * from the FTPS Options), and then Connect loads the optional client certificate, copies every
 * setting onto the client, turns the client's callbacks into this object's events and opens the
 * connection. The transfer and directory methods then call straight through to the client.
 * Disconnect closes the client and disposes it. Because the client is created once with the object
 * and disposed there, each object serves a single connection.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using RentaRel.CustomActionApi;
using RentaRel.FTPS.Events;
using RentaRel.FTPS.Utilities;
using SBSimpleFTPS;

namespace RentaRel.FTPS
{
    /// <summary>
    /// One FTPS connection, set up from the FTPS Options; it reports what the client below reports through events.
    /// </summary>
    internal sealed class FTPSObject
    {
        /// <summary>
        /// Created with the object and disposed in Disconnect, so the object cannot connect again
        /// after it has disconnected.
        /// </summary>
        private readonly TElSimpleFTPSClient _client = new TElSimpleFTPSClient();

        public string Server { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string CertificateFile { get; set; }
        public string CertificatePassword { get; set; }
        public bool ImplicitSSL { get; set; }
        public bool EncryptDataChannel { get; set; }
        public bool PassiveMode { get; set; }
        public bool AsciiTransferMode { get; set; }
        public bool AllowSelfSigned { get; set; }
        public bool AllowTLS1 { get; set; }
        public bool AllowTLS11 { get; set; }
        public bool AllowTLS12 { get; set; }
        public FTPSProxyType ProxyType { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }

        public event EventHandler<ConnectionMessageEventArgs> ConnectionMessage;
        public event EventHandler<ControlSendEventArgs> ControlSend;
        public event EventHandler<ControlReceiveEventArgs> ControlReceive;
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<CertificateLoadedEventArgs> CertificateLoaded;


        /// <summary>
        /// Loads the client certificate, then connects and logs in; throws when either fails.
        /// </summary>
        public void Connect()
        {
            // The certificate is loaded before anything else. If it fails, Connect throws before
            // any setting is copied or any network traffic starts. With no certificate file set,
            // this assigns null.
            _client.ClientCertificate = LoadCertificate();
            _client.Address = Server;
            _client.Port = Port;
            _client.Username = Username;
            _client.Password = Password;
            _client.ImplicitTLS = ImplicitSSL;
            _client.EncryptDataChannel = EncryptDataChannel;
            _client.PassiveMode = PassiveMode;
            _client.AsciiTransfers = AsciiTransferMode;
            _client.AllowSelfSigned = AllowSelfSigned;
            _client.AllowTLS1 = AllowTLS1;
            _client.AllowTLS11 = AllowTLS11;
            _client.AllowTLS12 = AllowTLS12;
            // The proxy type is handed over as its underlying integer value.
            _client.ProxyType = (int)ProxyType;
            _client.ProxyHost = ProxyHost;
            _client.ProxyPort = ProxyPort;
            _client.ProxyUsername = ProxyUsername;
            _client.ProxyPassword = ProxyPassword;
            // The ?. operator lets the client's callbacks fire safely when nobody has subscribed
            // to an event.
            _client.CommandSent += Command => ControlSend?.Invoke(this, new ControlSendEventArgs(Command));
            _client.ReplyReceived += Reply => ControlReceive?.Invoke(this, new ControlReceiveEventArgs(Reply));
            _client.Progress += (Total, Current) => ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(Total, Current));

            // This message gets ConnectionMessageEventArgs' default type. The message after a
            // successful open is sent as Progress.
            ConnectionMessage?.Invoke(this, new ConnectionMessageEventArgs(String.Format("Connecting to {0}:{1}...", Server, Port)));
            // Open throws when connecting or logging in fails, so the "Connected" message is
            // raised only after success.
            _client.Open();
            ConnectionMessage?.Invoke(this, new ConnectionMessageEventArgs(String.Format("Connected to {0} as {1}.", Server, Username), MessageType.Progress));
        }


        public void Disconnect()
        {
            try
            {
                // Close runs inside try, so Dispose happens even when Close throws. The exception
                // from Close still propagates after Dispose has run.
                _client.Close();
            }
            finally
            {
                _client.Dispose();
            }
        }


        /// <summary>
        /// The certificate type comes from the file's extension.
        /// </summary>
        private X509Certificate2 LoadCertificate()
        {
            // With no file set there is no certificate and no CertificateLoaded event.
            if (String.IsNullOrEmpty(CertificateFile))
                return null;

            // The type is worked out before the try block so that the catch can report it. For
            // example, "client.P12" gives PFX.
            var CertificateType = GetCertificateType(CertificateFile);
            try
            {
                X509Certificate2 Certificate;
                switch (CertificateType)
                {
                    case FTPSCertificateType.PEM:
                        // An empty password reads a plain PEM file. Any other password reads it as
                        // an encrypted PEM file.
                        Certificate = String.IsNullOrEmpty(CertificatePassword)
                            ? X509Certificate2.CreateFromPemFile(CertificateFile)
                            : X509Certificate2.CreateFromEncryptedPemFile(CertificateFile, CertificatePassword);
                        break;
                    case FTPSCertificateType.PFX:
                        // The password is always passed for PKCS#12, even when it is null or
                        // empty.
                        Certificate = X509CertificateLoader.LoadPkcs12FromFile(CertificateFile, CertificatePassword);
                        break;
                    case FTPSCertificateType.DER:
                        Certificate = X509CertificateLoader.LoadCertificateFromFile(CertificateFile);
                        break;
                    case FTPSCertificateType.SPC:
                        var Certificates = new X509Certificate2Collection();
                        // A PKCS#7 file can hold several certificates, and only the first is used.
                        // An empty collection makes the index throw, and the catch below handles
                        // that.
                        Certificates.Import(CertificateFile);
                        Certificate = Certificates[0];
                        break;
                    default:
                        // This is thrown inside the try block, so the catch raises a failure event
                        // and wraps the message again, giving "Could not load certificate 'x'.
                        // Unknown certificate type."
                        throw new FTPSOperationException("Unknown certificate type.");
                }

                CertificateLoaded?.Invoke(this, new CertificateLoadedEventArgs(CertificateFile, CertificateType.ToString(), true, String.Empty));
                return Certificate;
            }
            catch (Exception ex)
            {
                // Subscribers hear about the failure before the wrapping exception is thrown. Only
                // the original message is kept, not the inner exception.
                CertificateLoaded?.Invoke(this, new CertificateLoadedEventArgs(CertificateFile, CertificateType.ToString(), false, ex.Message));
                throw new FTPSOperationException(String.Format("Could not load certificate '{0}'. {1}", CertificateFile, ex.Message));
            }
        }


        private static FTPSCertificateType GetCertificateType(string FileName)
        {
            // The extension is compared in lowercase, so ".PEM" also gives PEM. A file with no
            // extension gives an empty string and therefore Unknown.
            switch (Path.GetExtension(FileName).ToLowerInvariant())
            {
                case ".pem":
                    return FTPSCertificateType.PEM;
                case ".pfx":
                case ".p12":
                    return FTPSCertificateType.PFX;
                case ".der":
                case ".cer":
                    return FTPSCertificateType.DER;
                case ".spc":
                case ".p7b":
                    return FTPSCertificateType.SPC;
                default:
                    return FTPSCertificateType.Unknown;
            }
        }


        /// <summary>
        /// This and the directory methods below need a successful Connect first. They pass their
        /// arguments to the client unchanged, and any exception from the client propagates to the
        /// caller.
        /// </summary>
        public void UploadFile(string LocalFile, string RemoteFile)
        {
            _client.Upload(LocalFile, RemoteFile);
        }


        public void CreateDirectory(string Directory)
        {
            _client.MakeDir(Directory);
        }


        public void ChangeDirectory(string Directory)
        {
            _client.ChangeDir(Directory);
        }


        public void ChangeUpDirectory()
        {
            _client.ChangeDirUp();
        }


        public string GetCurrentDirectory()
        {
            return _client.GetCurrentDir();
        }


        /// <summary>
        /// Returns the client's most recent server reply text, for example so that a step can
        /// include it in an error.
        /// </summary>
        public string GetLastReply()
        {
            return _client.LastReply;
        }
    } // FTPSObject
} // RentaRel.FTPS
