namespace Quantum {
  using System;

/// <summary>
  /// You need to use this type when creating an collection instead of the regular 'enum' type.
  /// </summary>
  /// <typeparam name="T">The wrapped enumeration type.</typeparam>
  [Serializable]
  public struct QEnum8<T> : IConvertible where T : unmanaged {
    /// <summary>
    /// The underlying value.
    /// </summary>
    public sbyte Value;

    /// <summary>
    /// Converts the enum value to its underlying value type.
    /// </summary>
    /// <param name="value">The enum value</param>
    /// <returns>The underlaying value.s</returns>
    public static unsafe implicit operator T(QEnum8<T> value) {
      // Copies only the low byte into an uninitialized T. This assumes T is a one-byte enum; a
      // wider T would leave its other bytes undefined.
      T result;
      *(sbyte*)&result = value.Value;
      return result;
    }

    /// <summary>
    /// Converts the underlying value to its enumeration value.
    /// </summary>
    /// <param name="value">The underlying value.</param>
    /// <returns>The enum value.</returns>
    public static unsafe implicit operator QEnum8<T>(T value) {
      // Writes a full T over the one-byte field, so T must be exactly one byte or adjacent memory
      // is overwritten.
      QEnum8<T> result = default;
      *(T*)&result.Value = value;
      return result;
    }

    /// <summary>
    /// Converts the enum value to its underlying value.
    /// </summary>
    /// <param name="value">The enum value.</param>
    /// <returns>The underlying value.</returns>
    public static explicit operator sbyte(QEnum8<T> value) {
      return value.Value;
    }

    /// <summary>
    /// Converts the underlying value to its enumeration value.
    /// </summary>
    /// <param name="value">The underlying value.</param>
    /// <returns>The enum value.</returns>
    public static explicit operator QEnum8<T>(sbyte value) {
      return new QEnum8<T> { Value = value };
    }

    [Obsolete]
    public TypeCode GetTypeCode() {
      return TypeCode.Object;
    }

    public bool ToBoolean(IFormatProvider provider) {
      // Every IConvertible member goes through the wrapped enum value T, not the raw sbyte, so
      // conversion follows Convert's rules for T.
      return Convert.ToBoolean((T)this, provider);
    }

    public byte ToByte(IFormatProvider provider) {
      return Convert.ToByte((T)this, provider);
    }

    public char ToChar(IFormatProvider provider) {
      return Convert.ToChar((T)this, provider);
    }

    public DateTime ToDateTime(IFormatProvider provider) {
      return Convert.ToDateTime((T)this, provider);
    }

    public decimal ToDecimal(IFormatProvider provider) {
      return Convert.ToDecimal((T)this, provider);
    }

    public double ToDouble(IFormatProvider provider) {
      return Convert.ToDouble((T)this, provider);
    }

    public short ToInt16(IFormatProvider provider) {
      return Convert.ToInt16((T)this, provider);
    }

    public int ToInt32(IFormatProvider provider) {
      return Convert.ToInt32((T)this, provider);
    }

    public long ToInt64(IFormatProvider provider) {
      return Convert.ToInt64((T)this, provider);
    }

    public sbyte ToSByte(IFormatProvider provider) {
      return Convert.ToSByte((T)this, provider);
    }

    public float ToSingle(IFormatProvider provider) {
      return Convert.ToSingle((T)this, provider);
    }

    public readonly string ToString(IFormatProvider provider) {
      return Convert.ToString((T)this, provider);
    }

    public ushort ToUInt16(IFormatProvider provider) {
      return Convert.ToUInt16((T)this, provider);
    }

    public uint ToUInt32(IFormatProvider provider) {
      return Convert.ToUInt32((T)this, provider);
    }

    public ulong ToUInt64(IFormatProvider provider) {
      return Convert.ToUInt64((T)this, provider);
    }

    public object ToType(Type conversionType, IFormatProvider provider) {
      return Convert.ChangeType((T)this, conversionType, provider);
    }
  }

/// <summary>
  /// You need to use this type when creating an collection instead of the regular 'enum' type.
  /// </summary>
  /// <typeparam name="T">The wrapped enumeration type.</typeparam>
  [Serializable]
  public struct QEnum16<T> : IConvertible where T : unmanaged {
    /// <summary>
    /// The underlying value.
    /// </summary>
    public short Value;

    /// <summary>
    /// Converts the enum value to its underlying value type.
    /// </summary>
    /// <param name="value">The enum value</param>
    /// <returns>The underlaying value.s</returns>
    public static unsafe implicit operator T(QEnum16<T> value) {
      // As in QEnum8, only two bytes are copied, so T must be a two-byte enum.
      T result;
      *(short*)&result = value.Value;
      return result;
    }

    /// <summary>
    /// Converts the underlying value to its enumeration value.
    /// </summary>
    /// <param name="value">The underlying value.</param>
    /// <returns>The enum value.</returns>
    public static unsafe implicit operator QEnum16<T>(T value) {
      // T is written over a two-byte short, so T must be exactly two bytes.
      QEnum16<T> result = default;
      *(T*)&result.Value = value;
      return result;
    }

    /// <summary>
    /// Converts the enum value to its underlying value.
    /// </summary>
    /// <param name="value">The enum value.</param>
    /// <returns>The underlying value.</returns>
    public static explicit operator short(QEnum16<T> value) {
      return value.Value;
    }

    /// <summary>
    /// Converts the underlying value to its enumeration value.
    /// </summary>
    /// <param name="value">The underlying value.</param>
    /// <returns>The enum value.</returns>
    public static explicit operator QEnum16<T>(short value) {
      return new QEnum16<T> { Value = value };
    }

