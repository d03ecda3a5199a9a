// Stand-in for Rebex's SSH classes, which NuGet serves only under a paid licence key: only the members that
// RebexClient and SshCommandRunner call, handed on to SSH.NET. The server's fingerprint is the MD5 digest of its
// host key in lowercase hex without colons (ssh-keygen -l -E md5 shows it with colons).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Security.Certificates;
using Rebex.TerminalEmulation;
using Renci.SshNet;

namespace Rebex.Security.Certificates
{
    public class SshFingerprint
    {
        private readonly byte[] _digest;

        public SshFingerprint(byte[] hostKey) { _digest = MD5.HashData(hostKey); }

        public override string ToString() => Convert.ToHexString(_digest).ToLowerInvariant();
    }
}

namespace Rebex.Net
{
    /// <summary>
    /// Only SelectRead exists here, and Poll ignores its mode argument and always waits for output
    /// to read. In Rebex, the mode also selects readiness to write or an error.
    /// </summary>
    public enum SocketSelectMode
    {
        SelectRead
    }

    public class SshException : Exception
    {
        public SshException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class SshSettings
    {
        /// <summary>When set, Connect reads the server's identification line into ServerName.</summary>
        public bool WaitForServerWelcomeMessage { get; set; }
    }

    public class SshPrivateKey
    {
        public SshPrivateKey(string path, string password)
        {
            File = password == null ? new PrivateKeyFile(path) : new PrivateKeyFile(path, password);
        }

        internal PrivateKeyFile File { get; }
    }

    public class SshFingerprintEventArgs : EventArgs
    {
        public SshFingerprint Fingerprint { get; internal set; }
        public bool Accept { get; set; }
    }

    public class SshMessageEventArgs : EventArgs
    {
        public string Message { get; internal set; }
    }

    public class SshAuthenticationRequestItem
    {
        public string Prompt { get; internal set; }
        public string Response { get; set; }
    }

    public class SshAuthenticationRequestEventArgs : EventArgs
    {
        public string Instructions { get; internal set; }
        public IList<SshAuthenticationRequestItem> Items { get; internal set; }
    }

    /// <summary>Carries a tunnel's error; the stand-in opens no tunnels, so it never raises one.</summary>
    public class SshTunnelErrorEventArgs : EventArgs
    {
        public Exception Error { get; internal set; }
    }

    public class SshExtendedDataReceivedEventArgs : EventArgs
    {
        private readonly byte[] _data;
        internal SshExtendedDataReceivedEventArgs(byte[] data) { _data = data; }
        public byte[] GetData() => _data;
    }

    public class SshExitStatus
    {
        internal SshExitStatus(int exitCode) { ExitCode = exitCode; }
        public int ExitCode { get; }
    }

    /// <summary>
    /// Connect reaches the server; Login opens the SSH.NET connection, checking the fingerprint and authenticating.
    /// </summary>
    public class Ssh : IDisposable
    {
        private SshClient _client;
        private string _server;
        private int _port;

        public int Timeout { get; set; } = 60000;
        public SshSettings Settings { get; } = new SshSettings();
        public string ServerName { get; private set; }
        public Encoding Encoding { get; } = Encoding.UTF8;
        public SshSession Session { get; private set; }
        public bool IsConnected => _client?.IsConnected ?? _server != null;

        public event EventHandler<SshFingerprintEventArgs> FingerprintCheck;
        public event EventHandler<SshMessageEventArgs> BannerReceived;
        public event EventHandler<SshAuthenticationRequestEventArgs> AuthenticationRequest;
        public event EventHandler<SshTunnelErrorEventArgs> TunnelError;

        public void Connect(string serverName, int serverPort)
        {
            try
            {
                using var socket = new TcpClient();
                if (!socket.ConnectAsync(serverName, serverPort).Wait(Timeout))
                    throw new TimeoutException(string.Format("Connecting to {0}:{1} timed out.", serverName, serverPort));
                if (Settings.WaitForServerWelcomeMessage)
                {
                    socket.ReceiveTimeout = Timeout;
                    ServerName = new StreamReader(socket.GetStream(), Encoding.ASCII).ReadLine();
                }
            }
            catch (Exception ex)
            {
                throw new SshException((ex.InnerException ?? ex).Message, ex);
            }
            _server = serverName;
            _port = serverPort;
        }

        public void Login(string userName, string password)
        {
            var interactive = new KeyboardInteractiveAuthenticationMethod(userName);
            interactive.AuthenticationPrompt += (sender, e) =>
            {
                var items = e.Prompts.Select(p => new SshAuthenticationRequestItem { Prompt = p.Request }).ToList();
                AuthenticationRequest?.Invoke(this, new SshAuthenticationRequestEventArgs { Instructions = e.Instruction, Items = items });
                foreach (var (prompt, item) in e.Prompts.Zip(items))
                    prompt.Response = item.Response ?? password;
            };
            Open(new ConnectionInfo(_server, _port, userName, new PasswordAuthenticationMethod(userName, password), interactive));
        }

        public void Login(string userName, SshPrivateKey privateKey)
            => Open(new ConnectionInfo(_server, _port, userName, new PrivateKeyAuthenticationMethod(userName, privateKey.File)));

