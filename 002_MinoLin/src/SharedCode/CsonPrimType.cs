namespace SharedCode;

// These values are specifically chosen for maximum backward/forward
// compatibility.  These values should always be stored in a database in the serialized form.
/// <summary>
/// Identifies the type of a serialized value.
/// </summary>
public enum CsonPrimType: byte
{
    /// <summary>
    /// Each type code is one byte on the wire. Most types take a pair of values, the plain form
    /// even and the nullable form odd, for example Int32 10 and Int32Nullable 11. Renumbering
    /// any value breaks data that was already serialized.
    /// </summary>
    Null = 0,
    Char = 2,
    CharNullable = 3,
    Boolean = 4,
    BooleanNullable = 5,
    Int16 = 6,
    Int16Nullable = 7,
    UInt16 = 8,
    UInt16Nullable = 9,
    Int32 = 10,
    Int32Nullable = 11,
    Byte = 12,
    ByteNullable = 13,
    UInt32 = 14,
    UInt32Nullable = 15,
    Int64 = 16,
    Int64Nullable = 17,
    UInt64 = 18,
    UInt64Nullable = 19,
    Single = 20,
    SingleNullable = 21,
    Double = 22,
    DoubleNullable = 23,
    DateTime = 24,
    DateTimeNullable = 25,
    DateTimeOffset = 26,
    DateTimeOffsetNullable = 27,
    Decimal = 28,
    DecimalNullable = 29,
    Guid = 30,
    GuidNullable = 31,
    TimeSpan = 32,
    TimeSpanNullable = 33,
    Uri = 34,
    String = 35,
    ByteArray = 36,
    Object = 1,
    ObjectArray = 37,
    MemoryStream = 38,
    Date = 40,
    DateNullable = 41,
    UnkownType = Byte.MaxValue,
}
