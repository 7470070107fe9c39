namespace DRAVEVIO.Robotics.RobotStudio.Documents
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Runtime.Serialization.Formatters.Binary;
  using System.Threading.Tasks;
  using System.Windows.Forms;
  using System.Xml;
  using DRAVEVIO.Robotics.RobotStudio;
  using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
  using DRAVEVIO.Robotics.RobotStudio.Documents;
  using Drawing = System.Drawing;
  using IO = System.IO;

  using global::RobotStudio.Resources;

  /// <summary>
  /// Base for creating custom document providers.
  /// </summary>
  public abstract class DocumentProvider
  {
    /// <summary>
    /// Initializes the provider with a new unique id and default settings.
    /// </summary>
    protected DocumentProvider()
    {
      // Every new provider gets a fresh GUID; LoadConfiguration or a derived constructor
      // overwrites it, and the cache file name in Initialize is built from whatever Id holds at
      // that time.
      Id = Guid.NewGuid().ToString();
      LocalDirectory = string.Empty;
      GalleryMenu = string.Empty;
      GalleryStyle = GalleryStyle.None;
      // Providers are saved by default; set Persistent to false for a provider that should live
      // only for this session.
      Persistent = true;
    }

    //
		// Common data
		//

    /// <summary>
    /// Gets or sets the display name of this provider.
    /// </summary>
    public string DisplayName { get; set; }

    private string _url;

    /// <summary>
    /// Gets or sets the Url of this provider. You may use <see cref="DocumentManager.SubstituteVariables"/> to allow for substitution of paths.
    /// This is typically a root path on the file system and you need to override and handle the <see cref="GetDocumentUrls"/>,
    /// <see cref="GetFolderUrls"/> and <see cref="CreateCopy(string,string)"/> methods. Alternatively, the absolute Url could be an http:// thingy
    /// and then you need to override the download mechanisms to get the actual data. Or any other URL for that matter.
    /// </summary>
    public virtual string Url
    {
      get { return _url; }
      set { _url = value; }
    }

    /// <summary>
    /// Gets or sets a filter of which documents to include. Example filter.
    /// </summary>
    public string Filter { get; set; }

    /// <summary>
    /// Gets or sets whether a provider is locked. A locked provider cannot be removed and renamed from the UI.
    /// </summary>
    public bool Locked { get; set; }

    /// <summary>
    /// Gets or sets whether provider configuration information shall be saved. When false the provider will only exist this session.
    /// </summary>
    public bool Persistent { get; set; }

    /// <summary>
    /// Gets or sets that menu path an item should be placed under in the Gallery Menu.
    /// </summary>
    public string GalleryMenu { get; set; }

    /// <summary>
    /// Gets or sets the style used when browsing the gallery from the ribbon.
    /// </summary>
    public GalleryStyle GalleryStyle { get; set; }

    /// <summary>
    /// Gets or sets if the provider should be included in gallery text searches.
    /// </summary>
    public bool IncludeInSearch { get; set; }

    //
    // Directory caching
    // Not used by all providers, but may be useful for providers meaning slow file access
    // 

    private DocumentInfoCache _cache;

    private DateTime _lastCacheAccess;

    /// <summary>
    /// Gets or sets the name of the local cache directory
    /// </summary>
    public string LocalDirectory { get; set; }

    //
		// Methods implemented by provider
		//

    /// <summary>
    /// Implemented to retrieve a list of available child folders
    /// </summary>
    /// <param name="folderUrl">Parent folder</param>
    /// <returns>A collection of relative Url of subdirectories, with paths relative to this.Url</returns>
    protected internal abstract IEnumerable<string> GetFolderUrls(string folderUrl);

    /// <summary>
    /// Implemented to retrieve a list of documents in a specific folder and optionally matching a specific file type
    /// </summary>
    /// <param name="folderUrl">Folder to search</param>
    /// <returns>A collection of relative Url of documents in the folder, paths relative to this.Url</returns>
    protected internal abstract IEnumerable<string> GetDocumentUrls(string folderUrl);

    /// <summary>
    /// Implemented to retrieve information about documents
    /// </summary>
    /// <param name="documentUrl">Relative Url of document to check</param>
    /// <returns>DocumenInfo describing document residing in this provider</returns>
    public abstract DocumentInfo GetDocumentInfo(string documentUrl);

    /// <summary>
    /// Implemented to get information about a folder.
    /// </summary>
    /// <param name="folderUrl">Url of folder to get information about</param>
    /// <returns>FolderInfo describing folder residing in this provider</returns>
    public abstract FolderInfo GetFolderInfo(string folderUrl);

    /// <summary>
    /// Implemented to perform a trivial operation - get the folder name to the left of this one.
    /// </summary>
    /// <param name="url">The url to traverse</param>
    /// <returns>FolderUrl for parent to provided path</returns>
    public abstract string GetParentUrl(string url);

    /// <summary>
    /// Implemented to construct a FileSystem path pointing to a local copy of a remote document.
    /// </summary>
    /// <param name="documentUrl">The url of remote document</param>
    /// <returns>A FileSystem path to a valid local copy of the remote document</returns>
    protected internal abstract string GetLocalCopy(string documentUrl);

    /// <summary>
    /// Implemented to construct a DocumentInfo for a document at relativePath in the local cache directory.
    /// </summary>
    /// <param name="relativePath">Relative path to document in local cache</param>
    /// <returns>A new document info object pointing to a document in the local cache.</returns>
    protected internal abstract DocumentInfo GetLocalCopyInfo(string relativePath);

    /// <summary>
    /// Implemented to indicate whether the local copy of the document is
    /// older, newer or just valid
    /// </summary>
    /// <param name="docInfo"></param>
    /// <returns></returns>
    protected internal abstract LocalCopyStatus GetLocalCopyStatus(DocumentInfo docInfo);

    /// <summary>
    /// Implemented to verify availability of a folder
    /// </summary>
    /// <param name="folderUrl"></param>
    /// <returns></returns>
    protected internal abstract bool IsFolderAvailable(string folderUrl);

    /// <summary>
    /// Implemented to verify availability of a document
    /// </summary>
    /// <param name="documentUrl"></param>
    /// <returns></returns>
    protected internal abstract bool IsDocumentAvailable(string documentUrl);

    /// <summary>
    /// If no handler is attached, or no handler changes the result, the result stays at Cancel as
    /// set by ConfigurationDialogEventArgs.
    /// </summary>
    public virtual System.Windows.Forms.DialogResult OnShowConfigurationDialog(System.Windows.Forms.IWin32Window owner)
    {
      var eventArgs = new ConfigurationDialogEventArgs(owner);
      if(ShowConfigurationDialog != null)
      {
        ShowConfigurationDialog(this, eventArgs);
      }
      return eventArgs.Result;
    }

    /// <summary>
    /// This event is static, so one handler serves the configuration dialog of every provider
    /// instance and type.
    /// </summary>
    public static event EventHandler<ConfigurationDialogEventArgs> ShowConfigurationDialog;
    internal event EventHandler<DocumentEventArgs> DocumentResult;
    internal event EventHandler<FolderEventArgs> FolderResult;
    internal event EventHandler<ExceptionEventArgs> Error;
    internal event EventHandler<FolderEventArgs> Progress;

    /// <summary>
    /// DocumentProviders should use RaiseDocumentResult to add a document to a search.
    /// </summary>
    /// <param name="docInfo"></param>
    /// <param name="tag"></param>
    protected void RaiseDocumentResult(DocumentInfo docInfo, object tag)
    {
      if(DocumentResult != null)
      {
        DocumentResult(this, new DocumentEventArgs(docInfo, tag));
      }
    }

    /// <summary>
    /// DocumentProviders should use RaiseFolderResult to add a folder to a gallery from Browse spec
    /// </summary>
    /// <param name="folderInfo"></param>
    /// <param name="tag"></param>
    protected void RaiseFolderResult(FolderInfo folderInfo, object tag)
    {
      if(FolderResult != null)
      {
        FolderResult(this, new FolderEventArgs(folderInfo, tag));
      }
    }

    /// <summary>
    /// DocumentProviders should use RaiseError to notify of errors completing searches or browses
    /// </summary>
    /// <param name="ex"></param>
    protected void RaiseError(Exception ex)
    {
      if(Error != null)
      {
        Error(this, new ExceptionEventArgs(ex));
      }
    }
    /// <summary>
    /// DocumentProviders should use RaiseProgress to update folder while searching
    /// </summary>
    /// <param name="url">key to folder being searched</param>
    /// <param name="tag"></param>
    protected void RaiseProgress(string url, object tag)
    {
      if(Progress != null)
      {
        // GetFolderInfo runs only when someone listens, so a provider whose GetFolderInfo is
        // expensive costs nothing here without subscribers.
        Progress(this, new FolderEventArgs(GetFolderInfo(url), tag));
      }
    }

    /// <summary>
    /// DocumentProviders can override this to customize the storage of XML information about the document provider which is stored in the solution.
    /// If not overridden it will serialize the type, explicit public read/write properties and their values.
    /// </summary>
    /// <param name="configElement"></param>
    public virtual void SaveConfiguration(XmlElement configElement)
    {
      configElement.SetAttribute("id", this.Id);
      // The Url element holds the form with substitution variables and AbsoluteUrl holds the
      // resolved path; on load the Url element is tried first, so saved paths follow a moved
      // substitution point.
      AppendElement(configElement, "Url", DocumentManager.FindSubstitution(Url));
      AppendElement(configElement, "AbsoluteUrl", Url);
      AppendElement(configElement, "DisplayName", DisplayName);
      AppendElement(configElement, "Filter", Filter);
      AppendElement(configElement, "GalleryMenu", GalleryMenu);
      AppendElement(configElement, "GalleryStyle", GalleryStyle.ToString());
      AppendElement(configElement, "IncludeInSearch", XmlConvert.ToString(IncludeInSearch));
      // When no substitution matches, the raw directory is written instead.
      string local = DocumentManager.FindSubstitution(this.LocalDirectory);
      if (string.IsNullOrEmpty(local))
      {
        local = this.LocalDirectory;
      }
      AppendElement(configElement, "LocalDirectory", local);
      AppendElement(configElement, "Locked", XmlConvert.ToString(Locked));
    }

    /// <summary>
    /// DocumentProviders can override this to customize the retrieval of configuration information.
    /// The configuration is retrieved from substitution points and is normally saved into the solution.
    /// </summary>
    /// <param name="configElement"></param>
    public virtual void LoadConfiguration(XmlElement configElement)
    {
      // A missing id attribute gives an empty Id, and Initialize then builds the cache file name
      // from an empty string.
      Id = configElement.GetAttribute("id");

      // Prefer substitution point
      Url = DocumentManager.FindReverseSubstitution(GetElement(configElement, "Url"));
      // An empty result means no substitution could be reversed, so the absolute path saved
      // alongside it is used instead.
      if (string.IsNullOrEmpty(Url))
      {
        Url = GetElement(configElement, "AbsoluteUrl");
      }
      
      DisplayName = GetElement(configElement, "DisplayName");
      Filter = GetElement(configElement, "Filter");
      GalleryMenu = GetElement(configElement, "GalleryMenu");
      // Enum.Parse and XmlConvert.ToBoolean throw when the element is missing, because GetElement
      // then returns an empty string; a configuration must carry GalleryStyle, IncludeInSearch and
      // Locked.
      GalleryStyle = (GalleryStyle)Enum.Parse(typeof(GalleryStyle), GetElement(configElement, "GalleryStyle"));
      IncludeInSearch = XmlConvert.ToBoolean(GetElement(configElement, "IncludeInSearch"));
      LocalDirectory = DocumentManager.FindReverseSubstitution(GetElement(configElement, "LocalDirectory"));
      if (string.IsNullOrEmpty(LocalDirectory))
      {
        LocalDirectory = GetElement(configElement, "LocalDirectory");
      }

      Locked = XmlConvert.ToBoolean(GetElement(configElement, "Locked"));
    }

    private string _cachePath;

    /// <summary>
    /// Override to perform initializations
    /// </summary>
    protected internal virtual void Initialize()
    {
      // The cache directory is shared by all providers, so each one keeps its own file named after
      // its Id.
      string workPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        @"DRAVEVIO Industrial IT\Robotics IT\RobotStudio\ProviderCache");
      Directory.CreateDirectory(workPath);
      // Characters that are invalid in file names are replaced with underscores so any Id can be
      // used as a file name.
      _cachePath = Id;
      foreach (char c in Path.GetInvalidFileNameChars())
      {
        _cachePath = _cachePath.Replace(c, '_');
      }
      // Until Initialize has run, _cachePath is null; InfoCache and PurgeCache depend on it, so
      // Initialize must come before any cache access.
      _cachePath = Path.Combine(workPath, _cachePath + ".dat");
    }

    /// <summary>
    /// Override to perform shutdown operations
    /// </summary>
    protected internal virtual void Shutdown()
    {
    }

    /// <summary>
    /// Gets an enumeration of document data for the provided url collection.
    /// </summary>
    /// <param name="documentUrls"></param>
    /// <returns></returns>
    public virtual IEnumerable<DocumentInfo> GetDocumentInfos(IEnumerable<string> documentUrls)
    {
      foreach (string url in documentUrls)
      {
        yield return GetDocumentInfo(url);
      }
    }

    /// <summary>
    /// Gets an enumeration of folder data for the provided folder url collection.
    /// </summary>
    /// <param name="folderUrls"></param>
    /// <returns></returns>
    public virtual IEnumerable<FolderInfo> GetFolderInfos(IEnumerable<string> folderUrls)
    {
      foreach (string url in folderUrls)
      {
        yield return GetFolderInfo(url);
      }
    }

    /// <summary>
    /// For internal use only.
    /// </summary>
    /// <param name="spec"></param>
    protected internal virtual void Search(SearchSpec spec)
    {
      try
      {
        // The search is breadth first: every document in a folder is reported before its
        // subfolders are opened.
        Queue<string> pending = new Queue<string>();
        pending.Enqueue(spec.FolderUrl);
        while (pending.Count > 0)
        {
          // Abort is checked before each folder, before each document and after each folder's
          // documents, so a cancelled search stops within one item.
          if (spec.Abort)
          {
            return;
          }
          string folderUrl = pending.Dequeue();
          // A folder that cannot be reached is skipped quietly, together with all its subfolders,
          // and no progress is reported for it.
          if (IsFolderAvailable(folderUrl))
          {
            RaiseProgress(folderUrl, spec.Tag);
            foreach (string documentUrl in GetDocumentUrls(folderUrl))
            {
              if (spec.Abort)
              {
                return;
              }
              DocumentInfo docInfo = GetDocumentInfo(documentUrl);
              // A null info means the document has disappeared, so it is skipped without running
              // the predicate.
              if (docInfo != null && spec.Match(docInfo))
              {
                RaiseDocumentResult(docInfo, spec.Tag);
              }
            }
            if (spec.Abort)
            {
              return;
            }
            if (spec.Recursive)
            {
              foreach (string child in GetFolderUrls(folderUrl))
              {
                pending.Enqueue(child);
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        RaiseError(ex);
      }
    }

    /// <summary>
    /// For internal use only.
    /// </summary>
    /// <param name="spec"></param>
    protected internal virtual void Browse(BrowseSpec spec)
    {
      try
      {
        // Folders are reported before documents, so the gallery lists subfolders first.
        foreach (string folderUrl in GetFolderUrls(spec.FolderUrl))
        {
          if (spec.Abort)
          {
            return;
          }
          FolderInfo folderInfo = GetFolderInfo(folderUrl);
          if (folderInfo != null)
          {
            RaiseFolderResult(folderInfo, spec.Tag);
          }
        }
        foreach (string documentUrl in GetDocumentUrls(spec.FolderUrl))
        {
          if (spec.Abort)
          {
            return;
          }
          DocumentInfo docInfo = GetDocumentInfo(documentUrl);
          if (docInfo != null)
          {
            RaiseDocumentResult(docInfo, spec.Tag);
          }
        }
      }
      catch (Exception ex)
      {
        RaiseError(ex);
      }
    }

    /// <summary>
    /// For internal use only.
    /// </summary>
	/// <param name="documentInfo"></param>
    protected internal virtual Task<string> GetLocalCopyAsync(DocumentInfo documentInfo)
    {
      // The base version does the copy on the calling thread and wraps the result in a finished
      // task; providers that download slowly should override this.
      return Task.FromResult(GetLocalCopy(documentInfo.Url));
    }

    #region protected helper methods

    /// <summary>
    /// Output to a XML element.
    /// Assumes that the name provided will only exist once and only replaces the first occurance.
    /// </summary>
    /// <param name="configElement"></param>
    /// <param name="name"></param>
    /// <param name="text"></param>
    protected void AppendElement(XmlElement configElement, string name, string text)
    {
      // A new child element is added on every call; calling it twice with the same name leaves two
      // elements, and GetElement reads only the first.
      XmlElement element = configElement.OwnerDocument.CreateElement(name);
      element.InnerText = text;
      configElement.AppendChild(element);
    }

    /// <summary>
    /// Return the text of the first (and expected only) XML element with the associated name.
    /// </summary>
    /// <param name="configElement"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    protected string GetElement(XmlElement configElement, string name)
    {
      // The name is used as a relative XPath, so it must be a plain element name.
      XmlNode subElement = configElement.SelectSingleNode(name);
      if (subElement == null)
      {
        // A missing element reads as empty, which the callers use to mean "not set".
        return string.Empty;
      }
      return subElement.InnerText;
    }

    #endregion // protected helper methods

    /// <summary>
    /// Called periodically; if the cache has not been touched for threshold seconds, it is saved
    /// and dropped from memory.
    /// </summary>
    internal void TimerPurgeCache(int threshold)
    {
      if(_cache == null)
      {
        return;
      }
      try
      {
        if((DateTime.Now - _lastCacheAccess).TotalSeconds > threshold)
        {
          PurgeCache(true);
        }
      }
      catch (Exception ex)
      {
        ApplicationLogger.LogException(ex, false);
      }
    }

    /// <summary>
    /// Accessor to the memory cache maintained by derived classes.
    /// </summary>
    protected DocumentInfoCache InfoCache
    {
      get
      {
        // The access time is stamped on every read, so TimerPurgeCache keeps a cache alive while
        // it is in use.
        _lastCacheAccess = DateTime.Now;
        if (_cache == null)
        {
          DocumentInfoCache loaded = null;
          if (File.Exists(_cachePath))
          {
            try
            {
              // Locking on the path string only orders access among callers that hold the same
              // string instance.
              lock(_cachePath)
              {
                using (FileStream sm = File.Open(_cachePath, FileMode.Open))
                {
                  BinaryFormatter formatter = new BinaryFormatter();
                  loaded = (DocumentInfoCache)formatter.Deserialize(sm);
                }
              }
              // The provider reference is set again on every loaded entry, because entries read
              // from disk do not point to the live provider.
              foreach (DocumentInfo docInfo in loaded.Values)
              {
                docInfo.Provider = this;
              }
            }
            catch
            {
              // threading issues here
              // Ouh well, just build a new cache...
            }
          }
          // A missing, unreadable or corrupt file gives an empty cache, so callers never see null.
          if (loaded == null)
          {
            loaded = new DocumentInfoCache();
          }
          _cache = loaded;
        }
        return _cache;
      }
    }

		internal void PurgeCache(bool saveCache)
    {
      // The field is cleared first, so the next InfoCache read starts a fresh load while the old
      // cache is still being written.
      DocumentInfoCache last = _cache;
      _cache = null;
      if (saveCache)
      {
        // Only a modified cache is written, which saves disk writes when nothing changed since
        // loading.
        if (last != null && last.Modified)
        {
          try
          {
            lock (_cachePath)
            {
              using (FileStream sm = File.Open(_cachePath, FileMode.Create))
              {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(sm, last);
              }
            }
          }
          catch
          {
            // threading issues here
            // Ouh well, just build a new cache...
          }
        }
      }
      else if (File.Exists(_cachePath))
      {
        File.Delete(_cachePath);
      }
      // Above 1000 entries a full garbage collection is forced to release the previews held in
      // memory.
      if (last != null && last.Keys.Count > 1000)
      {
        last = null;
        // Most likely we have many document cache entries here
        // Collect garbage to keep memory down
        GC.Collect();
      }
    }

    /// <summary>
    /// Gets the globally unique identifier of this provider. Set this from any derived class.
    /// </summary>
    public string Id { get; protected set; }

    /// <summary>
    /// Gets the name of the type of this provider. Useful when filling combo boxes with document providers e.g.
    /// </summary>
    public abstract string TypeDisplayName { get; }

    /// <summary>
    /// Should return the image for the root icon to displayed in the gallery.
    /// </summary>
    public abstract Drawing.Image Icon { get; }

    /// <summary>
    /// Gets the folder separator, typically '\' for file systems and '/' for internet addresses.
    /// </summary>
    public abstract string FolderSeparator { get; }

    /// <summary>
    /// Returns true if the root of this provider is currently accessible.
    /// </summary>
    public abstract bool Available { get; }

    public override string ToString()
    {
      string text = DisplayName;
      if (!Available)
      {
        // Adds the localized "unavailable" marker for display in lists.
        text += " (" + Strings.Unavailable + ")";
      }
      return text;
    }
  }
}
