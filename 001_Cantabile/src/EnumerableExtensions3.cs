/*
 * Lifecycle helpers over sequences that skip null items: start each, release each, or run one
 * action once every item reports completion.
 */
using System;
using System.Collections.Generic;
using System.Linq;

static class EnumerableExtensions3
{
    public static void WhenAllComplete(this IEnumerable<ILifecycle> This, Action action)
    {
        // Starts at 1 so the action cannot fire while items are still being registered; the final
        // fnAdvance call removes that hold, so an empty sequence runs the action at once.
        int count = 1;
        Action fnAdvance = () =>
            {
                if (--count == 0)
                    action();
            };

        This.Where(x => x != null).ForEach(op =>
        {
            count++;
            op.WhenComplete(fnAdvance);
        });

        fnAdvance();
    }

    public static void ReleaseAll(this IEnumerable<ILifecycle> This)
    {
        This.Where(x => x != null).ForEach(op => op.Release());
    }

    public static void StartAll(this IEnumerable<ILifecycle> This)
    {
        This.Where(x => x != null).ForEach(op => op.Start());
    }
}
