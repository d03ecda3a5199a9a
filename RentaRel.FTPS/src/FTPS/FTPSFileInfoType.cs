/*
 * Kinds of entries a listing can report, with Unknown as zero.
 */
namespace RentaRel {
  namespace FTPS {
    internal enum FTPSFileInfoType : int {
      Unknown = 0,
      Directory = 1,
      File = 2,
      SymbolicLink = 3,
      Special = 4,
    }
  }
}
