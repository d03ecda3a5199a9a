/*
 * Turns numeric codes into readable English text through exact-match switch lookups, with no other
 * state or call order involved. Three tables are independent, one for SSL errors, one for
 * certificate-invalid reasons and one for certificate load errors, so the same number can mean
 * different things in each (2048 is both an SSL entry and a blocked-certificate reason).
 * GetCertLoadError picks a per-encoding table by certificate type. Unmatched codes never throw;
 * they fall back to "Unknown" in the first two tables and "Unknown error" in the load tables.
 */
using System;
using System.Collections.Generic;

namespace RentaRel.FTPS.Utilities
{
  internal static class FTPSErrorCodeHelper
  {
    /// <summary>
    /// Looks up an SSL error code by exact value; any code not listed leaves the "Unknown" default
    /// in place.
    /// </summary>
    public static string GetSSLErrorReason(int ErrorCode)
    {
      // Default returned when no case matches, including for zero or negative codes.
      string ErrorValue = "Unknown";

      switch(ErrorCode)
      {
        case 73728:
          ErrorValue = "Facility SSL";
          break;
        case 75791:
          ErrorValue = "Access Denied";
          break;
        case 75784:
          ErrorValue = "Bad Certificate";
          break;
        case 75778:
          ErrorValue = "Bad Record MAC";
          break;
        case 75787:
          ErrorValue = "SSL Certificate Expired";
          break;
        case 75786:
          ErrorValue = "Certificate Revoked";
          break;
        case 75788:
          ErrorValue = "Certificate Unknown";
          break;
        case 75800:
          ErrorValue = "Close Notify";
          break;
        case 73729:
          ErrorValue = "Connection Cancelled By User";
          break;
        case 75792:
          ErrorValue = "Decode Error";
          break;
        case 75781:
          ErrorValue = "Decompression Failure";
          break;
        case 75793:
          ErrorValue = "Decrypt Errpr";
          break;
        case 75779:
          ErrorValue = "Decryption Failed";
          break;
        case 75794:
          ErrorValue = "Export Restriction";
          break;
        case 75782:
          ErrorValue = "Handshake Failure";
          break;
        case 75789:
          ErrorValue = "Illegal Parameter";
          break;
        case 75796:
          ErrorValue = "Insufficient Security";
          break;
        case 75797:
          ErrorValue = "Internal Error";
          break;
        case 75783:
          ErrorValue = "No Certificate";
          break;
        case 75799:
          ErrorValue = "No Renegotiation";
          break;
        case 2048:
          ErrorValue = "Protocol Error Flag";
          break;
        case 75795:
          ErrorValue = "Protocol Version";
          break;
        case 75780:
          ErrorValue = "Record Overflow";
          break;
        case 73730:
          ErrorValue = "Timeout";
          break;
        case 75777:
          ErrorValue = "Unexpected Message";
          break;
        case 75790:
          ErrorValue = "Unknown Certificate Authority";
          break;
        case 75801:
          ErrorValue = "Unknown Protocol Error";
          break;
        case 75785:
          ErrorValue = "Unsupported Certificate";
          break;
        case 73731:
          ErrorValue = "Unsupported MAC Algorithm";
          break;
        case 75798:
          ErrorValue = "User Canceled";
          break;
      }

      return ErrorValue;
    }

    /// <summary>
    /// Matches the reason code against single-bit values only (1, 2, 4 … 2048), so a combined value
    /// is not split into its parts: 8 | 32 = 40 matches no case and returns "Unknown".
    /// </summary>
    public static string GetCertificateInvalidReason(int ReasonCode)
    {
      // Fallback text for zero, combined or unlisted reason codes.
      string ErrorReasonValue = "Unknown";
      switch(ReasonCode)
      {
        case 1:
          ErrorReasonValue = "Invalid certificate format or certificate is corrupted";
          break;
        case 2:
          ErrorReasonValue = "Certificate is revoked by Issuer";
          break;
        case 4:
          ErrorReasonValue = "Certificate is not valid yet";
          break;
        case 8:
          ErrorReasonValue = "Certificate is expired";
          break;
        case 16:
          ErrorReasonValue = "Certificate contains invalid digital signature, it could be corrupted";
          break;
        case 32:
          ErrorReasonValue = "Issuer (CA) certificate was not found";
          break;
        case 64:
          ErrorReasonValue = "Issuer (CA) certificate was found but it's key usage fields don't allow use of this certificate for signing other certificates";
          break;
        case 128:
          ErrorReasonValue = "Certificate Revocation List for this certificate could not be retrieved and/or validated";
          break;
        case 256:
          ErrorReasonValue = "OCSP response for this certificate could not be retrieved and/or validated";
          break;
        case 512:
          ErrorReasonValue = "Provided certificate doesn't include the specified name and / or IP address. Either the remote side in TLS or sender in S/MIME is misconfigured, or the certificate is misused by the remote side or sender, or authenticity of the remote side or sender is forged";
          break;
        case 1024:
          ErrorReasonValue = "Provided certificate may not be used for chosen activity (identifying TLS server or client or S/MIME message sender)";
          break;
        case 2048:
          ErrorReasonValue = "Provided certificate has been found in the list of blocked certificates";
          break;
      }

      return ErrorReasonValue;
    }

