/*
 * A window that loads a PFX or P12 file with its password and logs the normal user onto the card
 * of the given slot with the entered PIN. It then writes the certificate with
 * CryptokiHelpers.ImportCertificate. Logout and session close sit in nested finally blocks, so the
 * card is left logged out and the session closed even when the import fails. On success the window
 * refreshes the main window's certificate list and closes itself. Every failure ends in a message
 * box, and the window stays open so the user can retry.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using Microsoft.Win32;
using Cryptware.NCryptoki;
using IxraVik.NCryptoki.Helpers;

namespace IDPrimeClient
{
  /// <summary>
  /// Interaction logic for ImportCertificate.xaml
  /// </summary>
  public partial class ImportCertificate : Window
  {
    private readonly Slot _slot;

    /// <summary>
    /// All imports from this window go to the token of this slot.
    /// </summary>
    public ImportCertificate(Window parent, Slot slot)
    {
      Owner = parent;
      InitializeComponent();
      _slot = slot;
      CertificateFile.Focus();
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
      var dialog = new OpenFileDialog { Filter = "PFX files (*.pfx;*.p12)|*.pfx;*.p12|All files (*.*)|*.*" };
      if (dialog.ShowDialog(this) == true)
      {
        CertificateFile.Text = dialog.FileName;
      }
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // Exportable, so that ImportCertificate can read the private key and write it to the card.
        var certificate = new X509Certificate2(CertificateFile.Text, CertificatePassword.Password, X509KeyStorageFlags.Exportable);
        // The session is opened before login. If Login fails, CheckResult throws and only the
        // outer finally runs, so Logout is only called after a successful login.
        Session session = _slot.Token.OpenSession();
        try
        {
          // User type 1 is the PKCS#11 normal user, who owns the objects on the card.
          Pkcs11Exception.CheckResult(session.Login(1, Pin.Password));
          try
          {
            CryptokiHelpers.ImportCertificate(session, certificate);
          }
          finally
          {
            session.Logout();
          }
        }
        finally
        {
          session.Close();
        }
        MessageBox.Show(this, "Certificate is imported", "Import certificate", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        // The refresh handler is called directly, with null event arguments, to reload the list
        // that now includes the new certificate.
        MainWindow.Instance.RefreshCertificatesButton_Click(this, null);
        Close();
      }
      catch (Pkcs11Exception pkcs11Exception)
      {
        // A login failure arrives here with text from Describe. For example, a return of 0xA0
        // shows "Incorrect PIN".
        MessageBox.Show(pkcs11Exception.Message, "Import certificate", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
      catch (CryptokiException cryptokiEx)
      {
        // These are errors the library throws rather than returns, shown with the same wording as
        // returned codes.
        MessageBox.Show(this, Pkcs11Exception.CheckCryptokiException(cryptokiEx), "Import certificate", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
      catch (Exception ex)
      {
        // Other failures land here, such as a missing file or a wrong PFX password rejected by the
        // X509Certificate2 constructor.
        MessageBox.Show(ex.Message, "Import certificate", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }
  }
}
