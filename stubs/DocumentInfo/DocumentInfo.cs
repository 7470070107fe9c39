// Stand-in for the application's reader of its own document formats
// (DRAVEVIO.Robotics.RobotStudio.DocumentInfo), which cannot be had here. It reads no format:
// FromFile returns null for every file, so FileSystemDocumentProvider falls back to the shell's
// type name and icon and to a title made from the file name.
using System.Drawing;

namespace DRAVEVIO.Robotics.RobotStudio
{
  public sealed class DocumentInfo
  {
    private DocumentInfo()
    {
    }

    public static DocumentInfo FromFile(string fileName)
    {
      return null;
    }

    public Image Preview { get; private set; }

    public string Type { get; private set; }

    public string Title { get; private set; }

    public string Author { get; private set; }

    public string Revision { get; private set; }

    public string Comments { get; private set; }
  }
}
