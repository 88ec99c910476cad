/*
 * Main window that loads a PKCS#11 library, lists the usable token slots and shows the
 * certificates on the selected token. Selecting a card in the Cards list drives the rest of the
 * window. It enables the action buttons, replaces the shared session and reloads the certificate
 * list, while the PIN, import and refresh buttons act on that selected slot. The Cryptoki object
 * lives as long as the window and is finalized when it closes. At startup the window also checks
 * one smart-card registry entry and offers to delete it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Cryptware.NCryptoki;
using IxraVik.NCryptoki.Helpers;

namespace IDPrimeClient
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Assigned only after the slot scan and registry check finish, so other code in the assembly
    /// reaches a fully built window.
    /// </summary>
    internal static MainWindow Instance;
    /// <summary>
    /// Created once in the constructor and finalized in OnClosing; every slot and token shown here
    /// comes from it.
    /// </summary>
    private readonly Cryptoki _cryptoki;
    /// <summary>
    /// Session on the selected token, replaced on each selection change and closed before a rescan;
    /// FindCertificates opens its own session instead.
    /// </summary>
    private Session session;

    public MainWindow()
    {
      InitializeComponent();
      // The library must be loaded before GetUsableSlots, which reads ActiveSlots from it.
      _cryptoki = CryptokiHelpers.GetCryptoki("IDPrimePKCS11.dll");
      GetUsableSlots();
      CheckRegistry();
      Instance = this;
      VersionLabel.Text = "ver.: " + Assembly.GetExecutingAssembly().GetName().Version;
    }

    /// <summary>
    /// Only acts when the subkey exists. A non-administrator gets an explanation and nothing
    /// changes. An administrator is asked Yes/No, and only Yes deletes the subkey.
    /// </summary>
    private void CheckRegistry()
    {
      var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Calais\SmartCards\ActivIdentity ActivClient (JavaCard #1)");

      if (key != null)
      {
        // Only the key's existence is needed, so its handle is released before the checks below.
        key.Close();
        if (!IsUserAdministrator())
        {
          MessageBox.Show(this, "For Gemalto smart cards to work properly you need to make a small change in your system. If you want to do this, you need to run this tool in administrator mode.", "Registry correction", MessageBoxButton.OK, MessageBoxImage.Question);
          return;
        }

        if (MessageBox.Show(this, "For Gemalto smart cards to work properly you need to make a small change in your system. Would you like to do this? ", "Registry correction", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\Microsoft\Cryptography\Calais\SmartCards\ActivIdentity ActivClient (JavaCard #1)");
        }
      }
    }

    /// <summary>
    /// Any failure while reading the current identity counts as not an administrator.
    /// </summary>
    private static bool IsUserAdministrator()
    {
      try
      {
        WindowsIdentity user = WindowsIdentity.GetCurrent();
        WindowsPrincipal principal = new WindowsPrincipal(user);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
      }
      catch (UnauthorizedAccessException)
      {
        return false;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Rebuilds the Cards list from the library's active slots after closing and clearing the
    /// shared session.
    /// </summary>
    private void GetUsableSlots()
    {
      try
      {
        if (session != null)
        {
          if (session.IsOpen)
          {
            session.Close();
          }
          session = null;
        }

        SlotList slots = _cryptoki.ActiveSlots;
        List<SlotWithModel> slotWithModels = new List<SlotWithModel>();
        foreach (Slot slot in slots)
        {
          // A slot whose token or info cannot be read throws here and is skipped silently, so one
          // bad reader doesn't hide the others.
          try
          {
            if (slot.Token.Info.ManufacturerID.StartsWith("Gemalto"))
            {
              var present = slot.IsTokenPresent;
            }
            // The display name joins the trimmed slot description and token model with a dash,
            // e.g. "Reader A " and "Model X" give "Reader A-Model X".
            slotWithModels.Add(new SlotWithModel
            {
              Name = slot.Info.Description.Trim() + "-" + slot.Token.Info.Model.Trim(),
              Slot = slot
            });
          }
          catch (Exception)
          {
          }
        }
        Cards.ItemsSource = slotWithModels;
        // With no usable slots nothing is selected, and the selection handler leaves the action
        // buttons disabled.
        if (Cards.Items.Count > 0)
        {
          Cards.SelectedIndex = 0;
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show(this, ex.Message, "Find certificates", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }

    /// <summary>
    /// The action buttons are enabled only while a card is selected. A valid token's session is
    /// swapped for a new one, and the certificate list is reloaded each time.
    /// </summary>
    private void Cards_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
      Cursor = Cursors.Wait;
      try
      {
        var slotSelected = Cards.SelectedIndex >= 0;
        RefreshCertificatesButton.IsEnabled = slotSelected;
        ChangePinButton.IsEnabled = slotSelected;
        UnblockPinButton.IsEnabled = slotSelected;
        
        var slotWithModel = (SlotWithModel)Cards.SelectedItem;
        if (slotWithModel != null && slotWithModel.Slot != null && slotWithModel.Slot.Token != null)
        {
          // The previous session is closed first so only one shared session stays open.
          if (session != null && session.IsOpen)
          {
            session.Close();
          }
          session = slotWithModel.Slot.Token.OpenSession();
        }
        // Called with a null event argument, which that handler never reads.
        RefreshCertificatesButton_Click(sender, null);
      }
      finally
      {
        Cursor = Cursors.Arrow;
      }
    }

    /// <summary>
    /// Finalizes the library after the base closing logic has run.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
      base.OnClosing(e);
      if (_cryptoki != null)
      {
        _cryptoki.Finalize();
      }
    }

    internal void RefreshCertificatesButton_Click(object sender, RoutedEventArgs e)
    {
      Cursor = Cursors.Wait;
      try
      {
        // With nothing selected the certificate list is left as it is.
        var slot = (SlotWithModel)Cards.SelectedItem;
        if (slot != null)
        {
          FindCertificates(slot.Slot);
        }
      }
      finally
      {
        Cursor = Cursors.Arrow;
      }
    }

    /// <summary>
    /// Reads certificate objects through a session of its own that is closed in finally, then binds
    /// them as Cert rows. Any error shows a message and keeps the previous list.
    /// </summary>
    private void FindCertificates(ISlot slot)
    {
      Session session;
      try
      {
        session = slot.Token.OpenSession();
        try
        {
          var certToFind = CryptokiHelpers.ScanCertificates(session);
          var certFound = CryptokiHelpers.ConvertCertificate(certToFind);
          var certificates = certFound.Select(cert => new Cert()
          {
            Subject = GetCN(cert.Subject),
            Issuer = cert.Issuer.Substring(3),
            NotAfter = cert.NotAfter.ToShortDateString(),
            NotBefore = cert.NotBefore.ToShortDateString(),
            Certificate = cert
          }).ToList();
          Certificates.ItemsSource = certificates;
        }
        finally
        {
          session.Close();
        }
      }
      catch (Pkcs11Exception pkcs11Exception)
      {
        MessageBox.Show(this, pkcs11Exception.Message, "Find certificates", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
      catch (CryptokiException cryptokiEx)
      {
        MessageBox.Show(this, Pkcs11Exception.CheckCryptokiException(cryptokiEx), "Find certificates", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
      catch (Exception ex)
      {
        MessageBox.Show(this, ex.Message, "Find certificates", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }

    /// <summary>
    /// Splits on ',' and '+' so multi-valued RDNs are covered, and returns the first trimmed token
    /// starting with uppercase "CN=". For example, "O=Org, CN=Test User" gives "Test User"; with no
    /// such token the result is "".
    /// </summary>
    private string GetCN(string distinguishedName)
    {
      foreach (var token in distinguishedName.Split(new[] { ',', '+' }))
      {
        if (!string.IsNullOrEmpty(token))
        {
          var trimmedToken = token.Trim();
          if (trimmedToken.StartsWith("CN="))
          {
            return trimmedToken.Substring(3).Trim();
          }
        }

      }
      return "";
    }

    /// <summary>
    /// Row bound to the certificate list: display strings plus the certificate itself for the
    /// viewer and registration.
    /// </summary>
    internal class Cert
    {
      public string Subject { get; set; }
      public string Issuer { get; set; }
      public string NotAfter { get; set; }
      public string NotBefore { get; set; }
      public X509Certificate2 Certificate { get; set; }
    }

    /// <summary>
    /// Item bound to the Cards list, pairing a display name with its slot.
    /// </summary>
    internal class SlotWithModel
    {
      public string Name { get; set; }
      public Slot Slot { get; set; }
    }

    private void ChangePinButton_Click(object sender, RoutedEventArgs e)
    {
      Cursor = Cursors.Wait;
      try
      {
        var slot = (SlotWithModel)Cards.SelectedItem;
        if (slot != null)
        {
          // Opens modally, owned by this window, on the selected slot; the certificate list is not
          // reloaded afterwards.
          new ChangePin(this, slot.Slot).ShowDialog();
        }
      }
      finally
      {
        Cursor = Cursors.Arrow;
      }
    }

    private void UnblockPinButton_Click(object sender, RoutedEventArgs e)
    {
      Cursor = Cursors.Wait;
      try
      {
        var slot = (SlotWithModel)Cards.SelectedItem;
        if (slot != null)
        {
          // Opens modally on the selected slot, like the change-PIN dialog.
          new UnblockPin(this, slot.Slot).ShowDialog();
        }
      }
      finally
      {
        Cursor = Cursors.Arrow;
      }
    }

    private void UIElement_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      try
      {
        // Any exception from DragMove is swallowed so a failed drag never reaches the user.
        this.DragMove();
      }
      catch
      {
      }
    }

    private void CloseClick(object sender, MouseButtonEventArgs e)
    {
      Close();
    }

    private void Certificates_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      Cert cert = Certificates.SelectedItem as Cert;
      if (cert != null)
      {
        // Shows the system certificate dialog, parented to this window's native handle.
        X509Certificate2UI.DisplayCertificate(cert.Certificate, new System.Windows.Interop.WindowInteropHelper(this).Handle);
      }
    }

    private void RefreshReradersButton_Click(object sender, RoutedEventArgs e)
    {
      Cursor = Cursors.Wait;
      try
      {
        // Rescans slots; the new selection then reloads certificates through the selection
        // handler.
        GetUsableSlots();
      }
      finally
      {
        Cursor = Cursors.Arrow;
      }
    }

    private void FireFoxButton_Click(object sender, RoutedEventArgs e)
    {
      Cursor = Cursors.Wait;
      try
      {
        try
        {
          // Passes the module file name and its bytes read from disk. Each known Firefox exception
          // maps to its own message, and the inner try keeps the cursor reset in the outer
          // finally.
          Firefox.Install("IDPrimePKCS11.dll", File.ReadAllBytes("IDPrimePKCS11.dll"), "AlneLorPkcs11", "AlneLor");
          MessageBox.Show(this, "Successfully installed", "Firefox", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        catch (Firefox.ErrorCopyingFileException ex)
        {
          MessageBox.Show(this, "Error copying " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
        catch (Firefox.FireFoxRunningException)
        {
          MessageBox.Show(this, "Firefox is running! Please shut down FireFox and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
        catch (Firefox.NoProfileException)
        {
          MessageBox.Show(this, "No FireFox profile found", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
        catch (Exception ex)
        {
          MessageBox.Show(this, "Error installing to Firefox.\r\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
      }
      finally
      {
        Cursor = Cursors.Arrow;
      }
    }

    private void InstallCertificate_OnClick(object sender, RoutedEventArgs e)
    {
      var slot = (SlotWithModel)Cards.SelectedItem;
      if (slot != null)
      {
        // Import dialog for the selected slot; nothing happens when no card is selected.
        new ImportCertificate(this, slot.Slot).ShowDialog();
      }
    }

    private void RegisterCertificate(object sender, RoutedEventArgs e)
    {
      var cert = Certificates.SelectedItem as Cert;
      if (cert != null)
      {
        // Registers the selected certificate against the Windows base smart card provider.
        CertRegistration.RegisterCertificate(cert.Certificate, "Microsoft Base Smart Card Crypto Provider");
        MessageBox.Show("Registration successful");
      }
    }

    private void ShowCertificateInfo(object sender, RoutedEventArgs e)
    {
      Cert cert = Certificates.SelectedItem as Cert;
      if (cert != null)
      {
        X509Certificate2UI.DisplayCertificate(cert.Certificate, new System.Windows.Interop.WindowInteropHelper(this).Handle);
      }
    }

    private void Image_MouseEnter(object sender, MouseEventArgs e)
    {
      // A new image is built on each hover from an embedded pack resource; leaving restores the
      // other logo.
      var image = new System.Windows.Media.Imaging.BitmapImage();
      image.BeginInit();
      image.UriSource = new Uri("pack://application:,,,/IDPrimeClient;component/Images/IxraVik.png");
      image.EndInit();
      LogoImage.Source = image;
    }

    private void Image_MouseLeave(object sender, MouseEventArgs e)
    {
      var image = new System.Windows.Media.Imaging.BitmapImage();
      image.BeginInit();
      image.UriSource = new Uri("pack://application:,,,/IDPrimeClient;component/Images/Fina.png");
      image.EndInit();
      LogoImage.Source = image;
    }

    private void LogoImage_MouseDown(object sender, MouseButtonEventArgs e)
    {
      // Opens the web address with the system's default handler.
      Process.Start("http://www.ixravik.example");
    }
  }

  /// <summary>
  /// Field order matches the Windows CERT_CONTEXT structure for interop; the encoded bytes are
  /// marshalled as an array sized by the field at index 2.
  /// </summary>
  public struct CertContext
  {
    public uint dwCertEncodingType;

    [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]
    public byte[] pbCertEncoded;

    public uint cbCertEncoded;
    public IntPtr pCertInfo;
    public IntPtr hCertStore;
  }

  /// <summary>
  /// Field order matches the Windows CRYPT_KEY_PROV_INFO structure, with container and provider
  /// names marshalled as UTF-16 string pointers.
  /// </summary>
  internal struct CryptKeyProvInfo
  {
    [MarshalAs(UnmanagedType.LPWStr)]
    public string pwszContainerName;

    [MarshalAs(UnmanagedType.LPWStr)]
    public string pwszProvName;

    public uint dwProvType;
    public uint dwFlags;
    public uint cProvParam;
    public IntPtr rgProvParam;
    public uint dwKeySpec;
  }
}
