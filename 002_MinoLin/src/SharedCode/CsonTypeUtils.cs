/*
 * Maps .NET types to CsonPrimType codes and back, which CsonSerializer uses to choose the type
 * byte it writes. GetRealType first decides between a value's static and runtime type, and the
 * forward table then resolves that type, with enums looked up by their underlying integer type. A
 * type missing from the forward table yields UnkownType, and the reverse table returns
 * typeof(object) for codes it lacks.
 */
namespace SharedCode;

public static class CsonTypeUtils
{
    /// <summary>
    /// Keyed by exact Type, so subclasses of the listed types do not match; nullable value types
    /// have entries of their own.
    /// </summary>
    private static readonly Dictionary<Type, CsonPrimType> CsonTypeCodeMappings = new()
    {
        // Mappings for non-nullable and nullable primitive types
        { typeof(char), CsonPrimType.Char },
        { typeof(char?), CsonPrimType.CharNullable },
        { typeof(bool), CsonPrimType.Boolean },
        { typeof(bool?), CsonPrimType.BooleanNullable },
        { typeof(short), CsonPrimType.Int16 },
        { typeof(short?), CsonPrimType.Int16Nullable },
        { typeof(ushort), CsonPrimType.UInt16 },
        { typeof(ushort?), CsonPrimType.UInt16Nullable },
        { typeof(int), CsonPrimType.Int32 },
        { typeof(int?), CsonPrimType.Int32Nullable },
        { typeof(byte), CsonPrimType.Byte },
        { typeof(byte?), CsonPrimType.ByteNullable },
        { typeof(uint), CsonPrimType.UInt32 },
        { typeof(uint?), CsonPrimType.UInt32Nullable },
        { typeof(long), CsonPrimType.Int64 },
        { typeof(long?), CsonPrimType.Int64Nullable },
        { typeof(ulong), CsonPrimType.UInt64 },
        { typeof(ulong?), CsonPrimType.UInt64Nullable },
        { typeof(float), CsonPrimType.Single },
        { typeof(float?), CsonPrimType.SingleNullable },
        { typeof(double), CsonPrimType.Double },
        { typeof(double?), CsonPrimType.DoubleNullable },
        { typeof(DateTime), CsonPrimType.DateTime },
        { typeof(DateTime?), CsonPrimType.DateTimeNullable },
        { typeof(DateTimeOffset), CsonPrimType.DateTimeOffset },
        { typeof(DateTimeOffset?), CsonPrimType.DateTimeOffsetNullable },
        { typeof(DateOnly), CsonPrimType.Date },
        { typeof(DateOnly?), CsonPrimType.DateNullable },
        { typeof(decimal), CsonPrimType.Decimal },
        { typeof(decimal?), CsonPrimType.DecimalNullable },
        { typeof(Guid), CsonPrimType.Guid },
        { typeof(Guid?), CsonPrimType.GuidNullable },
        { typeof(TimeSpan), CsonPrimType.TimeSpan },
        { typeof(TimeSpan?), CsonPrimType.TimeSpanNullable },
        { typeof(Uri), CsonPrimType.Uri },
        { typeof(string), CsonPrimType.String },
        { typeof(byte[]), CsonPrimType.ByteArray },

        // Special types
        { typeof(object), CsonPrimType.Object },
        { typeof(object[]), CsonPrimType.ObjectArray },
        { typeof(MemoryStream), CsonPrimType.MemoryStream }
    };

