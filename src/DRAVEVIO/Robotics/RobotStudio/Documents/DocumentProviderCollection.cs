using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading;

namespace DRAVEVIO.Robotics.RobotStudio.Documents
{
  /// <summary>
  /// A thread-safe collection of Document Providers
  /// </summary>
  public sealed class DocumentProviderCollection : IEnumerable<DocumentProvider>, ICollection<DocumentProvider>
  {
    #region IEnumerable<DocumentProvider> Members

    /// <summary>
    /// Enumerates a copy of the list taken under the lock, so a concurrent Add or Remove cannot
    /// break an enumeration already in progress.
    /// </summary>
    public IEnumerator<DocumentProvider> GetEnumerator()
    {
      lock (this)
      {
        return _list.ToList().GetEnumerator();
      }
    }

    #endregion

    #region IEnumerable Members

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion

    #region ICollection<DocumentProvider> Members

    public void Add(DocumentProvider item)
    {
      lock (this)
      {
        // Ids are compared case-insensitively; the check runs under the lock, so of two parallel
        // Adds with the same Id only one gets through.
        if (Contains(item.Id))
        {
          throw new ArgumentException("Id already exists in collection");
        }
        _list.Add(item);
        // Initialize runs before the lock is released, so no caller uses or removes the provider
        // before its cache path exists.
        InitProvider(item);
      }
    }

    public bool Remove(DocumentProvider item)
    {
      lock (this)
      {
        // PurgeCache(false) deletes the provider's cache file on disk, so a removed provider
        // leaves no cache behind.
        item.PurgeCache(false);
        item.Shutdown();
        return _list.Remove(item);
      }
    }

    public bool Remove(string id)
    {
      lock (this)
      {
        // The lock is re-entrant on the same thread, so calling Remove(provider) while holding it
        // is allowed.
        DocumentProvider provider = this[id];
        if (provider != null)
        {
          return Remove(provider);
        }
        return false;
      }
    }

    public DocumentProvider this[string id]
    {
      get
      {
        lock (this)
        {
          foreach (DocumentProvider item in _list)
          {
            if (string.Equals(item.Id, id, StringComparison.InvariantCultureIgnoreCase))
            {
              return item;
            }
          }
          return null;
        }
      }
    }

    public void Clear()
    {
      Clear(true);
    }

    public void Clear(bool saveCache)
    {
      DocumentProvider[] providers;
      lock (this)
      {
        // The list is copied and cleared under the lock; purge and shutdown then run outside it,
        // so slow disk work does not block other callers.
        providers = _list.ToArray();
        _list.Clear();
      }

      // use initial copy to iterate so we avoid sync lock artifacts
      foreach (DocumentProvider item in providers)
      {
        item.PurgeCache(saveCache);
        item.Shutdown();
      }
    }

    public bool Contains(DocumentProvider item)
    {
      return _list.Contains(item);
    }

    public bool Contains(string id)
    {
      lock (this)
      {
        foreach (DocumentProvider item in _list)
        {
          if (string.Equals(item.Id, id, StringComparison.InvariantCultureIgnoreCase))
          {
            return true;
          }
        }
        return false;
      }
    }

    public void CopyTo(DocumentProvider[] array, int arrayIndex)
    {
      _list.CopyTo(array, arrayIndex);
    }

    public int Count
    {
      get { return _list.Count; }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    #endregion

    private static void InitProvider(DocumentProvider provider)
    {
      provider.Initialize();
    }

    private List<DocumentProvider> _list = new List<DocumentProvider>();
  }
}
