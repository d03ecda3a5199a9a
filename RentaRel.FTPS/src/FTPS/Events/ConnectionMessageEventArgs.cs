/*
 * Carries one text message and its message type to event handlers, with both values fixed at
 * construction.
 */
using System;
using RentaRel.CustomActionApi;

namespace RentaRel.FTPS.Events
{
    /// <summary>
    /// Connection Message Event Arguments
    /// </summary>
    internal sealed class ConnectionMessageEventArgs : EventArgs
    {
        public string Message { get; private set; }
        public MessageType Type { get; private set; }


        /// <summary>
        /// The one-argument form marks the message as Activity.
        /// </summary>
        public ConnectionMessageEventArgs(string Message)
        {
            this.Message = Message;
            this.Type = MessageType.Activity;
        }


        public ConnectionMessageEventArgs(string Message, MessageType Type)
        {
            this.Message = Message;
            this.Type = Type;
        }
    } // ConnectionMessageEventArgs
} // RentaRel.FTPS.Events
