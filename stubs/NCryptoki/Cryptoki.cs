// Stand-in for the NCryptoki library (not served by any registry): only the members that the
// program calls, handing the PKCS#11 work on to Pkcs11Interop.
using System;
using System.Collections.Generic;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;

namespace Cryptware.NCryptoki
{
  /// <summary>
  /// A PKCS#11 module loaded by its path; Initialize loads and initialises it.
  /// </summary>
  public class Cryptoki
  {
    internal static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
    private readonly string _path;
    private IPkcs11Library _library;

    public Cryptoki(string path)
    {
      _path = path;
    }

    /// <summary>
    /// Returns the PKCS#11 return value of C_Initialize; a module that can't be loaded throws.
    /// </summary>
    public int Initialize()
    {
      try
      {
        _library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, _path, AppType.MultiThreaded);
        return 0;
      }
      catch (Pkcs11Exception ex)
      {
        return (int)ex.RV;
      }
    }

    /// <summary>
    /// The slots that hold a token.
    /// </summary>
    public SlotList ActiveSlots
    {
      get
      {
        var slots = new SlotList();
        foreach (var slot in CryptokiException.Wrap(() => _library.GetSlotList(SlotsType.WithTokenPresent)))
        {
          slots.Add(new Slot(slot));
        }
        return slots;
      }
    }

#pragma warning disable CS0465 // The library's own name for C_Finalize, not a destructor.
    /// <summary>
    /// Finalises and unloads the module.
    /// </summary>
    public void Finalize()
    {
      _library.Dispose();
    }
#pragma warning restore CS0465
  }

  public class SlotList : List<Slot>
  {
  }

  /// <summary>
  /// A failed PKCS#11 call; ErrorCode is its return value.
  /// </summary>
  public class CryptokiException : Exception
  {
    public CryptokiException(int errorCode) : base("PKCS#11 error 0x" + errorCode.ToString("X8"))
    {
      ErrorCode = errorCode;
    }

    public int ErrorCode { get; }

    internal static T Wrap<T>(Func<T> call)
    {
      try
      {
        return call();
      }
      catch (Pkcs11Exception ex)
      {
        throw new CryptokiException((int)ex.RV);
      }
    }
  }
}
