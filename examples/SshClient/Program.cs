// The SSH library's example: a RebexClient on a bash shell, then SshCommandRunner on an exec channel.
// Usage: dotnet run --project examples/SshClient -- <host> <port> <user> <password> <fingerprint> <command>
using System;
using Rebex.Net;
using RentaRel.FinalBuilder.SSH.Clients;

if (args.Length != 6)
{
    Console.Error.WriteLine("Usage: SshClient <host> <port> <user> <password> <fingerprint> <command>");
    return 2;
}

var client = new RebexClient { Server = args[0], Port = int.Parse(args[1]), UserName = args[2], Password = args[3], ServerFingerprint = args[4], ShellType = "bash" };
client.OnLog += message => Console.WriteLine("[log] " + message);
client.OnError += message => Console.WriteLine("[error] " + message);
client.OnFingerprintRecieved += fingerprint => Console.WriteLine("[fingerprint] " + fingerprint);
if (!client.Open())
    return 1;
Console.WriteLine("RunCommands: " + client.RunCommands(new[] { args[5] }, 10000));
Console.WriteLine("RunCommand exit code: " + client.RunCommand(args[5], 10000));
client.Close();

using var ssh = new Ssh();
ssh.Connect(args[0], int.Parse(args[1]));
ssh.Login(args[2], args[3]);
var runner = new SshCommandRunner(ssh, () => false, 10000)
{
    StdOut = text => Console.Write("[stdout] " + text),
    StdErr = text => Console.Write("[stderr] " + text)
};
Console.WriteLine("SshCommandRunner exit code: " + runner.RunCommand(args[5]));
ssh.Disconnect();
return 0;
