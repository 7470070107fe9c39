namespace DRAVEVIO.Robotics.RobotStudio.Documents
{
  using System;
  using DRAVEVIO.Robotics.RobotStudio;
  using DRAVEVIO.Robotics.RobotStudio.Documents;

  /// <summary>
  /// The specification of a search operation. A string based specification can be
  /// used with all providers, while a predicate based specification may only be used
  /// to custom providers.
  /// </summary>
  public sealed class SearchSpec
  {
    /// <summary>
    /// Creates a new search specification.
    /// </summary>
    /// <param name="provider"></param>
    /// <param name="folderUrl"></param>
    /// <param name="predicate"></param>
    /// <param name="recursive"></param>
    /// <param name="tag"></param>
    public SearchSpec(DocumentProvider provider, string folderUrl, Predicate<DocumentInfo> predicate, bool recursive, object tag)
    {
      Provider = provider;
      FolderUrl = folderUrl;
      Recursive = recursive;
      Predicate = predicate;
      Tag = tag;
      Abort = false;
    }

    /// <summary>
    /// The provider to search in
    /// </summary>
    public DocumentProvider Provider { get; private set; }
    /// <summary>
    /// The folder to search in
    /// </summary>
    public string FolderUrl { get; private set; }
    /// <summary>
    /// True to search recursively
    /// </summary>
    public bool Recursive { get; private set; }
    /// <summary>
    /// The tag is stored in the document event arguments used to relay search results
    /// </summary>
    public object Tag { get; private set; }
    /// <summary>
    /// The predicate to test documents with
    /// </summary>
    public Predicate<DocumentInfo> Predicate { get; private set; }
    /// <summary>
    /// Set to true to abort the search prematurely
    /// </summary>
    public bool Abort { get; set; }

    /// <summary>
    /// Returns true if the given docInfo matches this search spec.
    /// </summary>
    /// <param name="docInfo"></param>
    /// <returns></returns>
    public bool Match(DocumentInfo docInfo)
    {
    	// A null predicate throws here, so every spec used for searching needs one.
    	return Predicate(docInfo); 
    }
  }

  /// <summary>
  /// Defines a browse operation.
  /// </summary>
  public sealed class BrowseSpec
  {
    /// <summary>
    /// Initializes the browse spec.
    /// </summary>
    /// <param name="provider"></param>
    /// <param name="folderUrl"></param>
    /// <param name="tag"></param>
    public BrowseSpec(DocumentProvider provider, string folderUrl, object tag)
    {
      Provider = provider;
      FolderUrl = folderUrl;
      Tag = tag;
    }

    /// <summary>
    /// The provider to browse
    /// </summary>
    public DocumentProvider Provider { get; private set; }
    /// <summary>
    /// The folder to browse
    /// </summary>
    public string FolderUrl { get; private set; }
    /// <summary>
    /// The tag used with document or folder data
    /// </summary>
    public object Tag { get; private set; }
    /// <summary>
    /// True to forcibly abort.
    /// </summary>
    public bool Abort { get; set; }

    public override string ToString()
    {
      string url = Provider.DisplayName;
      if (!string.IsNullOrEmpty(FolderUrl))
      {
        // Builds a breadcrumb such as "Library\Arms" from the display name and folder.
        url += Provider.FolderSeparator + FolderUrl;
      }
      return url;
    }
  }
}
