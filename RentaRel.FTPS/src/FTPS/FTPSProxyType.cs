/*
 * Proxy modes for connecting, with None as the zero default.
 */
namespace RentaRel {
  namespace FTPS {
    internal enum FTPSProxyType : int {
      None = 0,
      UserSite = 1,
      Site = 2,
      Open = 3,
      UserPass = 4,
      Transparent = 5,
    }
  }
}
