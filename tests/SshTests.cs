/*
 * Tests RebexClient and SshCommandRunner against the local sshd that Servers.EnsureStarted
 * launches once per test run. Client builds a client for the test user with the server's real MD5
 * fingerprint and adds its OnLog and OnError messages to per-test lists, which the asserts then
 * search. The fingerprint is read once, with ssh-keygen, from the host key that the server script
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Rebex.Net;
using RentaRel.FinalBuilder.SSH.Clients;
using Xunit;

namespace RentaRel.Tests
{
    public class SshTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so these lists hold only the current test's
        /// messages.
        /// </summary>
        private readonly List<string> _log = new List<string>(), _errors = new List<string>();

        public SshTests() => Servers.EnsureStarted();

        private RebexClient Client(string shellType = "bash", string password = Servers.Password)
        {
            var client = new RebexClient { Server = "localhost", Port = Servers.SshPort, UserName = Servers.User, Password = password, ShellType = shellType, ServerFingerprint = HostFingerprint.Value };
            client.OnLog += _log.Add;
            client.OnError += _errors.Add;
            return client;
        }

        /// <summary>Read once from the host key that tests/servers.sh made.</summary>
        private static readonly Lazy<string> HostFingerprint = new Lazy<string>(() =>
        {
            // ssh-keygen -l -E md5 prints the key size, then 'MD5:' followed by colon-separated
            // hex, then more fields. The second space-separated field, minus that prefix, is the
            // colon form that ServerFingerprint takes.
            var keygen = Process.Start(new ProcessStartInfo("ssh-keygen", "-l -E md5 -f " + Path.Combine(Servers.Folder, "ssh_host_ed25519_key.pub")) { RedirectStandardOutput = true });
            var output = keygen.StandardOutput.ReadToEnd();
            keygen.WaitForExit();
            return output.Split(' ')[1].Substring("MD5:".Length);
        });

        [Fact]
        public void OpenByPasswordAndRunCommands()
        {
            var client = Client();
            Assert.True(client.Open());
            Assert.True(client.RunCommands(new[] { "echo first", "echo second >&2" }, 10000));
            Assert.Contains("first", _log);
            Assert.Contains("second", _log);
            client.Close();
            Assert.False(client.IsConnected);
            // After Close, RunCommands returns false and RunCommand returns 999, without throwing.
            Assert.False(client.RunCommands(new[] { "echo late" }, 10000));
            Assert.Equal(999, client.RunCommand("echo late", 10000));
        }

        [Fact]
        public void OpenByPrivateKey()
        {
            // With a null password, Open logs in with PrivateKeyFile. Exit code 0 from the test
            // command shows the session runs as the test user.
            var client = Client(password: null);
            client.PrivateKeyFile = Path.Combine(Servers.Folder, "client_key");
            Assert.True(client.Open());
            Assert.Equal(0, client.RunCommand("test \"$USER\" = " + Servers.User, 10000));
            client.Terminate();
            Assert.False(client.IsConnected);
        }

        [Fact]
        public void AWrongPasswordIsAnError()
        {
            // A refused password makes Open return false, with at least one error and no success
            // line in the log.
            Assert.False(Client(password: "wrong").Open());
            Assert.NotEmpty(_errors);
            Assert.DoesNotContain("Login successful", _log);
        }

        [Fact]
        public void TheServerFingerprintMustBeGivenAndMatch()
        {
            var client = Client();
            Assert.True(client.Open());
            // Reset is called before the client is reused with other fingerprints.
            client.Reset();

            // A mismatch is logged with the expected fingerprint's colons removed, and a null
            // fingerprint refuses the server's key outright. Each refusal adds one error, two in
            // all.
            client.ServerFingerprint = "00:11:22:33:44:55:66:77:88:99:aa:bb:cc:dd:ee:ff";
            Assert.False(client.Open());
            Assert.Contains(_log, m => m.StartsWith("Server fingerprint") && m.EndsWith("did not match the one specified 00112233445566778899aabbccddeeff"));

            client.ServerFingerprint = null;
            Assert.False(client.Open());
            Assert.Contains("No server fingerprint specified, the server's fingerprint " + HostFingerprint.Value.Replace(":", "") + " was not accepted", _log);
            Assert.Equal(2, _errors.Count);
        }

        [Theory]
        [InlineData("bash")]
        [InlineData("sh")]
        public void RunCommandReturnsTheExitCode(string shellType)
        {
            var client = Client(shellType);
            Assert.True(client.Open());
            Assert.Equal(0, client.RunCommand("echo done", 10000));
            Assert.Contains("done", _log);
            // (exit 3) ends only a subshell, so RunCommand returns 3 under both bash and sh.
            Assert.Equal(3, client.RunCommand("(exit 3)", 10000));
            client.Close();
        }

        [Fact]
        public void SshCommandRunnerStreamsOutputAndReturnsTheExitCode()
        {
            using var ssh = new Ssh();
            ssh.Connect("localhost", Servers.SshPort);
            ssh.Login(Servers.User, Servers.Password);
            string stdout = "", stderr = "";
            // The cancel callback always returns false here. Output arrives on StdOut and StdErr
            // separately, and RunCommand returns the remote exit status, 4 here.
            var runner = new SshCommandRunner(ssh, () => false, 10000) { StdOut = text => stdout += text, StdErr = text => stderr += text };
            Assert.Equal(4, runner.RunCommand("echo out; echo err >&2; exit 4"));
            Assert.Equal("out\n", stdout);
            Assert.Equal("err\n", stderr);

            // A 500 ms limit against sleep 2 gives 999. A runner over an Ssh that never connected
            // also gives 999 and writes its error text to StdErr.
            Assert.Equal(999, new SshCommandRunner(ssh, () => false, 500).RunCommand("sleep 2"));
            stderr = "";
            Assert.Equal(999, new SshCommandRunner(new Ssh(), () => false, 10000) { StdErr = text => stderr += text }.RunCommand("echo never"));
            Assert.NotEmpty(stderr);
        }
    }
}
