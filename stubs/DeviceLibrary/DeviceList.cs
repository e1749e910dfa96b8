// Stands in for the device library's list of connected devices: a list that raises onItemAdded and
// onItemRemoved as devices come and go.
using System;
using System.Collections;
using System.Collections.Generic;
using DeviceLibrary.Interfaces;

namespace DeviceLibrary
{
    public class DeviceList : IReadOnlyList<IDevice>
    {
        public event EventHandler<IDevice> onItemAdded;
        public event EventHandler<IDevice> onItemRemoved;

        private readonly List<IDevice> _items = new List<IDevice>();
        private readonly object _lock = new object();

        public int Count { get { lock (_lock) return _items.Count; } }

        public IDevice this[int index] { get { lock (_lock) return _items[index]; } }

        public void Add(IDevice device)
        {
            lock (_lock) _items.Add(device);
            onItemAdded?.Invoke(this, device);
        }

        public bool Remove(IDevice device)
        {
            bool removed;
            lock (_lock) removed = _items.Remove(device);
            if (removed) onItemRemoved?.Invoke(this, device);
            return removed;
        }

        public IEnumerator<IDevice> GetEnumerator()
        {
            List<IDevice> copy;
            lock (_lock) copy = new List<IDevice>(_items);
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
