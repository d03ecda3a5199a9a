/*
 * Binary size units, ordered from bytes to gigabytes.
 */
namespace RentaRel {
  namespace FTPS.Utilities {
    internal enum SizeUnit : int {
      Bytes = 0,
      Kilobytes = 1,
      Megabytes = 2,
      Gigabytes = 3,
    }
  }
}
