/*
 * Keeps a file-system provider's root at a subfolder of the active solution folder, recomputing it
 * at construction and on each solution-folder change; Shutdown detaches that change handler.
 */
using System;
using System.IO;

namespace DRAVEVIO.Robotics.RobotStudio.Documents
{
  /// <summary>
  /// A version of File System provider which is sensitive to Solution changes.
  /// </summary>
  public class SolutionDocumentProvider : FileSystemDocumentProvider
  {
    private string _subDirectory;

    public SolutionDocumentProvider(string id, string subDirectory, string displayName, string filter)
      : base(id, string.Empty, displayName, filter)
    {
      _subDirectory = subDirectory;
      Solution.ActiveSolutionFolderChanged += new EventHandler(Solution_ActiveSolutionFolderChanged);
      // Sets Url once here so it is valid before any folder-change event arrives.
      UpdateUrl();
    }

    private void Solution_ActiveSolutionFolderChanged(object sender, EventArgs e)
    {
      UpdateUrl();
    }

    private void UpdateUrl()
    {
      if (!string.IsNullOrEmpty(Solution.ActiveSolutionFolder))
      {
        Url = Path.Combine(Solution.ActiveSolutionFolder, _subDirectory);
      }
      else
      {
        // An empty Url makes Available report false.
        Url = string.Empty;
      }
    }

    protected internal override void Shutdown()
    {
      // A new delegate for the same method and instance compares equal, so this removes the
      // handler added in the constructor.
      Solution.ActiveSolutionFolderChanged -= new EventHandler(Solution_ActiveSolutionFolderChanged);
      base.Shutdown();
    }
  }
}
