/*
 * Runs the card operations the windows perform against a SoftHSM2 token shared through
 * SoftHsmFixture. The token state persists across tests in the class, so every test that changes a
 * PIN sets it back to SoftHsmFixture.UserPin before finishing. That way later tests can still log
 * in. Each session is closed in a finally block, even when an assertion fails midway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace IxraVik.NCryptoki.Helpers.Tests
{
  /// <summary>
  /// The card jobs, called as the windows call them, on the SoftHSM2 token.
  /// </summary>
  public class TokenTests : IClassFixture<SoftHsmFixture>
  {
    private readonly SoftHsmFixture _fixture;

    public TokenTests(SoftHsmFixture fixture)
    {
      _fixture = fixture;
    }

    [Fact]
    public void ListsTheTokenWithDescriptionAndModel()
    {
      // The description and model are trimmed because PKCS#11 pads these fixed-length fields with
      // spaces.
      var names = _fixture.Cryptoki.ActiveSlots.Select(slot => slot.Info.Description.Trim() + "-" + slot.Token.Info.Model.Trim()).ToList();

      Assert.Matches("^SoftHSM slot ID 0x[0-9a-f]+-SoftHSM v2$", names[0]);
      Assert.True(_fixture.Card.IsTokenPresent);
    }

    [Fact]
    public void ChangePinNeedsTheOldPin()
    {
      var session = _fixture.Card.Token.OpenSession();
      try
      {
        // A wrong old PIN is returned as 0xA0, which CheckResult turns into the "Incorrect PIN"
        // message.
        var wrong = Assert.Throws<Pkcs11Exception>(() => Pkcs11Exception.CheckResult(session.SetPIN("9999", "5678")));
        Assert.Equal("Incorrect PIN", wrong.Message);
        Assert.Equal(0, session.SetPIN(SoftHsmFixture.UserPin, "5678"));
        Assert.Equal(0, session.Login(1, "5678"));
        // The PIN is set back here so that the other tests, which use UserPin, still work.
        Assert.Equal(0, session.SetPIN("5678", SoftHsmFixture.UserPin));
        Assert.Equal(0, session.Logout());
      }
      finally
      {
        session.Close();
      }
      // Close also clears IsOpen, so the session cannot be mistaken for a usable one afterwards.
      Assert.False(session.IsOpen);
    }

    [Fact]
    public void UnblockPinSetsANewUserPin()
    {
      var session = _fixture.Card.Token.OpenSession();
      try
      {
        // This logs in with the SO PIN, through the byte-array overload of Login, because InitPIN
        // resets the user PIN from that login.
        Assert.Equal(0, session.Login(0, Encoding.ASCII.GetBytes(SoftHsmFixture.SoPin)));
        Assert.Equal(0, session.InitPIN("4321"));
        Assert.Equal(0, session.Logout());
        // Login returns the code instead of throwing, so the rejected old PIN can be asserted as
        // 0xA0.
        Assert.Equal(0xA0, session.Login(1, SoftHsmFixture.UserPin));
        Assert.Equal(0, session.Login(1, "4321"));
        Assert.Equal(0, session.Logout());
        // These calls restore the original user PIN and ignore their results.
        session.Login(0, Encoding.ASCII.GetBytes(SoftHsmFixture.SoPin));
        session.InitPIN(SoftHsmFixture.UserPin);
        session.Logout();
      }
      finally
      {
        session.Close();
      }
    }

    [Fact]
    public void ImportedCertificateIsListedWithItsKey()
    {
      using var rsa = RSA.Create(2048);
      var request = new CertificateRequest("CN=Test User, O=Example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
      using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
      // A PFX round trip with Exportable matches how the import window loads a file, so
      // ImportCertificate can read the private key.
      using var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx, "secret"), "secret", X509KeyStorageFlags.Exportable);

      var session = _fixture.Card.Token.OpenSession();
      try
      {
        Pkcs11Exception.CheckResult(session.Login(1, SoftHsmFixture.UserPin));
        CryptokiHelpers.ImportCertificate(session, certificate);

        var found = CryptokiHelpers.ConvertCertificate(CryptokiHelpers.ScanCertificates(session));
        Assert.Contains(found, cert => cert.Thumbprint == certificate.Thumbprint);
        // This template pairs an attribute with the certificate's SHA-1 hash. Assert.Single then
        // requires exactly one matching object, so the import must have stored the key with that
        // value.
        var keyTemplate = new Dictionary<ulong, object> { { 0x0ul, 0x3ul }, { 0x102ul, certificate.GetCertHash() } };
        Assert.Single(session.FindObjects(keyTemplate));
        session.Logout();
      }
      finally
      {
        session.Close();
      }
    }
  }
}
