/*
 * Wraps a SerialPort built from ComSettings, with no parity and one or two stop bits, and offers
 * open and close, raw stream access, a blocking write and a timed read. Read polls until bytes
 * arrive or the timeout passes, then drains exactly the number of bytes counted at that moment.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Extensions.Port {
  /// <summary>
  /// Параметры COM порта
  /// </summary>
  public class ComSettings {
    public string PortName { get; }
    public int BaudRate { get; }
    public int DataBits { get; }
    public int StopBits { get; }

    public ComSettings(string portName, int baudRate, int dataBits, int stopBits) {
      PortName = portName;
      BaudRate = baudRate;
      DataBits = dataBits;
      StopBits = stopBits;
    }
  }

  /// <summary>
  /// COM порт поверх SerialPort
  /// </summary>
  public class ComPort {
    private SerialPort Port { get; }

    public ComPort(ComSettings settings) {
      // Any StopBits value other than 2 maps to one stop bit, so settings with 0 or 3 stop bits
      // still open the port with StopBits.One.
      Port = new SerialPort(settings.PortName, settings.BaudRate, Parity.None, settings.DataBits,
        settings.StopBits == 2 ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.One);
    }

    public int BytesToRead => Port.BytesToRead;

    public void Open() {
      Port.Open();
    }

    public void Close() {
      Port.Close();
    }

    public Stream GetStream() {
      return Port.BaseStream;
    }

    /// <summary>
    /// Все, что пришло за timeout мс (пустой массив, если ничего)
    /// </summary>
    public byte[] Read(int timeout) {
      Stopwatch sw = Stopwatch.StartNew();
      // Polls every 10 ms; with timeout 100 and no input, the loop exits after about 100 ms and
      // the array below has length zero.
      while (Port.BytesToRead == 0 && sw.ElapsedMilliseconds < timeout)
        Thread.Sleep(10);
      byte[] data = new byte[Port.BytesToRead];
      int read = 0;
      while (read < data.Length)
        read += Port.Read(data, read, data.Length - read);
      return data;
    }

    public void Write(byte[] data) {
      Port.Write(data, 0, data.Length);
    }
  }
}
