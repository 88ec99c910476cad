/*
 * Checks that only zero passes CheckResult, and that known and unknown codes get the table text or
 * the hex fallback. It also checks that a CryptokiException yields the same text as the matching
 * returned code.
 */
using Cryptware.NCryptoki;
using Xunit;

namespace IxraVik.NCryptoki.Helpers.Tests
{
  public class Pkcs11ExceptionTests
  {
    [Fact]
    public void CheckResultLetsOnlyZeroPass()
    {
      Pkcs11Exception.CheckResult(0);

      Assert.Equal("The PIN is locked", Assert.Throws<Pkcs11Exception>(() => Pkcs11Exception.CheckResult(0xA4)).Message);
      Assert.Equal("PKCS#11 error 0x00012345", Assert.Throws<Pkcs11Exception>(() => Pkcs11Exception.CheckResult(0x12345)).Message);
    }

    [Fact]
    public void CryptokiExceptionGivesTheSameText()
    {
      Assert.Equal("Incorrect PIN", Pkcs11Exception.CheckCryptokiException(new CryptokiException(0xA0)));
    }
  }
}
