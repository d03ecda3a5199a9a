using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RentaRel.CustomActionApi;
using Xunit;

// The WMI stand-in, the IIS log sink and the test servers' folders are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RentaRel.Tests
{
    /// <summary>Runs steps the way the host does: one host, then Validate and Execute for each step.</summary>
    internal sealed class Build
    {
        public InMemoryHost Host { get; } = new InMemoryHost();

        public bool Run(string action, params (string Name, object Value)[] properties)
            => Host.Run(InMemoryHost.CreateAction(action), Bag(properties));

        public static PropertyBag Bag(params (string Name, object Value)[] properties)
        {
            var bag = new PropertyBag();
            foreach (var (name, value) in properties)
                bag[name] = value;
            return bag;
        }

        public bool Logged(string type, string text) => Host.Log.Any(m => m.Key == type && m.Value.Contains(text));

        public string Messages => string.Join("\n", Host.Log.Select(m => m.Key + ": " + m.Value));
    }

    /// <summary>Starts vsftpd and sshd on 127.0.0.1 through tests/servers.sh, once.</summary>
    internal static class Servers
    {
        public static readonly int FtpsPort = int.Parse(Environment.GetEnvironmentVariable("FTPS_PORT") ?? "2121");
        public static readonly int SshPort = int.Parse(Environment.GetEnvironmentVariable("SSH_PORT") ?? "2222");
        public static readonly string Folder = Environment.GetEnvironmentVariable("SERVERS_DIR") ?? "/tmp/rentarel-servers";
        public const string User = "rrtest", Password = "rr-secret", Home = "/home/rrtest";
        private static readonly Lazy<bool> Started = new Lazy<bool>(Start);

        public static void EnsureStarted() => Assert.True(Started.Value);

        private static bool Start()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "tests", "servers.sh")))
                folder = folder.Parent;
            using var script = Process.Start("bash", Path.Combine(folder.FullName, "tests", "servers.sh"));
            script.WaitForExit();
            return script.ExitCode == 0;
        }
    }
}
