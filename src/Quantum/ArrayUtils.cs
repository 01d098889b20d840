namespace Quantum {
  using System;

  /// <summary>
  /// Small array helpers; a null array stays null where an array is returned.
  /// </summary>
  public static class ArrayUtils {
    /// <summary>
    /// Appends item, replacing array with one a slot longer (a null array becomes a one-item array).
    /// </summary>
    public static void Add<T>(ref T[] array, T item) {
      var length = array?.Length ?? 0;
      Array.Resize(ref array, length + 1);
      array[length] = item;
    }

    public static TOut[] Map<TIn, TOut>(TIn[] array, Func<TIn, TOut> map) {
      return array == null ? null : Array.ConvertAll(array, x => map(x));
    }

    public static T[] Clone<T>(T[] array) {
      return (T[])array?.Clone();
    }

    /// <summary>
    /// A copy of the first count items.
    /// </summary>
    public static T[] Slice<T>(T[] array, int count) {
      if (array == null) {
        return null;
      }
      var slice = new T[count];
      Array.Copy(array, slice, count);
      return slice;
    }
  }
}
