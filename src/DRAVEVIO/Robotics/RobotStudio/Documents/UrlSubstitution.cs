using System;

namespace DRAVEVIO.Robotics.RobotStudio.Documents
{
  /// <summary>
  /// Represents a substitution describing how to resolve a Url with substituting a pattern with a value.
  /// A substitution point can be constructed either with a fixed Url or with a function returning a Url.
  /// Only one of the Url or UrlFunc properties is exclusive and may receive a value.
  /// The function can be used to dynamically resolve the actual url of the substitution.
  /// </summary>
  public class UrlSubstitution
  {
    /// <summary>
    /// For deserialization purposes.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="url"></param>
    /// <param name="displayName"></param>
    public UrlSubstitution(string id, string url, string displayName)
    {
      Id = id;
      _url = url;
      DisplayName = displayName;
    }

    /// <summary>
    /// For deserialization purposes.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="urlFunc"></param>
    /// <param name="displayName"></param>
    public UrlSubstitution(string id, Func<string> urlFunc, string displayName)
    {
      Id = id;
      _urlFunc = urlFunc;
      DisplayName = displayName;
    }


    /// <summary>
    /// Gets the id of this substitution, and the searching text that will be replaced.
    /// </summary>
    public string Id { get; private set; }

    private string _url;
    private Func<string> _urlFunc;

    /// <summary>
    /// Gets the url to replace with. If the instance has been initialized with an UrlFunc instead, then the function is
    /// evaluated and returned here.
    /// </summary>
    public string Url
    {
      // When constructed with a fixed url, the function is never called; a null url with no
      // function throws here.
      get { return _url ?? _urlFunc(); }
    }

    /// <summary>
    /// Gets the display name of this url substitution.
    /// </summary>
    public string DisplayName { get; private set; }
  }
}
