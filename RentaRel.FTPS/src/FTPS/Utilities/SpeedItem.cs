/*
 * Holds a rate as a byte count in double form and scales it for display with the same strict
 * thresholds as SizeItem, so 1024 stays in bytes. Unlike SizeItem, ToString applies no number
 * format, so the full precision shows: 1536 gives "1.5 KB" and 1000.25 gives "1000.25 B".
 */
namespace RentaRel.FTPS.Utilities
{
  internal struct SpeedItem
  {
    private double _speed;

    internal double RawSpeed
    {
      get { return _speed; }
    }

    internal double Speed
    {
      get
      {
        if (_speed > FTPSDataConstants.OneGB)
          return _speed / (double)FTPSDataConstants.OneGB;
        else if (_speed > FTPSDataConstants.OneMB)
          return _speed / (double)FTPSDataConstants.OneMB;
        else if (_speed > FTPSDataConstants.OneKB)
          return _speed / (double)FTPSDataConstants.OneKB;
        else
          return _speed;
      }
    }

    internal SizeUnit Unit
    {
      get
      {
        if (_speed > FTPSDataConstants.OneGB)
          return SizeUnit.Gigabytes;
        else if (_speed > FTPSDataConstants.OneMB)
          return SizeUnit.Megabytes;
        else if (_speed > FTPSDataConstants.OneKB)
          return SizeUnit.Kilobytes;
        else
          return SizeUnit.Bytes;
      }
    }

    internal string UnitAsString
    {
      get
      {
        string Value = "";

        switch (Unit)
        {
          case SizeUnit.Bytes:
            Value = "B";
            break;
          case SizeUnit.Kilobytes:
            Value = "KB";
            break;
          case SizeUnit.Megabytes:
            Value = "MB";
            break;
          case SizeUnit.Gigabytes:
            Value = "GB";
            break;
        }

        return Value;
      }
    }

    /// <summary>
    /// Stores the value as given; negative or fractional values are kept and display in bytes.
    /// </summary>
    internal SpeedItem(double SpeedInBytes)
    {
      _speed = SpeedInBytes;
    }

    public override string ToString()
    {
      // No format specifier, so output uses the default double text form with culture-dependent
      // separators.
      return string.Format("{0} {1}", Speed, UnitAsString);
    }
  }
}
