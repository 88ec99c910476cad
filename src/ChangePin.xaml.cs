/*
 * Dialog that changes a token's PIN for the slot handed in by the owner window. It checks that the
 * two new-PIN boxes match, then opens a session and calls SetPIN with the old and new PIN, closing
 * the dialog on success. Once opened, the session is closed in finally. Each failure shows a
 * message and leaves the dialog open so the user can retry.
 */
using System;
using System.Windows;
using Cryptware.NCryptoki;
using IxraVik.NCryptoki.Helpers;

namespace IDPrimeClient
{
  /// <summary>
  /// Interaction logic for ChangePin.xaml
  /// </summary>
  public partial class ChangePin : Window
  {
    private readonly Slot _slot;

    public ChangePin(Window parent, Slot slot)
    {
      Owner = parent;
      InitializeComponent();
      _slot = slot;
      OldPin.Focus();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      // The mismatch is rejected before any session is opened, so no token call is made.
      if (NewPin.Password != RepeatPin.Password)
      {
        MessageBox.Show(this, "New PIN and Repeat PIN are different", "Change PIN", MessageBoxButton.OK, MessageBoxImage.Hand);
        return;
      }

      try
      {
        Session session = _slot.Token.OpenSession();
        try
        {
          // CheckResult checks SetPIN's result code, and the Pkcs11Exception handler below shows
          // its message.
          Pkcs11Exception.CheckResult(session.SetPIN(OldPin.Password, NewPin.Password));
          MessageBox.Show(this, "PIN is changed", "Change PIN", MessageBoxButton.OK, MessageBoxImage.Asterisk);
          Close();
        }
        finally
        {
          session.Close();
        }
      }
      catch (Pkcs11Exception pkcs11Exception)
      {
        MessageBox.Show(pkcs11Exception.Message, "Change PIN", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
      catch (CryptokiException cryptokiEx)
      {
        MessageBox.Show(this, Pkcs11Exception.CheckCryptokiException(cryptokiEx), "Find certificates", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message, "Change PIN", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }
  }
}
