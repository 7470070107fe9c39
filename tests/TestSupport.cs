using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DRAVEVIO.Robotics.RobotStudio.Documents;

namespace DRAVEVIO.Robotics.RobotStudio.Documents.Tests
{
  /// <summary>
  /// Temporary folders, and searches and browses run to their completion event.
  /// </summary>
  internal static class TestSupport
  {
    static TestSupport()
    {
      // The per-user folder (DocumentProviders.xml, ProviderCache) of the whole test run.
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
    }

    public static string NewFolder()
    {
      string path = Path.Combine(Path.GetTempPath(), "gallery-tests", Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(path);
      return path;
    }

    public static string Write(string folder, string relativePath, string text)
    {
      string path = Path.Combine(folder, relativePath);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path, text);
      return path;
    }

    public static FileSystemDocumentProvider AddFolderProvider(string folder, string filter)
    {
      FileSystemDocumentProvider provider = new FileSystemDocumentProvider(folder, Path.GetFileName(folder), filter);
      provider.Persistent = false;
      DocumentManager.Providers.Add(provider);
      return provider;
    }

    /// <summary>
    /// Runs the action and returns the errors DocumentManager reported meanwhile.
    /// </summary>
    public static List<Exception> ErrorsDuring(Action action)
    {
      List<Exception> errors = new List<Exception>();
      EventHandler<ExceptionEventArgs> onError = (s, e) => errors.Add(e.Exception);
      DocumentManager.Error += onError;
      try
      {
        action();
      }
      finally
      {
        DocumentManager.Error -= onError;
      }
      return errors;
    }

    /// <summary>
    /// Runs the action and returns what the application's log (standard error) got meanwhile.
    /// </summary>
    public static string LogDuring(Action action)
    {
      TextWriter stderr = Console.Error;
      StringWriter log = new StringWriter();
      Console.SetError(log);
      try
      {
        action();
      }
      finally
      {
        Console.SetError(stderr);
      }
      return log.ToString();
    }

    /// <summary>
    /// Runs the search and returns the documents it found, once SearchComplete came with its tag.
    /// </summary>
    public static List<DocumentInfo> Search(SearchSpec spec)
    {
      List<DocumentInfo> found = new List<DocumentInfo>();
      using (ManualResetEvent complete = new ManualResetEvent(false))
      {
        EventHandler<DocumentEventArgs> onDocument = (s, e) => { if (e.Tag == spec.Tag) lock (found) found.Add(e.Document); };
        EventHandler<ResultEventArgs> onComplete = (s, e) => { if (e.Tag == spec.Tag) complete.Set(); };
        DocumentManager.DocumentResult += onDocument;
        DocumentManager.SearchComplete += onComplete;
        try
        {
          DocumentManager.BeginSearch(spec);
          if (!complete.WaitOne(TimeSpan.FromSeconds(30)))
          {
            throw new TimeoutException("no SearchComplete");
          }
        }
        finally
        {
          DocumentManager.DocumentResult -= onDocument;
          DocumentManager.SearchComplete -= onComplete;
        }
      }
      return found;
    }
  }
}
