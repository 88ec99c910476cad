// Stand-in for the NCryptoki library (not served by any registry): slots and tokens, read through
// Pkcs11Interop.
using Pkcs11Slot = Net.Pkcs11Interop.HighLevelAPI.ISlot;
using Net.Pkcs11Interop.Common;

namespace Cryptware.NCryptoki
{
  public interface ISlot
  {
    Token Token { get; }
  }

  /// <summary>
  /// A card reader; Info and Token are read anew on each call.
  /// </summary>
  public class Slot : ISlot
  {
    private readonly Pkcs11Slot _slot;

    internal Slot(Pkcs11Slot slot)
    {
      _slot = slot;
    }

    public SlotInfo Info
    {
      get { return new SlotInfo(CryptokiException.Wrap(_slot.GetSlotInfo).SlotDescription); }
    }

    public bool IsTokenPresent
    {
      get { return CryptokiException.Wrap(_slot.GetSlotInfo).SlotFlags.TokenPresent; }
    }

    public Token Token
    {
      get { return new Token(_slot); }
    }
  }

  public class SlotInfo
  {
    internal SlotInfo(string description)
    {
      Description = description;
    }

    public string Description { get; }
  }

  /// <summary>
  /// The card in a slot.
  /// </summary>
  public class Token
  {
    private readonly Pkcs11Slot _slot;

    internal Token(Pkcs11Slot slot)
    {
      _slot = slot;
    }

    public TokenInfo Info
    {
      get
      {
        var info = CryptokiException.Wrap(_slot.GetTokenInfo);
        return new TokenInfo(info.ManufacturerId, info.Model);
      }
    }

    /// <summary>
    /// Opens a read/write session.
    /// </summary>
    public Session OpenSession()
    {
      return new Session(this, CryptokiException.Wrap(() => _slot.OpenSession(SessionType.ReadWrite)));
    }
  }

  public class TokenInfo
  {
    internal TokenInfo(string manufacturerId, string model)
    {
      ManufacturerID = manufacturerId;
      Model = model;
    }

    public string ManufacturerID { get; }
    public string Model { get; }
  }
}
