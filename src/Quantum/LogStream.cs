namespace Quantum {
  using System;

  /// <summary>
  /// Something a log line can be about (an asset, for example); its ToString names it in the line.
  /// </summary>
  public interface ILogSource { }

  /// <summary>
  /// One level of the engine's log: each line goes to the writer with the level's prefix.
  /// </summary>
  public class LogStream {
    readonly string _prefix;
    readonly Action<string> _write;

    public LogStream(string prefix, Action<string> write) {
      _prefix = prefix;
      _write = write;
    }

    public void Log(string message) => _write($"{_prefix}{message}");
    public void Log(ILogSource source, string message) => Log($"{source}: {message}");
    public void Log(Exception exception) => Log(exception.ToString());
    public void Log(string message, Exception exception) => Log($"{message}: {exception}");
  }

  /// <summary>
  /// The engine's log levels, written to the standard error stream unless the host sets its own
  /// (a null stream drops its lines).
  /// </summary>
  public static class InternalLogStreams {
    public static LogStream LogWarn = new LogStream("Warning: ", Console.Error.WriteLine);
    public static LogStream LogError = new LogStream("Error: ", Console.Error.WriteLine);
    public static LogStream LogException = new LogStream("Exception: ", Console.Error.WriteLine);
  }
}
