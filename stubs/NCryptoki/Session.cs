// Stand-in for the NCryptoki library (not served by any registry): a session on a token, handed on
// to Pkcs11Interop. The PIN calls return the PKCS#11 return value; the others throw CryptokiException.
using System;
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Cryptware.NCryptoki
{
  public class Session
  {
    private readonly ISession _session;

    internal Session(Token token, ISession session)
    {
      Token = token;
      _session = session;
      IsOpen = true;
    }

    public Token Token { get; }

    public bool IsOpen { get; private set; }

    public void Close()
    {
      _session.Dispose();
      IsOpen = false;
    }

    public int Login(int userType, byte[] pin)
    {
      return Result(() => _session.Login((CKU)userType, pin));
    }

    public int Login(int userType, string pin)
    {
      return Result(() => _session.Login((CKU)userType, pin));
    }

    public int Logout()
    {
      return Result(_session.Logout);
    }

    public int InitPIN(string pin)
    {
      return Result(() => _session.InitPin(pin));
    }

    public int SetPIN(string oldPin, string newPin)
    {
      return Result(() => _session.SetPin(oldPin, newPin));
    }

    /// <summary>
    /// The handles of the objects that match every attribute of the template.
    /// </summary>
    public List<ulong> FindObjects(IDictionary<ulong, object> template)
    {
      return CryptokiException.Wrap(() => _session.FindAllObjects(Attributes(template))).Select(handle => handle.ObjectId).ToList();
    }

    public byte[] GetAttributeValue(ulong handle, ulong type)
    {
      var objectHandle = Cryptoki.Factories.ObjectHandleFactory.Create(handle);
      return CryptokiException.Wrap(() => _session.GetAttributeValue(objectHandle, new List<ulong> { type }))[0].GetValueAsByteArray();
    }

    /// <summary>
    /// Template values are bool, ulong, string or byte[].
    /// </summary>
    public ulong CreateObject(IDictionary<ulong, object> template)
    {
      return CryptokiException.Wrap(() => _session.CreateObject(Attributes(template))).ObjectId;
    }

    private static List<IObjectAttribute> Attributes(IDictionary<ulong, object> template)
    {
      var factory = Cryptoki.Factories.ObjectAttributeFactory;
      var attributes = new List<IObjectAttribute>();
      foreach (var pair in template)
      {
        switch (pair.Value)
        {
          case bool flag:
            attributes.Add(factory.Create(pair.Key, flag));
            break;
          case ulong number:
            attributes.Add(factory.Create(pair.Key, number));
            break;
          case string text:
            attributes.Add(factory.Create(pair.Key, text));
            break;
          default:
            attributes.Add(factory.Create(pair.Key, (byte[])pair.Value));
            break;
        }
      }
      return attributes;
    }

    private static int Result(Action call)
    {
      try
      {
        call();
        return 0;
      }
      catch (Pkcs11Exception ex)
      {
        return (int)ex.RV;
      }
    }
  }
}