        private void Open(ConnectionInfo connectionInfo)
        {
            if (_server == null)
                throw new SshException("Not connected.");
            connectionInfo.Timeout = TimeSpan.FromMilliseconds(Timeout);
            connectionInfo.AuthenticationBanner += (sender, e) => BannerReceived?.Invoke(this, new SshMessageEventArgs { Message = e.BannerMessage });
            bool rejected = false;
            var client = new SshClient(connectionInfo);
            client.HostKeyReceived += (sender, e) =>
            {
                var check = new SshFingerprintEventArgs { Fingerprint = new SshFingerprint(e.HostKey), Accept = FingerprintCheck == null };
                FingerprintCheck?.Invoke(this, check);
                e.CanTrust = check.Accept;
                rejected = !check.Accept;
            };
            try
            {
                client.Connect();
            }
            catch (Exception ex)
            {
                client.Dispose();
                throw new SshException(rejected ? "The server's fingerprint was not accepted." : ex.Message, ex);
            }
            _client = client;
            ServerName ??= connectionInfo.ServerVersion;
            Session = new SshSession(client);
        }

        /// <summary>Throws when the connection is no longer usable.</summary>
        public void CheckConnectionState()
        {
            if (!IsConnected)
                throw new SshException("Not connected.");
            _client?.SendKeepAlive();
        }

        public Scripting StartScripting(TerminalOptions options)
            => new Scripting(_client.CreateShellStream("xterm", options.Columns, 24, 0, 0, 65536), Encoding);

        public void Disconnect()
        {
            _client?.Disconnect();
            _server = null;
        }

        public void Dispose()
        {
            _client?.Dispose();
            _client = null;
        }
    }

    public class SshSession
    {
        private readonly SshClient _client;

        internal SshSession(SshClient client) { _client = client; }

        public SshChannel OpenSession() => new SshChannel(_client);
    }

    /// <summary>
    /// An exec channel: standard output is read through Poll and Receive, standard error comes as events that Poll
    /// and Receive raise on the caller's thread; the output ends only after standard error has ended and been raised.
    /// </summary>
    public class SshChannel
    {
        private readonly SshClient _client;
        private readonly LinkedList<byte[]> _received = new LinkedList<byte[]>();
        private readonly Queue<byte[]> _errors = new Queue<byte[]>();
        private SshCommand _command;
        private IAsyncResult _execution;
        private Task _readers;
        private int _reading;

        internal SshChannel(SshClient client) { _client = client; }

        public event EventHandler<SshExtendedDataReceivedEventArgs> ExtendedDataReceived;

        public SshExitStatus ExitStatus { get; private set; }

        public void RequestExec(string command)
        {
            _command = _client.CreateCommand(command);
            _execution = _command.BeginExecute();
            _reading = 2;
            _readers = Task.WhenAll(
                Task.Run(() => Pump(_command.OutputStream, data => _received.AddLast(data))),
                Task.Run(() => Pump(_command.ExtendedOutputStream, data => _errors.Enqueue(data))));
        }

        private void Pump(Stream stream, Action<byte[]> hold)
        {
            var buffer = new byte[4096];
            int length;
            while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                lock (_received) { hold(buffer.AsSpan(0, length).ToArray()); Monitor.PulseAll(_received); }
            lock (_received) { _reading--; Monitor.PulseAll(_received); }
        }

        /// <summary>
        /// Raises held standard error until output can be read or both streams have ended (true), or the deadline
        /// passes (false); no deadline waits without end.
        /// </summary>
        private bool Wait(DateTime? deadline)
        {
            while (true)
            {
                byte[] error;
                lock (_received)
                {
                    if (_errors.Count == 0)
                    {
                        if (_received.Count > 0 || _reading == 0)
                            return true;
                        var left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero || !Monitor.Wait(_received, left ?? Timeout.InfiniteTimeSpan))
                            return false;
                        continue;
                    }
                    error = _errors.Dequeue();
                }
                ExtendedDataReceived?.Invoke(this, new SshExtendedDataReceivedEventArgs(error));
            }
        }

        /// <summary>True when output can be read (or the output has ended) within the time given in microseconds.</summary>
        public bool Poll(int microSeconds, SocketSelectMode mode) => Wait(DateTime.UtcNow.AddTicks(microSeconds * 10L));

        /// <summary>Reads received output; 0 once the output has ended.</summary>
        public int Receive(byte[] buffer, int offset, int count)
        {
            Wait(null);
            lock (_received)
            {
                if (_received.Count == 0)
                    return 0;
                var data = _received.First.Value;
                _received.RemoveFirst();
                int length = Math.Min(count, data.Length);
                Array.Copy(data, 0, buffer, offset, length);
                if (length < data.Length)
                    _received.AddFirst(data.AsSpan(length).ToArray());
                return length;
            }
        }

        /// <summary>Ends the command if it still runs, and takes its exit status.</summary>
        public void Close()
        {
            if (_command == null)
                return;
            if (!_execution.IsCompleted)
                _command.CancelAsync();
            try
            {
                _command.EndExecute(_execution);
                _readers.Wait();
            }
            catch (Exception)
            {
                // a cancelled command has no exit status to take
            }
            ExitStatus = _command.ExitStatus is int code ? new SshExitStatus(code) : null;
            _command.Dispose();
            _command = null;
        }
    }
}