    [Obsolete]
    public TypeCode GetTypeCode() {
      return TypeCode.Object;
    }

    public bool ToBoolean(IFormatProvider provider) {
      return Convert.ToBoolean((T)this, provider);
    }

    public byte ToByte(IFormatProvider provider) {
      return Convert.ToByte((T)this, provider);
    }

    public char ToChar(IFormatProvider provider) {
      return Convert.ToChar((T)this, provider);
    }

    public DateTime ToDateTime(IFormatProvider provider) {
      return Convert.ToDateTime((T)this, provider);
    }

    public decimal ToDecimal(IFormatProvider provider) {
      return Convert.ToDecimal((T)this, provider);
    }

    public double ToDouble(IFormatProvider provider) {
      return Convert.ToDouble((T)this, provider);
    }

    public short ToInt16(IFormatProvider provider) {
      return Convert.ToInt16((T)this, provider);
    }

    public int ToInt32(IFormatProvider provider) {
      return Convert.ToInt32((T)this, provider);
    }

    public long ToInt64(IFormatProvider provider) {
      return Convert.ToInt64((T)this, provider);
    }

    public sbyte ToSByte(IFormatProvider provider) {
      return Convert.ToSByte((T)this, provider);
    }

    public float ToSingle(IFormatProvider provider) {
      return Convert.ToSingle((T)this, provider);
    }

    public readonly string ToString(IFormatProvider provider) {
      return Convert.ToString((T)this, provider);
    }

    public ushort ToUInt16(IFormatProvider provider) {
      return Convert.ToUInt16((T)this, provider);
    }

    public uint ToUInt32(IFormatProvider provider) {
      return Convert.ToUInt32((T)this, provider);
    }

    public ulong ToUInt64(IFormatProvider provider) {
      return Convert.ToUInt64((T)this, provider);
    }

    public object ToType(Type conversionType, IFormatProvider provider) {
      return Convert.ChangeType((T)this, conversionType, provider);
    }
  }

/// <summary>
  /// You need to use this type when creating an collection instead of the regular 'enum' type.
  /// </summary>
  /// <typeparam name="T">The wrapped enumeration type.</typeparam>
  [Serializable]
  public struct QEnum32<T> : IConvertible where T : unmanaged {
    /// <summary>
    /// The underlying value.
    /// </summary>
    public int Value;

    /// <summary>
    /// Converts the enum value to its underlying value type.
    /// </summary>
    /// <param name="value">The enum value</param>
    /// <returns>The underlaying value.s</returns>
    public static unsafe implicit operator T(QEnum32<T> value) {
      // Copies four bytes, so T must be a four-byte enum such as a default int enum.
      T result;
      *(int*)&result = value.Value;
      return result;
    }

    /// <summary>
    /// Converts the underlying value to its enumeration value.
    /// </summary>
    /// <param name="value">The underlying value.</param>
    /// <returns>The enum value.</returns>
    public static unsafe implicit operator QEnum32<T>(T value) {
      // T is written over a four-byte int, so a larger T would write past the field.
      QEnum32<T> result = default;
      *(T*)&result.Value = value;
      return result;
    }

    /// <summary>
    /// Converts the enum value to its underlying value.
    /// </summary>
    /// <param name="value">The enum value.</param>
    /// <returns>The underlying value.</returns>
    public static explicit operator int(QEnum32<T> value) {
      return value.Value;
    }

    /// <summary>
    /// Converts the underlying value to its enumeration value.
    /// </summary>
    /// <param name="value">The underlying value.</param>
    /// <returns>The enum value.</returns>
    public static explicit operator QEnum32<T>(int value) {
      return new QEnum32<T> { Value = value };
    }

    [Obsolete]
    public TypeCode GetTypeCode() {
      return TypeCode.Object;
    }

    public bool ToBoolean(IFormatProvider provider) {
      return Convert.ToBoolean((T)this, provider);
    }

    public byte ToByte(IFormatProvider provider) {
      return Convert.ToByte((T)this, provider);
    }

    public char ToChar(IFormatProvider provider) {
      return Convert.ToChar((T)this, provider);
    }

    public DateTime ToDateTime(IFormatProvider provider) {
      return Convert.ToDateTime((T)this, provider);
    }

    public decimal ToDecimal(IFormatProvider provider) {
      return Convert.ToDecimal((T)this, provider);
    }

    public double ToDouble(IFormatProvider provider) {
      return Convert.ToDouble((T)this, provider);
    }

    public short ToInt16(IFormatProvider provider) {
      return Convert.ToInt16((T)this, provider);
    }

    public int ToInt32(IFormatProvider provider) {
      return Convert.ToInt32((T)this, provider);
    }

    public long ToInt64(IFormatProvider provider) {
      return Convert.ToInt64((T)this, provider);
    }

    public sbyte ToSByte(IFormatProvider provider) {
      return Convert.ToSByte((T)this, provider);
    }

    public float ToSingle(IFormatProvider provider) {
      return Convert.ToSingle((T)this, provider);
    }

    public readonly string ToString(IFormatProvider provider) {
      return Convert.ToString((T)this, provider);
    }

    public ushort ToUInt16(IFormatProvider provider) {
      return Convert.ToUInt16((T)this, provider);
    }

    public uint ToUInt32(IFormatProvider provider) {
      return Convert.ToUInt32((T)this, provider);
    }

    public ulong ToUInt64(IFormatProvider provider) {
      return Convert.ToUInt64((T)this, provider);
    }

    public object ToType(Type conversionType, IFormatProvider provider) {
      return Convert.ChangeType((T)this, conversionType, provider);
    }
  }
}
