namespace Extensions.Log {
  /// <summary>
  /// Журнал: то, что FileLogger умеет делать с файлом
  /// </summary>
  public interface ILog {
    string FilePath { get; }
    bool DebugEnable { get; set; }
    void Open(string filePath = null);
    void Reopen(string filePath);
    void WriteLine(string value);
    void Debug(string logText);
    void Debug(byte[] logText);
    void Save();
    void Close();
  }
}
