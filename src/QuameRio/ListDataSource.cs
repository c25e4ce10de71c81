/*
 * Wraps a List<T> and raises Changed after each mutating call, so listeners can track edits
 * through the IDataSource interface. Reads go straight to the list without events. Freeze and Thaw
 * nest: while any freeze is open, changes only mark the source dirty, and the outermost Thaw
 * raises a single Changed if anything changed. For example, Freeze, then three Adds, then Thaw
 * gives one notification instead of three.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Zendazo.Runtime;

namespace  QuameRio
{
    public class ListDataSource<T> : ScriptObject, IList<T>, IDataSource
    {
        private List<T> _backing;
        private int _freezecount;
        private bool _freezedirty;

        private int _lastcount = -1;

        public ListDataSource()
        {
            _backing = new List<T>();
        }

        public ListDataSource(IEnumerable<T> items)
        {
            _backing = new List<T>(items);
        }

        public ListDataSource(int n)
        {
            _backing = new List<T>(n);
        }

        /// <summary>
        /// Clears and refills in place, raising Changed once at the end rather than once per item.
        /// </summary>
        public void Replace(IEnumerable<T> enumerable)
        {
            _backing.Clear();
            foreach(var item in enumerable){
                _backing.Add(item);
            }
            OnChanged();
        }

        public T[] ToArray()
        {
            return _backing.ToArray();
        }

        public int IndexOf(T item)
        {
            return _backing.IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            _backing.Insert(index, item);
            OnChanged();
        }

        public void RemoveAt(int index)
        {
            _backing.RemoveAt(index);
            OnChanged();
        }

        public T this[int index]
        {
            get { return _backing[index]; }
            set 
            { 
                _backing[index] = value; 
                OnChanged();
            }
        }

        public void Add(T item)
        {
            _backing.Add(item);
            OnChanged();
        }

        public void AddRange(IEnumerable<T> items)
        {
            _backing.AddRange(items);
            OnChanged();
        }

        public void Clear()
        {
            _backing.Clear();
            OnChanged();
        }

        public bool Contains(T item)
        {
            return _backing.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _backing.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return _backing.Count; }
        }

        public bool IsReadOnly
        {
            get { return ((ICollection<T>)_backing).IsReadOnly; }
        }

        public bool Remove(T item)
        {
            // Changed is raised only when an item was actually removed.
            if(_backing.Remove(item)){
                OnChanged();
                return true;
            }
            return false;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)_backing).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((System.Collections.IEnumerable)_backing).GetEnumerator();
        }

        public event DataSourceChangedDelegate Changed;

        object IDataSource.this[int index]
        {
            // Returns the item boxed as object for IDataSource consumers.
            get { return _backing[index]; }
        }

        public int constmethod_index_of(T item)
        {
            return this.IndexOf(item);
        }

        protected void OnChanged()
        {
            // While frozen, the change is recorded instead of announced; Thaw replays it as one
            // event.
            if (_freezecount > 0) {
                _freezedirty = true;
                return;
            }

            if (Changed != null) {
                Changed((IDataSource)this);
            }

            if (_lastcount != Count) {
                _lastcount = Count;
            }
        }

        public int property_count
        {
            get { 
                return Count;
            }
        }

        public object subscript_get(int idx) {
            // Out-of-range indices, including negatives, give null instead of the exception the
            // indexer would throw.
            if (idx < 0 || idx >= Count) {
                return null;
            }
            return this[idx];
        }

        public void Sort()
        {
            _backing.Sort();
            OnChanged();
        }

        public void Sort(Comparison<T> cb)
        {
            _backing.Sort(cb);
            OnChanged();
        }

        public void Freeze()
        {
            // Only the outermost Freeze resets the dirty flag, so changes made under nested
            // freezes are not lost.
            if (_freezecount == 0) {
                _freezedirty = false;
            }
            _freezecount++;
        }

        public void Thaw()
        {
            // An unbalanced Thaw throws rather than driving the counter negative.
            if (_freezecount == 0) {
                throw new InvalidOperationException();
            }

            _freezecount--;
            // Inner Thaws only decrement; the event fires when the count returns to zero and a
            // change happened in the meantime.
            if (_freezecount == 0 && _freezedirty) {
                OnChanged();
            }
        }

        public void AddAll(System.Collections.Generic.IEnumerable<T> enumerable)
        {
            // Calls Add for each item, so each item raises Changed unless frozen; AddRange raises
            // once for the whole batch.
            foreach (var item in enumerable) {
                Add(item);
            }
        }
    }
}
