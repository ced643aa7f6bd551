/*
 * Wraps a List<T> so that every member takes the same private lock first, so single calls from
 * several threads never interleave. Enumeration copies the list under the lock and walks the copy,
 * so a foreach sees the items as they were when it began and keeps going while others add or
 * remove.
 */
using System.Collections;
using System.Collections.Generic;

namespace LanraVia
{
    /// <summary>
    /// A list whose every access takes a lock; enumerating works on a snapshot, so the list may
    /// change meanwhile.
    /// </summary>
    public class ConcurrentList<T> : IList<T>
    {
        private readonly List<T> _list = new List<T>();
        private readonly object _lock = new object();

        public T this[int index]
        {
            get { lock (_lock) return _list[index]; }
            set { lock (_lock) _list[index] = value; }
        }

        public int Count { get { lock (_lock) return _list.Count; } }

        public bool IsReadOnly => false;

        public void Add(T item) { lock (_lock) _list.Add(item); }

        public void Clear() { lock (_lock) _list.Clear(); }

        public bool Contains(T item) { lock (_lock) return _list.Contains(item); }

        public void CopyTo(T[] array, int arrayIndex) { lock (_lock) _list.CopyTo(array, arrayIndex); }

        public int IndexOf(T item) { lock (_lock) return _list.IndexOf(item); }

        public void Insert(int index, T item) { lock (_lock) _list.Insert(index, item); }

        public bool Remove(T item) { lock (_lock) return _list.Remove(item); }

        public void RemoveAt(int index) { lock (_lock) _list.RemoveAt(index); }

        public IEnumerator<T> GetEnumerator()
        {
            List<T> snapshot;
            // Each enumeration allocates a full copy; a pair of calls such as Count then the
            // indexer is not atomic, since the lock is released between them.
            lock (_lock) snapshot = new List<T>(_list);
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
