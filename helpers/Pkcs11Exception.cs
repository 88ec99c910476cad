/*
 * Turns PKCS#11 return values into exceptions whose Message is readable text. CheckResult throws
 * for any nonzero value. CheckCryptokiException gives the same wording for errors that the library
 * raises as a CryptokiException. Both paths go through Describe, so the user sees one text per
 * code however the error arrived.
 */
using System;
using Cryptware.NCryptoki;

namespace IxraVik.NCryptoki.Helpers
{
  /// <summary>
  /// A PKCS#11 error, its Message naming it in words.
  /// </summary>
  public class Pkcs11Exception : Exception
  {
    /// <summary>
    /// The Message is fixed here at construction, from Describe, so callers only need to show
    /// Message.
    /// </summary>
    public Pkcs11Exception(int code) : base(Describe(code))
    {
    }

    /// <summary>
    /// Lets CKR_OK (0) pass and throws for any other return value.
    /// </summary>
    public static void CheckResult(int result)
    {
      if (result != 0)
      {
        throw new Pkcs11Exception(result);
      }
    }

    public static string CheckCryptokiException(CryptokiException exception)
    {
      // This returns text rather than throwing, so a catch block can show it directly.
      return Describe(exception.ErrorCode);
    }

    private static string Describe(int code)
    {
      switch (code)
      {
        case 0x05:
          return "General error";
        case 0x30:
          return "Device error";
        case 0x32:
          return "The card was removed";
        case 0xA0:
          return "Incorrect PIN";
        case 0xA1:
          return "The PIN contains invalid characters";
        case 0xA2:
          return "The PIN is too short or too long";
        case 0xA3:
          return "The PIN has expired";
        case 0xA4:
          return "The PIN is locked";
        case 0xE0:
          return "No card in the reader";
        case 0xE1:
          return "The card is not recognized";
        case 0x100:
          return "A user is already logged in";
        case 0x101:
          return "No user is logged in";
        case 0x102:
          return "The PIN is not initialised";
        default:
          // A code outside the table falls back to eight uppercase hex digits. For example,
          // 0x12345 gives "PKCS#11 error 0x00012345".
          return "PKCS#11 error 0x" + code.ToString("X8");
      }
    }
  }
}
