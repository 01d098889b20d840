namespace Quantum {
  using System;

  /// <summary>
  /// A color of four 8-bit channels, as debug drawing hands it to the host.
  /// </summary>
  [Serializable]
  public struct ColorRGBA {
    public byte R;
    public byte G;
    public byte B;
    public byte A;

    public ColorRGBA(byte r, byte g, byte b, byte a = 255) {
      R = r;
      G = g;
      B = b;
      A = a;
    }

    public static ColorRGBA White => new ColorRGBA(255, 255, 255);
    public static ColorRGBA Cyan => new ColorRGBA(0, 255, 255);
    public static ColorRGBA Yellow => new ColorRGBA(255, 255, 0);
  }
}
