/*
 * Fixed-size circular buffer in which each push overwrites the oldest slot once the buffer is
 * full. Items are read back by age, where 0 is the newest.
 */
using System;

namespace BoplAnimePack
{
    public sealed class RingBuffer<T>
    {
        private readonly T[] _items;
        private int _head;
        private int _count;

        public int Capacity => _items.Length;

        public int Count => _count;

        public RingBuffer(int capacity)
        {
            if (capacity <= 0)
                throw new ArgumentOutOfRangeException(nameof(capacity));
            _items = new T[capacity];
            _head = 0;
            _count = 0;
        }

        public void Clear()
        {
            Array.Clear(_items, 0, _items.Length);
            _head = 0;
            _count = 0;
        }

        public void Push(T item)
        {
            _items[_head] = item;
            // _head always points at the next slot to write, so the newest item is at _head − 1.
            _head = (_head + 1) % _items.Length;
            if (_count < _items.Length)
                _count++;
        }

        public bool TryGetFramesAgo(int framesAgo, out T item)
        {
            if (_count == 0 || framesAgo < 0)
            {
                item = default(T);
                return false;
            }

            // Ages beyond the stored count clamp to the oldest item. With capacity 4 after six
            // pushes (head 2, count 4), an age of 9 clamps to 3, and (2 − 1 − 3) % 4 = −2, which
            // wraps to slot 2.
            int clamped = framesAgo >= _count ? _count - 1 : framesAgo;
            int index = (_head - 1 - clamped) % _items.Length;
            // C#'s % keeps the sign of the dividend, so a negative index is wrapped here by hand.
            if (index < 0)
                index += _items.Length;
            item = _items[index];
            return true;
        }
    }
}
