/*
 * Holds a byte count and shows it scaled to the largest binary unit it strictly exceeds, with
 * Size, Unit and UnitAsString all using the same thresholds so the number and its label always
 * agree. For example, 1536 bytes gives Size 1.5, Unit Kilobytes and ToString "1.50 KB". A second
 * constructor builds the byte count from a whole number of a chosen unit. The default struct value
 * holds zero bytes and prints "0.00 B".
 */
namespace RentaRel.FTPS.Utilities
{
  internal struct SizeItem
  {
    private long _size;

    internal long RawSize
    {
      get { return _size; }
    }

    internal double Size
    {
      get
      {
        double Value;

        // Comparisons are strict, so exactly 1024 bytes stays in bytes as "1024.00 B" rather than
        // "1.00 KB".
        if (_size > FTPSDataConstants.OneGB)
          Value = (double)_size / (double)FTPSDataConstants.OneGB;
        else if (_size > FTPSDataConstants.OneMB)
          Value = (double)_size / (double)FTPSDataConstants.OneMB; 
        else if (_size > FTPSDataConstants.OneKB)
          Value = (double)_size / (double)FTPSDataConstants.OneKB;
        else
          Value = (double)_size;
        
        return Value;
      } 
    }

    internal SizeUnit Unit
    {
      get
      {
        if (_size > FTPSDataConstants.OneGB)
          return SizeUnit.Gigabytes;
        else if (_size > FTPSDataConstants.OneMB)
          return SizeUnit.Megabytes;
        else if (_size > FTPSDataConstants.OneKB)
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

    internal SizeItem(long SizeInBytes)
    {
      _size = SizeInBytes;
    }

    /// <summary>
    /// Widens to long before multiplying so large values do not overflow int: 3 GB gives 3 ×
    /// 1073741824 = 3221225472, which is above int.MaxValue.
    /// </summary>
    internal SizeItem(int Size, SizeUnit Unit)
    {
      switch (Unit)
      {
        case SizeUnit.Bytes:
          _size = Size;
          break;
        case SizeUnit.Kilobytes:
          _size = (long)Size * FTPSDataConstants.OneKB;
          break;
        case SizeUnit.Megabytes:
          _size = (long)Size * FTPSDataConstants.OneMB;
          break;
        case SizeUnit.Gigabytes:
          _size = (long)Size * FTPSDataConstants.OneGB;
          break;
        default:
          // Reached only for a SizeUnit value outside the four defined members.
          throw new FTPSOperationException("Invalid SizeUnit");
      }
    }

    /// <summary>
    /// Two decimal places, then the unit label.
    /// </summary>
    public override string ToString()
    {
      return string.Format("{0:0.00} {1}", Size, UnitAsString);
    }
  }
}
