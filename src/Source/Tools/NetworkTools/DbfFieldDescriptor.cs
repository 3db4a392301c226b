/*
 * Holds one 32-byte dBase field descriptor as a raw byte array and reads or writes its name, type
 * code, length and decimal count at fixed offsets 0, 11, 16 and 17. All other bytes stay zero.
 * IODbfFile writes the array verbatim into a file header and rebuilds descriptors from the bytes
 * it reads.
 */
using System;
using System.Linq;
using System.Text;

namespace SMURFGui
{
  public class DbfFieldDescriptor
  {
    #region private_variables_&_constants
    static int FIELD_DESC_LENGTH = 32;              // bytes
    static byte _ofsName = 0;
    static byte _ofsType = 11;
    static byte _ofsFieldLen = 16;
    static byte _ofsDecCount = 17;
    static byte _nameBytes = 11;

    byte[] _descriptor = new byte[FIELD_DESC_LENGTH];
    #endregion

    public DbfFieldDescriptor(string name, byte type, byte length, byte decimals)
    {
      InitInstance();

      SetName(name);
      SetType(type);
      SetFieldLength(length);
      SetDecimalCount(decimals);
    }

    public void SetName(string fieldName)
    {
      // At most 10 characters are stored, each cast to a single byte, so byte 10 stays zero. A
      // longer name is cut, so 'FLOWLENGTH_KM' becomes 'FLOWLENGTH'.
      for (int i = _ofsName; i < _nameBytes - 1 && i < fieldName.Length; i++)
      {
        _descriptor[i] = (byte)fieldName[i];
      }
    }

    public string GetName()
    {
      StringBuilder sb = new StringBuilder();

      // Stops at the first zero byte or after 10 bytes, matching what SetName can store.
      for (int i = _ofsName; i < _nameBytes - 1; i++)
      {
        if (_descriptor[i] == 0)
        {
          break;
        }
        sb.Append((char)_descriptor[i]);
      }

      return sb.ToString();
    }

    public void SetType(byte type)
    {
      _descriptor[_ofsType] = type;
    }

    public void SetFieldLength(byte length)
    {
      _descriptor[_ofsFieldLen] = length;
    }

    public void SetDecimalCount(byte decimals)
    {
      _descriptor[_ofsDecCount] = decimals;
    }

    public byte Type
    {
      get { return _descriptor[_ofsType]; }
    }

    public byte GetFieldLength()
    {
      return _descriptor[_ofsFieldLen];
    }

    public byte GetDecimalCount()
    {
      return _descriptor[_ofsDecCount];
    }

    public byte[] GetDescriptor()
    {
      // Returns the backing array itself, so writing to it changes this descriptor.
      return _descriptor;
    }

    public int GetLength()
    {
      return FIELD_DESC_LENGTH;
    }

    private void InitInstance()
    {
    }
  }
}
