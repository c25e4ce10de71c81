using System;
using System.Collections.Generic;

namespace Base
{
    // A small bag kept in a struct field with no initialiser: nothing is allocated until the first Add.
    // Add/Remove pair up (an item added twice must be removed twice); enumeration walks a snapshot, so
    // handlers may add or remove while it runs.
    public struct CheapSet<T>
    {
        private List<T> _items;

        public int Count
        {
            get { return _items == null ? 0 : _items.Count; }
        }

        public bool IsEmpty
        {
            get { return Count == 0; }
        }

        public void Add(T item)
        {
            if (_items == null)
                _items = new List<T>(2);
            _items.Add(item);
        }

        public bool Remove(T item)
        {
            return _items != null && _items.Remove(item);
        }

        public void Clear()
        {
            _items = null;
        }

        public void Apply(Action<T> action)
        {
            foreach (var item in this)
                action(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)(_items == null || _items.Count == 0 ? EmptyArray<T>.Instance : _items.ToArray())).GetEnumerator();
        }
    }
}
