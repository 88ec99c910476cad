using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Cryptware.NCryptoki;

namespace IxraVik.NCryptoki.Helpers
{
  /// <summary>
  /// Opens the card module and reads and writes the certificates on a token.
  /// </summary>
  public static class CryptokiHelpers
  {
    private const ulong CKA_CLASS = 0x0;
    private const ulong CKA_TOKEN = 0x1;
    private const ulong CKA_PRIVATE = 0x2;
    private const ulong CKA_LABEL = 0x3;
    private const ulong CKA_VALUE = 0x11;
    private const ulong CKA_CERTIFICATE_TYPE = 0x80;
    private const ulong CKA_KEY_TYPE = 0x100;
    private const ulong CKA_SUBJECT = 0x101;
    private const ulong CKA_ID = 0x102;
    private const ulong CKA_DECRYPT = 0x105;
    private const ulong CKA_SIGN = 0x108;
    private const ulong CKA_MODULUS = 0x120;
    private const ulong CKA_PUBLIC_EXPONENT = 0x122;
    private const ulong CKA_PRIVATE_EXPONENT = 0x123;
    private const ulong CKA_PRIME_1 = 0x124;
    private const ulong CKA_PRIME_2 = 0x125;
    private const ulong CKA_EXPONENT_1 = 0x126;
    private const ulong CKA_EXPONENT_2 = 0x127;
    private const ulong CKA_COEFFICIENT = 0x128;
    private const ulong CKO_CERTIFICATE = 0x1;
    private const ulong CKO_PRIVATE_KEY = 0x3;
    private const ulong CKC_X_509 = 0x0;
    private const ulong CKK_RSA = 0x0;

    /// <summary>
    /// Loads the PKCS#11 module at the path and initialises it; a failed C_Initialize throws a
    /// Pkcs11Exception.
    /// </summary>
    public static Cryptoki GetCryptoki(string path)
    {
      var cryptoki = new Cryptoki(path);
      Pkcs11Exception.CheckResult(cryptoki.Initialize());
      return cryptoki;
    }

    /// <summary>
    /// The DER values of the X.509 certificate objects that the session sees.
    /// </summary>
    public static List<byte[]> ScanCertificates(Session session)
    {
      var template = new Dictionary<ulong, object> { { CKA_CLASS, CKO_CERTIFICATE }, { CKA_CERTIFICATE_TYPE, CKC_X_509 } };
      return session.FindObjects(template).Select(handle => session.GetAttributeValue(handle, CKA_VALUE)).ToList();
    }

    public static List<X509Certificate2> ConvertCertificate(List<byte[]> certificates)
    {
      return certificates.Select(value => new X509Certificate2(value)).ToList();
    }

    /// <summary>
    /// Writes the certificate to the token and, when it has one, its RSA private key, both under
    /// the certificate's hash as CKA_ID. The key must be exportable.
    /// </summary>
    public static void ImportCertificate(Session session, X509Certificate2 certificate)
    {
      var id = certificate.GetCertHash();
      var label = certificate.GetNameInfo(X509NameType.SimpleName, false);
      var subject = certificate.SubjectName.RawData;
      session.CreateObject(new Dictionary<ulong, object>
      {
        { CKA_CLASS, CKO_CERTIFICATE }, { CKA_CERTIFICATE_TYPE, CKC_X_509 }, { CKA_TOKEN, true }, { CKA_LABEL, label },
        { CKA_ID, id }, { CKA_SUBJECT, subject }, { CKA_VALUE, certificate.RawData }
      });

      using (var rsa = certificate.GetRSAPrivateKey())
      {
        if (rsa == null)
        {
          return;
        }
        var key = rsa.ExportParameters(true);
        session.CreateObject(new Dictionary<ulong, object>
        {
          { CKA_CLASS, CKO_PRIVATE_KEY }, { CKA_KEY_TYPE, CKK_RSA }, { CKA_TOKEN, true }, { CKA_PRIVATE, true },
          { CKA_LABEL, label }, { CKA_ID, id }, { CKA_SUBJECT, subject }, { CKA_SIGN, true }, { CKA_DECRYPT, true },
          { CKA_MODULUS, key.Modulus }, { CKA_PUBLIC_EXPONENT, key.Exponent }, { CKA_PRIVATE_EXPONENT, key.D },
          { CKA_PRIME_1, key.P }, { CKA_PRIME_2, key.Q }, { CKA_EXPONENT_1, key.DP }, { CKA_EXPONENT_2, key.DQ },
          { CKA_COEFFICIENT, key.InverseQ }
        });
      }
    }
  }
}
