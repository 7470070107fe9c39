/*
 * Runs DocumentManager's search, browse and lookup against temporary folders and checks the events
 * they raise. DocumentManager's provider list, its events and RobotStudioAPI.SynchronizeInvoke are
 * static and shared by every test. So each test adds non-persistent providers and its own
 * handlers, filters events by the spec's tag where other runs could interleave, and removes
 * everything in finally. Searches go through TestSupport.Search, which waits for SearchComplete,
 * so a search that never completes fails with a timeout instead of hanging. ThrowingProvider gives
 * a provider whose browse fails, and ApplicationThread records how events are handed to a
 * synchronizer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using RobotStudio.API.Internal;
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
        // The empty string is the folder to start from, the predicate picks documents and true
        // asks for subfolders too; the tag is what TestSupport.Search uses to keep only this
        // search's results.
        var found = TestSupport.Search(new SearchSpec(provider, string.Empty, new AnyField("weld").Match, true, tag));

        // Titles are expected to drop the extension and turn underscores into spaces, and
        // paint_cell is left out by the predicate.
        Assert.Equal(new[] { "weld cell", "weld gun" }, found.Select(d => d.Title).OrderBy(t => t));
        Assert.All(found, d => Assert.Equal("RSLIB File", d.DocumentType));
        // Url is expected relative to the provider's folder, not a full path.
        Assert.Contains(found, d => d.Url == Path.Combine("Cells", "weld_cell.rslib"));
      }
      finally
      {
        DocumentManager.Providers.Remove(provider);
      }
    }

    [Fact]
    public void ASearchOfAllProvidersTakesTheIncludedAvailableOnesAndASearchOfOneProviderOnlyThatOne()
    {
      FileSystemDocumentProvider included = TestSupport.AddFolderProvider(TestSupport.NewFolder(), "*.rslib");
      FileSystemDocumentProvider excluded = TestSupport.AddFolderProvider(TestSupport.NewFolder(), "*.rslib");
      // This folder is deleted before the search, so a provider whose folder is gone must be
      // skipped without stopping the others.
      FileSystemDocumentProvider gone = TestSupport.AddFolderProvider(TestSupport.NewFolder(), "*.rslib");
      excluded.IncludeInSearch = false;
      TestSupport.Write(included.Url, "a.rslib", "a");
      TestSupport.Write(excluded.Url, "b.rslib", "b");
      Directory.Delete(gone.Url);
      try
      {
        // A null provider means every provider; the excluded one and the one without a folder
        // yield nothing, while naming the excluded provider explicitly still searches it.
        var all = TestSupport.Search(new SearchSpec(null, string.Empty, d => true, true, new object()));
        var one = TestSupport.Search(new SearchSpec(excluded, string.Empty, d => true, true, new object()));

        Assert.Equal(new[] { "a.rslib" }, all.Select(d => d.FileName));
        Assert.Equal(new[] { "b.rslib" }, one.Select(d => d.FileName));
      }
      finally
      {
        // Three providers were added here, so the whole list is cleared instead of removing them
        // one by one.
        DocumentManager.Providers.Clear(false);
      }
    }

    [Fact]
    public void ANonRecursiveSearchStaysInItsFolderAndProgressIsReportedPerFolder()
    {
      string folder = TestSupport.NewFolder();
      TestSupport.Write(folder, "top.rslib", "t");
      TestSupport.Write(folder, Path.Combine("Sub", "deep.rslib"), "d");
      FileSystemDocumentProvider provider = TestSupport.AddFolderProvider(folder, "*.rslib");
      List<string> progress = new List<string>();
      // Progress reports each folder visited by its Url relative to the provider.
      EventHandler<FolderEventArgs> onProgress = (s, e) => progress.Add(e.Folder.Url);
      DocumentManager.Progress += onProgress;
      try
      {
        var flat = TestSupport.Search(new SearchSpec(provider, string.Empty, d => true, false, new object()));
        var deep = TestSupport.Search(new SearchSpec(provider, string.Empty, d => true, true, new object()));

        Assert.Equal(new[] { "top.rslib" }, flat.Select(d => d.FileName));
        Assert.Equal(new[] { "top.rslib", "deep.rslib" }, deep.Select(d => d.FileName));
        // The flat search visits only the top folder, giving the first empty entry; the recursive
        // one visits the top and then Sub.
        Assert.Equal(new[] { "", "", "Sub" }, progress);
      }
      finally
      {
        DocumentManager.Progress -= onProgress;
        DocumentManager.Providers.Remove(provider);
      }
    }

    [Fact]
    public void AnAbortedSearchStopsAndStillCompletes()
    {
      string folder = TestSupport.NewFolder();
      for (int i = 0; i < 5; i++)
      {
        TestSupport.Write(folder, "doc" + i + ".rslib", "x");
      }
      FileSystemDocumentProvider provider = TestSupport.AddFolderProvider(folder, "*.rslib");
      SearchSpec spec = new SearchSpec(provider, string.Empty, d => true, true, new object());
      // Setting Abort on the first document result stops the search, so only one of the five files
      // is reported. SearchComplete must still arrive, or TestSupport.Search would throw its
      // timeout.
      EventHandler<DocumentEventArgs> abort = (s, e) => spec.Abort = true;
      DocumentManager.DocumentResult += abort;
      try
      {
        Assert.Single(TestSupport.Search(spec));
      }
      finally
      {
        DocumentManager.DocumentResult -= abort;
        DocumentManager.Providers.Remove(provider);
      }
    }

    [Fact]
    public void AProviderThatThrowsIsLoggedAndTheNextProviderIsStillSearched()
    {
      // The catalogue's elements are never closed, so reading it fails with an XmlException.
      string catalogue = TestSupport.Write(TestSupport.NewFolder(), "catalogue.xml", "<Documents><Document>");
      RobotAppsDocumentProvider broken = new RobotAppsDocumentProvider(Guid.NewGuid().ToString(), new Uri(catalogue).AbsoluteUri, "Broken", "*.*");
      broken.Persistent = false;
      DocumentManager.Providers.Add(broken);
      FileSystemDocumentProvider next = TestSupport.AddFolderProvider(TestSupport.NewFolder(), "*.rslib");
      TestSupport.Write(next.Url, "a.rslib", "a");
      try
      {
        List<DocumentInfo> found = null;
        // LogDuring captures standard error, where the failure of the broken provider is expected
        // to be written while the search moves on to the next provider.
        string log = TestSupport.LogDuring(() => found = TestSupport.Search(new SearchSpec(null, string.Empty, d => true, true, new object())));

        Assert.Equal(new[] { "a.rslib" }, found.Select(d => d.FileName));
        Assert.Contains("XmlException", log);
      }
      finally
      {
        DocumentManager.Providers.Clear(false);
      }
    }

    /// <summary>
    /// Runs once through BrowseSync and once through BeginBrowse, with the same expected events.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BrowseGivesTheVisibleSubfoldersThenTheFilteredDocuments(bool sync)
    {
      string folder = TestSupport.NewFolder();
      TestSupport.Write(folder, "a.rslib", "a");
      TestSupport.Write(folder, "b.rsstn", "b");
      TestSupport.Write(folder, "c.txt", "c");
      TestSupport.Write(folder, Path.Combine("Sub", "deep.rslib"), "d");
      // A folder whose name starts with a dot is expected not to be reported.
      Directory.CreateDirectory(Path.Combine(folder, ".hidden"));
      // The filter lists patterns separated by semicolons, so c.txt is left out while both .rslib
      // and .rsstn files are reported.
      FileSystemDocumentProvider provider = TestSupport.AddFolderProvider(folder, "*.rslib;*.rsstn");
      object tag = new object();
      List<string> results = new List<string>();
      EventHandler<FolderEventArgs> onFolder = (s, e) => { if (e.Tag == tag) results.Add("folder " + e.Folder.Url); };
      EventHandler<DocumentEventArgs> onDocument = (s, e) => { if (e.Tag == tag) results.Add(e.Document.Url); };
      ManualResetEvent complete = new ManualResetEvent(false);
      EventHandler<ResultEventArgs> onComplete = (s, e) => { if (e.Tag == tag) complete.Set(); };
      DocumentManager.FolderResult += onFolder;
      DocumentManager.DocumentResult += onDocument;
      DocumentManager.BrowseComplete += onComplete;
      try
      {
        BrowseSpec spec = new BrowseSpec(provider, string.Empty, tag);
        if (sync)
        {
          DocumentManager.BrowseSync(spec);
        }
        else
        {
          DocumentManager.BeginBrowse(spec);
        }

        // After BrowseSync the event is already set; after BeginBrowse this waits for the
        // completion raised from the other thread.
        Assert.True(complete.WaitOne(TimeSpan.FromSeconds(30)));
        // Subfolders come before documents, and the browse does not descend into Sub, so
        // deep.rslib is absent.
        Assert.Equal(new[] { "folder Sub", "a.rslib", "b.rsstn" }, results);
      }
      finally
      {
        DocumentManager.FolderResult -= onFolder;
        DocumentManager.DocumentResult -= onDocument;
        DocumentManager.BrowseComplete -= onComplete;
        DocumentManager.Providers.Remove(provider);
      }
    }

    [Fact]
    public void ABrowseWithoutAProviderOrOfAProviderThatThrowsIsLoggedAndStillCompletes()
    {
      List<object> completed = new List<object>();
      EventHandler<ResultEventArgs> onComplete = (s, e) => completed.Add(e.Tag);
      DocumentManager.BrowseComplete += onComplete;
      try
      {
        string log = TestSupport.LogDuring(() =>
        {
          // A browse without a provider is expected to log a NullReferenceException; one whose
          // provider throws logs its IOException. Both still raise BrowseComplete with their own
          // tag.
          DocumentManager.BrowseSync(new BrowseSpec(null, string.Empty, "none"));
          DocumentManager.BrowseSync(new BrowseSpec(new ThrowingProvider(), string.Empty, "throwing"));
        });

        Assert.Equal(new object[] { "none", "throwing" }, completed);
        Assert.Contains("NullReferenceException", log);
        Assert.Contains("IOException: folder gone", log);
      }
      finally
      {
        DocumentManager.BrowseComplete -= onComplete;
      }
    }

    [Fact]
    public void FindDocumentFindsADocumentOfWhicheverProviderHoldsIt()
    {
      FileSystemDocumentProvider first = TestSupport.AddFolderProvider(TestSupport.NewFolder(), "*.rslib");
      FileSystemDocumentProvider second = TestSupport.AddFolderProvider(TestSupport.NewFolder(), "*.rslib");
      string zed = TestSupport.Write(second.Url, "zed.rslib", "z");
      try
      {
        // FindDocument takes a full path and returns a DocumentInfo whose Provider is the provider
        // holding the file; a path outside every provider's folder gives null.
        DocumentInfo found = DocumentManager.FindDocument(zed);

        Assert.Same(second, found.Provider);
        Assert.Equal("zed", found.Title);
        Assert.Null(DocumentManager.FindDocument(Path.Combine(Path.GetTempPath(), "nowhere", "zed.rslib")));
      }
      finally
      {
        DocumentManager.Providers.Clear(false);
      }
    }

    [Fact]
    public void WithASynchronizerResultsAreInvokedAndErrorsProgressAndCompletionPosted()
    {
      string folder = TestSupport.NewFolder();
      TestSupport.Write(folder, Path.Combine("Sub", "a.rslib"), "a");
      FileSystemDocumentProvider provider = TestSupport.AddFolderProvider(folder, "*.rslib");
      ApplicationThread window = new ApplicationThread();
      List<string> seen = new List<string>();
      EventHandler<FolderEventArgs> onFolder = (s, e) => seen.Add("FolderResult " + ApplicationThread.Current);
      EventHandler<FolderEventArgs> onProgress = (s, e) => seen.Add("Progress " + ApplicationThread.Current);
      EventHandler<ExceptionEventArgs> onError = (s, e) => seen.Add("Error " + ApplicationThread.Current);
      EventHandler<ResultEventArgs> onComplete = (s, e) => seen.Add("BrowseComplete " + ApplicationThread.Current);
      DocumentManager.FolderResult += onFolder;
      DocumentManager.Progress += onProgress;
      DocumentManager.Error += onError;
      DocumentManager.BrowseComplete += onComplete;
      // From here each event goes through the window; it is reset in finally so later tests raise
      // their events directly.
      RobotStudioAPI.SynchronizeInvoke = window;
      try
      {
        // Browsing the root sends the Sub folder result through Invoke and its completion through
        // BeginInvoke.
        DocumentManager.BrowseSync(new BrowseSpec(provider, string.Empty, null));
        // Browsing a folder that does not exist posts an Error and then BrowseComplete.
        DocumentManager.BrowseSync(new BrowseSpec(provider, "Missing", null));
        // A flat search of Sub posts its progress and invokes its single document result; only
        // window.Calls shows the document, since no handler in seen listens for it.
        var found = TestSupport.Search(new SearchSpec(provider, "Sub", d => true, false, new object()));

        Assert.Single(found);
        Assert.Equal(new[] { "FolderResult Invoke", "BrowseComplete BeginInvoke", "Error BeginInvoke", "BrowseComplete BeginInvoke", "Progress BeginInvoke" }, seen);
        Assert.Contains("Invoke DocumentEventArgs", window.Calls);
        // SearchComplete is expected to be posted with BeginInvoke like the other completions.
        Assert.Contains("BeginInvoke ResultEventArgs", window.Calls);
      }
      finally
      {
        RobotStudioAPI.SynchronizeInvoke = null;
        DocumentManager.FolderResult -= onFolder;
        DocumentManager.Progress -= onProgress;
        DocumentManager.Error -= onError;
        DocumentManager.BrowseComplete -= onComplete;
        DocumentManager.Providers.Remove(provider);
      }
    }

    [Fact]
    public void AnActivationHandlerCanCancelAndOneThatThrowsIsReported()
    {
      // The cancelling handler sets CancelActivation on the args it was given, which the test then
      // reads after the raise.
      EventHandler<DocumentActivatedEventArgs> cancel = (s, e) => e.CancelActivation = true;
      EventHandler<DocumentActivatedEventArgs> fail = (s, e) => { throw new InvalidOperationException("cannot open"); };
      try
      {
        DocumentActivatedEventArgs cancelled = new DocumentActivatedEventArgs(null);
        List<Exception> errors = TestSupport.ErrorsDuring(() =>
        {
          DocumentManager.DocumentActivated += cancel;
          DocumentManager.RaiseDocumentActivated(cancelled);
          DocumentManager.DocumentActivated -= cancel;
          DocumentManager.DocumentActivated += fail;
          // The exception of this handler is expected to be reported through the Error event
          // instead of leaving RaiseDocumentActivated.
          DocumentManager.RaiseDocumentActivated(new DocumentActivatedEventArgs(null));
        });

        Assert.True(cancelled.CancelActivation);
        Assert.Equal("cannot open", Assert.Single(errors).Message);
      }
      finally
      {
        // Repeated here so that a failing assertion cannot leave either handler subscribed to the
        // static event.
        DocumentManager.DocumentActivated -= cancel;
        DocumentManager.DocumentActivated -= fail;
      }
    }

    /// <summary>
    /// Its folder exists, so only the overridden Browse fails, with the message the browse test
    /// looks for in the log.
    /// </summary>
    private sealed class ThrowingProvider : FileSystemDocumentProvider
    {
      public ThrowingProvider() : base(TestSupport.NewFolder(), "Throwing", "*.rslib")
      {
      }

      protected override void Browse(BrowseSpec spec)
      {
        throw new IOException("folder gone");
      }
    }

    /// <summary>
    /// The application's window: it requires invoking and runs what it is handed at once, noting
    /// how it was handed.
    /// </summary>
    private sealed class ApplicationThread : ISynchronizeInvoke
    {
      /// <summary>
      /// Thread-static, so it is null on any thread that is not running a delegate handed to this
      /// window, which makes InvokeRequired true there.
      /// </summary>
      [ThreadStatic]
      public static string Current;

      public readonly List<string> Calls = new List<string>();

      public bool InvokeRequired
      {
        get { return Current == null; }
      }

      /// <summary>
      /// Runs the delegate at once on the calling thread and returns no async result, so EndInvoke
      /// has nothing to wait for.
      /// </summary>
      public IAsyncResult BeginInvoke(Delegate method, object[] args)
      {
        Run("BeginInvoke", method, args);
        return null;
      }

      public object EndInvoke(IAsyncResult result)
      {
        return null;
      }

      public object Invoke(Delegate method, object[] args)
      {
        return Run("Invoke", method, args);
      }

      private object Run(string how, Delegate method, object[] args)
      {
        lock (Calls)
        {
          // args[1] is the event args of a (sender, e) call, so the entry names how the event was
          // handed and its args type; the lock is there because events arrive from worker threads.
          Calls.Add(how + " " + args[1].GetType().Name);
        }
        Current = how;
        try
        {
          return method.DynamicInvoke(args);
        }
        finally
        {
          // Cleared again so that later events on this thread see InvokeRequired as true.
          Current = null;
        }
      }
    }
  }
}
