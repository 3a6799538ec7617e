using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Keeps the last Capacity items added; once full, each Add drops the oldest. Index 0 is the oldest;
/// enumeration runs from the newest to the oldest.
/// </summary>
public class RingBuffer<T> : IEnumerable<T>
{
    private readonly T[] items;
    private int start;

    public RingBuffer(int capacity)
    {
        items = new T[capacity];
    }

    public int Count { get; private set; }

    public T this[int index]
    {
        get { return items[(start + index) % items.Length]; }
        set { items[(start + index) % items.Length] = value; }
    }

    public void Add(T item)
    {
        if (Count < items.Length)
        {
            items[(start + Count) % items.Length] = item;
            Count++;
        }
        else
        {
            items[start] = item;
            start = (start + 1) % items.Length;
        }
    }

    public IEnumerator<T> GetEnumerator()
    {
        for (int i = Count - 1; i >= 0; i--)
        {
            yield return this[i];
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
