/*
 * Describes the audio engine as a bindable target whose points are addressed by two index levels:
 * a mapping chosen from 32 values and a value chosen from 33. The text methods give each index its
 * display label, and ResolveBindingPoints turns a chosen pair of indexes into a ChildItemSource
 * tied to the host controller.
 */
using System.Collections.Generic;
using System.Linq;

sealed class BindingSourceProvider : IBindingSource
{
    private HostController host;

    public BindingSourceProvider(HostController host)
    {
        this.host = host;
    }

    public string GetStoredName()
    {
        return "AudioEngine";
    }

    public string GetBindingDisplayName()
    {
        return Localizer.Localize("Audio Engine");
    }

    public IEnumerable<string> GetBindingAliases()
    {
        yield break;
    }

    public bool __n7b1c92a38126d36a3ff79155()
    {
        return AppInfo.HasEdition(FeatureFlag.EngineBindings);
    }

    public bool CanBindAsTarget()
    {
        return true;
    }

    public int GetIndexLevelCount()
    {
        return 2;
    }

    public string GetIndexLevelName(int index)
    {
        switch (index)
        {
            case 0: return "Mapping";
            case 1: return "Value";
            default: return null;
        }
    }

    public IEnumerable<int> GetIndexLevelValues(int level)
    {
        switch (level)
        {
            // Mapping indexes run 0 to 31, while every other level, including out-of-range ones,
            // yields 0 to 32.
            case 0:
                return Enumerable.Range(0, 32);

            default:
                return Enumerable.Range(0, 33);
        }
    }

    public string GetIndexValueText(int level, int index)
    {
        switch (level)
        {
            case 0:
                {
                    // Mapping 0 is labelled None; any other mapping fills its number into the
                    // localized CVX pattern.
                    if (index == 0)
                        return Localizer.Localize("None");
                    else
                        return string.Format(Localizer.Localize("{0}.0 CVX"), index);
                }

            case 1:
                {
                    // Values are shown one-based: index 0 fills in 1 and index 32 fills in 33.
                    return string.Format(Localizer.Localize("{0}.0"), index + 1);
                }

            default:
                return null;
        }
    }

    public BindingSource ResolveBindingPoints(int[] indexes)
    {
        // A null or short array leaves the missing levels at 0, so [5] resolves to mapping 5,
        // value 0.
        var second = 0;
        var first = 0;
        if (indexes != null)
        {
            if (indexes.Length > 0)
                first = indexes[0];
            if (indexes.Length > 1)
                second = indexes[1];
        }

        return new ChildItemSource(this, host, first, second);
    }
}
