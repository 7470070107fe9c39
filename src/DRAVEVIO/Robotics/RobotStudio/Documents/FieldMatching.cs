using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace DRAVEVIO.Robotics.RobotStudio.Documents
{
  /// <summary>
  /// Specifies an advanced filter mechanism used for searching the gallery.
  /// You may use AND, OR and sub-lists to combine several nodes into complex queries.
  /// </summary>
  public sealed class PredicateNode
  {
    /// <summary>
    /// Specifies the type of node
    /// </summary>
    public enum Type
    {
      /// <summary>
      /// Match if ALL children matches.
      /// </summary>
      And,
      /// <summary>
      /// Match if ANY child matches.
      /// </summary>
      Or,
      /// <summary>
      /// A pure predicate, only supported on a leaf node. This adds support for custom extensions.
      /// </summary>
      Leaf
    }

    private Collection<PredicateNode> _children;

    /// <summary>
    /// Constructor for internal nodes
    /// </summary>
    /// <param name="type">Node type. Must be either "And" or "Or". For Leaf nodes, use the other constructor.</param>
    public PredicateNode(Type type)
    {
      if (type == Type.Leaf)
      {
        throw new ArgumentException("type");
      }
      NodeType = type;
      Predicate = null;
      _children = new Collection<PredicateNode>();
      Invert = false;
    }

    /// <summary>
    /// Constructor for leaf nodes
    /// </summary>
    /// <param name="predicate"></param>
    public PredicateNode(System.Predicate<DocumentInfo> predicate)
    {
      NodeType = Type.Leaf;
      _children = null;
      Predicate = predicate;
      Invert = false;
    }

    /// <summary>
    /// Gets or sets the type of this node.
    /// </summary>
    public Type NodeType { get; set; }

    /// <summary>
    /// Gets or sets whether the matches of this node should be inverted.
    /// </summary>
    public bool Invert { get; set; }

    /// <summary>
    /// Gets the child collection of this node.
    /// </summary>
    public Collection<PredicateNode> Children
    {
      get { return _children; }
    }

    /// <summary>
    /// Gets the predicate of this node, and it may be null.
    /// </summary>
    public System.Predicate<DocumentInfo> Predicate { get; private set; }

    /// <summary>
    /// Returns true if the node (or child nodes down to a leaf) match the given document info.
    /// </summary>
    /// <param name="docInfo"></param>
    /// <returns></returns>
    public bool Match(DocumentInfo docInfo)
    {
      bool matches;
      if (this.NodeType == Type.Leaf)
      {
        // A leaf with a null predicate throws here; leaves made by the leaf constructor must be
        // given a non-null predicate.
        matches = Predicate(docInfo);
      }
      else
      {
        bool andResult = true;
        bool orResult = false;
        foreach (PredicateNode child in Children)
        {
          bool childres = child.Match(docInfo);
          andResult &= childres;
          orResult |= childres;
        }
        // An And node with no children gives false, not true, because orResult is also required;
        // an Or node with no children also gives false.
        matches = (NodeType == Type.And) ? (andResult && orResult) : orResult;
      }
      // Inversion is applied after the children are combined, so an inverted And means "not all
      // children match".
      return Invert ? !matches : matches;
    }
  }
  
  /// <summary>
  /// Specifies a very shallow search item, which attempts to match a string to all the informational fields of a document.
  /// </summary>
  public class AnyField
  {
    private string _match;

    /// <summary>
    /// Specifies the string to use when searching.
    /// </summary>
    /// <param name="query"></param>
    public AnyField(string query)
    {
      _match = query;
    }
    
    /// <summary>
    /// Returns true if any of the informational fields contains the query string.
    /// The fields to match are: FileName, Title, Author, Comments, Revision and the file date. 
    /// </summary>
    /// <param name="docInfo"></param>
    public bool Match(DocumentInfo docInfo)
    {
      // A null Title, Author, Comments or Revision throws here; the file system provider fills the
      // last three with empty strings.
      if (Path.GetFileNameWithoutExtension(docInfo.FileName).IndexOf(_match, StringComparison.InvariantCultureIgnoreCase) >= 0
        || docInfo.Title.IndexOf(_match, StringComparison.InvariantCultureIgnoreCase) >= 0
        || docInfo.Author.IndexOf(_match, StringComparison.InvariantCultureIgnoreCase) >= 0
        || docInfo.Comments.IndexOf(_match, StringComparison.InvariantCultureIgnoreCase) >= 0
        || docInfo.Revision.IndexOf(_match, StringComparison.InvariantCultureIgnoreCase) >= 0
        || docInfo.LastWrite.ToLongDateString().IndexOf(_match, StringComparison.InvariantCultureIgnoreCase) >= 0)
      {
        return true;
      }
      return false;
    }
  }

  /// <summary>
  /// Specifies a strict search item, which attempts to match a string within a named information field.
  /// Use for strict text searches where more precise control is required.
  /// </summary>
  public class NamedField
  {
    private string _field;
    private string _match;
    private MatchType _type;

    /// <summary>
    /// Specifies the name of the field to check for matches, along with the query and match type
    /// </summary>
    /// <param name="field">FileName, Title, Type, Author, Comments, Revision, Date or Size.</param>
    /// <param name="query"></param>
    /// <param name="type"></param>
    public NamedField(string field, string query, MatchType type)
    {
      _field = field;
      _match = query;
      _type = type;
    }

    /// <summary>
    /// Returns true if the selected predicate function returns true.
    /// </summary>
    /// <param name="docInfo"></param>
    public bool Match(DocumentInfo docInfo)
    {
      string docValue;
      // Field names are matched case-insensitively; an unknown field never matches.
      switch (_field.ToLowerInvariant())
      {
        case "filename":
          docValue = docInfo.FileName;
          break;
        case "title":
          docValue = docInfo.Title;
          break;
        case "type":
          docValue = docInfo.DocumentType;
          break;
        case "author":
          docValue = docInfo.Author;
          break;
        case "comments":
          docValue = docInfo.Comments;
          break;
        case "revision":
          docValue = docInfo.Revision;
          break;
        case "date":
          return MatchDate(docInfo.LastWrite);
        case "size":
          // Size is compared in whole kilobytes, rounded down; for example 2047 bytes is 1.
          return MatchNumber(docInfo.FileSize / 1024);
        default:
          return false;
      }
      return MatchString(docValue);
    }

    private bool MatchString(string value)
    {
      switch (_type)
      {
        case MatchType.Equals:
          // Less and Greater use culture-sensitive ordering that ignores case, not a numeric
          // order.
          return string.Compare(value, _match, true) == 0;
        case MatchType.Contains:
          return value.IndexOf(_match, StringComparison.InvariantCultureIgnoreCase) >= 0;
        case MatchType.Less:
          return string.Compare(value, _match, true) < 0;
        case MatchType.Greater:
          return string.Compare(value, _match, true) > 0;
        default:
          return false;
      }
    }

    private bool MatchNumber(long value)
    {
      long match;
      // The query must be a whole number even for Contains; a query such as "1.5" never matches.
      if (!long.TryParse(_match, out match))
      {
        return false;
      }
      switch (_type)
      {
        case MatchType.Equals:
          return value == match;
        case MatchType.Contains:
          return value.ToString().Contains(_match);
        case MatchType.Less:
          return value < match;
        case MatchType.Greater:
          return value > match;
        default:
          return false;
      }
    }

    private bool MatchDate(DateTime value)
    {
      if (_type == MatchType.Contains)
      {
        return value.ToLongDateString().IndexOf(_match, StringComparison.InvariantCultureIgnoreCase) >= 0;
      }
      DateTime match;
      if (!DateTime.TryParse(_match, out match))
      {
        return false;
      }
      switch (_type)
      {
        case MatchType.Equals:
          // Equals means within 24 hours of the parsed time, not the same calendar day.
          return Math.Abs(((value - match).TotalDays)) < 1;
        case MatchType.Less:
          return value < match;
        case MatchType.Greater:
          return value > match;
        default:
          return false;
      }
    }
  }
}
