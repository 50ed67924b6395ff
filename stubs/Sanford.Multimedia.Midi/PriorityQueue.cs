// Stand-in for the Sanford MIDI library (written from the game's callers; file parsing by
// NAudio.Midi). The collection and threading helpers the game names.
using System;
using System.Collections.Generic;

namespace Sanford.Collections
{
    /// <summary>
    /// A binary min-heap of IComparable items: Peek and Dequeue give the smallest item first.
    /// Equal items come out in no particular order.
    /// </summary>
    public class PriorityQueue
    {
        private readonly List<IComparable> m_heap = new List<IComparable>();

        public int Count { get { return m_heap.Count; } }

        public void Enqueue(object item)
        {
            IComparable c = item as IComparable;
            if (c == null) throw new ArgumentException("The item must be IComparable.", nameof(item));
            m_heap.Add(c);
            int i = m_heap.Count - 1;
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (m_heap[parent].CompareTo(c) <= 0) break;
                m_heap[i] = m_heap[parent];
                i = parent;
            }
            m_heap[i] = c;
        }

        public object Peek()
        {
            if (m_heap.Count == 0) throw new InvalidOperationException("The queue is empty.");
            return m_heap[0];
        }

        public object Dequeue()
        {
            object result = Peek();
            IComparable last = m_heap[m_heap.Count - 1];
            m_heap.RemoveAt(m_heap.Count - 1);
            int n = m_heap.Count, i = 0;
            if (n == 0) return result;
            while (true)
            {
                int child = 2 * i + 1;
                if (child >= n) break;
                if (child + 1 < n && m_heap[child + 1].CompareTo(m_heap[child]) < 0) child++;
                if (last.CompareTo(m_heap[child]) <= 0) break;
                m_heap[i] = m_heap[child];
                i = child;
            }
            m_heap[i] = last;
            return result;
        }

        public void Clear() { m_heap.Clear(); }
    }
}

namespace Sanford.Threading
{
    // The game imports this namespace without using a type from it; a namespace exists in an
    // assembly only through a type.
    internal static class NamespaceAnchor { }
}
