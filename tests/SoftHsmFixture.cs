using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Cryptware.NCryptoki;
using Net.Pkcs11Interop.HighLevelAPI;

namespace IxraVik.NCryptoki.Helpers.Tests
{
  /// <summary>
  /// A SoftHSM2 token in a temporary folder, standing in for the card, opened through GetCryptoki.
  /// </summary>
  public class SoftHsmFixture : IDisposable
  {
    public const string SoPin = "012345678901234567890123";
    public const string UserPin = "1234";
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    static SoftHsmFixture()
    {
      // Pkcs11Interop imports dlopen from "libdl", which Debian has only as libdl.so.2.
      NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly,
        (name, assembly, path) => name == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);
    }

    public SoftHsmFixture()
    {
      var tokens = Directory.CreateDirectory(Path.Combine(_folder, "tokens")).FullName;
      var conf = Path.Combine(_folder, "softhsm2.conf");
      File.WriteAllText(conf, "directories.tokendir = " + tokens + "\nobjectstore.backend = file\n");
      // SoftHSM2 reads the native environment, which Environment.SetEnvironmentVariable leaves alone.
      setenv("SOFTHSM2_CONF", conf, 1);
      var start = new ProcessStartInfo("softhsm2-util", "--init-token --free --label Card --so-pin " + SoPin + " --pin " + UserPin);
      start.Environment["SOFTHSM2_CONF"] = conf;
      using (var process = Process.Start(start))
      {
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
          throw new InvalidOperationException("softhsm2-util failed");
        }
      }
      Cryptoki = CryptokiHelpers.GetCryptoki("/usr/lib/softhsm/libsofthsm2.so");
    }

    public Cryptoki Cryptoki { get; }

    /// <summary>
    /// The initialised token; SoftHSM2 lists its empty slot after it.
    /// </summary>
    public Slot Card
    {
      get { return Cryptoki.ActiveSlots[0]; }
    }

    public void Dispose()
    {
      Cryptoki.Finalize();
      Directory.Delete(_folder, true);
    }

    [DllImport("libc.so.6")]
    private static extern int setenv(string name, string value, int overwrite);
  }
}
