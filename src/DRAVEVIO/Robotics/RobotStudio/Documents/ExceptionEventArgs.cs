using System;

namespace DRAVEVIO.Robotics.RobotStudio.Documents
{
  /// <summary>
  /// This event argument carries the error reported by the document manager or a provider.
  /// </summary>
  public sealed class ExceptionEventArgs : EventArgs
  {
    /// <summary>
    /// Initializes a new instance of the ExceptionEventArgs class.
    /// </summary>
    public ExceptionEventArgs(Exception exception)
    {
      Exception = exception;
    }

    /// <summary>
    /// Gets the error.
    /// </summary>
    public Exception Exception { get; private set; }
  }
}
