using System.IO;
using System.Linq;
using Xunit;

namespace DRAVEVIO.Robotics.RobotStudio.Documents.Tests
{
  public class SearchTests
  {
    [Fact]
    public void BeginSearchFindsTheMatchingDocumentsOfAFolderAndItsSubfolders()
    {
      string folder = TestSupport.NewFolder();
      TestSupport.Write(folder, Path.Combine("Cells", "weld_cell.rslib"), "cell");
      TestSupport.Write(folder, Path.Combine("Cells", "paint_cell.rslib"), "cell");
      TestSupport.Write(folder, "weld_gun.rslib", "gun");
      FileSystemDocumentProvider provider = TestSupport.AddFolderProvider(folder, "*.rslib");
      try
      {
        object tag = new object();
        var found = TestSupport.Search(new SearchSpec(provider, string.Empty, new AnyField("weld").Match, true, tag));

        Assert.Equal(new[] { "weld cell", "weld gun" }, found.Select(d => d.Title).OrderBy(t => t));
        Assert.All(found, d => Assert.Equal("RSLIB File", d.DocumentType));
        Assert.Contains(found, d => d.Url == Path.Combine("Cells", "weld_cell.rslib"));
      }
      finally
      {
        DocumentManager.Providers.Remove(provider);
      }
    }
  }
}
