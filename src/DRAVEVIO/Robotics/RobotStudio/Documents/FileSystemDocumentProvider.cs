namespace DRAVEVIO.Robotics.RobotStudio.Documents
{
  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using System.IO;
  using DRAVEVIO.Robotics.RobotStudio;
  using DRAVEVIO.Robotics.RobotStudio.Documents;
  using Drawing = System.Drawing;
  using IO = System.IO;

  using global::RobotStudio.API.Internal;
  using global::RobotStudio.Resources;

  /// <summary>
  /// An implementation of the abstract DocumentProvider class which resolves local Urls
  /// </summary>
  public class FileSystemDocumentProvider :
    DocumentProvider
  {
    private static Image _folder;
    private static Image _remote;
    private static Image _unavailable;

    /// <summary>
    /// Generic constructor.
    /// </summary>
    public FileSystemDocumentProvider()
    {
    }

    /// <summary>
    /// For deserialization purposes.
    /// </summary>
    /// <param name="id"></param>
    public FileSystemDocumentProvider(string id)
    {
      Id = id;
    }

    /// <summary>
    /// Initialize this provider at a certain folder, with display name and filter.
    /// </summary>
    /// <param name="directory"></param>
    /// <param name="displayName"></param>
    /// <param name="filter"></param>
    public FileSystemDocumentProvider(string directory, string displayName, string filter)
    {
      // Trailing backslashes are removed so the Substring(Url.Length) calls later produce clean
      // relative paths; the Url setter then adds one back for a bare drive.
      Url = directory.TrimEnd(Path.DirectorySeparatorChar);
      DisplayName = displayName;
      Filter = filter;
      IncludeInSearch = true;
    }

    /// <summary>
    /// This constructor can be used to initialize with an explicit Id when directory, string and filter are known.
    /// </summary>
    /// <param name="id">Id to use, for deserialization purposes</param>
    /// <param name="directory">Directory to search in</param>
    /// <param name="displayName">Name to identify provider in the gallery</param>
    /// <param name="filter">File filter. Note: May be empty</param>
    public FileSystemDocumentProvider(string id, string directory, string displayName, string filter)
    {
      Id = id;
      Url = directory.TrimEnd(Path.DirectorySeparatorChar);
      DisplayName = displayName;
      Filter = filter;
      IncludeInSearch = true;
    }

    /// <summary>
    /// Specifies if the document with the given path is an Installed or
    /// Installation source folder.
    /// </summary>
    public bool IsPackageInstallSource { get; set; }

    /// <summary>
    /// Called by plug-in initialization code to provide a translated name of the file system provider and common icons
    /// </summary>
    /// <param name="typeDisplayName"></param>
    /// <param name="folder"></param>
    /// <param name="remote"></param>
    /// <param name="unavailable"></param>
    public static void InitResources(string typeDisplayName, Image folder, Image remote, Image unavailable)
    {
      _typeDisplayName = typeDisplayName;
      _folder = folder;
      _remote = remote;
      _unavailable = unavailable;
    }

    /// <summary>
    /// Utility function to test whether the given path is a valid UNC or NetBios path.
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static bool IsNetworkPath(string path)
    {
      return FileServices.IsNetworkPath(path);
    }

    /// <summary>
    /// Gets or sets the path and checks that it is a formatted path by checking for these things:
    /// 1) That it is not a drive without trailing '\'
    /// </summary>
    public override string Url
    {
      set 
      {
        // A bare drive such as "C:" means the current directory on that drive, so it becomes "C:\"
        // to point at the root.
        if (value.EndsWith(":"))
        {
          base.Url = value + Path.DirectorySeparatorChar;
        }
        else
        {
          base.Url = value;
        }
      }
    }

    public override string TypeDisplayName
    {
      get
      {
        // The value is empty until InitResources is called.
        return _typeDisplayName;
      }
    }

    public override Image Icon
    {
      get
      {
        // Available checks the folder on disk, so this getter touches the file system on every
        // call.
        if(!Available)
        {
          return _unavailable;
        }
        if (FileServices.IsNetworkPath(Url))
        {
          return _remote;
        }
        return _folder;
      }
    }

    public override string FolderSeparator
    {
      get { return @"\"; }
    }

    public override bool Available
    {
      get
      {
        if(string.IsNullOrEmpty(Url))
        {
          return false;
        }
        if (!Directory.Exists(Url))
        {
          return false;
        }
        return IsFolderAvailable(Url);
      }
    }

    protected internal override IEnumerable<string> GetFolderUrls(string folderUrl)
    {
      foreach (string subdir in Directory.GetDirectories(Path.Combine(Url, folderUrl)))
      {
        DirectoryInfo info = new DirectoryInfo(subdir);
        if ((info.Attributes & FileAttributes.Hidden) == 0)
        {
          // The root prefix is cut off and leading directory separators removed; for example, Url
          // "D:\Lib" and subdir "D:\Lib\Arms" give "Arms".
          yield return subdir.Substring(Url.Length).TrimStart(Path.DirectorySeparatorChar);
        }
      }
    }

    protected internal override IEnumerable<string> GetDocumentUrls(string folderUrl)
    {
      if (string.IsNullOrEmpty(Filter))
      {
        foreach (string file in Directory.GetFiles(Path.Combine(Url, folderUrl)))
        {
          yield return file.Substring(Url.Length).TrimStart(Path.DirectorySeparatorChar);
        }
      }
      else
      {
        // Filter holds several patterns separated by ';', for example "*.rslib;*.rsgfx"; a file
        // that matches two patterns is returned twice.
        string[] filters = Filter.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        foreach (string filter in filters)
        {
          foreach (string file in Directory.GetFiles(Path.Combine(Url, folderUrl), filter))
          {
            yield return file.Substring(Url.Length).TrimStart(Path.DirectorySeparatorChar);
          }
        }
      }
    }

    public override DocumentInfo GetDocumentInfo(string documentUrl)
    {
      string fullDocumentPath = Path.Combine(Url, documentUrl);
      FileInfo info = new FileInfo(fullDocumentPath);
      DocumentInfo docInfo;
      // The cache is reused only while the stored write time equals the file's current UTC write
      // time; any change rebuilds the entry.
      if (!InfoCache.TryGetValue(documentUrl, out docInfo)
        || docInfo.LastWrite != info.LastWriteTimeUtc)
      {
        // For a file that no longer exists this returns the stale cached entry if there is one,
        // otherwise null.
        if (!info.Exists)
        {
          return docInfo;
        }
        DRAVEVIO.Robotics.RobotStudio.DocumentInfo docext = null;
        try
        {
          // A file with unreadable metadata is still listed, using shell values in place of the
          // missing ones.
          docext = DRAVEVIO.Robotics.RobotStudio.DocumentInfo.FromFile(fullDocumentPath);
        }
        catch
        { }
        Image preview = null;
        if (docext != null)
        {
          preview = docext.Preview;
        }
        if (preview == null)
        {
          preview = DocumentHelper.GetShellIcon(info);
        }
        string documentType = null;
        if (docext != null)
        {
          documentType = docext.Type;
        }
        if (string.IsNullOrEmpty(documentType))
        {
          documentType = DocumentHelper.GetShellTypeName(info);
        }
        string title = null;
        if (docext != null)
        {
          title = docext.Title;
        }
        if (string.IsNullOrEmpty(title))
        {
          // The fallback title is the file name with underscores shown as spaces, for example
          // "weld_cell.rsstn" gives "weld cell".
          title = Path.GetFileNameWithoutExtension(info.Name).Replace('_', ' ');
        }
        docInfo = new DocumentInfo(this, documentUrl,
          info.Name,
          title,
          documentType,
          docext != null ? docext.Author : string.Empty,
          docext != null ? docext.Revision : string.Empty,
          docext != null ? docext.Comments : string.Empty,
          preview,
          info.Length,
          info.LastWriteTimeUtc);
        InfoCache[documentUrl] = docInfo;
      }
      return docInfo;
    }

    public override FolderInfo GetFolderInfo(string folderUrl)
    {
      return new FolderInfo(this, folderUrl, Path.GetFileName(folderUrl));
    }

    protected internal override string GetLocalCopy(string documentUrl)
    {
      string fulldocuri = Path.Combine(Url, documentUrl);
      // With no local directory set, the original file is used directly and nothing is copied.
      if (string.IsNullOrEmpty(LocalDirectory))
      {
        return fulldocuri;
      }
      string localuri = Path.Combine(LocalDirectory, documentUrl);
      bool copy;
      if (File.Exists(localuri))
      {
        DateTime time = File.GetLastWriteTimeUtc(localuri);
        // The copy is refreshed only when the source is newer than the local copy; a local copy
        // edited later is kept.
        copy = File.GetLastWriteTimeUtc(fulldocuri) > time;
      }
      else
      {
        copy = true;
      }
      if (copy)
      {
        Directory.CreateDirectory(Path.GetDirectoryName(localuri));
        File.Copy(fulldocuri, localuri, true);
      }
      return localuri;
    }

    protected internal override DocumentInfo GetLocalCopyInfo(string relativePath)
    {
      return GetDocumentInfo(relativePath);
    }

    protected internal override LocalCopyStatus GetLocalCopyStatus(DocumentInfo docInfo)
    {
      string fulldocuri = Path.Combine(Url, docInfo.Url);
      if (string.IsNullOrEmpty(LocalDirectory))
      {
        // Without a local directory the document itself is the local copy, so only whether it
        // exists matters.
        if (!File.Exists(fulldocuri))
        {
          return LocalCopyStatus.LocalCopyNotFound;
        }
        return LocalCopyStatus.LocalCopyValid;
      }
      string localuri = Path.Combine(LocalDirectory, docInfo.Url);
      if (!File.Exists(localuri))
      {
        return LocalCopyStatus.LocalCopyNotFound;
      }
      DateTime locallastwrite = File.GetLastWriteTimeUtc(localuri);
      DateTime doclastwrite = docInfo.LastWrite;
      // Compared with the write time recorded in docInfo, not the current source file, so an
      // outdated info object gives an outdated status.
      if (locallastwrite < doclastwrite)
      {
        return LocalCopyStatus.LocalCopyOlder;
      }
      else if (locallastwrite > doclastwrite)
      {
        return LocalCopyStatus.LocalCopyNewer;
      }
      return LocalCopyStatus.LocalCopyValid;
    }

    protected internal override bool IsFolderAvailable(string folderUrl)
    {
      try
      {
        // Listing the subfolders is used as the reachability test; any error, such as access
        // denied or a lost network path, counts as unavailable.
        Directory.GetDirectories(Path.Combine(Url, folderUrl));
      }
      catch
      {
        return false;
      }
      return true;
    }

    protected internal override bool IsDocumentAvailable(string documentUrl)
    {
      try
      {
        // The test opens the file for reading and closes it at once; a file locked against reading
        // counts as unavailable.
        File.Open(Path.Combine(Url, documentUrl), FileMode.Open, FileAccess.Read, FileShare.Read).Close();
      }
      catch
      {
        return false;
      }
      return true;
    }

    public override string GetParentUrl(string url)
    {
      if (string.IsNullOrEmpty(url))
      {
        return string.Empty;
      }
      // Returns the relative path of the parent folder; for example "A\B\c.doc" gives "A\B".
      return Path.GetDirectoryName(url);
    }

    public override void SaveConfiguration(System.Xml.XmlElement configElement)
    {
      base.SaveConfiguration(configElement);
      AppendElement(configElement, "PackageInstallSource", System.Xml.XmlConvert.ToString(IsPackageInstallSource));
    }

    public override void LoadConfiguration(System.Xml.XmlElement configElement)
    {
      base.LoadConfiguration(configElement);
      string value = GetElement(configElement, "PackageInstallSource");
      // Older configurations without this element keep the default false instead of failing to
      // parse.
      if (!string.IsNullOrEmpty(value))
      {
        IsPackageInstallSource = System.Xml.XmlConvert.ToBoolean(value);
      }
    }

    private static string _typeDisplayName = string.Empty;
    private static Dictionary<string, Image> _shellIcons = new Dictionary<string, Image>();
    private static Dictionary<string, string> _shellTypes = new Dictionary<string, string>();
  }
}
