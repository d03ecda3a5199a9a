/*
 * Certificate file encodings; DER and Unknown have no load-error table.
 */
namespace RentaRel {
  namespace FTPS.Utilities {
    internal enum FTPSCertificateType : int {
      Unknown = 0,
      DER = 1,
      PEM = 2,
      PFX = 3,
      SPC = 4,
    }
  }
}
