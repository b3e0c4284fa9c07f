/*
 * Hands out 16-bit IDs from 101 upward, skipping IDs still in use. Each ID maps to a weak
 * reference, so FromNativeID can turn it back into its object without keeping the object alive.
 */
using System;
using System.Collections.Generic;

namespace GuiKit
{
    public static class IdAllocator
    {
        private static Dictionary<Int16, WeakReference> idToObjectMap = new Dictionary<Int16, WeakReference>();
        private static Int16 id = 101;

        public static Int16 Allocate(object o)
        {
            while (true)
            {
                // Int16.MaxValue itself is never issued, because the counter restarts at 101.
                if (id == Int16.MaxValue)
                    id = 101;
                if (!idToObjectMap.ContainsKey(id))
                    break;
                id++;
            }
            Int16 rid = id;
            id += 1;
            idToObjectMap.Add(rid, new WeakReference(o));
            return rid;
        }

        public static void Revoke(Int16 id)
        {
            idToObjectMap.Remove(id);
        }

        public static object FromNativeID(Int16 nativeID)
        {
            if (idToObjectMap.TryGetValue(nativeID, out WeakReference value))
                return value.Target;
            return null;
        }
    }
}
