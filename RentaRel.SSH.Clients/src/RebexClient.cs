/*
 * Wraps a Rebex Ssh client so a caller can connect, log in and run shell commands through an
 * interactive terminal session, with output and errors reported through events. Open builds the
 * client when needed, connects, and logs in by private key or password. The FingerprintCheck
 * handler accepts the server only when its fingerprint equals ServerFingerprint with colons
 * removed. RunCommands and RunCommand share one Scripting session, built on first use, which sets
 * a fixed prompt for the chosen ShellType so each command's output can be read up to that prompt.
 * RunCommand then asks the shell for the last exit status, and Close or a failed command drops the
 * session so the next command starts a fresh one.
 */
using System;
using System.Text.RegularExpressions;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.TerminalEmulation;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FinalBuilder.SSH.Clients
{
    /// <summary>
    /// Signature shared by OnLog and OnError; each call receives one text message.
    /// </summary>
    public delegate void TLog(string message);
    /// <summary>
    /// Handler for OnFingerprintRecieved, given the server key fingerprint as text before it is
    /// compared with ServerFingerprint.
    /// </summary>
    public delegate void TServerFingerprintRecieved(string fingerprint);
     
    public class RebexClient : IProjectObject
    {
        /// <summary>
        /// Terminal session reused across RunCommands and RunCommand calls; null until GetScripting
        /// first builds it, and null again after CloseScripting.
        /// </summary>
        private Scripting _scripting;
        /// <summary>
        /// Created by InitialiseClient when Open finds it null, and set back to null by
        /// ReleaseClient, so after Close the next Open builds a new client with fresh event
        /// handlers.
        /// </summary>
        private Ssh SSHClient { get; set; }
        public string UserName { get; set; }
        public string Server { get; set; }
        /// <summary>
        /// Write-only from outside; used for password login and to answer sudo prompts.
        /// </summary>
        public string Password { protected get; set; }

        /// <summary>
        /// Answer to a plain "Password:" prompt, such as one from su; when null, Password is sent
        /// instead.
        /// </summary>
        public string SUPassword { protected get; set; }
        public string PrivateKeyFile { get; set; }
        public string PrivateKeyPassword { get; set; }
        /// <summary>
        /// Copied to the Ssh client only when InitialiseClient creates it, so a change takes effect
        /// after the next Close and Open; it is separate from the per-command timeout given to
        /// RunCommands and RunCommand.
        /// </summary>
        public int Timeout { get; set; } = 5000;
        /// <summary>
        /// Open falls back to 22 when this is zero or negative.
        /// </summary>
        public int Port { get; set; } = 22;
        /// <summary>
        /// Expected host key fingerprint; colons are removed before comparison, and when empty
        /// every server is rejected.
        /// </summary>
        public string ServerFingerprint { get; set; }

        /// <summary>
        /// Compared case-insensitively in SetPrompt to choose how the prompt and the exit-status
        /// command are set; it must hold a value before the first command runs.
        /// </summary>
        public string ShellType { get; set; }

        public bool VerboseLogging { get; set; }

        public event TLog OnLog;
        public event TLog OnError;
        public event TServerFingerprintRecieved OnFingerprintRecieved;

        /// <summary>
        /// Shell command whose output RunCommand parses as the exit code of the command before it;
        /// chosen per shell in SetPrompt.
        /// </summary>
        private string _errorLevelCmd;
        /// <summary>
        /// Matches a generic prompt such as "Password:" but not "[sudo] password for name:", which
        /// RunCommand and RunCommands test for separately.
        /// </summary>
        private Regex _passwordPrompt = new Regex("[Pp]assword:");

        public string Category => "SSH";

        public string Name { get; set; }

        public Func<bool> StopSignalled { get; set; }

        public RebexClient()
        {
        }

        /// <summary>
        /// Disconnects without releasing the client and swallows every exception; the Ssh object is
        /// kept, and a later Open connects it again.
        /// </summary>
        public void Terminate()
        {
            try
            {
                Log("Terminating..");
                CloseScripting();
                SSHClient?.Disconnect();
            }
            catch (Exception)
            {
            }
        }

        public void Reset()
        {
            Close();
        }

        /// <summary>
        /// Drops the scripting session first, then disconnects and disposes the client; an
        /// exception is only logged.
        /// </summary>
        public void Close()
        {
            CloseScripting();
            if (SSHClient != null)
            {
                try
                {
                    if (SSHClient.IsConnected)
                        SSHClient.Disconnect();

                    ReleaseClient();
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns true at once when already connected; otherwise connects and then logs in,
        /// returning false after reporting any failure through Error.
        /// </summary>
        public bool Open()
        {
            if (SSHClient == null)
                InitialiseClient();

            if (!IsConnected)
            {
                // A session from an earlier connection can't be reused, so it is dropped before
                // reconnecting.
                CloseScripting();

                // Example: Port 0 or -1 connects on 22, while Port 2222 stays 2222.
                var port = Port <= 0 ? 22 : Port;

                VerboseLog($"Initiating SSH connection to {Server} for {UserName} on port {port}");

                try
                {
                    SSHClient.Connect(Server, port);
                    if(!string.IsNullOrEmpty(SSHClient.ServerName))
                        VerboseLog("Server software identified itself as: " + SSHClient.ServerName);
                }
                catch (Exception ex)
                {
                    // On failure the server's name is logged even when VerboseLogging is off;
                    // Close isn't called, so the same client object is reused by the next Open.
                    if(!string.IsNullOrEmpty(SSHClient.ServerName))
                        Log("Server software identified itself as: " + SSHClient.ServerName);

                    Error(ex.Message);
                    return false;
                }

                try
                {
                    if(!string.IsNullOrEmpty(PrivateKeyFile))
                    {
                        VerboseLog("Loading private key file " + PrivateKeyFile);
                        // An empty key password is passed as null, meaning an unprotected key.
                        var keyPassword = string.IsNullOrEmpty(PrivateKeyPassword) ? null : PrivateKeyPassword;
                        var privateKey = new SshPrivateKey(PrivateKeyFile, keyPassword);

                        VerboseLog("Attempting login with private key file " + PrivateKeyFile);
                        try
                        {
                            SSHClient.Login(UserName, privateKey);
                        }
                        catch (SshException ex)
                        {
                            //many ubuntu based systems, enable multi-factor auth
                            //which means successful login with pub key errors
                            //the fix is to add the following to the sshd config on the server
                            //AuthenticationMethods publickey,password publickey,keyboard-interactive
                            if(ex.Message.Contains("partially successful"))
                            {
                                // The key was accepted but the server wants a second method, so
                                // the same session completes login with Password; any other SSH
                                // error is rethrown to the outer handler.
                                VerboseLog(ex.Message ?? "");
                                SSHClient.Login(UserName, Password);
                            }
                            else
                                throw;  
                        }
                    }
                    else
                        SSHClient.Login(UserName, Password);

                    Log("Login successful");
                    return true;
                }
                catch (Exception ex)
                {
                    Error(ex.Message);
                    // a failed login leaves the socket connected, so the next Open must connect again
                    Close();
                    return false;
                }
            }
            else
                return true;

        }

        /// <summary>
        /// True only when the client exists, reports itself connected, and CheckConnectionState
        /// doesn't throw; a dropped link found by that check gives false rather than an exception.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (SSHClient == null || !SSHClient.IsConnected)
                    return false;

                try
                {
                    SSHClient.CheckConnectionState();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds the session on the first call; later calls reuse it and only replace its timeout,
        /// so each command runs with the timeout it was given.
        /// </summary>
        private Scripting GetScripting(int timeout)
        {
            if (_scripting == null)
                _scripting = ConfigureScripting(timeout);
            else
                _scripting.Timeout = timeout;

            return _scripting;
        }

        /// <summary>
        /// Clears the field in finally, so even a failing Close forces the next GetScripting to
        /// build a new session and set the prompt again.
        /// </summary>
        private void CloseScripting()
        {
            if (_scripting == null)
                return;

            try
            {
                _scripting.Close();
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                _scripting = null;
            }

        }

        private Scripting ConfigureScripting(int timeout)
        {
            var terminalOptions = new TerminalOptions();
            terminalOptions.AutoWrapMode = AutoWrapMode.NoAutoWrap;
            terminalOptions.IgnoreSubstituteCharacter = true;

            // Needs a connected, logged-in client; the session is configured here before
            // GetScripting hands it out.
            var scripting = SSHClient.StartScripting(terminalOptions);


            scripting.Timeout = timeout;
            scripting.TrimReadUntilResponse = true;

            SetPrompt(scripting);
            return scripting;
        }

        private void SetPrompt(Scripting scripting)
        {
            // Fixed prompt text each shell is told to print, so ReadUntilPrompt can find the end
            // of every command's output.
            var prompt = "FBAT-XXX>";
            var promptCmd = string.Empty;
            // Default for POSIX shells; the cases below override it for cmd and PowerShell.
            _errorLevelCmd = "echo $?";

            switch (ShellType.ToLower())
            {
                case "csh":
                case "tcsh":
                    promptCmd = "set prompt='" + prompt + "'";
                    break;
                case "ksh":
                case "bash":
                    promptCmd = "PS1='" + prompt + "'";
                    break;
                case "sh":
                    promptCmd = "PS1='" + prompt + "'";
                    // PS2 is cleared so continuation lines don't print a secondary prompt into the
                    // output.
                    scripting.SendCommand("PS2=''\n");
                    break;

                case "zsh":
                    promptCmd = "PROMPT='" + prompt + "'";
                    break;
                case "cmd":
                    // In cmd, $g prints '>', so the shown prompt reads FBAT-XXX> like the other
                    // shells.
                    prompt = "FBAT-XXX$g";
                    promptCmd = "PROMPT " + prompt;
                    _errorLevelCmd = "echo %ERRORLEVEL%";
                    break;
                case "psh":
                    promptCmd = $"function prompt {{ '{prompt}'}}";
                    // $? is True or False; RunCommand reads a number
                    _errorLevelCmd = "if ($?) { 0 } else { 1 }";
                    break;
                default:
                    // Unknown shell type, don't mess with prompt
                    prompt = string.Empty;
                    break;
            }

            if (!string.IsNullOrEmpty(prompt))
            {
                // Learns the shell's current prompt so the following SendCommand calls can wait
                // for it.
                scripting.DetectPrompt();
                scripting.Prompt = prompt; // autodetection of prompt can fail if we're connecting to zsh so specify the prompt manually
                if (ShellType.ToLower() == "zsh")
                {
                    VerboseLog("Changing shell to bash");
                    // For zsh the session switches to bash, so the PROMPT command built above is
                    // replaced by the bash PS1 form.
                    scripting.SendCommand("bash");
                    promptCmd = "PS1='" + prompt + "'";
                }
                scripting.SendCommand(promptCmd); // set custom prompt on new shell
                scripting.DetectPrompt(); // set prompt after change of shell type (detectprompt doesn't seem to recognise the discrepancy between a standard shell prompt and the one we've just set)
            }
        }

        /// <summary>
        /// Runs each command in order on the shared session and logs its output; at the first
        /// exception it reports the error, drops the session and returns false. When not connected
        /// it returns false without running anything.
        /// </summary>
        public bool RunCommands(string[] commands, int timeout)
        {
            if (!IsConnected)
                return false;

            var scripting = GetScripting(timeout);
            try
            {
                foreach (string command in commands)
                {
                    VerboseLog("Running : " + command);

                    // Example: "sudo apt update" and "cd / && su root -c ls" take this path; "ls"
                    // does not.
                    if (command.StartsWith("sudo ") || command.Contains(" su "))
                    {
                        // Sent raw rather than with SendCommand because the reply may be a
                        // password prompt instead of the shell prompt.
                        scripting.Send(command + "\n");
                        //need to handle [sudo] password for user: 
                        //echo was turned off so rebex will have already consumed that bit of output

                        var receivedText = scripting.ReadUntil(ScriptEvent.FromRegex("[Pp]assword:"), ScriptEvent.FromRegex("\\[sudo\\] password for " + UserName + "\\:"), ScriptEvent.Prompt);

                        // ReadUntil stops at the first of its three events, so the text shows
                        // whether a password is wanted: a generic prompt gets SUPassword or
                        // Password, the sudo prompt gets Password, and reaching the shell prompt
                        // means none was asked for.
                        if (_passwordPrompt.IsMatch(receivedText))
                        {
                            var password = SUPassword ?? Password;

                            scripting.Send(password + "\n");
                            receivedText = scripting.ReadUntilPrompt();
                        }
                        else if (Regex.IsMatch(receivedText, "\\[sudo\\] password for " + UserName + "\\:"))
                        {
                            scripting.Send(Password + "\n");
                            receivedText = scripting.ReadUntilPrompt();
                        }

                        if (!string.IsNullOrEmpty(receivedText))
                            Log(receivedText);
                    }
                    else
                    {
                        scripting.SendCommand(command);
                        var output = scripting.ReadUntilPrompt();
                        Log(output);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Error(ex.Message);
                CloseScripting();
                return false;
            }
        }

        /// <summary>
        /// Returns the command's exit status as reported by _errorLevelCmd, or 999 when not
        /// connected or when sending or reading fails.
        /// </summary>
        public long RunCommand(string command, int timeout)
        {
            int retCode = 0;
            if (!IsConnected)
                return 999;

            var output = string.Empty;

            var scripting = GetScripting(timeout);
            try
            {

                if (command.StartsWith("sudo ") || command.Contains(" su "))
                {
                    scripting.Send(command + "\n");
                    //need to handle [sudo] password for user: 
                    //echo was turned off so rebex will have already consumed that bit of output

                    output = scripting.ReadUntil(ScriptEvent.FromRegex("[Pp]assword:"), ScriptEvent.FromRegex("\\[sudo\\] password for " + UserName + "\\:"), ScriptEvent.Prompt);

                    if (_passwordPrompt.IsMatch(output))
                    {
                        var password = SUPassword ?? Password;

                        scripting.Send(password + "\n");
                        output = scripting.ReadUntilPrompt();
                    }
                    else if (Regex.IsMatch(output, "\\[sudo\\] password for " + UserName + "\\:"))
                    {
                        scripting.Send(Password + "\n");
                        output = scripting.ReadUntilPrompt();
                    }

                    if (!string.IsNullOrEmpty(output))
                        Log(output);
                }
                else
                {
                    scripting.SendCommand(command);
                    output = scripting.ReadUntilPrompt();

                    if (!string.IsNullOrEmpty(output))
                        Log(output);
                }

                // Once the command's output is read, a second command asks the shell for the last
                // status; its output, for example "1", becomes the return value.
                if (!string.IsNullOrEmpty(_errorLevelCmd))
                {
                    scripting.SendCommand(_errorLevelCmd);
                    output = scripting.ReadUntilPrompt();
                    // If the output isn't a whole number, TryParse leaves retCode at 0, so the
                    // call reports success.
                    int.TryParse(output, out retCode);
                }
                return retCode;
            }
            catch (Exception ex)
            {
                Error(ex.Message);
                // Dropping the session means the next call starts a new one and sets the prompt
                // again, instead of reading leftover output.
                CloseScripting();
                return 999;
            }
        }

        /// <summary>
        /// Passes the message to OnLog only when VerboseLogging is on; unlike Log and Error it is
        /// public.
        /// </summary>
        public virtual void VerboseLog(string message)
        {
            if (VerboseLogging && OnLog != null)
                OnLog(message);
        }

        /// <summary>
        /// With no subscriber the message is dropped.
        /// </summary>
        protected virtual void Log(string message)
        {
            OnLog?.Invoke(message);
        }

        protected virtual void Error(string message)
        {
            OnError?.Invoke(message);
        }

        /// <summary>
        /// Disposes in try/finally so the field is cleared even if Dispose throws, and the next
        /// Open creates a new client.
        /// </summary>
        private void ReleaseClient()
        {
            if (SSHClient == null)
                return;

            CloseScripting();

            SSHClient.AuthenticationRequest -= SSHClient_AuthenticationRequest;
            SSHClient.BannerReceived -= SSHClient_BannerReceived;
            try
            {
                SSHClient.Dispose();
            }
            finally
            {
                SSHClient = null;
            }
        }

        private void InitialiseClient()
        {
            SSHClient = new Ssh();
            SSHClient.AuthenticationRequest += SSHClient_AuthenticationRequest;
            SSHClient.BannerReceived += SSHClient_BannerReceived;
            SSHClient.FingerprintCheck += SSHClient_FingerprintCheck;
            SSHClient.TunnelError += SSHClient_TunnelError;

            SSHClient.Timeout = Timeout;
            SSHClient.Settings.WaitForServerWelcomeMessage = true;
        }

        private void SSHClient_TunnelError(object sender, SshTunnelErrorEventArgs e)
        {
            Log("SSH Tunnel Error : " + e.Error.Message);
        }

        /// <summary>
        /// Decides e.Accept for the server's host key: the fingerprint is first reported to
        /// OnFingerprintRecieved, then accepted only on an exact match with ServerFingerprint.
        /// </summary>
        private void SSHClient_FingerprintCheck(object sender, SshFingerprintEventArgs e)
        {
            var receivedFingerprint = e.Fingerprint.ToString();
            VerboseLog("Server key received, fingerprint " + receivedFingerprint);
            if (OnFingerprintRecieved != null)
                OnFingerprintRecieved(receivedFingerprint);

            if (string.IsNullOrEmpty(ServerFingerprint))
            {
                //without a fingerprint to check against, the server can't be trusted
                e.Accept = false;
                Log(string.Format("No server fingerprint specified, the server's fingerprint {0} was not accepted", receivedFingerprint));
                return;
            }

            // Example: a configured "ab:cd:ef" becomes "abcdef" and must equal the received text
            // exactly, letter case included.
            var fp = ServerFingerprint.Replace(":", string.Empty);
            if (receivedFingerprint == fp)
            {
                e.Accept = true;
                return;
            }

            e.Accept = false;
            Log(string.Format("Server fingerprint {0} did not match the one specified {1}", receivedFingerprint, fp));
        }

        private void SSHClient_BannerReceived(object sender, SshMessageEventArgs e)
        {
            Log(e.Message);
        }

        /// <summary>
        /// Only logs the server's instructions and each prompt; no responses are filled in here.
        /// </summary>
        private void SSHClient_AuthenticationRequest(object sender, SshAuthenticationRequestEventArgs e)
        {
            VerboseLog("Authentication request : " + e.Instructions);
            foreach (var item in e.Items)
            {
                VerboseLog(item.Prompt);
            }
        }
    }
}
