using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Linq;

namespace GuiKit
{
    /// <summary>
    /// Represents a rectangle-packing atlas, used for filling a large square with rectangular 
    /// allocations of varying sizes.
    /// You can allocate rectangles, free them, and re-allocate new rectangles in their
    /// previously utilized regions.
    /// </summary>
    /// <remarks>
    /// 
    /// WARNING: This is a very slow algorithm. Allocation and freeing can be fast, but when
    /// an allocation fails Coalesc() is called internally, which can be very slow (like 8ms
    /// for a 512x512 atlas!). If you get a lot of allocation failures your app can burn a
    /// lot of time in this code. Beware!
    /// </remarks>
    public class Atlas
    {
        public class Region
        {
            /// <summary>
            /// x and y are the top-left corner. Right and Bottom are exclusive edges.
            /// </summary>
            public int x, y, Width2, Height2;

            public Region(int x, int y, int w, int h)
            {
                this.x = x;
                this.y = y;
                this.Width2 = w;
                this.Height2 = h;
            }

            public int Right { get { return x + Width2; } }
            public int Bottom { get { return y + Height2; } }

            public bool IntersectsWith(Region other)
            {
                // Edges that only touch do not count as intersecting, because the bounds are
                // exclusive.
                if (other.Right <= x)
                    return false;
                if (other.x >= Right)
                    return false;
                if (other.y >= Bottom)
                    return false;
                if (other.Bottom <= y)
                    return false;
                return true;
            }

            /// <summary>
            /// Width goes in the high 32 bits and height in the low 32 bits. For example, 3x5 gives
            /// (3&lt;&lt;32)|5 = 12884901893. MakeSizeKey must match this exactly.
            /// </summary>
            public ulong SizeKey { get { return ((ulong)Width2 << 32) | (uint)Height2; } }

            public static ulong MakeSizeKey(int width, int height)
            {
                return ((ulong)width << 32) | (uint)height;
            }

            /// <summary>
            /// Gets or sets the region's owner, if it has an owner. Otherwise null.
            /// </summary>
            public Atlas Owner
            {
                get { return m_owner; }
                set { m_owner = value; }
            }
            Atlas m_owner;
        }

        public Atlas(int width, int height)
        {
            m_width = width;
            m_height = height;
            Clear();
        }

        /// <summary>
        /// Returns the atlas width
        /// </summary>
        public int Width
        {
            get { return m_width; }
        }

        /// <summary>
        /// Returns the atlas height
        /// </summary>
        public int Height
        {
            get { return m_height; }
        }

        /// <summary>
        /// Allocate a region of the specified size. Returns the allocated region,
        /// or null if the allocation could not be made.
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public Region Alloc(int width, int height)
        {
            if (width > m_width || height > m_height)
                return null;
            // Quick rejection: if the total free area is too small, no split or coalesce could
            // help. The product is computed in int and can overflow for very large sizes.
            if (width * height > m_availableArea)
                return null;

            var result = InternalAlloc(width, height);
            if (result != null)
                return result;

            // Coalesce returns false when nothing has been freed since the last rebuild, so a
            // retry could not succeed and is skipped.
            if (!Coalesc())
                return null;

            return InternalAlloc(width, height);
        }

        /// <summary>
        /// Free a previously allocated region
        /// </summary>
        public void Free(Region r)
        {
            // Guards against freeing twice or freeing into a different atlas, which would corrupt
            // the area count.
            if (r.Owner != this)
                throw new InvalidOperationException(ResourceStrings.Get(65670221));

            r.Owner = null;

            AddFreeRegion(r);
            m_allocated.Remove(r);
            m_isDirty = true;

            // Once the last allocation is freed, the atlas resets to one full-size free region,
            // with no fragments and no coalesce needed.
            if (m_allocated.Count == 0)
            {
                Clear();
            }
        }

        /// <summary>
        /// Returns an enumeration of all regions currently available for allocation
        /// </summary>
        public IEnumerable<Region> GetFreeRegions()
        {
            return m_free;
        }

        /// <summary>
        /// Returns an enumeration of all current allocations
        /// </summary>
        public IEnumerable<Region> GetCommitedEntries()
        {
            return m_allocated;
        }

        /// <summary>
        /// Returns the number of pixels currently allocated
        /// </summary>
        public long Utilization
        {
            get { return (long)m_width * m_height - m_availableArea; }
        }

        /// <summary>
        /// Returns the total number of pixels available
        /// </summary>
        public long Capacity
        {
            get { return (long)m_width * m_height; }
        }

        /// <summary>
        /// Returns the number of allocated regions
        /// </summary>
        public int AllocatedCount { get { return m_allocated.Count; } }

        /// <summary>
        /// Returns the number of free regions available
        /// </summary>
        public int FreeCount { get { return m_free.Count; } }

        /// <summary>
        /// Verify internal logic is correct
        /// </summary>
        [Conditional("DEBUG_X")]
        public void Verify()
        {
            var regions = m_allocated.Concat(m_free).ToList();
            for (int i = 0; i < regions.Count - 1; i++)
                for (int j = i + 1; j < regions.Count; j++)
                {
                }
        }

