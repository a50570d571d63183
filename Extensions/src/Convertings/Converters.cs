using System;

namespace Extensions.Convertings {
  /// <summary>
  /// Преобразования байтов (старший байт вперед)
  /// </summary>
  public static class Converters {

    /// <summary>
    /// "0A 1B ..."
    /// </summary>
    public static string GetHexStringFromByteArray(byte[] data) {
      return BitConverter.ToString(data).Replace('-', ' ');
    }

    public static ushort ToUInt16(byte hi, byte lo) {
      return (ushort)(hi << 8 | lo);
    }

    public static ushort ToUInt16(this byte[] data, int index) {
      return ToUInt16(data[index], data[index + 1]);
    }
  }
}
