/*
 * Fixed-size buffer that keeps the most recent items and overwrites the oldest once it is full.
 * Every member except Capacity goes through one lock, and ToList returns a new array ordered from
 * oldest to newest.
 */
using System;
using System.Collections.Generic;

namespace CustomizationApp.Core.Collections;

/// Feste Kapazitaet; ueberschreibt die aeltesten Eintraege. ToList liefert eine Kopie.
public sealed class RingBuffer<T>
{
    private readonly T[] _items;
    private int _head; // naechster Schreibindex
    private int _count;
    private readonly object _gate = new();

    public RingBuffer(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _items = new T[capacity];
    }

    public int Capacity => _items.Length;
    public int Count { get { lock (_gate) return _count; } }

    public void Add(T item)
    {
        lock (_gate)
        {
            if (_count < _items.Length)
            {
                // Until the buffer is full, _head stays where it was, so (_head + _count) wraps to
                // the next free slot.
                _items[(_head + _count) % _items.Length] = item;
                _count++;
            }
            else
            {
                // When full, _head is the oldest slot, so it is overwritten and then advanced. For
                // example, with capacity 3 holding A,B,C and head 0, adding D gives D,B,C with
                // head 1, which ToList reads back as B,C,D.
                _items[_head] = item;
                _head = (_head + 1) % _items.Length;
            }
        }
    }

    public IReadOnlyList<T> ToList()
    {
        lock (_gate)
        {
            var result = new T[_count];
            for (var i = 0; i < _count; i++)
                result[i] = _items[(_head + i) % _items.Length];
            return result;
        }
    }

    public void Clear() { lock (_gate) { Array.Clear(_items); _head = 0; _count = 0; } }
}
