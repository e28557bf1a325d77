using System;
using System.Collections;
using System.Collections.Generic;

namespace PaceMateApp.Utils;

/// <summary>
/// A fixed-size first-in first-out buffer. Enqueueing into a full buffer drops the oldest item.
/// Enumeration runs from the oldest item to the newest.
/// </summary>
public class CircularBuffer<T> : IEnumerable<T>
{
    private readonly T[] _items;
    private int _start;

    public CircularBuffer(int capacity)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        _items = new T[capacity];
    }

    public int Count { get; private set; }

    public void Enqueue(T item)
    {
        if (Count == _items.Length)
        {
            _items[_start] = item;
            _start = (_start + 1) % _items.Length;
            return;
        }
        _items[(_start + Count) % _items.Length] = item;
        Count++;
    }

    /// <summary>Removes and returns the oldest item.</summary>
    public T Dequeue()
    {
        T item = Peek();
        _items[_start] = default!;
        _start = (_start + 1) % _items.Length;
        Count--;
        return item;
    }

    /// <summary>The oldest item.</summary>
    public T Peek()
    {
        if (Count == 0) throw new InvalidOperationException("The buffer is empty.");
        return _items[_start];
    }

    public void Clear()
    {
        Array.Clear(_items);
        _start = 0;
        Count = 0;
    }

    /// <summary>Copies the items, oldest first, into <paramref name="array"/> from <paramref name="index"/>.</summary>
    public void CopyTo(T[] array, int index)
    {
        for (int i = 0; i < Count; i++)
            array[index + i] = _items[(_start + i) % _items.Length];
    }

    public IEnumerator<T> GetEnumerator()
    {
        for (int i = 0; i < Count; i++)
            yield return _items[(_start + i) % _items.Length];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
