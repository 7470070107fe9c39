using System;
using System.Drawing;

namespace DRAVEVIO.Robotics.RobotStudio.Documents
{
  /// <summary>
  /// Holds information about a document.
  /// </summary>
  /// <remarks>
  /// Holds information about a document and which is the means by which
  /// a document provider and the Document Manager moves document
  /// information.
  /// </remarks>
  [Serializable]
  public sealed class DocumentInfo
  {
    /// <summary>
    /// Not serialized, so a deserialized instance has no provider until the internal setter assigns
    /// one; Available would then fail on the null field.
    /// </summary>
    [NonSerialized]
    private DocumentProvider _provider;

    /// <summary>
    /// Initializes a new instance of the DocumentInfo class.
    /// </summary>
    /// <param name="provider">
    /// The document provider.
    /// </param>
    /// <param name="url">
    /// The URL of the document.
    /// </param>
    /// <param name="fileName">
    /// File name of the document, excluding its path.
    /// </param>
    /// <param name="title">
    /// The title of the document.
    /// </param>
    /// <param name="type">
    /// The type of the document.
    /// </param>
    /// <param name="author">
    /// The author of the document.
    /// </param>
    /// <param name="revision">
    /// The revision of the document.
    /// </param>
    /// <param name="comments">
    /// The document comments.
    /// </param>
    /// <param name="preview">
    /// A preview image.
    /// </param>
    /// <param name="fileSize">
    /// The size of the document in bytes.
    /// </param>
    /// <param name="lastWrite">
    /// When the document was last changed.
    /// </param>
    public DocumentInfo(DocumentProvider provider, string url, string fileName,
                        string title, string type, string author,
                        string revision, string comments,
                        Image preview, long fileSize, DateTime lastWrite)
    {
      // The two constructors set the same shared fields; the longer one also sets Online,
      // Downloaded, Rating and PreviewUrl, which this one leaves at false, null and null.
      Provider = provider;
      Url = url;
      FileName = fileName;
      Title = title;
      DocumentType = type;
      Author = author;
      Revision = revision;
      Comments = comments;
      Preview = preview;
      FileSize = fileSize;
      LastWrite = lastWrite;
    }

    /// <summary>
    /// Initializes a new instance of the DocumentInfo class.
    /// </summary>
    /// <param name="provider">
    /// The document provider.
    /// </param>
    /// <param name="url">
    /// The URL of the document.
    /// </param>
    /// <param name="fileName">
    /// File name of the document, excluding its path.
    /// </param>
    /// <param name="title">
    /// The title of the document.
    /// </param>
    /// <param name="type">
    /// The type of the document.
    /// </param>
    /// <param name="author">
    /// The author of the document.
    /// </param>
    /// <param name="revision">
    /// The revision of the document.
    /// </param>
    /// <param name="comments">
    /// The document comments.
    /// </param>
    /// <param name="preview">
    /// A preview image.
    /// </param>
    /// <param name="fileSize">
    /// The size of the document in bytes.
    /// </param>
    /// <param name="lastWrite">
    /// When the document was last changed.
    /// </param>
    /// <param name="online">True if the file is stored on a web portal, false
    /// if it is stored locally. </param>
    /// <param name="downloaded">True if the file has been downloaded to a
    /// local cache. </param>
    /// <param name="rating">Assessment of the file such as average user
    /// rating. </param>
    /// <param name="previewUrl">URL for the thumbnail displayed in the
    /// gallery. Does not have to be an image file. </param>
    public DocumentInfo(DocumentProvider provider, string url, string fileName,
                        string title, string type, string author,
                        string revision, string comments,
                        Image preview, long fileSize, DateTime lastWrite,
                        bool online, bool downloaded, string rating,
                        Uri previewUrl)
    {
      // Keep this list in step with the shorter constructor so both leave the shared properties
      // filled the same way.
      Provider = provider;
      Url = url;
      FileName = fileName;
      Title = title;
      DocumentType = type;
      Author = author;
      Revision = revision;
      Comments = comments;
      Preview = preview;
      FileSize = fileSize;
      LastWrite = lastWrite;
      Online = online;
      Downloaded = downloaded;
      Rating = rating;
      PreviewUrl = previewUrl;
    }

    /// <summary>
    /// Gets the document provider.
    /// </summary>
    public DocumentProvider Provider
    {
      // Backed by an explicit field rather than an auto-property so the NonSerialized attribute
      // can be applied to it.
      get { return _provider; }
      // Internal so the provider link can be restored or replaced inside this assembly while
      // callers only read it.
      internal set { _provider = value; }
    }

    /// <summary>
    /// Tells whether this document is still available.
    /// </summary>
    /// <remarks>
    /// This property exists to be able to check whether a document could be
    /// selected for opening at the moment. As documents may be stored at
    /// read-only media, the value of this property says if the integrity of
    /// the document can be guaranteed. As removable media may be bound to
    /// get lost, this property is necessary.
    /// </remarks>
    public bool Available
    {
      // Asks the provider on every read, so the answer can change between calls, for example when
      // removable media goes away.
      get { return _provider.IsDocumentAvailable(Url); }
    }

    /// <summary>
    /// Gets the URL of the document.
    /// </summary>
    public string Url { get; private set; }

    /// <summary>
    /// Gets the file name.
    /// </summary>
    public string FileName { get; private set; }

    /// <summary>
    /// Gets the title.
    /// </summary>
    public string Title { get; private set; }

    /// <summary>
    /// Gets the document type.
    /// </summary>
    public string DocumentType { get; private set; }

    /// <summary>
    /// Gets the author of the document.
    /// </summary>
    public string Author { get; private set; }

    /// <summary>
    /// Gets the revision of the document.
    /// </summary>
    public string Revision { get; private set; }

    /// <summary>
    /// Gets optional comments of the document.
    /// </summary>
    public string Comments { get; private set; }

    /// <summary>
    /// Gets the size of the file.
    /// </summary>
    public long FileSize { get; private set; }

    /// <summary>
    /// Gets or sets an optional preview image of the document.
    /// </summary>
    public Image Preview { get; set; }

    /// <summary>
    /// Gets the last time the document was modified.
    /// </summary>
    public DateTime LastWrite { get; private set; }

    /// <summary>
    /// Gets whether this document is available online. It may still also be
    /// available locally. If so it will be the one that OpenLocal will open.
    /// </summary>
    public bool Online { get; private set; }

    /// <summary>
    /// Gets or sets a bool determining whether the file has been downloaded
    /// locally.
    /// </summary>
    public bool Downloaded { get; set; }

    /// <summary>
    /// Gets or sets a rating assessment of the file online.
    /// </summary>
    public string Rating { get; set; }

    /// <summary>
    /// Gets an optional URL for a thumbnail representation of the file online.
    /// Unlike .Preview, this does not have to be an image file.
    /// </summary>
    public Uri PreviewUrl { get; private set; }

  }
}
