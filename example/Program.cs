/*
 * Runs the document gallery from the command line. Console handlers go on the DocumentManager
 * events before any browse or search starts. Main then adds a non-persistent folder provider, and
 * an online catalogue provider when a third argument is given. It browses the folder synchronously
 * and starts a search. It waits for SearchComplete before asking for a local copy of the first
 * hit. The handlers and Main share firstHit and the searched event.
 */
using System;
using System.Threading;
using DRAVEVIO.Robotics.RobotStudio.Documents;
using RobotStudio.API.Internal;

namespace Example
{
  /// <summary>
  /// Plays the application's part: lists and searches a folder (and an online catalogue) through
  /// the document gallery, then fetches a local copy of the first hit.
  /// Usage: Example.exe FOLDER TEXT [CATALOGUE_URL]
  /// </summary>
  internal static class Program
  {
    private static int Main(string[] args)
    {
      if (args.Length < 2)
      {
        Console.Error.WriteLine("usage: Example.exe FOLDER TEXT [CATALOGUE_URL]");
        // Exit code 2 marks wrong usage; a finished run returns 0.
        return 2;
      }
      DocumentInfo firstHit = null;
      ManualResetEvent searched = new ManualResetEvent(false);
      DocumentManager.FolderResult += (s, e) => Console.WriteLine("{0,-8} {1}", "folder", e.Folder.Url);
      DocumentManager.DocumentResult += (s, e) =>
      {
        DocumentInfo doc = e.Document;
        Console.WriteLine("{0,-8} {1} | {2} | {3} bytes | {4}", e.Tag, doc.Title, doc.DocumentType, doc.FileSize, doc.Provider.DisplayName);
        // The tag passed in the SearchSpec tells search hits apart from browse results tagged
        // "document"; only the first hit is kept.
        if ("found".Equals(e.Tag) && firstHit == null)
        {
          firstHit = doc;
        }
      };
      DocumentManager.Error += (s, e) => Console.WriteLine("{0,-8} {1}", "error", e.Exception.Message);
      DocumentManager.SearchComplete += (s, e) => searched.Set();

      DocumentManager.Initialize();
      FileSystemDocumentProvider folder = new FileSystemDocumentProvider(args[0], "Folder", string.Empty);
      folder.Persistent = false;
      DocumentManager.Providers.Add(folder);
      if (args.Length > 2)
      {
        RobotAppsDocumentProvider online = new RobotAppsDocumentProvider(Guid.NewGuid().ToString(), args[2], "Catalogue", "*.*");
        online.Persistent = false;
        DocumentManager.Providers.Add(online);
      }

      DocumentManager.BrowseSync(new BrowseSpec(folder, string.Empty, "document"));
      AnyField query = new AnyField(args[1]);
      DocumentManager.BeginSearch(new SearchSpec(null, string.Empty, query.Match, true, "found"));
      // Blocks until the SearchComplete handler sets the event, so firstHit is read only after the
      // search has ended.
      searched.WaitOne();
      if (firstHit != null)
      {
        // Result blocks until the local copy's path is known.
        Console.WriteLine("{0,-8} {1}", "local", DocumentManager.GetLocalCopyAsync(firstHit).Result);
      }
      DocumentManager.Shutdown();
      return 0;
    }
  }
}
