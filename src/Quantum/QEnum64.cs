/*
 * Stores a value of any unmanaged type T inside one 64-bit integer, reinterpreting its bytes
 * through pointers in both directions. The explicit Int64 casts copy the raw bits unchanged. Every
 * IConvertible method first turns the wrapper back into T and hands that to System.Convert, so
 * results follow T's own conversion rules rather than those of the integer.
 */
using System;

namespace Quantum
{
  [Serializable]
  public struct QEnum64<T> : IConvertible where T : unmanaged
  {
    /// <summary>
    /// Raw storage shared by every conversion; when built from T, the bytes beyond sizeof(T) are
    /// left at zero.
    /// </summary>
    public Int64 Value;
    
    /// <summary>
    /// Reads T from the start of Value through a pointer, so T must be no larger than 8 bytes or the
    /// read runs past it; a smaller T gets only the low-address bytes of Value.
    /// </summary>
    public static unsafe implicit operator T(QEnum64<T> value)
    {
      T explicitlyTypedValue = default;

      explicitlyTypedValue = *(T*)&value.Value;

      return explicitlyTypedValue;
    }

    public static unsafe implicit operator QEnum64<T>(T value)
    {
      // Starting from default zeroes all eight bytes before T is written over the first ones, so
      // the explicit Int64 cast gives a predictable number; for example, a 4-byte T holding 5
      // yields Value 5 on little-endian hardware.
      QEnum64<T> castValue = default;

      *(T*)&castValue.Value = value;
      
      return castValue;
    }

    public static explicit operator Int64(QEnum64<T> value)
    {
      return value.Value;
    }

    /// <summary>
    /// Takes the integer as raw bits, with no check that it matches any value of T.
    /// </summary>
    public static explicit operator QEnum64<T>(Int64 value)
    {
      return new QEnum64<T>()
      {
        Value = value
      };
    }

    #region ** Implementation of IConvertible **

    /// <summary>
    /// Reports Object rather than the type code of T.
    /// </summary>
    [Obsolete]
    public TypeCode GetTypeCode() { return TypeCode.Object; }
    public Boolean ToBoolean(IFormatProvider provider) { return Convert.ToBoolean((T)this, provider); }
    public Byte ToByte(IFormatProvider provider) { return Convert.ToByte((T)this, provider); }
    public Char ToChar(IFormatProvider provider) { return Convert.ToChar((T)this, provider); }
    public DateTime ToDateTime(IFormatProvider provider) { return Convert.ToDateTime((T)this, provider); }
    public Decimal ToDecimal(IFormatProvider provider) { return Convert.ToDecimal((T)this, provider); }
    public Double ToDouble(IFormatProvider provider) { return Convert.ToDouble((T)this, provider); }
    public Int16 ToInt16(IFormatProvider provider) { return Convert.ToInt16((T)this, provider); }
    public Int32 ToInt32(IFormatProvider provider) { return Convert.ToInt32((T)this, provider); }
    public Int64 ToInt64(IFormatProvider provider) { return Convert.ToInt64((T)this, provider); }
    public SByte ToSByte(IFormatProvider provider) { return Convert.ToSByte((T)this, provider); }
    public Single ToSingle(IFormatProvider provider) { return Convert.ToSingle((T)this, provider); }
    public readonly String ToString(IFormatProvider provider) { return Convert.ToString((T)this, provider); }
    public UInt16 ToUInt16(IFormatProvider provider) { return Convert.ToUInt16((T)this, provider); }
    public UInt32 ToUInt32(IFormatProvider provider) { return Convert.ToUInt32((T)this, provider); }
    public UInt64 ToUInt64(IFormatProvider provider) { return Convert.ToUInt64((T)this, provider); }
    /// <summary>
    /// Goes through T first, so ChangeType sees the wrapped value and not the wrapper struct.
    /// </summary>
    public Object ToType(Type conversionType, IFormatProvider provider) { return Convert.ChangeType((T)this, conversionType, provider); }

    #endregion
  }
}
