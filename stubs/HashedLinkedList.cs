// Stand-in for C5's HashedLinkedList<T> (the C5 collections library, not served by the NuGet registry here): a linked list
// with a hash index, only the members DynamicImageLoader calls (its MRU of unreferenced images).
using System.Collections.Generic;

namespace C5
{
    public class HashedLinkedList<T>
    {
        readonly LinkedList<T> _list = new LinkedList<T>();
        readonly Dictionary<T, LinkedListNode<T>> _index = new Dictionary<T, LinkedListNode<T>>();

        public int Count
        {
            get { return _list.Count; }
        }

        // Appends item unless it is already in the list.
        public bool Add(T item)
        {
            if (_index.ContainsKey(item))
                return false;
            _index[item] = _list.AddLast(item);
            return true;
        }

        public bool Remove(T item)
        {
            LinkedListNode<T> node;
            if (!_index.TryGetValue(item, out node))
                return false;
            _index.Remove(item);
            _list.Remove(node);
            return true;
        }

        public T RemoveFirst()
        {
            var item = _list.First.Value;
            Remove(item);
            return item;
        }
    }
}
