using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Describes the audio engine as a binding source with two index levels: a mapping from 0 to 31,
/// where 0 means none, and a value from 0 to 32.
/// </summary>
sealed class BindingSourceProvider : IBindingSource
{
    private HostController host;

    public BindingSourceProvider(HostController host)
    {
        this.host = host;
    }

    public string __nd289ea480e73ac87b084f36e()
    {
        return "AudioEngine";
    }

    public string __n85c92a235eb4ba2cc6043d49()
    {
        return Localizer.Localize("Audio Engine");
    }

    public IEnumerable<string> __n9b169f024526e1b0b79ed45e()
    {
        yield break;
    }

    public bool __n7b1c92a38126d36a3ff79155()
    {
        return AppInfo.HasEdition(FeatureFlag.EngineBindings);
    }

    public bool __nc33d0a79aac608246642db13()
    {
        return true;
    }

    public int __n0dcb05221b0b32f18cd81cb6()
    {
        return 2;
    }

    public string __n76a298253528f84c9280ebb9(int index)
    {
        switch (index)
        {
            case 0: return "Mapping";
            case 1: return "Value";
            default: return null;
        }
    }

    public IEnumerable<int> __n5858dddef8a5a5ed474e5e2b(int level)
    {
        switch (level)
        {
            case 0:
                return Enumerable.Range(0, 32);

            default:
                return Enumerable.Range(0, 33);
        }
    }

    public string __nbd824af3c355cc4531522082(int level, int index)
    {
        switch (level)
        {
            case 0:
                {
                    if (index == 0)
                        return Localizer.Localize("None");
                    else
                        return string.Format(Localizer.Localize("{0}.0 CVX"), index);
                }

            case 1:
                {
                    // The label is shown one-based, so index 0 reads "1.0".
                    return string.Format(Localizer.Localize("{0}.0"), index + 1);
                }

            default:
                return null;
        }
    }

    /// <summary>
    /// Missing or short index arrays default to 0 for each level.
    /// </summary>
    public BindingSource __n934dbc3c738c3946ac501a42(int[] indexes)
    {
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
