namespace DRAVEVIO.Robotics.RobotStudio.Documents
{
  /// <summary>
  /// Information about a folder.
  /// </summary>
  public sealed class FolderInfo
  {
    /// <summary>
    /// Create a new instance providing the supplied details.
    /// </summary>
    /// <param name="provider">Document provider required to instantiate a
    /// FolderInfo class, see class DocumentProvider</param>
    /// <param name="url">Internal path used by the provider. The
    /// FileSystemDocumentProvider uses an absolute, decoded file system
    /// path.</param>
    /// <param name="folderName">The name of the folder as it should be
    /// displayed.</param>
    public FolderInfo(DocumentProvider provider, string url, string folderName)
    {
      // The provider is held by reference; Available reads through it, so it must be set before
      // Available is used.
      Provider = provider;
      Url = url;
      FolderName = folderName;
    }
    /// <summary>
    /// Gets the document provider.
    /// </summary>
    public DocumentProvider Provider { get; internal set; }

    /// <summary>
    /// Tells whether this folder is still available.
    /// </summary>
    /// <remarks>
    /// This property exists to be able to check whether a folder could be
    /// browsed at the moment. As folders may be connected to read-only media,
    /// the value of this property says if the integrity of the document can be
    /// guaranteed. As removable media may be bound to get lost, this property
    /// is necessary.
    /// </remarks>
    public bool Available
    {
      // Evaluated on each read by the provider, so the result is not cached and may flip between
      // calls.
      get { return Provider.IsFolderAvailable(Url); }
    }

    /// <summary>
    /// Gets the URL of the folder.
    /// </summary>
    public string Url { get; private set; }

    /// <summary>
    /// Gets the folder name.
    /// </summary>
    public string FolderName { get; private set; }

  }

  /// <summary>
  /// Base class for event arguments containing a tag for the result.
  /// </summary>
  public class ResultEventArgs : System.EventArgs
  {
    /// <summary>
    /// Initializes a new instance of the ResultEventArgs class.
    /// </summary>
    public ResultEventArgs(object tag)
    {
      // The tag is passed back unchanged so a caller can match results and completion events to
      // the request that caused them.
      Tag = tag;
    }

    /// <summary>
    /// Gets the object given in the SearchSpec or BrowseSpec.
    /// </summary>
    public object Tag { get; private set; }
  } // class ResultEventArgs

  /// <summary>
  /// This event argument contains the found document and the tag which was
  /// given in the SearchSpec/BrowseSpec.
  /// </summary>
  public sealed class DocumentEventArgs : ResultEventArgs
  {
    /// <summary>
    /// Initializes a new instance of the DocumentEventArgs class.
    /// </summary>
    public DocumentEventArgs(DocumentInfo doc, object tag) : base(tag)
    {
      // Adds the found document to the tag carried by the base class.
      Document = doc;
    }

    /// <summary>
    /// Gets the document found.
    /// </summary>
    public DocumentInfo Document { get; private set; }
  } // class DocumentEventArgs

  /// <summary>
  /// This event argument is used when a document is activated.
  /// </summary>
  public sealed class DocumentActivatedEventArgs : System.EventArgs
  {
    /// <summary>
    /// Initializes a new instance of the DocumentActivatedEventArgs class.
    /// </summary>
    public DocumentActivatedEventArgs(DocumentInfo doc)
    {
      // The handler may set CancelActivation on this same instance; the raiser reads it back after
      // the event returns.
      Document = doc;
    }

    /// <summary>
    /// Gets the document activated.
    /// </summary>
    public DocumentInfo Document { get; private set; }

    /// <summary>
    /// Application may set this property to <c>True</c> to prevent the
    /// activation.
    /// </summary>
    public bool CancelActivation { get; set; }
  } // class DocumentActivatedEventArgs

  /// <summary>
  /// This event argument contains the found folder and the tag which was given
  /// in the SearchSpec/BrowseSpec.
  /// </summary>
  public sealed class FolderEventArgs : ResultEventArgs
  {
    /// <summary>
    /// Initializes a new instance of the FolderEventArgs class.
    /// </summary>
    public FolderEventArgs(FolderInfo folder, object tag) : base(tag)
    {
      // Used both for browse results and for progress reports during a search.
      Folder = folder;
    }

    /// <summary>
    /// Gets the folder found.
    /// </summary>
    public FolderInfo Folder { get; private set; }
  } // class FolderEventArgs
}