    /// <summary>
    /// Routes the error code to the table for the given encoding; DER, Unknown and any undefined
    /// enum value skip the lookup and return "Unknown error" whatever the code is.
    /// </summary>
    public static string GetCertLoadError(FTPSCertificateType CertificateType, int ErrorCode)
    {
      switch(CertificateType)
      {
        case FTPSCertificateType.PEM:
          return PEMCertLoadError(ErrorCode);
        case FTPSCertificateType.PFX:
          return PFXCertLoadError(ErrorCode);
        case FTPSCertificateType.SPC:
          return SPCCertLoadError(ErrorCode);
        default:
          return "Unknown error";
      }
    }

    /// <summary>
    /// PEM load codes; zero is mapped to "Ok", so a success result passed here yields text rather
    /// than an error.
    /// </summary>
    private static string PEMCertLoadError(int ErrorCode)
    {
      // Every branch below, default included, overwrites this empty value, so the method never
      // returns an empty string.
      string ErrorMessage = string.Empty;

      switch(ErrorCode)
      {
        case 7425:
          ErrorMessage = "Invalid format";
          break;
        case 7426:
          ErrorMessage = "Invalid passphrase";
          break;
        case 7427:
          ErrorMessage = "Not enough space";
          break;
        case 7428:
          ErrorMessage = "Unknown cipher";
          break;
        case 0:
          ErrorMessage = "Ok";
          break;
        default:
          ErrorMessage = "Unknown error";
          break;
      }

      return ErrorMessage;
    }

    /// <summary>
    /// Exact-match table for PFX load codes; anything not listed, zero included, gives "Unknown
    /// error".
    /// </summary>
    private static string PFXCertLoadError(int ErrorCode)
    {
      string ErrorMessage = string.Empty;

      switch(ErrorCode)
      {
        case 7956:
          ErrorMessage = "Buffer too small";
          break;
        case 7948:
          ErrorMessage = "Internal error";
          break;
        case 7937:
          ErrorMessage = "Buffer doesn't contain a valid PFX sequence";
          break;
        case 7942:
          ErrorMessage = "AuthenicatedSafe part of PFX message is invalid";
          break;
        case 7950:
          ErrorMessage = "The certificate contained in the PFX message has invalid format";
          break;
        case 7941:
          ErrorMessage = "PFX message contains invalid content";
          break;
        case 7957:
          ErrorMessage = "Invalid CRL bag";
          break;
        case 7939:
          ErrorMessage = "Some parameters of the PFX message are invalid";
          break;
        case 7953:
          ErrorMessage = "MAC verification failed";
          break;
        case 7943:
          ErrorMessage = "MAC part of PFX message is invalid";
          break;
        case 7955:
          ErrorMessage = "Invalid password was specified. Cannot decrypt certificate";
          break;
        case 7949:
          ErrorMessage = "PBE algorithm params (iteration count and salt) are invalid";
          break;
        case 7952:
          ErrorMessage = "The private key contained in PFX message has invalid format";
          break;
        case 7945:
          ErrorMessage = "The entity located in PFX message has invalid format";
          break;
        case 7944:
          ErrorMessage = "The entity located in PFX message has invalid content type";
          break;
        case 7946:
          ErrorMessage = "The private key contained in PFX message has invalid format";
          break;
        case 7940:
          ErrorMessage = "PFX message version is invalid";
          break;
        case 7954:
          ErrorMessage = "Nothing to save";
          break;
        case 7938:
          ErrorMessage = "The PFX message doesn't contain any certificate";
          break;
        case 7947:
          ErrorMessage = "Unknown PBE algorithm was used to encrypt the message";
          break;
        case 7951:
          ErrorMessage = "The certificate contained in PFX message has unsupported type";
          break;
        case 7958:
          ErrorMessage = "Unsupported CRL type";
          break;
        default:
          ErrorMessage = "Unknown error";
          break;
      }

      return ErrorMessage;
    }

    /// <summary>
    /// Only one SPC load code is known; every other value, zero included, returns "Unknown error".
    /// </summary>
    private static string SPCCertLoadError(int ErrorCode)
    {
      string ErrorMessage = string.Empty;

      switch (ErrorCode)
      {
        case 20487:
          ErrorMessage = "Buffer is too small";
          break;
        default:
          ErrorMessage = "Unknown error";
          break;
      }

      return ErrorMessage;
    }
  }
}
