/*
 * Reads and writes dBase III table files field by field, keeping the field descriptors in _desc
 * and one text value per field in _data. To write, open with write set, add field descriptors,
 * call WriteHeader, then for each row set values with SetFieldData and call WriteCurrentRecord;
 * CloseDbfFile appends the end-of-file marker. To read, open without write and call ReadHeader to
 * load the counts and descriptors. ReadRecord(i) then refills _data, which GetColumn and GetString
 * serve by position or field name. _recordLength and _headerLength track the descriptors so header
 * and record offsets agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace SMURFGui
{
  public class IODbfFile
  {
    static byte DBF_FILE_TYPE = 0x03;		// dBase III+ file type.
    static byte ESRI_LDID_VALUE = 0x57;		// We might be able to ignore this.
    static byte ZERO_BYTE = 0x00;		      // Our zero byte.
    static byte FIELD_DESC_TERMINATOR = 0x0D;		// field desc list terminator
    static byte RECORD_ACTIVE_TOKEN = 0x20;		// record is alive.
    static byte EOF_MARKER = 0x1A;		// EOF marker.

    private BinaryWriter _writer;
    private BinaryReader _reader;
    /// <summary>
    /// Counts the records written by WriteCurrentRecord, or holds the count read from a header;
    /// ReadRecord uses it as its upper bound.
    /// </summary>
    private uint _recordCount;
    private int _recordLength;
    private int _headerLength;

    private List<DbfFieldDescriptor> _desc;
    private List<string> _data;

    public IODbfFile()
    {
      _desc = new List<DbfFieldDescriptor>();
      _data = new List<string>();
      InitInstance();
    }

    public bool OpenDbfFile(string pathname, bool write)
    {
      if (_writer != null)
      {
        _writer.BaseStream.Close();
        _writer.Close();
      }

      if (write)
      {
        // OpenOrCreate followed by SetLength(0) empties an existing file, so write mode starts a
        // new table.
        FileStream fileStream = new FileStream(pathname, FileMode.OpenOrCreate);
        // truncate the file
        fileStream.SetLength(0);
        _writer = new BinaryWriter(fileStream);
      }
      else
      {
        // The previous reader is closed only when reopening for reading, while a previous writer
        // is closed in both modes.
        if (_reader != null)
        {
          _reader.BaseStream.Close();
          _reader.Close();
        }
        FileStream fin = new FileStream(pathname, FileMode.Open);
        _reader = new BinaryReader(fin);
      }

      return true;
    }

    public bool OpenDbfFileForModify(string pathname)
    {
      if (_writer != null)
      {
        _writer.BaseStream.Close();
        _writer.Close();
      }

      // No truncation here: existing bytes remain and the writer starts at position 0, so a header
      // can be overwritten in place.
      FileStream fileStream = new FileStream(pathname, FileMode.OpenOrCreate);

      _writer = new BinaryWriter(fileStream);

      return true;
    }

    public void CloseDbfFile()
    {
      if (_writer != null)
      {
        // Seeking to the end first puts the EOF marker after the last record, even if WriteHeader
        // has just rewritten the start of the file.
        _writer.Seek(0, SeekOrigin.End);
        _writer.Write(EOF_MARKER);
        _writer.BaseStream.Close();
        _writer.Close();
      }

      if (_reader != null)
      {
        if(_reader.BaseStream != null)
        {
          _reader.BaseStream.Close();
        }
        _reader.Close();
      }
    }

    // create field descriptors for these types.
    //

    public void AddNFieldDesc(string name, byte length, byte decimals)
    {
      DbfFieldDescriptor desc = new DbfFieldDescriptor(name, (byte)'N', length, decimals);
      _desc.Add(desc);

      // The placeholder is blanks of the field width, so a field that is never set is written as
      // spaces.
      _data.Add(new string(' ', length));

      // Each field adds its width to the record and one 32-byte descriptor to the header.
      _recordLength += length;
      _headerLength += desc.GetLength();
    }

    public void AddLFieldDesc(string name)
    {
      DbfFieldDescriptor desc = new DbfFieldDescriptor(name, (byte)'L', 1, 1);
      _desc.Add(desc);

      // '?' is the placeholder for an unset logical value.
      _data.Add(new string('?', 1));

      ++_recordLength;
      _headerLength += desc.GetLength();
    }

    /// <summary>
    /// Only positions at or past the field count are ignored. Values are kept as text until
    /// WriteCurrentRecord writes them.
    /// </summary>
    public void SetFieldData(int fieldPos, bool value)
    {
      if (fieldPos >= _desc.Count)
      {
        return;
      }

      String s = value ? "T" : "F";
      _data[fieldPos] = s;
    }

    public void SetFieldData(int fieldPos, double value)
    {
      if (fieldPos >= _desc.Count)
      {
        return;
      }

      int length = _desc[fieldPos].GetFieldLength();
      int decCount = _desc[fieldPos].GetDecimalCount();

      StringBuilder sb = new StringBuilder();
      // Builds a composite format such as {0,8:F2}, right-aligned to the field width with fixed
      // decimals, so 3.14159 in an 8-wide, 2-decimal field becomes '    3.14'. Wider results are
      // not cut here; WriteCurrentRecord writes only the first field-width bytes.
      String formatter = "{0," + length + ":F" + decCount + "}";


      if (length > 0)
      {
        sb.Append(String.Format(formatter, value));
      }
      else
      {
        sb.Append(String.Format(formatter, value));
      }
      _data[fieldPos] = sb.ToString();
    }

    public void SetFieldData(int fieldPos, int value)
    {


      if (fieldPos >= _desc.Count)
      {
        return;
      }

      int length = _desc[fieldPos].GetFieldLength();

      StringBuilder sb = new StringBuilder();

      // Right-aligned to the field width, so 42 in a 6-wide field becomes '    42'.
      String formatter = "{0," + length + "}";

      if (length > 0)
      {
        sb.Append(String.Format(formatter, value));
      }
      else
      {
        sb.Append(String.Format(formatter, value));
      }
      _data[fieldPos] = sb.ToString();

      return;
    }

    public bool ReadHeader()
    {
      // Reads the fixed 32-byte header: 4 bytes of type and date are skipped, then the record
      // count, header length and record length are read, and the remaining 20 bytes are skipped.
      _reader.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
      _reader.ReadByte();
      _reader.ReadByte();
      _reader.ReadByte();
      _reader.ReadByte();
      _recordCount = _reader.ReadUInt32();
      _headerLength = _reader.ReadInt16();
      _recordLength = _reader.ReadInt16();
      _reader.ReadBytes(16);
      _reader.ReadByte();
      _reader.ReadByte();
      _reader.ReadBytes(2);
      // Reads 32-byte descriptors until the 0x0D terminator byte is next, then consumes the
      // terminator. Descriptors are appended to whatever _desc already holds.
      while (_reader.PeekChar() != FIELD_DESC_TERMINATOR)
      {
        ReadDescriptor();
      }
      _reader.ReadByte();

      return true;
    }

    public void ReadDescriptor()
    {
      // The layout matches DbfFieldDescriptor: 11 name bytes, type, 4 skipped bytes, length,
      // decimal count, then 14 skipped bytes, 32 in all.
      byte[] bname = _reader.ReadBytes(11);
      StringBuilder sb = new StringBuilder();
      int i;
      for (i = 0; i < 11; i++)
      {
        if (bname[i] == 0)
        {
          break;
        }
        sb.Append((char)bname[i]);
      }
      byte t = _reader.ReadByte();
      _reader.ReadInt32();
      byte length = _reader.ReadByte();
      byte dec = _reader.ReadByte();
      _reader.ReadByte();
      _reader.ReadInt32();
      _reader.ReadByte();
      _reader.ReadBytes(8);

      DbfFieldDescriptor desc = new DbfFieldDescriptor(sb.ToString(), t, length, dec);
      _desc.Add(desc);
    }

    public bool ReadRecord(int i)
    {
      // Returning false past the last record lets callers loop until the read fails, as
      // Network.Load does.
      if (i >= _recordCount)
      {
        return false;
      }
      _data.Clear();
      // The extra 1 skips the record's flag byte, which _recordLength also counts. With a header
      // length of 129 and a record length of 22, i = 2 seeks to 129 + 1 + 44 = 174.
      _reader.BaseStream.Seek(_headerLength + 1 + i * _recordLength, System.IO.SeekOrigin.Begin);
      for (int j = 0; j < _desc.Count; j++)
      {
        DbfFieldDescriptor desc = _desc[j];
        byte[] bdata = _reader.ReadBytes(desc.GetFieldLength());
        ASCIIEncoding asc = new ASCIIEncoding();
        // Values come back trimmed, so right-aligned numbers lose their padding before parsing.
        _data.Add(asc.GetString(bdata).Trim());
      }

      return true;
    }

    public bool WriteHeader()
    {
      // Writing from offset 0 means a later call overwrites the header in place with the current
      // record count.
      _writer.Seek(0, SeekOrigin.Begin);

      //  Write out the header crap, date and all.
      _writer.Write(DBF_FILE_TYPE);
      DateTime time = DateTime.Now;
      // The year is stored in one byte as an offset from 1900.
      Byte year = Convert.ToByte(time.Year - 1900);
      Byte month = Convert.ToByte(time.Month);
      Byte day = Convert.ToByte(time.Day);
      _writer.Write(year);
      _writer.Write(month);
      _writer.Write(day);

      _writer.Write(_recordCount);
      _writer.Write((Int16)_headerLength);
      _writer.Write((Int16)(_recordLength));
      // 17 zero bytes, the 0x57 byte and 2 more zero bytes fill the header to 32 bytes: 1 + 3 + 4
      // + 2 + 2 + 17 + 1 + 2.
      WriteZeroBytes(17);
      _writer.Write(ESRI_LDID_VALUE);
      WriteZeroBytes(2);

      // Now output the field descriptors.
      //
      foreach (DbfFieldDescriptor desc in _desc)
      {
        _writer.Write(desc.GetDescriptor());
      }

      _writer.Write(FIELD_DESC_TERMINATOR);

      return true;
    }

    public bool WriteCurrentRecord()
    {
      // Writes at the current position, so records follow the header only when this runs right
      // after WriteHeader or a previous record.
      _writer.Write(RECORD_ACTIVE_TOKEN);

      for (int i = 0; i < _data.Count; i++)
      {
        int length = _desc[i].GetFieldLength();
        // PadRight ensures at least field-width characters, and only the first field-width bytes
        // are written. Longer text is therefore cut, so '12345.6' in a 4-wide field is written as
        // '1234'.
        _writer.Write(Encoding.UTF8.GetBytes(_data[i].PadRight(length)), 0, length);
      }
      ++_recordCount;

      return true;
    }

    #region private_functions
    private void InitInstance()
    {
      _recordCount = 0;
      // Record length starts at 1 for the flag byte, and header length at 33 for the 32-byte
      // header plus the terminator. With two 10-wide numeric fields and one logical field they
      // become 22 and 129.
      _recordLength = 1;
      _headerLength = 32 + 1;
      _desc.Clear();
      _data.Clear();
    }


    // This function gets called quite a bit and we don't want to 
    // be allocating buffers on the heap.
    //
    private bool WriteZeroBytes(uint count)
    {
      for (uint i = 0; i < count; i++)
      {
        _writer.Write(ZERO_BYTE);
      }

      return true;
    }
    #endregion

    #region public_interface
    public DbfFieldDescriptor GetDescriptor(int i)
    {
      return _desc[i];
    }

    public void SetDescriptor(int i, DbfFieldDescriptor desc)
    {
      _desc[i] = desc;
    }

    public int GetDescriptorCount()
    {
      return _desc.Count;
    }

    public int GetColumns()
    {
      return _data.Count;
    }

    public String GetColumn(int i)
    {
      if (i < _data.Count)
      {
        return _data[i];
      }
      return "";
    }

    /// <summary>
    /// Returns the value of the first descriptor with that name, or an empty string if no name
    /// matches or no record is loaded.
    /// </summary>
    public String GetString(string field)
    {
      for (int i = 0; i < _desc.Count; i++)
      {
        DbfFieldDescriptor fieldDesc = _desc[i];
        if (fieldDesc.GetName() == field && _data.Count > i)
        {
          return _data[i];
        }
      }
      return "";
    }

    public int GetInt(string field)
    {
      // A missing field yields an empty string, which int.Parse rejects with a FormatException.
      return int.Parse(GetString(field));
    }

    private Double GetDouble(string field)
    {
      return Double.Parse(GetString(field));
    }
    #endregion
  }
}
