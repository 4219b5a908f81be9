/*
 * Writes and reads single values in a compact binary form: one type byte from CsonPrimType, then a
 * fixed-size or length-prefixed payload. WriteObject picks the type code through CsonTypeUtils,
 * and ReadObject switches on the same code, so both sides must agree on each payload's size and
 * order. Nulls and a plain bool true have no payload; they are expressed by flagging the type byte
 * with SetBit(7, true). Object arrays recurse, so the nested records follow their array's count in
 * the stream.
 */
using System.Text;

namespace SharedCode;

public class CsonSerializer
{
    /// <summary>
    /// Scratch space shared by the fixed-size reads; each read overwrites its leading bytes, so a
    /// value is decoded before the next read. The largest fixed payload here is 16 bytes, for a
    /// decimal or a Guid.
    /// </summary>
    private readonly byte[] _internalBuffer;
    /// <summary>
    /// Kept apart from the 32-byte buffer because new Guid(byte[]) needs an array of exactly 16
    /// bytes.
    /// </summary>
    private readonly byte[] _internalGuid;
    /// <summary>
    /// One-element array so that a single char can go through Encoding.GetBytes(char[]).
    /// </summary>
    private readonly char[] _internalChar;
    /// <summary>
    /// UTF-8 encoding used for every text payload: chars, strings and URIs.
    /// </summary>
    private readonly Encoding _encoding;

    public CsonSerializer()
    {
        _internalBuffer = new byte[32]; //32 bytes is enough to rehydrate any primitive type!
        _internalGuid = new byte[16];
        _internalChar = new char[1];
        _encoding = new UTF8Encoding(false);
    }

    /// <summary>
    /// Rejects a length prefix that is negative or larger than the bytes left after the current
    /// position, before an array of that size is allocated. For example, with 10 bytes remaining, a
    /// prefix of 12 throws InvalidDataException.
    /// </summary>
    private static void CheckLength(long length, MemoryStream ms)
    {
        if (length < 0 || length > ms.Length - ms.Position)
            throw new InvalidDataException("Length prefix exceeds the remaining stream data.");
    }

    void ClearInternal()
    {
        for (var i = 0; i < _internalBuffer.Length; i++)
            _internalBuffer[i] = 0; //usually the buffer wont be fully consumed.
    }

