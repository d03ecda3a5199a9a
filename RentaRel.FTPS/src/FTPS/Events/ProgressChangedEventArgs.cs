/*
 * Reports transfer progress as total and current counts; a handler can set Cancel to true, which
 * starts out false.
 */
namespace RentaRel.FTPS.Events {
  internal sealed class ProgressChangedEventArgs : System.EventArgs {
    public long Total {
      get;private set;
    }
    public long Current {
      get;private set;
    }
    public bool Cancel {
      get;set;
    }
    public ProgressChangedEventArgs(long Total, long Current) {
      this.Total = Total;
      this.Current = Current;
      Cancel = false;
    }
  }
}
