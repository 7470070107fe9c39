using System.ComponentModel;
using System.IO;

namespace DRAVEVIO.Robotics.RobotStudio
{
  /// <summary>
  /// What the application hands to the library.
  /// </summary>
  public static class RobotStudioAPI
  {
    /// <summary>
    /// Gets the application's data folder: the folder of this library, where its Schemas and
    /// Packages folders lie.
    /// </summary>
    public static string DataDirectory
    {
      get { return Path.GetDirectoryName(typeof(RobotStudioAPI).Assembly.Location); }
    }

    /// <summary>
    /// Gets or sets the object, normally the application's main window, on whose thread the
    /// document events are raised; null raises them on the worker thread.
    /// </summary>
    public static ISynchronizeInvoke SynchronizeInvoke { get; set; }
  }
}
