using EntityTypes;

namespace Entities.Abstractions.Generics
{
    /// <summary>
    /// A fixed-size ring of reusable items, oldest first. When full, adding drops the oldest item.
    /// Items are exchanged or copied into the ring so that no frame is allocated while streaming.
    /// </summary>
    public class CyclicQueue<T> where T : class, ICopyable, new()
    {
        private readonly T[] _items;
        private int _first;
        private int _count;

        /// <param name="capacity">Number of items the ring holds.</param>
        /// <param name="preallocate">Fill every slot with a new item up front, so exchanges and
        /// copies always have a slot instance to hand back or write into.</param>
        public CyclicQueue(int capacity, bool preallocate)
        {
            _items = new T[capacity];
            if (preallocate)
            {
                for (int i = 0; i < capacity; i++)
                    _items[i] = new T();
            }
        }

        public int GetCount() => _count;

        public bool IsDataReady() => _count > 0;

        /// <summary>
        /// Stores <paramref name="item"/> as the newest entry and hands back the instance that
        /// occupied its slot, for the caller to reuse.
        /// </summary>
        public void AddExchange(ref T item)
        {
            int slot = NextSlot();
            T previous = _items[slot] ?? new T();
            _items[slot] = item;
            item = previous;
        }

        /// <summary>
        /// Copies <paramref name="item"/> into the newest entry; the caller keeps its instance.
        /// </summary>
        public void AddCopy(T item)
        {
            int slot = NextSlot();
            if (_items[slot] == null)
                _items[slot] = new T();
            _items[slot].CopyFrom(item);
        }

        public T GetFirst() => _count == 0 ? null : _items[_first];

        public T GetLast() => _count == 0 ? null : GetByIndex(_count - 1);

        /// <summary>
        /// Gives the entry at <paramref name="index"/>, counted from the oldest.
        /// </summary>
        public T GetByIndex(int index) => index < 0 || index >= _count ? null : _items[(_first + index) % _items.Length];

        /// <summary>
        /// Drops the oldest entry; its instance stays in the ring for reuse.
        /// </summary>
        public void PopFirst()
        {
            if (_count == 0)
                return;
            _first = (_first + 1) % _items.Length;
            _count--;
        }

        public void Clear()
        {
            _first = 0;
            _count = 0;
        }

        private int NextSlot()
        {
            if (_count == _items.Length)
                PopFirst();
            int slot = (_first + _count) % _items.Length;
            _count++;
            return slot;
        }
    }
}
