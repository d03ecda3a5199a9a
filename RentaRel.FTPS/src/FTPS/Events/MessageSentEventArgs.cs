/*
 * Carries the text of one sent message to event handlers, read-only after construction.
 */
namespace RentaRel.FTPS.Events {
  internal sealed class MessageSentEventArgs : System.EventArgs {
    public string Message {
      get;private set;
    }
    public MessageSentEventArgs(string Message) {
      this.Message = Message;
    }
  }
}
