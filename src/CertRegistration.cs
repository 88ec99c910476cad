using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace IDPrimeClient
{
  /// <summary>
  /// Registers a card certificate with Windows: its key is tied to a smart card provider and the
  /// certificate is added to the current user's personal store.
  /// </summary>
  internal static class CertRegistration
  {
    private const uint CERT_KEY_PROV_INFO_PROP_ID = 2;
    private const uint PROV_RSA_FULL = 1;
    private const uint AT_KEYEXCHANGE = 1;

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, uint dwFlags, ref CryptKeyProvInfo pvData);

    /// <summary>
    /// No container name is given, so the provider uses the card's default container. A failed
    /// call throws a Win32Exception with the system's error.
    /// </summary>
    public static void RegisterCertificate(X509Certificate2 certificate, string providerName)
    {
      var keyProvInfo = new CryptKeyProvInfo
      {
        pwszContainerName = null,
        pwszProvName = providerName,
        dwProvType = PROV_RSA_FULL,
        dwFlags = 0,
        cProvParam = 0,
        rgProvParam = IntPtr.Zero,
        dwKeySpec = AT_KEYEXCHANGE
      };
      if (!CertSetCertificateContextProperty(certificate.Handle, CERT_KEY_PROV_INFO_PROP_ID, 0, ref keyProvInfo))
      {
        throw new Win32Exception(Marshal.GetLastWin32Error());
      }

      using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
      {
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
      }
    }
  }
}
