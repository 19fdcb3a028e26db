/*
 * Keeps items in an insertion list plus a key lookup, and sorts the list in place only when
 * GetSorted follows an Add.
 */
using System;
using System.Collections.Generic;

namespace Templating
{
  internal class SortableRegistry<T> where T : class
  {
    private readonly Dictionary<string, T> byKey;
    private readonly List<T> items;
    private readonly Comparison<T> comparison;
    private bool isDirty;

    public SortableRegistry(Comparison<T> comparison)
    {
      byKey = new Dictionary<string, T>();
      items = new List<T>();
      this.comparison = comparison;
    }

    public bool IsEmpty()
    {
      return items.Count == 0;
    }

    public int GetCount()
    {
      return items.Count;
    }

    public T Find(string key)
    {
      T item;
      return byKey.TryGetValue(key, out item) ? item : default (T);
    }

    public IEnumerable<string> GetKeys()
    {
      return byKey.Keys;
    }

    /// <summary>
    /// A duplicate key leaves the earlier item in the list but no longer findable by key.
    /// </summary>
    public void Add(string key, T item)
    {
      isDirty = true;
      items.Add(item);
      byKey[key] = item;
    }

    /// <summary>
    /// Removal does not mark the list unsorted, since dropping an item keeps the rest in order.
    /// </summary>
    public void Remove(string key)
    {
      T item = Find(key);
      if (item != null)
      {
        items.Remove(item);
        byKey.Remove(key);
      }
    }

    /// <summary>
    /// Returns the internal list itself, so changes the caller makes show up in the registry.
    /// </summary>
    public List<T> GetSorted()
    {
      if (isDirty)
      {
        items.Sort(comparison);
        isDirty = false;
      }

      return items;
    }
  }
}
