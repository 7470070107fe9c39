using System;

namespace DRAVEVIO.Robotics.RobotStudio.Diagnostics
{
  /// <summary>
  /// A log message about a failure: its text and the exception behind it.
  /// </summary>
  public class ExceptionLogMessage
  {
    public ExceptionLogMessage(string text, Exception exception)
    {
      Text = text;
      Exception = exception;
    }

    public string Text { get; private set; }

    public Exception Exception { get; private set; }
  }

  /// <summary>
  /// The application's log, written to standard error, one line a message.
  /// </summary>
  public static class Logger
  {
    public static void AddMessage(ExceptionLogMessage message)
    {
      Console.Error.WriteLine("{0}: {1}", message.Text, message.Exception.Message);
    }
  }

  /// <summary>
  /// Logs the exceptions of the application through <see cref="Logger"/>.
  /// </summary>
  public static class ApplicationLogger
  {
    /// <param name="display">Whether the application should also show the message to its user;
    /// there is no window here, so the log line is all there is.</param>
    public static void LogException(Exception exception, bool display)
    {
      LogException(exception.GetType().Name, exception, display);
    }

    public static void LogException(string text, Exception exception, bool display)
    {
      Logger.AddMessage(new ExceptionLogMessage(text, exception));
    }
  }
}
