/*
 * Tests how DocumentManager makes and rates local copies, and how a provider's info cache file is
 * saved and deleted. It also tests how DocumentProviderCollection indexes providers by Id and how
 * SolutionDocumentProvider follows Solution.ActiveSolutionFolder. Providers go into the shared
 * DocumentManager.Providers and are removed in finally, so later tests do not see them.
 * InitializedProvider records which thread ran its Initialize, so a test can require that Add
 * initialises a provider at once.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace DRAVEVIO.Robotics.RobotStudio.Documents.Tests
{
  public class LocalCopyTests
  {
    [Fact]
    public void WithoutALocalDirectoryTheLocalCopyIsTheDocumentItself()
    {
      FileSystemDocumentProvider provider = TestSupport.AddFolderProvider(TestSupport.NewFolder(), "*.rslib");
      string path = TestSupport.Write(provider.Url, "a.rslib", "a");
      try
      {
        DocumentInfo document = DocumentManager.FindDocument(path);

        // Without a LocalDirectory no copy is made: the path of the document itself is returned,
        // and it always counts as valid.
        Assert.Equal(path, DocumentManager.GetLocalCopyAsync(document).Result);
        Assert.Equal(LocalCopyStatus.LocalCopyValid, DocumentManager.GetLocalCopyStatus(document));
      }
      finally
      {
        DocumentManager.Providers.Remove(provider);
      }
    }

    [Fact]
    public void ACopyInTheLocalDirectoryIsValidThenOlderWhenTheDocumentChangesThenCopiedAgain()
    {
      FileSystemDocumentProvider provider = TestSupport.AddFolderProvider(TestSupport.NewFolder(), "*.rslib");
      provider.LocalDirectory = TestSupport.NewFolder();
      string path = TestSupport.Write(provider.Url, Path.Combine("Cells", "a.rslib"), "first");
      // The local copy keeps the document's path relative to the provider folder, Cells included.
      string local = Path.Combine(provider.LocalDirectory, "Cells", "a.rslib");
      try
      {
        DocumentInfo document = DocumentManager.FindDocument(path);
        LocalCopyStatus before = DocumentManager.GetLocalCopyStatus(document);
        string copy = DocumentManager.GetLocalCopy(document);
        LocalCopyStatus copied = DocumentManager.GetLocalCopyStatus(local);
        File.WriteAllText(path, "second");
        // One minute past the write time the document info recorded marks the original as changed
        // since the copy.
        File.SetLastWriteTimeUtc(path, document.LastWrite.AddMinutes(1));
        LocalCopyStatus older = DocumentManager.GetLocalCopyStatus(local);
        // A fresh FindDocument gives info with the new write time for the copy to be taken from.
        DocumentManager.GetLocalCopy(DocumentManager.FindDocument(path));
        LocalCopyStatus again = DocumentManager.GetLocalCopyStatus(local);
        // Dating the copy after the original turns its status to Newer.
        File.SetLastWriteTimeUtc(local, document.LastWrite.AddMinutes(2));

        Assert.Equal(LocalCopyStatus.LocalCopyNotFound, before);
        Assert.Equal(local, copy);
        Assert.Equal(LocalCopyStatus.LocalCopyValid, copied);
        Assert.Equal(LocalCopyStatus.LocalCopyOlder, older);
        Assert.Equal(LocalCopyStatus.LocalCopyValid, again);
        Assert.Equal("second", File.ReadAllText(local));
        Assert.Equal(LocalCopyStatus.LocalCopyNewer, DocumentManager.GetLocalCopyStatus(local));
        // A path under no provider's folder has no remote document to compare with.
        Assert.Equal(LocalCopyStatus.RemoteDocumentNotFound, DocumentManager.GetLocalCopyStatus(Path.Combine(TestSupport.NewFolder(), "a.rslib")));
      }
      finally
      {
        DocumentManager.Providers.Remove(provider);
      }
    }

    [Fact]
    public void TheInfoCacheIsSavedWhenTheProvidersAreClearedAndDeletedWithItsProvider()
    {
      string folder = TestSupport.NewFolder();
      string path = TestSupport.Write(folder, "a.rslib", "a");
      string id = Guid.NewGuid().ToString();
      // Each provider's cache lives in ProviderCache as its Id plus ".dat" under the per-user
      // folder.
      string cacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DRAVEVIO Industrial IT", "Robotics IT", "RobotStudio", "ProviderCache", id + ".dat");
      InitializedProvider first = InitializedProvider.Add(id, folder);
      first.GetDocumentInfo("a.rslib");
      // Clearing the collection is expected to write the cache file.
      DocumentManager.Providers.Clear();
      bool saved = File.Exists(cacheFile);
      // Deleting the document shows that the info read next can only come from the saved cache.
      File.Delete(path);

      InitializedProvider second = InitializedProvider.Add(id, folder);
      DocumentInfo cached = second.GetDocumentInfo("a.rslib");
      DocumentManager.Providers.Remove(second);

      Assert.True(saved);
      Assert.Equal("a.rslib", cached.FileName);
      // The cached info is bound to the provider that loaded it, not to the one that saved it.
      Assert.Same(second, cached.Provider);
      // Removing the provider from the collection is expected to delete its cache file.
      Assert.False(File.Exists(cacheFile));
    }

    [Fact]
    public void TheCollectionKnowsItsProvidersByIdInAnyCase()
    {
      DocumentProviderCollection providers = new DocumentProviderCollection();
      FileSystemDocumentProvider a = new FileSystemDocumentProvider("Id-A", TestSupport.NewFolder(), "A", "*.rslib");
      FileSystemDocumentProvider b = new FileSystemDocumentProvider("Id-B", TestSupport.NewFolder(), "B", "*.rslib");
      providers.Add(a);
      providers.Add(b);

      // Ids compare without regard to case, so "ID-a" clashes with "Id-A".
      Assert.Throws<ArgumentException>(() => providers.Add(new FileSystemDocumentProvider("ID-a", TestSupport.NewFolder(), "A2", "*.rslib")));
      Assert.Same(a, providers["id-a"]);
      Assert.True(providers.Contains("ID-B"));
      Assert.Null(providers["Id-C"]);
      Assert.True(providers.Remove("id-b"));
      Assert.False(providers.Remove("id-b"));
      Assert.Equal(new[] { a }, providers);
      foreach (DocumentProvider provider in providers)
      {
        // Adding while enumerating must not throw. A second visit would have added a duplicate
        // "Id-D" and thrown, so the loop sees only the one provider present at its start.
        providers.Add(new FileSystemDocumentProvider("Id-D", TestSupport.NewFolder(), "D", "*.rslib"));
      }
      Assert.Equal(2, providers.Count);
      providers.Clear(false);
      Assert.Empty(providers);
    }

    [Fact]
    public void TheSolutionProviderFollowsTheActiveSolutionFolderUntilItIsRemoved()
    {
      string solution = TestSupport.NewFolder();
      Directory.CreateDirectory(Path.Combine(solution, "Libraries"));
      Solution.ActiveSolutionFolder = null;
      SolutionDocumentProvider provider = new SolutionDocumentProvider(Guid.NewGuid().ToString(), "Libraries", "Solution", "*.rslib");
      provider.Persistent = false;
      DocumentManager.Providers.Add(provider);
      // With no active solution the URL is empty and the provider unavailable, even though its
      // relative folder exists in the solution.
      string none = provider.Url;
      bool availableWithout = provider.Available;
      Solution.ActiveSolutionFolder = solution;
      string opened = provider.Url;
      bool availableWith = provider.Available;
      DocumentManager.Providers.Remove(provider);
      // After removal the provider no longer follows the solution folder, so its URL stays at the
      // opened solution.
      Solution.ActiveSolutionFolder = TestSupport.NewFolder();

      Assert.Equal(string.Empty, none);
      Assert.False(availableWithout);
      Assert.Equal(Path.Combine(solution, "Libraries"), opened);
      Assert.True(availableWith);
      Assert.Equal(opened, provider.Url);
      // Resets the shared static solution folder for later tests.
      Solution.ActiveSolutionFolder = null;
    }

    /// <summary>
    /// A folder provider in DocumentManager.Providers, initialised by Add on the adding thread, so
    /// that it has its cache file.
    /// </summary>
    private sealed class InitializedProvider : FileSystemDocumentProvider
    {
      private Thread _initializedOn;

      private InitializedProvider(string id, string folder) : base(id, folder, "Cached", "*.rslib")
      {
        Persistent = false;
      }

      public static InitializedProvider Add(string id, string folder)
      {
        InitializedProvider provider = new InitializedProvider(id, folder);
        DocumentManager.Providers.Add(provider);
        // Fails unless Add has already run Initialize on the calling thread by the time it
        // returns.
        Assert.Same(Thread.CurrentThread, provider._initializedOn);
        return provider;
      }

      protected override void Initialize()
      {
        base.Initialize();
        _initializedOn = Thread.CurrentThread;
      }
    }
  }
}
