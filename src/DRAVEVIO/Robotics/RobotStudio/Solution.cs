using System;

namespace DRAVEVIO.Robotics.RobotStudio
{
  /// <summary>
  /// The application's active solution, as far as the document gallery follows it.
  /// </summary>
  public static class Solution
  {
    private static string _activeSolutionFolder;

    /// <summary>
    /// Gets or sets the folder of the open solution, null or empty when none is open; the
    /// application sets it when a solution opens or closes.
    /// </summary>
    public static string ActiveSolutionFolder
    {
      get { return _activeSolutionFolder; }
      set
      {
        if (_activeSolutionFolder != value)
        {
          _activeSolutionFolder = value;
          ActiveSolutionFolderChanged?.Invoke(null, EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Raised when the active solution folder changes.
    /// </summary>
    public static event EventHandler ActiveSolutionFolderChanged;
  }
}
