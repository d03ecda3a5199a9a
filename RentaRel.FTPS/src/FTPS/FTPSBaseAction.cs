/*
 * Base class for FTPS steps. Validate checks the global server settings, then the proxy settings
 * only when a proxy type is set, and then the subclass's own OnValidate. Execute builds an
 * FTPSObject from the FTPS Options, connects it and passes it to OnExecute, and disconnects it in
 * a finally block whatever happens. The connection's events are forwarded to the host as messages:
 * connection messages keep their own type, control commands and replies are sent as Debug, and
 * certificate results are sent as Activity or Error.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS.Events;
using RentaRel.FTPS.Utilities;

namespace RentaRel.FTPS
{
    /// <summary>
    /// Base for the FTPS steps: checks and reads the FTPS Options, connects, runs the step and disconnects.
    /// </summary>
    internal abstract class FTPSBaseAction : StandardAction
    {
        /// <summary>
        /// Used as the prefix of the connection error message that Execute sends.
        /// </summary>
        public abstract string ActionName { get; }

        /// <summary>
        /// Receives an object that is already connected, and its return value becomes Execute's
        /// result. Execute disconnects after this method returns or throws.
        /// </summary>
        public abstract bool OnExecute(FTPSObject ConnectionObject);

        public abstract void OnValidate(ICustomActionValidateContext ValidationContext);

        /// <summary>
        /// Progress is ignored by default. CreateConnection subscribes this method to the
        /// connection's ProgressChanged event, so an override sees every progress report.
        /// </summary>
        protected virtual void OnProgressChanged(object Sender, ProgressChangedEventArgs e)
        {
        }


        /// <summary>
        /// Declared here beside the format form, so that a call with a MessageType keeps its type.
        /// </summary>
        protected new void SendMessage(string Message, MessageType Type)
        {
            base.SendMessage(Message, Type);
        }


        /// <summary>
        /// A call with only a string resolves to this overload, not the params overload, so a
        /// message that contains braces is never formatted.
        /// </summary>
        protected void SendMessage(string Message)
        {
            SendMessage(Message, MessageType.Activity);
        }


        /// <summary>
        /// Format goes through String.Format, so literal braces in a format that has arguments must
        /// be doubled.
        /// </summary>
        protected void SendMessage(string Format, params object[] Args)
        {
            SendMessage(String.Format(Format, Args), MessageType.Activity);
        }


        /// <summary>
        /// The proxy settings are checked only when a proxy type other than None is set.
        /// </summary>
        public override void Validate()
        {
            // Server settings are checked first, then the proxy settings, and the step's own
            // checks come last.
            FTPSOptionsHelper.ValidateServerSettings(Context);

            // The stored option is an integer, which is cast to FTPSProxyType. The same cast is
            // used when the connection is built.
            if ((FTPSProxyType)FTPSOptionsHelper.GetIntegerProperty(Context, FTPSOptionsHelper.OptionsProp_GlobalProxyType) != FTPSProxyType.None)
                FTPSOptionsHelper.ValidateProxySettings(Context);

            OnValidate(Context);
        }


        /// <summary>
        /// A failed connection is an error and fails the step; the connection is always closed afterwards.
        /// </summary>
        public override bool Execute()
        {
            // The connection is built outside the try block. If reading an option throws here, the
            // exception propagates and there is nothing to disconnect.
            var ConnectionObject = CreateConnection();

            try
            {
                try
                {
                    // Connect also loads the client certificate, so a certificate that fails to
                    // load ends up in this catch as well.
                    ConnectionObject.Connect();
                }
                catch (Exception ex)
                {
                    // The message falls back to the step's ActionName, the server and the
                    // exception text, for example "Upload: could not connect to FTPS server
                    // 'host'. reason".
                    SendMessage(String.Format("{0}: could not connect to FTPS server '{1}'. {2}", ActionName, ConnectionObject.Server, ex.Message), MessageType.Error);
                    return false;
                }

                // Exceptions thrown by OnExecute are not caught here. They propagate after the
                // finally block has disconnected.
                return OnExecute(ConnectionObject);
            }
            finally
            {
                // This runs after a failed connect too. FTPSObject.Disconnect closes the client
                // and then disposes it.
                ConnectionObject.Disconnect();
            }
        }


        private FTPSObject CreateConnection()
        {
            // Values from the Expanded getters have their variables expanded. Tokens are
            // decrypted, while ports and the proxy type are taken as raw integers.
            var ConnectionObject = new FTPSObject
            {
                Server = FTPSOptionsHelper.GetStringPropertyExpanded(Context, FTPSOptionsHelper.OptionsProp_GlobalServer),
                Port = FTPSOptionsHelper.GetIntegerProperty(Context, FTPSOptionsHelper.OptionsProp_GlobalPort),
                Username = FTPSOptionsHelper.GetStringPropertyExpanded(Context, FTPSOptionsHelper.OptionsProp_GlobalUsername),
                Password = Decrypt(FTPSOptionsHelper.OptionsProp_GlobalToken),
                CertificateFile = FTPSOptionsHelper.GetStringPropertyExpanded(Context, FTPSOptionsHelper.OptionsProp_GlobalCertFile),
                CertificatePassword = Decrypt(FTPSOptionsHelper.OptionsProp_GlobalCertToken),
                ImplicitSSL = FTPSOptionsHelper.GetBooleanProperty(Context, FTPSOptionsHelper.OptionsProp_GlobalImplicitSSL),
                EncryptDataChannel = FTPSOptionsHelper.GetBooleanProperty(Context, FTPSOptionsHelper.OptionsProp_GlobalEncryptDataChannel),
                PassiveMode = FTPSOptionsHelper.GetBooleanProperty(Context, FTPSOptionsHelper.OptionsProp_GlobalPassiveMode),
                AsciiTransferMode = FTPSOptionsHelper.GetBooleanProperty(Context, FTPSOptionsHelper.OptionsProp_GlobalAsciiTransferMode),
                AllowSelfSigned = FTPSOptionsHelper.GetBooleanProperty(Context, FTPSOptionsHelper.OptionsProp_GlobalAllowSelfSigned),
                // GlobalAllowSSL2 and GlobalAllowSSL3 are not read: the client below offers no SSL 2 or 3.
                AllowTLS1 = FTPSOptionsHelper.GetBooleanProperty(Context, FTPSOptionsHelper.OptionsProp_GlobalAllowTLS1),
                AllowTLS11 = FTPSOptionsHelper.GetBooleanProperty(Context, FTPSOptionsHelper.OptionsProp_GlobalAllowTLS11),
                AllowTLS12 = FTPSOptionsHelper.GetBooleanProperty(Context, FTPSOptionsHelper.OptionsProp_GlobalAllowTLS12),
                ProxyType = (FTPSProxyType)FTPSOptionsHelper.GetIntegerProperty(Context, FTPSOptionsHelper.OptionsProp_GlobalProxyType),
                ProxyHost = FTPSOptionsHelper.GetStringPropertyExpanded(Context, FTPSOptionsHelper.OptionsProp_GlobalProxyHost),
                ProxyPort = FTPSOptionsHelper.GetIntegerProperty(Context, FTPSOptionsHelper.OptionsProp_GlobalProxyPort),
                ProxyUsername = FTPSOptionsHelper.GetStringPropertyExpanded(Context, FTPSOptionsHelper.OptionsProp_GlobalProxyUsername),
                ProxyPassword = Decrypt(FTPSOptionsHelper.OptionsProp_GlobalProxyToken)
            };

            // Connection messages carry their own MessageType. Commands sent and replies received
            // are shown only as Debug.
            ConnectionObject.ConnectionMessage += (Sender, e) => SendMessage(e.Message, e.Type);
            ConnectionObject.ControlSend += (Sender, e) => SendMessage(e.Command, MessageType.Debug);
            ConnectionObject.ControlReceive += (Sender, e) => SendMessage(e.Command, MessageType.Debug);
            // Progress goes to the virtual hook, so each subclass decides what to report.
            ConnectionObject.ProgressChanged += OnProgressChanged;
            // A failed certificate is reported here as an Error. Connect then throws as well, so
            // Execute reports a second error for the failed connection.
            ConnectionObject.CertificateLoaded += (Sender, e) =>
            {
                if (e.Success)
                    SendMessage(String.Format("Loaded {0} certificate '{1}'.", e.CertificateType, e.CertificateFile), MessageType.Activity);
                else
                    SendMessage(String.Format("Failed to load {0} certificate '{1}'. {2}", e.CertificateType, e.CertificateFile, e.FailureReason), MessageType.Error);
            };

            // Nothing is connected yet. Execute calls Connect itself.
            return ConnectionObject;
        }


        /// <summary>
        /// Tokens are stored encrypted; an empty token stays empty.
        /// </summary>
        private string Decrypt(string PropertyName)
        {
            // The token is read raw, without expansion, because it holds encrypted text.
            var Token = FTPSOptionsHelper.GetStringProperty(Context, PropertyName);
            // A null or empty token is returned as it is, without calling DecryptString, so an
            // option that is not set gives an empty password.
            return String.IsNullOrEmpty(Token) ? Token : Context.DecryptString(Token);
        }
    } // FTPSBaseAction
} // RentaRel.FTPS
