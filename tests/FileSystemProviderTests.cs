/*
 * Tests FileSystemDocumentProvider against real temporary folders. It covers how the provider
 * builds and caches DocumentInfo from a file, picks its icon and forms parent URLs. It also covers
 * shell type names, the unavailable marker and the configuration dialog request. ReachableProvider
 * overrides Available so that a UNC path counts as reachable without a real share.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using RobotStudio.API.Internal;
using Xunit;

namespace DRAVEVIO.Robotics.RobotStudio.Documents.Tests
{
  public class FileSystemProviderTests
  {
    [Fact]
    public void DocumentInformationComesFromTheFileAndIsRebuiltWhenTheFileChanges()
    {
      string folder = TestSupport.NewFolder();
      string path = TestSupport.Write(folder, Path.Combine("Cells", "arc_weld_cell.rslib"), "12345");
      FileSystemDocumentProvider provider = new FileSystemDocumentProvider(folder, "Cells", "*.rslib");
      // Document URLs are relative to the provider's folder.
      string url = Path.Combine("Cells", "arc_weld_cell.rslib");

      DateTime written = new FileInfo(path).LastWriteTimeUtc;
      DocumentInfo first = provider.GetDocumentInfo(url);
      // With the file unchanged, the second call is expected to return the very same object from
      // the cache.
      DocumentInfo cached = provider.GetDocumentInfo(url);
      File.WriteAllText(path, "1234567");
      // Moving the write time a minute on makes the change visible even if both writes fall within
      // the file system's timestamp resolution.
      File.SetLastWriteTimeUtc(path, written.AddMinutes(1));
      DocumentInfo second = provider.GetDocumentInfo(url);

      // The title comes from the file name without its extension and with underscores turned into
      // spaces. The type is the upper-cased extension followed by " File".
      Assert.Equal("arc weld cell", first.Title);
      Assert.Equal("arc_weld_cell.rslib", first.FileName);
      Assert.Equal("RSLIB File", first.DocumentType);
      Assert.Equal(5, first.FileSize);
      Assert.Equal(written, first.LastWrite);
      Assert.Same(first, cached);
      Assert.Equal(7, second.FileSize);
      Assert.Same(provider, second.Provider);
    }

    [Fact]
    public void TheIconShowsAFolderAnUnavailableFolderOrARemoteFolder()
    {
      Image folderIcon = new Bitmap(1, 1), remoteIcon = new Bitmap(1, 1), unavailableIcon = new Bitmap(1, 1);
      // InitResources is static, so these icons and the type name apply to every folder provider
      // created afterwards.
      FileSystemDocumentProvider.InitResources("Folder", folderIcon, remoteIcon, unavailableIcon);
      FileSystemDocumentProvider provider = new FileSystemDocumentProvider(TestSupport.NewFolder(), "Folder", "*.rslib");

      Assert.Same(folderIcon, provider.Icon);
      Directory.Delete(provider.Url);
      // Deleting the folder makes the provider unavailable, which switches its icon.
      Assert.Same(unavailableIcon, provider.Icon);
      // A UNC path that is reachable gets the remote icon rather than the folder icon.
      Assert.Same(remoteIcon, new ReachableProvider(@"\\server\share\lib").Icon);
      Assert.Equal("Folder", provider.TypeDisplayName);
      Assert.False(FileSystemDocumentProvider.IsNetworkPath(TestSupport.NewFolder()));
    }

    [Fact]
    public void GetParentUrlGivesThePathOfTheParentFolder()
    {
      FileSystemDocumentProvider provider = new FileSystemDocumentProvider(TestSupport.NewFolder(), "Folder", "*.rslib");

      Assert.Equal(Path.Combine("A", "B"), provider.GetParentUrl(Path.Combine("A", "B", "c.rslib")));
      // An empty URL has no parent and gives an empty string rather than failing.
      Assert.Equal(string.Empty, provider.GetParentUrl(string.Empty));
    }

    [Fact]
    public void ShellTypeNamesComeFromTheShellAndAreCachedPerExtension()
    {
      string folder = TestSupport.NewFolder();
      // A random extension has no registered shell type, and it starts with no cached name.
      string extension = ".t" + Guid.NewGuid().ToString("N").Substring(0, 6);
      FileInfo file = new FileInfo(TestSupport.Write(folder, "one" + extension, "1"));

      Assert.Equal(extension.Substring(1).ToUpperInvariant() + " File", DocumentHelper.GetShellTypeName(file));
      // The file is missing, yet the name is still given, so it must come from the cache filled by
      // the call above. The next line, with a new extension and no file, gives an empty name.
      Assert.Equal(extension.Substring(1).ToUpperInvariant() + " File", DocumentHelper.GetShellTypeName(new FileInfo(Path.Combine(folder, "missing" + extension))));
      Assert.Equal(string.Empty, DocumentHelper.GetShellTypeName(new FileInfo(Path.Combine(folder, "missing.t" + Guid.NewGuid().ToString("N")))));
      // An unregistered type has no shell icon.
      Assert.Null(DocumentHelper.GetShellIcon(file));
    }

    [Fact]
    public void ToStringMarksAnUnavailableProvider()
    {
      FileSystemDocumentProvider provider = new FileSystemDocumentProvider(TestSupport.NewFolder(), "Library", "*.rslib");

      Assert.Equal("Library", provider.ToString());
      Directory.Delete(provider.Url);
      // The localized Unavailable marker is appended in parentheses once the folder is gone.
      Assert.Equal("Library (Unavailable)", provider.ToString());
    }

    [Fact]
    public void TheConfigurationDialogIsCancelledUnlessAHandlerAnswers()
    {
      FileSystemDocumentProvider provider = new FileSystemDocumentProvider(TestSupport.NewFolder(), "Library", "*.rslib");
      // The handler answers OK only when the sender is this provider, so the test also checks that
      // the provider passes itself as sender.
      EventHandler<ConfigurationDialogEventArgs> answer = (s, e) => e.Result = s == provider ? DialogResult.OK : DialogResult.Abort;

      // With no handler attached, the request counts as cancelled.
      Assert.Equal(DialogResult.Cancel, provider.OnShowConfigurationDialog(null));
      DocumentProvider.ShowConfigurationDialog += answer;
      try
      {
        Assert.Equal(DialogResult.OK, provider.OnShowConfigurationDialog(null));
      }
      finally
      {
        DocumentProvider.ShowConfigurationDialog -= answer;
      }
    }

    /// <summary>
    /// A folder provider whose folder is always reachable, as a network share would be.
    /// </summary>
    private sealed class ReachableProvider : FileSystemDocumentProvider
    {
      public ReachableProvider(string directory) : base(directory, "Share", "*.rslib")
      {
      }

      public override bool Available
      {
        get { return true; }
      }
    }
  }
}
