namespace Extensions.CheckSum {
  /// <summary>
  /// CRC-16/CCITT-FALSE: полином 0x1021, без отражения, начальное значение задает вызывающий (0xFFFF)
  /// </summary>
  public static class Crc16 {

    /// <summary>
    /// Контрольная сумма байтов с offset до конца массива
    /// </summary>
    public static ushort BytesToCrc16(byte[] data, int offset, ushort init) {
      ushort crc = init;
      for (int i = offset; i < data.Length; i++) {
        crc ^= (ushort)(data[i] << 8);
        for (int bit = 0; bit < 8; bit++)
          crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
      }
      return crc;
    }

    /// <summary>
    /// Проверка суммы, записанной старшим байтом вперед в data[offset], data[offset + 1]:
    /// считается так же, как при записи, с нулями на месте суммы
    /// </summary>
    public static bool CheckCrc16(this byte[] data, int offset) {
      if (data == null || data.Length < offset + 2)
        return false;
      byte[] copy = (byte[])data.Clone();
      copy[offset] = 0;
      copy[offset + 1] = 0;
      ushort crc = BytesToCrc16(copy, offset, 0xffff);
      return data[offset] == (byte)(crc >> 8) && data[offset + 1] == (byte)crc;
    }
  }
}
