using System;

namespace RentaRel.FTPS.Events
{
    /// <summary>
    /// Control receive event args.
    /// </summary>
    internal sealed class ControlReceiveEventArgs : EventArgs
    {
        public string Command { get; private set; }

        public ControlReceiveEventArgs(string Command)
        {
            this.Command = Command;
        }

    } // ControlReceiveEventArgs
} // RentaRel.FTPS.Events