    /// <summary>
    /// The code comes from the static type T for nulls and Nullable&lt;T&gt;, and otherwise from
    /// the runtime type, so int? 5 is written as Int32Nullable and an object holding 5 as Int32.
    /// Enums are written under their underlying integer code and are read back as that integer.
    /// </summary>
    public void WriteObject<T>(T? value, ref MemoryStream ms)
    {
        var cPrimType = CsonTypeUtils.GetCsonPrimitiveType(value);
        if (value != null)
            ms.WriteByte(Convert.ToByte(cPrimType));
        else
        {
            // A null writes only its flagged type code with no payload; ReadObject turns any
            // flagged code except Boolean back into null.
            var code = (byte)cPrimType;
            code = code.SetBit(7, true);
            ms.WriteByte(code);//write out null with nullable flag, then return!
            return;
        }

        switch (cPrimType)
        {
            case CsonPrimType.Char:
            case CsonPrimType.CharNullable:
                _internalChar[0] = Convert.ToChar(value);
                var pC = _encoding.GetBytes(_internalChar);
                ms.Write(pC, 0, pC.Length);
                break;
            case CsonPrimType.Double:
            case CsonPrimType.DoubleNullable:
                var d = BitConverter.GetBytes(Convert.ToDouble(value));
                ms.Write(d, 0, d.Length);
                break;
            case CsonPrimType.Guid:
            case CsonPrimType.GuidNullable:
                var g = ((Guid)Convert.ChangeType(value, typeof(Guid))).ToByteArray();
                ms.Write(g, 0, g.Length);
                break;
            case CsonPrimType.Single:
            case CsonPrimType.SingleNullable:
                var f = BitConverter.GetBytes(Convert.ToSingle(value));
                ms.Write(f, 0, f.Length);
                break;
            case CsonPrimType.BooleanNullable:
                // bool? always takes a payload byte, 0 or 1, because its flagged code is already
                // used to mean null.
                var bn = Convert.ToBoolean(value) == false ? (byte)0 : (byte)1;//set to 1.
                ms.WriteByte(bn);
                break;
            // Plain bool has no payload: false keeps the unflagged Boolean code, and true steps
            // back one byte to overwrite that code with its flagged form, which ReadObject reads
            // as true.
            case CsonPrimType.Boolean:
                if (Convert.ToBoolean(value) == false)
                    break;

                // false is included in the primtype 
                ms.Position--;
                var code2 = (byte)cPrimType;
                code2 = code2.SetBit(7, true);
                ms.WriteByte(code2);
                break;
            case CsonPrimType.Byte:
            case CsonPrimType.ByteNullable:
                ms.WriteByte(Convert.ToByte(value));
                break;
            case CsonPrimType.Int16:
            case CsonPrimType.Int16Nullable:
                var i16 = BitConverter.GetBytes(Convert.ToInt16(value));
                ms.Write(i16, 0, i16.Length);
                break;
            case CsonPrimType.UInt16:
            case CsonPrimType.UInt16Nullable:
                var ui16 = BitConverter.GetBytes(Convert.ToUInt16(value));
                ms.Write(ui16, 0, ui16.Length);
                break;
            case CsonPrimType.Int32:
            case CsonPrimType.Int32Nullable:
                var i32 = BitConverter.GetBytes(Convert.ToInt32(value));
                ms.Write(i32, 0, i32.Length);
                break;
            case CsonPrimType.UInt32:
            case CsonPrimType.UInt32Nullable:
                var ui32 = BitConverter.GetBytes(Convert.ToUInt32(value));
                ms.Write(ui32, 0, ui32.Length);
                break;
            case CsonPrimType.Int64:
            case CsonPrimType.Int64Nullable:
                var i64 = BitConverter.GetBytes(Convert.ToInt64(value));
                ms.Write(i64, 0, i64.Length);
                break;
            case CsonPrimType.UInt64:
            case CsonPrimType.UInt64Nullable:
                var ui64 = BitConverter.GetBytes(Convert.ToUInt64(value));
                ms.Write(ui64, 0, ui64.Length);
                break;
            case CsonPrimType.DateTime:
            case CsonPrimType.DateTimeNullable:
                var dt = BitConverter.GetBytes(Convert.ToDateTime(value).Ticks);
                ms.Write(dt, 0, dt.Length);
                break;
            case CsonPrimType.DateTimeOffset:
            case CsonPrimType.DateTimeOffsetNullable:
                // Only the ticks of the DateTime part are written, and ReadObject builds the
                // DateTimeOffset from those ticks.
                var dto = BitConverter.GetBytes(((DateTimeOffset)Convert.ChangeType(value, typeof(DateTimeOffset))!).DateTime.Ticks);
                ms.Write(dto, 0, dto.Length);
                break;
            case CsonPrimType.Date:
            case CsonPrimType.DateNullable:
                // Stored as the 4-byte DayNumber and read back through DateOnly.FromDayNumber.
                var dtn = BitConverter.GetBytes(((DateOnly)Convert.ChangeType(value, typeof(DateOnly))!).DayNumber);
                ms.Write(dtn, 0, dtn.Length);
                break;
            case CsonPrimType.TimeSpan:
            case CsonPrimType.TimeSpanNullable:
                var ts = BitConverter.GetBytes(((TimeSpan)Convert.ChangeType(value, typeof(TimeSpan))!).Ticks);
                ms.Write(ts, 0, ts.Length);
                break;
            case CsonPrimType.Decimal:
            case CsonPrimType.DecimalNullable:
                // decimal.GetBits returns four ints, the three 32-bit parts of the integer value
                // and a flags word holding the sign and scale; they are written as 16 bytes in
                // that order.
                var bits = decimal.GetBits(Convert.ToDecimal(value));
                for (var i = 0; i < 4; i++)
                {
                    var b = BitConverter.GetBytes(bits[i]);
                    ms.Write(b, 0, b.Length);
                }
                break;
            // Uri and String share one layout: a 4-byte count of UTF-8 bytes, then the bytes. For
            // example, "héllo" encodes to 6 bytes, so 4 + 6 payload bytes follow the type byte.
            case CsonPrimType.Uri:
                var uri = ((Uri)Convert.ChangeType(value, typeof(Uri))!).ToString();
                var uriBytes = _encoding.GetBytes(uri);
                var uriBytesLen = BitConverter.GetBytes(uriBytes.Length);
                ms.Write(uriBytesLen, 0, uriBytesLen.Length);
                ms.Write(uriBytes, 0, uriBytes.Length);
                break;
            case CsonPrimType.String:
                var s = _encoding.GetBytes(Convert.ToString(value)!);
                var sLen = BitConverter.GetBytes(s.Length);
                ms.Write(sLen, 0, sLen.Length);
                ms.Write(s, 0, s.Length);//write out the string bytes
                break;
            case CsonPrimType.ByteArray:
                var bA = (byte[]) Convert.ChangeType(value, typeof(byte[]))!;
                var bALen = BitConverter.GetBytes(bA!.Length);
                ms.Write(bALen, 0, bALen.Length);//write # of elements
                ms.Write(bA, 0, bA.Length);//write out the byte array
                break;
            // The element count comes first, then each element as a full record with its own type
            // byte. Elements therefore take their runtime types, and a null element writes the
            // flagged Object code.
            case CsonPrimType.ObjectArray:
                var arr = (object[])Convert.ChangeType(value, typeof(object[]))!;
                var length = BitConverter.GetBytes(arr.Length);
                ms.Write(length, 0, length.Length);

                foreach (var o in arr)
                    WriteObject(o, ref ms);//write out recursive type!
                break;
            case CsonPrimType.MemoryStream:
                var m = (MemoryStream)Convert.ChangeType(value, typeof(MemoryStream))!;
                // The prefix holds the full Length. Setting Capacity to Length drops unused buffer
                // space in the source stream.
                var lenx = BitConverter.GetBytes((int)m.Length);
                ms.Write(lenx, 0, lenx.Length);
                m.Capacity = (int)m.Length;
                // WriteTo writes the whole stream whatever its Position, as the prefix's full Length says.
                m.WriteTo(ms);
                break;
            // These codes write the type byte alone.
            case CsonPrimType.Null:
            case CsonPrimType.Object:
            case CsonPrimType.UnkownType:
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        
        ms.Flush();//flush the memory stream!
    }

    /// <summary>
    /// A null result becomes a boxed false before the cast, so a null converts only when T accepts
    /// a bool, such as bool, bool? or object.
    /// </summary>
    public T ReadObject2<T>(ref MemoryStream ms)
    {
        return (T)(ReadObject(ref ms) ?? false);
    }

    /// <summary>
    /// Reads one type byte and its payload and leaves the stream just after that record. A flagged
    /// code means null for every type except Boolean, where it means true.
    /// </summary>
    public object? ReadObject(ref MemoryStream ms)
    {
        var nullable = false;
        var code = (byte)ms.ReadByte();
        if (code.GetBit(7))
        {
            code = code.SetBit(7, false);
            nullable = true;
        }

        var cPrimType = (CsonPrimType)code;

        if (nullable && cPrimType != CsonPrimType.Boolean)
            return null;

        switch (cPrimType)
        {
            case CsonPrimType.Null:
                return null;
            case CsonPrimType.Char:
            case CsonPrimType.CharNullable:
                ms.Read(_internalBuffer, 0, 1);//read the lead byte
                // The lead byte gives the UTF-8 sequence length: 0xE0 and above starts three
                // bytes, 0xC0 and above two, and anything lower one. A single UTF-16 char never
                // encodes to more than three bytes. For example, 'é' starts with 0xC3, so one more
                // byte is read.
                var charLen = _internalBuffer[0] >= 0xE0 ? 3 : _internalBuffer[0] >= 0xC0 ? 2 : 1;
                if (charLen > 1)
                    ms.Read(_internalBuffer, 1, charLen - 1);
                var chars = _encoding.GetChars(_internalBuffer, 0, charLen);
                return chars[0];
            case CsonPrimType.Double:
            case CsonPrimType.DoubleNullable:
                ms.Read(_internalBuffer, 0, 8);
                return BitConverter.ToDouble(_internalBuffer, 0);
            case CsonPrimType.Single:
            case CsonPrimType.SingleNullable:
                ms.Read(_internalBuffer, 0, 4);
                return BitConverter.ToSingle(_internalBuffer, 0);
            case CsonPrimType.Int16:
            case CsonPrimType.Int16Nullable:
                ms.Read(_internalBuffer, 0, 2);
                return BitConverter.ToInt16(_internalBuffer, 0);
            case CsonPrimType.UInt16:
            case CsonPrimType.UInt16Nullable:
                ms.Read(_internalBuffer, 0, 2);
                return BitConverter.ToUInt16(_internalBuffer, 0);
            case CsonPrimType.Int32:
            case CsonPrimType.Int32Nullable:
                ms.Read(_internalBuffer, 0, 4);
                return BitConverter.ToInt32(_internalBuffer, 0);
            case CsonPrimType.UInt32:
            case CsonPrimType.UInt32Nullable:
                ms.Read(_internalBuffer, 0, 4);
                return BitConverter.ToUInt32(_internalBuffer, 0);
            case CsonPrimType.Int64:
            case CsonPrimType.Int64Nullable:
                ms.Read(_internalBuffer, 0, 8);
                return BitConverter.ToInt64(_internalBuffer, 0);
            case CsonPrimType.UInt64:
            case CsonPrimType.UInt64Nullable:
                ms.Read(_internalBuffer, 0, 8);
                return BitConverter.ToUInt64(_internalBuffer, 0);
            case CsonPrimType.BooleanNullable:
                code = (byte)ms.ReadByte();
                return code != 0;//return true/false!
            case CsonPrimType.Boolean:
                // For plain Boolean the flag itself is the value: flagged gives true and unflagged
                // gives false.
                return nullable;
            case CsonPrimType.Byte:
            case CsonPrimType.ByteNullable:
                return (byte)ms.ReadByte();
            case CsonPrimType.DateTime:
            case CsonPrimType.DateTimeNullable:
                ms.Read(_internalBuffer, 0, 8);
                return new DateTime(BitConverter.ToInt64(_internalBuffer, 0));
            case CsonPrimType.Date:
            case CsonPrimType.DateNullable:
                ms.Read(_internalBuffer, 0, 4);
                return DateOnly.FromDayNumber(BitConverter.ToInt32(_internalBuffer, 0));
            case CsonPrimType.DateTimeOffset:
            case CsonPrimType.DateTimeOffsetNullable:
                ms.Read(_internalBuffer, 0, 8);
                return new DateTimeOffset(new DateTime(BitConverter.ToInt64(_internalBuffer, 0)));
            case CsonPrimType.TimeSpan:
            case CsonPrimType.TimeSpanNullable:
                ms.Read(_internalBuffer, 0, 8);
                return new TimeSpan(BitConverter.ToInt64(_internalBuffer, 0));
            case CsonPrimType.Decimal:
            case CsonPrimType.DecimalNullable:
                var di = new int[4];
                for (var i = 0; i < 4; i++)
                {
                    ms.Read(_internalBuffer, 0, 4);
                    di[i] = BitConverter.ToInt32(_internalBuffer, 0);
                }
                return new decimal(di);
            case CsonPrimType.Uri:
                ms.Read(_internalBuffer, 0, 4);//int count of the following bytes
                var uriLen = BitConverter.ToInt32(_internalBuffer, 0);
                CheckLength(uriLen, ms);
                var uriBytes = new byte[uriLen];
                ms.Read(uriBytes, 0, uriBytes.Length);//read the bytes
                return new Uri(_encoding.GetString(uriBytes), UriKind.RelativeOrAbsolute);
            case CsonPrimType.String:
                ms.Read(_internalBuffer, 0, 4);//int count of the following bytes
                var sLen = BitConverter.ToInt32(_internalBuffer, 0);
                CheckLength(sLen, ms);
                var sBytes = new byte[sLen];
                ms.Read(sBytes, 0, sBytes.Length);//read the bytes
                return _encoding.GetString(sBytes);
            case CsonPrimType.ByteArray:
                ms.Read(_internalBuffer, 0, 4);//int count of the following bytes
                // The prefix is read as unsigned here, and CheckLength takes a long, so a count
                // above int.MaxValue fails as too long rather than as negative.
                var count = BitConverter.ToUInt32(_internalBuffer, 0);
                CheckLength(count, ms);
                var buffer = new byte[count];
                ms.Read(buffer, 0, buffer.Length);//read the bytes
                return buffer;
            case CsonPrimType.Guid:
            case CsonPrimType.GuidNullable:
                ms.Read(_internalGuid, 0, 16);
                return new Guid(_internalGuid);
            case CsonPrimType.ObjectArray:
                ms.Read(_internalBuffer, 0, 4);
                var len = BitConverter.ToInt32(_internalBuffer, 0);
                CheckLength(len, ms);//every element takes at least one byte
                var list = new object?[len];
                for (var i = 0; i < len; i++)
                    list[i] = ReadObject(ref ms);//read all objects
                return list;
            case CsonPrimType.MemoryStream:
                ms.Read(_internalBuffer, 0, 4);
                var lenMs = BitConverter.ToInt32(_internalBuffer, 0);
                CheckLength(lenMs, ms);
                // Built with capacity lenMs so that its buffer is exposed and TryGetBuffer
                // succeeds. SetLength makes those bytes count as content, and the payload is then
                // read straight into that buffer. Position stays 0, so the caller reads the stream
                // from its start.
                var newMs = new MemoryStream(lenMs) { Position = 0 };
                newMs.TryGetBuffer(out var msBuffer);
                newMs.SetLength(lenMs);
                if (msBuffer.Array != null)
                    ms.Read(msBuffer.Array, 0, lenMs);//read enough bytes!
                return newMs;//done!!
            // Codes with no case, Object among them, read as null with no payload.
            default:
                return null;
        }
    }
}
