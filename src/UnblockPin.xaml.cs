/*
 * Dialog that resets a blocked PIN with the admin PIN. It logs an admin session in with the
 * 24-character admin PIN and calls InitPIN with the new PIN. Nested finally blocks keep the
 * pairing of Login/Logout and OpenSession/Close even when a step throws or returns early.
 */
using System;
using System.Text;
using System.Windows;
using Cryptware.NCryptoki;
using IxraVik.NCryptoki.Helpers;

namespace IDPrimeClient
{
  /// <summary>
  /// Interaction logic for UnblockPin.xaml
  /// </summary>
  public partial class UnblockPin : Window
  {
    private readonly Slot _slot;

    public UnblockPin(Window parent, Slot slot)
    {
      Owner = parent;
      InitializeComponent();
      _slot = slot;
      PukPin.Focus();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // The mismatch check runs before the token is touched.
        if (NewPin.Password != RepeatPin.Password)
        {
          MessageBox.Show(this, "New PIN and Repeat PIN are different", "Unblock PIN", MessageBoxButton.OK, MessageBoxImage.Hand);
          return;
        }

        Session session = _slot.Token.OpenSession();
        try
        {
          var pukPin = PukPin.Password;
          // This early return still closes the session through the outer finally.
          if (pukPin.Length != 24)
          {
            MessageBox.Show(this, "Admin PIN should be 24 characters long", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            return;
          }
          // The admin PIN is sent as its ASCII bytes under user type 0.
          var adminPin = Encoding.ASCII.GetBytes(pukPin);
          bool loggedOut = false;
          Pkcs11Exception.CheckResult(session.Login(0, adminPin));
          try
          {
            int ret = session.InitPIN(NewPin.Password);
            // On 0xa0 the new PIN is tested by logging a fresh session in under user type 1. A
            // successful login sets ret to 0 so the unblock counts as done; otherwise 0xa0 reaches
            // CheckResult.
            if (ret == 0xa0)
            {
              Session newSession = session.Token.OpenSession();
              try
              {
                // Records that the admin session is already logged out, so the outer finally skips
                // a second Logout.
                loggedOut = true;
                session.Logout();
                int loginResult = newSession.Login(1, NewPin.Password);
                if (loginResult == 0)
                {
                  newSession.Logout();
                  ret = 0;
                }
              }
              finally
              {
                newSession.Close();
              }
            }
            // Any nonzero result that remains is raised as a Pkcs11Exception and shown by the
            // handler below.
            Pkcs11Exception.CheckResult(ret);
            MessageBox.Show(this, "PIN is unblocked", "Unblock PIN", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            Close();
          }
          finally
          {
            if (!loggedOut)
            {
              session.Logout();
            }
          }
        }
        finally
        {
          session.Close();
        }
      }
      catch (Pkcs11Exception pkcs11Exception)
      {
        MessageBox.Show(pkcs11Exception.Message, "Unblock PIN", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
      catch (CryptokiException cryptokiEx)
      {
        MessageBox.Show(this, Pkcs11Exception.CheckCryptokiException(cryptokiEx), "Find certificates", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message, "Unblock PIN", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }
  }
}
