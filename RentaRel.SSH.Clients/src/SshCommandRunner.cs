using System;
using System.Net.Sockets;
using System.Text;
using Rebex.Net;

namespace RentaRel.FinalBuilder.SSH.Clients
{
    public class SshCommandRunner
    {
        private readonly Ssh _ssh;
        private readonly Func<bool> _stopSignalled;
        private readonly int _timeout;
        public Action<string> StdOut { get; set; }
        public Action<string> StdErr { get; set; }

        public SshCommandRunner(Ssh ssh, Func<bool> stopSignalled, int timeout)
        {
            _ssh = ssh;
            _stopSignalled = stopSignalled;
            _timeout = timeout;
        }
        
        //see : https://www.rebex.net/ssh.net/sample-exec.aspx

        public long RunCommand(string command)
        {
            long exitCode = 0;
            SshChannel channel = null;
            try
            {
                // open channel and execute the command
                channel = _ssh.Session.OpenSession();
                channel.RequestExec(command);

                channel.ExtendedDataReceived += channel_ExtendedDataReceived;
                var buffer = new byte[4096];

                // get standard output
                while (!_stopSignalled())
                {
                    // wait until data is available
                    if (!channel.Poll(_timeout * 1000, SocketSelectMode.SelectRead))
                    {
                        exitCode = 999; // timed out: the command is ended before it finished
                        break;
                    }

                    // read one chunk of data (if any)
                    int len = channel.Receive(buffer, 0, buffer.Length);
                    if (len <= 0)
                        break; // end of output

                    if (StdOut != null)
                        StdOut(_ssh.Encoding.GetString(buffer, 0, len));
                }

            }
            catch(Exception ex)
            {
                // the command did not run to its end: not a success unless the server reports an exit status below
                exitCode = 999;
                if (StdErr != null)
                    StdErr(ex.Message);
            }
            finally
            {
                if (channel != null)
                {
                    channel.ExtendedDataReceived -= channel_ExtendedDataReceived;

                    // close SSH channel with exit status reported by the server
                    channel.Close();
                    var exitStatus = channel.ExitStatus;
                    if (exitStatus != null)
                        exitCode = exitStatus.ExitCode;
                }
            }
            return exitCode;
        }

        void channel_ExtendedDataReceived(object sender, SshExtendedDataReceivedEventArgs e)
        {
            var data = e.GetData();
            if (StdErr != null)
                StdErr(_ssh.Encoding.GetString(data, 0, data.Length));
        }
       
    }
}
