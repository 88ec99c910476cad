using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IxraVik.NCryptoki.Helpers
{
  /// <summary>
  /// Installs a PKCS#11 module into every Firefox profile of the current user.
  /// </summary>
  public static class Firefox
  {
    /// <summary>
    /// Copies the module to &lt;application data&gt;/&lt;folder&gt;/&lt;fileName&gt; and adds it to each
    /// profile's pkcs11.txt as moduleName, unless a module of that name is already there. Firefox
    /// must not be running, as it rewrites pkcs11.txt when it exits.
    /// </summary>
    public static void Install(string fileName, byte[] module, string moduleName, string folder)
    {
      if (Process.GetProcessesByName("firefox").Length > 0)
      {
        throw new FireFoxRunningException();
      }

      var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      var profiles = GetProfiles(Path.Combine(appData, "Mozilla", "Firefox"));
      if (profiles.Count == 0)
      {
        throw new NoProfileException();
      }

      var modulePath = Path.Combine(appData, folder, fileName);
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(modulePath));
        File.WriteAllBytes(modulePath, module);
      }
      catch (Exception)
      {
        throw new ErrorCopyingFileException(modulePath);
      }

      foreach (var profile in profiles)
      {
        var pkcs11 = Path.Combine(profile, "pkcs11.txt");
        if (File.Exists(pkcs11) && File.ReadAllLines(pkcs11).Contains("name=" + moduleName))
        {
          continue;
        }
        File.AppendAllText(pkcs11, Environment.NewLine + "library=" + modulePath + Environment.NewLine + "name=" + moduleName + Environment.NewLine);
      }
    }

    /// <summary>
    /// The Path= entries of profiles.ini, relative to its folder unless the section says
    /// IsRelative=0; no profiles.ini gives none.
    /// </summary>
    private static List<string> GetProfiles(string firefoxFolder)
    {
      var profiles = new List<string>();
      var ini = Path.Combine(firefoxFolder, "profiles.ini");
      if (!File.Exists(ini))
      {
        return profiles;
      }

      string path = null;
      var relative = true;
      foreach (var line in File.ReadAllLines(ini).Select(l => l.Trim()).Concat(new[] { "[" }))
      {
        if (line.StartsWith("["))
        {
          if (path != null)
          {
            profiles.Add(relative ? Path.Combine(firefoxFolder, path) : path);
          }
          path = null;
          relative = true;
        }
        else if (line.StartsWith("Path="))
        {
          path = line.Substring(5);
        }
        else if (line == "IsRelative=0")
        {
          relative = false;
        }
      }
      return profiles;
    }

    public class FireFoxRunningException : Exception
    {
    }

    public class NoProfileException : Exception
    {
    }

    /// <summary>
    /// Message is the path that could not be written.
    /// </summary>
    public class ErrorCopyingFileException : Exception
    {
      public ErrorCopyingFileException(string path) : base(path)
      {
      }
    }
  }
}
