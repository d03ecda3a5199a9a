using System;

namespace RentaRel.FTPS.Events
{
    /// <summary>
    /// Send Control event arg.
    /// </summary>
    internal sealed class ControlSendEventArgs : EventArgs
    {
        public string Command { get; private set; }

        public ControlSendEventArgs(string Command)
        {
            this.Command = Command;
        }
    } // ControlSendEventArgs
} // RentaRel.FTPS.Events