    /// <summary>
    /// Reverse of CsonTypeCodeMappings, covering every code except Null and UnkownType.
    /// </summary>
    private static readonly Dictionary<CsonPrimType, Type> TypeCodeMappings = new()
    {
        { CsonPrimType.Char, typeof(char) },
        { CsonPrimType.CharNullable, typeof(char?) },
        { CsonPrimType.Boolean, typeof(bool) },
        { CsonPrimType.BooleanNullable, typeof(bool?) },
        { CsonPrimType.Int16, typeof(short) },
        { CsonPrimType.Int16Nullable, typeof(short?) },
        { CsonPrimType.UInt16, typeof(ushort) },
        { CsonPrimType.UInt16Nullable, typeof(ushort?) },
        { CsonPrimType.Int32, typeof(int) },
        { CsonPrimType.Int32Nullable, typeof(int?) },
        { CsonPrimType.Byte, typeof(byte) },
        { CsonPrimType.ByteNullable, typeof(byte?) },
        { CsonPrimType.UInt32, typeof(uint) },
        { CsonPrimType.UInt32Nullable, typeof(uint?) },
        { CsonPrimType.Int64, typeof(long) },
        { CsonPrimType.Int64Nullable, typeof(long?) },
        { CsonPrimType.UInt64, typeof(ulong) },
        { CsonPrimType.UInt64Nullable, typeof(ulong?) },
        { CsonPrimType.Single, typeof(float) },
        { CsonPrimType.SingleNullable, typeof(float?) },
        { CsonPrimType.Double, typeof(double) },
        { CsonPrimType.DoubleNullable, typeof(double?) },
        { CsonPrimType.DateTime, typeof(DateTime) },
        { CsonPrimType.DateTimeNullable, typeof(DateTime?) },
        { CsonPrimType.DateTimeOffset, typeof(DateTimeOffset) },
        { CsonPrimType.DateTimeOffsetNullable, typeof(DateTimeOffset?) },
        { CsonPrimType.Decimal, typeof(decimal) },
        { CsonPrimType.DecimalNullable, typeof(decimal?) },
        { CsonPrimType.Guid, typeof(Guid) },
        { CsonPrimType.GuidNullable, typeof(Guid?) },
        { CsonPrimType.TimeSpan, typeof(TimeSpan) },
        { CsonPrimType.TimeSpanNullable, typeof(TimeSpan?) },
        { CsonPrimType.Uri, typeof(Uri) },
        { CsonPrimType.String, typeof(String) },
        { CsonPrimType.ByteArray, typeof(byte[]) },

        { CsonPrimType.Object, typeof(object) },
        { CsonPrimType.ObjectArray, typeof(object[]) },
        { CsonPrimType.MemoryStream, typeof(MemoryStream) },

        { CsonPrimType.Date, typeof(DateOnly) },
        { CsonPrimType.DateNullable, typeof(DateOnly?) }
    };

    /// <summary>
    /// A null type gives Null. For an enum the underlying type is looked up instead, so an enum
    /// declared as byte maps to Byte and a default enum maps to Int32.
    /// </summary>
    public static CsonPrimType GetCsonPrimitiveType(Type? t)
    {
        if(t == null )
            return CsonPrimType.Null;

        if (IsEnum(t))
        {
            t = Enum.GetUnderlyingType(t);

            return !CsonTypeCodeMappings.TryGetValue(t, out var tIsEnum) ? CsonPrimType.UnkownType : tIsEnum;
        }

        return !CsonTypeCodeMappings.TryGetValue(t, out var tIsValue) ? CsonPrimType.UnkownType : tIsValue;
    }

    /// <summary>
    /// Extension form of Type.IsEnum, used for the enum check above.
    /// </summary>
    public static bool IsEnum(this Type type) => type.IsEnum;

    /// <summary>
    /// Combines GetRealType with the type lookup; WriteObject calls it with the value it is
    /// writing.
    /// </summary>
    public static CsonPrimType GetCsonPrimitiveType<T>(T? t) => GetCsonPrimitiveType(GetRealType(t));

    /// <summary>
    /// Null, and any code without an entry including UnkownType, map to typeof(object).
    /// </summary>
    public static Type GetPrimitiveType(CsonPrimType t)
    {
        if (t == CsonPrimType.Null)
            return typeof(object);

        return !TypeCodeMappings.TryGetValue(t, out var value) ? typeof(object) : value;
    }

    /// <summary>
    /// Uses the static type T when the value is null or T is a Nullable&lt;T&gt;, because a null
    /// has no runtime type and a boxed nullable reports only its underlying type. Otherwise the
    /// runtime type is used. For example, T = int? holding 5 gives int?, T = object holding 5 gives
    /// int, and T = string holding null gives string.
    /// </summary>
    public static Type GetRealType<T>(this T? source)
    {
        var underlyingType = typeof(T);

        return source == null || Nullable.GetUnderlyingType(underlyingType) != null ? underlyingType :
            source.GetType();
    }
}
