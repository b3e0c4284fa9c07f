/*
 * Publishes the key ranges of the enabled MIDI routes as a list of entries, each with its keys,
 * transpose, colour and label. It registers NotifyCurrent with HostController while active. That
 * handler rebuilds the list and posts a message only when the result differs from the cached copy.
 * GetCurrent rebuilds and caches on demand, so NotifyCurrent and GetCurrent share _cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile;

internal sealed class KeyRangeMapPublisher : RouteHandler
{
    private List<KeyRangeEntry> _cached;

    private sealed class KeyRangeEntry
    {
        public int LowKey;
        public int HighKey;
        public int TransposeAmount;
        public int ColorIndex;
        public string LabelText;

        /// <summary>
        /// Compares field by field, with label text compared by value; used by ListsEqual to detect
        /// changes.
        /// </summary>
        public bool MatchesEntry(KeyRangeEntry other)
        {
            return LowKey == other.LowKey &&
                   HighKey == other.HighKey &&
                   TransposeAmount == other.TransposeAmount &&
                   ColorIndex == other.ColorIndex &&
                   LabelText == other.LabelText;
        }
    }

    public override void OnBeforeInvoke()
    {
        // Registered before the base call, so route changes are observed from the start of the
        // invocation.
        HostController.GetInstance().AddEnabledItemsHandler(new Action<List<MidiRoute>>(NotifyCurrent));
        base.OnBeforeInvoke();
    }

    public override void OnFinished()
    {
        // A new delegate over the same method and instance is passed for removal.
        HostController.GetInstance().RemoveEnabledItemsHandler(new Action<List<MidiRoute>>(NotifyCurrent));
        base.OnFinished();
    }

    void NotifyCurrent(List<MidiRoute> list)
    {
        var l = EncodeRoutes(list);
        // Nothing is posted when the rebuilt list matches the cache entry for entry, in the same
        // order.
        if (!ListsEqual(l, _cached))
        {
            _cached = l;
            PostMessage(StringTable2.cca(-1952126801), new ItemBox<List<KeyRangeEntry>>(_cached));
        }
    }

    private List<KeyRangeEntry> EncodeRoutes(List<MidiRoute> list)
    {
        // Routes covering the full range 0 to 127 are left out. For example, a route from 36 to 59
        // is kept, while one from 0 to 127 is dropped.
        return list.Where(x => x.KeyRangeMin != 0 || x.KeyRangeMax != 127).Select(o =>
        {
            var songband = o.GetOwner().GetHost().FindObject(o.GetTargetKind(), o.GetTargetName());
            return new KeyRangeEntry
            {
                LowKey = o.KeyRangeMin,
                HighKey = o.KeyRangeMax,
                TransposeAmount = o.Transpose,
                ColorIndex = (int)(o.GetKeyRangeColor() == BasicColor.Auto ? (songband == null ? BasicColor.Default : songband.Color) : o.GetKeyRangeColor()),
                LabelText = songband == null ? null : o.GetTargetDescription(),
            };
        }).ToList();
    }

    private bool ListsEqual(List<KeyRangeEntry> a, List<KeyRangeEntry> b)
    {
        // Both null?
        if (a == null && b == null) return true;

        // One is null?
        if (a == null || b == null) return false;

        // Count different?
        if (a.Count != b.Count) return false;

        // Scan 'em
        for (int i = 0; i < a.Count; i++)
        {
            if (!a[i].MatchesEntry(b[i]))
                return false;
        }

        // Equal
        return true;
    }

    [SettingsException]
    [SerializedName("/")]
    private object GetCurrent()
    {
        // Refreshing the cache here means a later NotifyCurrent posts only if routes change after
        // this read.
        _cached = EncodeRoutes(HostController.GetInstance().CollectEnabledItems());
        return new ItemBox<List<KeyRangeEntry>>(_cached);
    }
}
