/*
 * Tests Firefox.Install against a fake Firefox configuration tree in a temporary folder. xUnit
 * creates a new class instance per test, so each test gets its own folder. The constructor points
 * XDG_CONFIG_HOME at that folder, and Dispose restores the earlier value and deletes the folder.
 * The first test checks three things: the module is copied under a folder named by the last
 * argument, it is registered in every profile listed in profiles.ini, and a repeated install adds
 * nothing. The second checks that an empty tree throws NoProfileException.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace IxraVik.NCryptoki.Helpers.Tests
{
  /// <summary>
  /// On Linux the application-data folder is XDG_CONFIG_HOME, pointed here at a temporary folder.
  /// </summary>
  public class FirefoxTests : IDisposable
  {
    private readonly string _appData = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the earlier value
    /// before it is overwritten. It may be null, and restoring null removes the variable.
    /// </summary>
    private readonly string _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public FirefoxTests()
    {
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);
    }

    public void Dispose()
    {
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
      Directory.Delete(_appData, true);
    }

    [Fact]
    public void InstallAddsTheModuleToEachProfileOnce()
    {
      var firefox = Directory.CreateDirectory(Path.Combine(_appData, "Mozilla", "Firefox")).FullName;
      var relative = Directory.CreateDirectory(Path.Combine(firefox, "Profiles", "a.default")).FullName;
      var absolute = Directory.CreateDirectory(Path.Combine(_appData, "b.other")).FullName;
      // One profile path is relative to the Firefox folder and one is absolute and lies outside
      // it, so both kinds of profiles.ini entry are resolved.
      File.WriteAllText(Path.Combine(firefox, "profiles.ini"),
        "[General]\nStartWithLastProfile=1\n\n[Profile0]\nName=a\nIsRelative=1\nPath=Profiles/a.default\n\n[Profile1]\nName=b\nIsRelative=0\nPath=" + absolute + "\n");
      var module = new byte[] { 1, 2, 3 };

      Firefox.Install("IDPrimePKCS11.dll", module, "AlneLorPkcs11", "AlneLor");
      // The second identical install must not add duplicate lines, which the Assert.Single checks
      // below detect.
      Firefox.Install("IDPrimePKCS11.dll", module, "AlneLorPkcs11", "AlneLor");

      var modulePath = Path.Combine(_appData, "AlneLor", "IDPrimePKCS11.dll");
      Assert.Equal(module, File.ReadAllBytes(modulePath));
      foreach (var profile in new[] { relative, absolute })
      {
        var lines = File.ReadAllLines(Path.Combine(profile, "pkcs11.txt"));
        // Assert.Single with a value requires exactly one line equal to it.
        Assert.Single(lines, "library=" + modulePath);
        Assert.Single(lines, "name=AlneLorPkcs11");
      }
    }

    [Fact]
    public void InstallWithoutProfilesThrows()
    {
      // No Mozilla folder was created in this test's folder, so there is no profiles.ini to read.
      Assert.Throws<Firefox.NoProfileException>(() => Firefox.Install("IDPrimePKCS11.dll", new byte[1], "AlneLorPkcs11", "AlneLor"));
    }
  }
}
