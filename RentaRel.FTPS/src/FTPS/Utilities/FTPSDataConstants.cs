/*
 * Binary byte multiples (powers of 1024) used when scaling sizes and speeds.
 */
namespace RentaRel.FTPS.Utilities {
  internal static class FTPSDataConstants {
    public const int OneKB = 1024;
    public const int OneMB = 1048576;
    public const int OneGB = 1073741824;
  }
}
