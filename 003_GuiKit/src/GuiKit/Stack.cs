/*
 * A last-in-first-out stack backed by a List, whose end is the top: Push appends, while Pop and
 * Peek read the last element.
 */
using System.Collections.Generic;

namespace GuiKit
{
    // Simple stack implementation
    public class Stack<T> : IEnumerable<T>
    {
        private List<T> backing;

        public Stack()
        {
            backing = new List<T>();
        }

        public void Push(T t)
        {
            backing.Add(t);
        }

        public T Pop()
        {
            // On an empty stack the index is -1, so the List indexer throws
            // ArgumentOutOfRangeException before anything is removed; Peek fails the same way.
            var x = backing[backing.Count - 1];
            backing.RemoveAt(backing.Count - 1);
            return x;
        }

        public T Peek()
        {
            var x = backing[backing.Count - 1];
            return x;
        }

        public int Count
        {
            get
            {
                return backing.Count;
            }
        }

        public void Clear()
        {
            backing.Clear();
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            // Enumerates in push order, from the bottom to the top.
            return backing.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return backing.GetEnumerator();
        }
    }
}
