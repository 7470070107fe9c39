using System.Collections.Generic;

namespace DRAVEVIO.Robotics.RobotStudio.Documents
{
  /// <summary>
  /// A Dictionary-style container for caching DocumentInfo objects, keeping
  /// track of whether it has been modified.
  /// </summary>
  [System.Serializable]
  public sealed class DocumentInfoCache
  {
    /// <summary>
    /// Not serialized, so a deserialized cache starts with Modified false even if it held changes
    /// before.
    /// </summary>
    [System.NonSerialized]
    private bool _modified;

    /// <summary>
    /// Keys are compared with the default ordinal, case-sensitive string comparer, so two spellings
    /// of one path are two entries.
    /// </summary>
    private Dictionary<string, DocumentInfo> _dict;

    /// <summary>
    /// Internal, so only this assembly can create caches; a new cache is empty and unmodified.
    /// </summary>
    internal DocumentInfoCache()
    {
      _modified = false;
      _dict = new Dictionary<string, DocumentInfo>();
    }

    /// <summary>
    /// Gets whether the collection has been modified since it was created.
    /// </summary>
    public bool Modified
    {
      get { return _modified; }
    }

    /// <summary>
    /// Adds a new key-value pair to the cache.
    /// </summary>
    /// <param name="key">An object to use as the key of the element to
    /// add.</param>
    /// <param name="value">An object to use as the value of the element to
    /// add.</param>
    public void Add(string key, DocumentInfo value)
    {
      // Dictionary.Add throws on a duplicate key; in that case the modified flag is not set
      // because the throw comes first.
      _dict.Add(key, value);
      _modified = true;
    }

    /// <summary>
    /// Determines whether the cache contains an element with the specified
    /// key.
    /// </summary>
    /// <param name="key">The key to locate in the cache.</param>
    /// <returns>True if the cache contains an element with the specified key;
    /// otherwise, false. </returns>
    public bool ContainsKey(string key)
    {
      return _dict.ContainsKey(key);
    }

    /// <summary>
    /// Gets a collection containing the keys in the cache.
    /// </summary>
    /// <returns>An object of type ICollection containing the keys in
    /// the cache.</returns>
    public ICollection<string> Keys
    {
      get { return _dict.Keys; }
    }

    /// <summary>
    /// Removes the element with the specified key from the cache.
    /// </summary>
    /// <param name="key">The key of the element to remove.</param>
    /// <returns>True if the specified key is removed, false otherwise.
    /// </returns>
    public bool Remove(string key)
    {
      // Marked modified before the removal, so the flag is set even when the key was absent and
      // Remove returns false.
      _modified = true;
      return _dict.Remove(key);
    }

    /// <summary>
    /// Gets the value associated with the specified key.
    /// </summary>
    /// <param name="key">The key whose value to get.</param>
    /// <param name="value">When this method returns, the value associated
    /// with the specified key, if the key is found; otherwise, the default
    /// value for the type of the value parameter. This parameter is passed
    /// uninitialized.</param>
    /// <returns>True if the cache contains an element with the specified key;
    /// otherwise, false.</returns>
    public bool TryGetValue(string key, out DocumentInfo value)
    {
      return _dict.TryGetValue(key, out value);
    }

    /// <summary>
    /// Gets the generic collection of elements contained in the Dictionary.
    /// </summary>
    /// <returns>The generic collection of elements contained in the
    /// Dictionary.</returns>
    public ICollection<DocumentInfo> Values
    {
      get { return _dict.Values; }
    }

    /// <summary>
    /// Gets or sets the value associated with the specified key.
    /// </summary>
    /// <param name="key">The key of the value to get or set.</param>
    /// <returns>The value of the key/value pair at the specified index.
    /// </returns>
    public DocumentInfo this[string key]
    {
      // Throws KeyNotFoundException for a missing key; use TryGetValue when the key may be absent.
      get { return _dict[key]; }
      set
      {
        // Adds or replaces without throwing on a duplicate, and always marks the cache modified.
        _dict[key] = value;
        _modified = true;
      }
    }

  }
}
