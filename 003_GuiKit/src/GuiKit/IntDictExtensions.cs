/*
 * Shifts the keys of a Dictionary<int, bool> holding sparse per-position flags when positions are
 * inserted, removed or moved, so each flag follows its item. Move is Remove followed by Insert.
 */
using System.Collections.Generic;
using System.Linq;

namespace GuiKit
{
    public static class IntDictExtensions
    {
        public static void Insert(this Dictionary<int, bool> This, int position, int count)
        {
            // Entries are copied with ToList and all removed before any is re-added, so a shifted
            // key never collides with one not yet moved.
            var elements = This.Where(s => s.Key >= position).ToList();

            foreach (var key in elements)
            {
                This.Remove(key.Key);
            }

            foreach (var key in elements)
            {
                This.Add(key.Key + count, key.Value);
            }
        }

        public static void Remove(this Dictionary<int, bool> This, int position, int count)
        {
            var elements = This.Where(s => s.Key >= position).ToList();

            foreach (var key in elements)
            {
                This.Remove(key.Key);
            }

            foreach (var key in elements)
            {
                // Keys inside the removed range are dropped; with position 2 and count 2, keys 2
                // and 3 go and 5 becomes 3.
                if (key.Key >= position + count)
                {
                    This.Add(key.Key - count, key.Value);
                }
            }
        }

        public static void Move(this Dictionary<int, bool> This, int from, int to)
        {
            bool? stored = null;
            if (This.ContainsKey(from))
            {
                stored = This[from];
            }

            // Remove discards the flag at from, so it is saved first and restored at to once
            // Insert has freed that slot.
            Remove(This, from, 1);
            Insert(This, to, 1);

            if (stored.HasValue)
            {
                This[to] = stored.Value;
            }
        }
    }
}
