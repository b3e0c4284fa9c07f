/*
 * Keeps one set of integers that holds two kinds of entries side by side: plain bit values, and
 * tagged values that carry LocalFlag (bit 30). Plain entries are built from a mask by AddBits or
 * SetExclusive and folded back into a mask by CombineUnflagged. Tagged entries travel out through
 * ToValueArray with the tag stripped and come back through LoadValues with it re-added. Because
 * storage is a HashSet, duplicates collapse and order is not kept.
 */
using System.Collections.Generic;
using System.Linq;

sealed class FlagSet
{
    /// <summary>
    /// Marks tagged entries. ToValueArray strips them with 0x3FFFFFFF, which also clears bit 31.
    /// </summary>
    const int LocalFlag = 0x40000000;

    /// <summary>
    /// Despite the name, this holds both plain and tagged entries.
    /// </summary>
    HashSet<int> GlobalCommands = new HashSet<int>();

    public FlagSet()
    {
    }

    public FlagSet(IEnumerable<int> cmds)
    {
        AddAll(cmds);
    }

    // Get all command numbers
    public IEnumerable<int> AsEnumerable()
    {
        return GlobalCommands;
    }

    // True if no commands selected
    public bool IsEmpty()
    {
        return GlobalCommands.Count == 0;
    }

    // True if contains specified command number
    public bool Contains(int n)
    {
        return GlobalCommands.Contains(n);
    }

    // Add or remove a single command number
    public void SetFlag(int n, bool enable)
    {
        if (enable)
            GlobalCommands.Add(n);
        else
            GlobalCommands.Remove(n);
    }

    public void Merge(FlagSet a)
    {
        AddAll(a.GlobalCommands);
    }

    /// <summary>
    /// Tagged entries always pass; plain ones pass only if they share a bit with mask. Example: for
    /// {1, 4, 0x40000005}, mask 5 keeps all three, while mask 2 keeps only 0x40000005.
    /// </summary>
    public FlagSet FilterByMask(int mask)
    {
        FlagSet result = new FlagSet();
        foreach (int cmd in GlobalCommands)
        {
            if ((cmd & LocalFlag) == 0)
            {
                if ((cmd & mask) != 0)
                    result.GlobalCommands.Add(cmd);
            }
            else
            {
                result.GlobalCommands.Add(cmd);
            }
        }
        return result;
    }

    public void Clear()
    {
        GlobalCommands.Clear();
    }

    /// <summary>
    /// ORs together only the untagged entries. Example: {1, 4, 0x40000002} gives 5.
    /// </summary>
    public int CombineUnflagged()
    {
        int value = 0;
        foreach (int n in GlobalCommands.Where(x => (x & LocalFlag) == 0))
        {
            value |= n;
        }
        return value;
    }

    /// <summary>
    /// Replaces every plain entry with the bits of commandMask and leaves tagged entries untouched.
    /// </summary>
    public void SetExclusive(int commandMask)
    {
        GlobalCommands.RemoveWhere(x => (x & LocalFlag) == 0);
        AddBits(commandMask);
    }

    /// <summary>
    /// Returns null instead of an empty array when there are no tagged entries; LoadValues accepts
    /// that null.
    /// </summary>
    public int[] ToValueArray()
    {
        int[] cmds = GlobalCommands.Where(x => (x & LocalFlag) != 0).Select(x => x & 0x3FFFFFFF).ToArray();
        if (cmds.Length == 0)
            return null;
        return cmds;
    }

    /// <summary>
    /// Removes all existing tagged entries first, so a null argument simply clears them.
    /// </summary>
    public void LoadValues(int[] cmds)
    {
        GlobalCommands.RemoveWhere(x => (x & LocalFlag) != 0);

        if (cmds != null)
        {
            AddAll(cmds.Select(x => x | LocalFlag));
        }
    }

    public void AddBits(int n)
    {
        AddAll(FlagsToBits(n));
    }

    public void RemoveBits(int n)
    {
        RemoveAll(FlagsToBits(n));
    }

    public void AddAll(IEnumerable<int> cmds)
    {
        if (cmds == null)
            return;

        foreach (int cmd in cmds)
        {
            GlobalCommands.Add(cmd);
        }
    }

    public void RemoveAll(IEnumerable<int> cmds)
    {
        if (cmds == null)
            return;

        foreach (int cmd in cmds)
        {
            GlobalCommands.Remove(cmd);
        }
    }

    // An iterator that takes a mask with multiple bits set
    // and yields one value for each bit set
    static IEnumerable<int> FlagsToBits(int n)
    {
        // Check each bit
        for (int bit = 1; n != 0; bit <<= 1)
        {
            // Emit if set
            if ((n & bit) != 0)
            {
                // The loop ends once every set bit has been cleared, so 0 yields nothing. Example:
                // 6 yields 2, then 4. A negative n ends on bit 31, reached as int.MinValue.
                yield return bit;
            }

            // Clear the bit
            n &= ~bit;
        }
    }
}