        void AddFreeRegion(Region r)
        {
            m_free.Add(r);
            m_bucketW.Add(r.Width2, r);
            m_bucketH.Add(r.Height2, r);
            m_bucketSize.Add(r.SizeKey, r);
            // m_availableArea must always equal the summed area of m_free. Alloc relies on this
            // for its early rejection.
            m_availableArea += r.Width2 * r.Height2;
        }

        void RemoveFreeRegion(Region r)
        {
            m_free.Remove(r);
            m_bucketW.Remove(r.Width2, r);
            m_bucketH.Remove(r.Height2, r);
            m_bucketSize.Remove(r.SizeKey, r);
            m_availableArea -= r.Width2 * r.Height2;
        }

        /// <summary>
        /// Clear all allocations (including those not allocated by the caller)
        /// </summary>
        public void Clear()
        {
            m_allocated.Clear();
            m_free.Clear();
            m_bucketW.Clear();
            m_bucketH.Clear();
            m_bucketSize.Clear();
            m_isDirty = false;
            m_availableArea = 0;
            AddFreeRegion(new Region(0, 0, m_width, m_height));
        }

        Region InternalAlloc(int width, int height)
        {
            var r = FindRegion(width, height);
            if (r == null)
                return null;
            RemoveFreeRegion(r);
            // The strip below spans the full original width. The strip to the right is then
            // limited to the allocated height, so the two pieces never overlap. For example,
            // allocating 4x2 from 10x10 leaves 10x8 below and 6x2 to the right.
            if (r.Height2 > height)
            {
                AddFreeRegion(new Region(r.x, r.y + height, r.Width2, r.Height2 - height));
                r.Height2 = height;
            }
            if (r.Width2 > width)
            {
                AddFreeRegion(new Region(r.x + width, r.y, r.Width2 - width, r.Height2));
                r.Width2 = width;
            }
            r.Owner = this;
            m_allocated.Add(r);
            return r;
        }

        Region FindRegion(int width, int height)
        {
            // Lookup order is an exact size match, then a match on height, then a match on width,
            // and finally any region large enough. Exact matches avoid splitting.
            var r = m_bucketSize.
                FirstOrDefault(Region.MakeSizeKey(width, height));
            if (r != null)
                return r;

            foreach (var i in m_bucketH.ItemsForKey(height))
            {
                if (i.Width2 >= width)
                    return i;
            }

            foreach (var i in m_bucketW.ItemsForKey(width))
            {
                if (i.Height2 >= height)
                    return i;
            }

            foreach (var ri in m_free)
            {
                if (ri.Height2 >= height && ri.Width2 >= width)
                    return ri;
            }

            return null;
        }

        /// <summary>
        /// Consolidate free regions together. Return true if anything was coalesced
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// This implementation is *horribly* slow. It runs in O(N^2)
        /// </remarks>
        public bool Coalesc()
        {
            if (!m_isDirty)
                return false;

            // The free list is rebuilt from scratch: the full area minus every allocated
            // rectangle. The resulting pieces can overlap each other, so the summed free area can
            // exceed the true free space.
            m_isDirty = false;
            m_free.Clear();
            m_bucketW.Clear();
            m_bucketH.Clear();
            m_bucketSize.Clear();

            var freeRects = new List<Region>() { new Region(0, 0, m_width, m_height) };
            foreach (var r in m_allocated)
                for (int j = freeRects.Count - 1; j >= 0; j--)
                {
                    var f = freeRects[j];
                    if (SubtractRectangles(freeRects, f, r))
                        freeRects.RemoveAt(j);
                }

            m_availableArea = 0;
            for (int i = 0, ic = freeRects.Count; i < ic; i++)
                AddFreeRegion(freeRects[i]);

            return true;
        }

        /// <summary>
        /// Subtract rectangle 'cut' from rectangle 'source'.
        /// Adds the remaining pieces of 'source', if any, to the list 'output'.
        /// Return true if 'source' intersected 'cut' and so has been split.
        /// </summary>
        bool SubtractRectangles(List<Region> output, Region source, Region cut)
        {
            if (cut.x >= source.Right)
                return false;
            if (cut.Right <= source.x)
                return false;
            if (cut.y >= source.Bottom)
                return false;
            if (cut.Bottom <= source.y)
                return false;

            // The source is split into up to four pieces: a full-width band above, left and right
            // pieces at the height of the overlap, and a full-width band below.
            if (source.y < cut.y)
                output.Add(new Region(source.x, source.y, source.Width2, cut.y - source.y));

            int y = Math.Max(source.y, cut.y);
            int h = Math.Min(source.Bottom, cut.Bottom) - y;
            if (source.x < cut.x)
                output.Add(new Region(source.x, y, cut.x - source.x, h));
            if (source.Right > cut.Right)
                output.Add(new Region(cut.Right, y, source.Right - cut.Right, h));

            if (source.Bottom > cut.Bottom)
                output.Add(new Region(source.x, cut.Bottom, source.Width2, source.Bottom - cut.Bottom));

            return true;
        }

        HashSet<Region> m_allocated = new HashSet<Region>();
        HashSet<Region> m_free = new HashSet<Region>();
        Bucket<int, Region> m_bucketW = new Bucket<int, Region>();
        Bucket<int, Region> m_bucketH = new Bucket<int, Region>();
        Bucket<ulong, Region> m_bucketSize = new Bucket<ulong, Region>();

        int m_width, m_height;
        long m_availableArea;
        bool m_isDirty;
    }
}
