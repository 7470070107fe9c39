/*
 * Tests RobotAppsDocumentProvider against catalogues written as XML files in a temporary folder
 * and read through file URLs. AddProvider writes catalogue.xml from the given Document entries and
 * registers a non-persistent provider on it. Document builds one entry with fixed title, author,
 * size, date and type, plus an optional thumbnail. Url turns a name in the folder into a file URL.
 * Each test clears DocumentManager.Providers at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RobotStudio.API.Internal;
using Xunit;

namespace DRAVEVIO.Robotics.RobotStudio.Documents.Tests
{
  /// <summary>
  /// The online provider reads a catalogue and its documents through file:// URLs here.
  /// </summary>
  public class OnlineTests
  {
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and catalogue.
    /// </summary>
    private readonly string _folder = TestSupport.NewFolder();

    [Fact]
    public void ASearchGivesTheCatalogueDocumentsThatMatchTheFilter()
    {
      // The preview cache is shared and keyed by file name, so the thumbnail's name is new.
      string thumbnail = Guid.NewGuid().ToString("N") + ".png";
      new Bitmap(3, 2).Save(Path.Combine(_folder, thumbnail), ImageFormat.Png);
      // Entry a has a real thumbnail, and b and c name themselves as thumbnails; d has no
      // thumbnail element at all. c.txt falls outside the *.rslib filter.
      RobotAppsDocumentProvider provider = AddProvider("*.rslib", Document("a.rslib", thumbnail), Document("b.rslib", "b.rslib"), Document("c.txt", "c.txt"), Document("d.rslib", null));
      // A file of b's name in the provider's LocalDirectory makes b count as downloaded.
      File.WriteAllText(Path.Combine(provider.LocalDirectory, "b.rslib"), "b");
      try
      {
        // Sorting by file name fixes the indexes used below as a, b, d.
        List<DocumentInfo> found = TestSupport.Search(new SearchSpec(provider, string.Empty, d => true, true, new object())).OrderBy(d => d.FileName).ToList();

        Assert.Equal(new[] { "a.rslib", "b.rslib", "d.rslib" }, found.Select(d => d.FileName));
        DocumentInfo a = found[0];
        Assert.Equal(new object[] { "Title a.rslib", "Ada", "rslib", 2048L, new DateTime(2026, 1, 2, 3, 4, 5), true, false },
          new object[] { a.Title, a.Author, a.DocumentType, a.FileSize, a.LastWrite, a.Online, a.Downloaded });
        // Width 3 shows that the thumbnail was read as an image.
        Assert.Equal(3, a.Preview.Width);
        Assert.True(found[1].Downloaded);
        // b's thumbnail URL names a file that does not exist in the folder, so no preview is
        // expected.
        Assert.Null(found[1].Preview);
        // d's entry had no ThumbnailUrl element, so its preview URL is null.
        Assert.Null(found[2].PreviewUrl);
      }
      finally
      {
        DocumentManager.Providers.Clear(false);
      }
    }

    [Theory]
    [InlineData("*.*", "a.rslib c.txt")]
    [InlineData("*.txt;*.RSLIB", "a.rslib c.txt")]
    public void TheFilterTakesNamesWithAnExtensionOrTheGivenSuffixes(string filter, string names)
    {
      RobotAppsDocumentProvider provider = AddProvider(filter, Document("a.rslib", "a.rslib"), Document("c.txt", "c.txt"), Document("README", "README"));
      try
      {
        var found = TestSupport.Search(new SearchSpec(provider, string.Empty, d => true, true, new object()));

        Assert.Equal(names, string.Join(" ", found.Select(d => d.FileName).OrderBy(n => n)));
      }
      finally
      {
        DocumentManager.Providers.Clear(false);
      }
    }

    [Fact]
    public void GetLocalCopyAsyncDownloadsIntoTheLocalDirectoryOnce()
    {
      string source = TestSupport.Write(_folder, "a.rslib", "first");
      // The second entry downloads the same file but under a name that climbs out of
      // LocalDirectory.
      RobotAppsDocumentProvider provider = AddProvider("*.rslib", Document("a.rslib", "a.rslib"), Document("../x.rslib", "a.rslib"));
      try
      {
        List<DocumentInfo> found = TestSupport.Search(new SearchSpec(provider, string.Empty, d => true, true, new object()));
        DocumentInfo a = found.Single(d => d.FileName == "a.rslib");
        LocalCopyStatus before = DocumentManager.GetLocalCopyStatus(a);
        string local = DocumentManager.GetLocalCopyAsync(a).Result;
        // Changing the source after the first download shows that the second call below does not
        // fetch again.
        File.WriteAllText(source, "second");

        Assert.Equal(LocalCopyStatus.LocalCopyNotFound, before);
        Assert.Equal(Path.Combine(provider.LocalDirectory, "a.rslib"), local);
        Assert.Equal(local, DocumentManager.GetLocalCopyAsync(a).Result);
        Assert.Equal("first", File.ReadAllText(local));
        // No ".dl" file is left behind after the download.
        Assert.False(File.Exists(local + ".dl"));
        // The copy was written after the catalogue's date of the document.
        Assert.Equal(LocalCopyStatus.LocalCopyNewer, DocumentManager.GetLocalCopyStatus(a));
        // The file name that leaves LocalDirectory is expected to fail the task with
        // InvalidOperationException.
        AggregateException escape = Assert.Throws<AggregateException>(() => DocumentManager.GetLocalCopyAsync(found.Single(d => d.FileName == "../x.rslib")).Wait());
        Assert.IsType<InvalidOperationException>(escape.InnerException);
      }
      finally
      {
        DocumentManager.Providers.Clear(false);
      }
    }

    [Fact]
    public void AnUnreachableOrForeignCatalogueIsEmptyAndAReachableOneFindsItsDocuments()
    {
      RobotAppsDocumentProvider provider = AddProvider("*.rslib", Document("a.rslib", "a.rslib"));
      // The provider points at a loopback address where no catalogue answers.
      RobotAppsDocumentProvider unreachable = new RobotAppsDocumentProvider(Guid.NewGuid().ToString(), "http://127.0.0.1:9/catalogue", "Unreachable", "*.*");
      unreachable.Persistent = false;
      DocumentManager.Providers.Add(unreachable);
      try
      {
        List<DocumentInfo> found = null;
        // An unreachable catalogue yields no documents and reports no error.
        List<Exception> errors = TestSupport.ErrorsDuring(() => found = TestSupport.Search(new SearchSpec(unreachable, string.Empty, d => true, true, new object())));
        // A document's full URL is the provider's URL, its FolderSeparator and the document's own
        // URL.
        DocumentInfo a = DocumentManager.FindDocument(provider.Url + provider.FolderSeparator + Url("a.rslib"));

        Assert.Empty(found);
        Assert.Empty(errors);
        // A catalogue whose root element is not Documents gives no info for any document.
        Assert.Null(new RobotAppsDocumentProvider(Guid.NewGuid().ToString(), new Uri(TestSupport.Write(_folder, "foreign.xml", "<Catalogue/>")).AbsoluteUri, "Foreign", "*.*").GetDocumentInfo(Url("a.rslib")));
        Assert.Equal("Title a.rslib", a.Title);
        Assert.Same(provider, a.Provider);
      }
      finally
      {
        DocumentManager.Providers.Clear(false);
      }
    }

    private RobotAppsDocumentProvider AddProvider(string filter, params XElement[] documents)
    {
      string catalogue = Path.Combine(_folder, "catalogue.xml");
      // Each call overwrites the same catalogue.xml in the test's folder.
      new XDocument(new XElement("Documents", documents)).Save(catalogue);
      RobotAppsDocumentProvider provider = new RobotAppsDocumentProvider(Guid.NewGuid().ToString(), new Uri(catalogue).AbsoluteUri, "Catalogue", filter);
      provider.Persistent = false;
      DocumentManager.Providers.Add(provider);
      return provider;
    }

    private XElement Document(string fileName, string thumbnail)
    {
      return new XElement("Document",
        new XElement("FileName", fileName),
        new XElement("FileUrl", Url(fileName)),
        new XElement("Title", "Title " + fileName),
        new XElement("Author", "Ada"),
        new XElement("FileSize", "2048"),
        new XElement("LastFileUpdate", "2026-01-02T03:04:05"),
        thumbnail == null ? null : new XElement("ThumbnailUrl", Url(thumbnail)),
        new XElement("Type", new XElement("Name", Path.GetExtension(fileName).TrimStart('.'))));
    }

    private string Url(string fileName)
    {
      return new Uri(Path.Combine(_folder, fileName)).AbsoluteUri;
    }
  }
}
