/*
 * Named set that collects pending channel routes for each song settings object. Later it stamps
 * them with a port name and this set's Name, then appends them to each settings object's
 * audioPortAssignments.
 */
using System.Collections.Generic;

public sealed class PortAssignmentSet : ConfigurationBase
{
    string _name;
    Dictionary<SongSettings, List<ChannelRoute>> _settingsToApply;

    public PortAssignmentSet()
    {
    }

    // Name
    [Configurable("name")]
    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    internal void AddRoute(SongSettings item1, ChannelRoute item2)
    {
        if (_settingsToApply == null)
            _settingsToApply = new Dictionary<SongSettings, List<ChannelRoute>>();
        if (_settingsToApply.ContainsKey(item1))
            _settingsToApply[item1].Add(item2);
        else
            _settingsToApply[item1] = new List<ChannelRoute>() { item2 };
    }

    internal void ApplyPortName(string portName)
    {
        string tmp = portName;
        if (_settingsToApply != null)
        {
            foreach (var i in _settingsToApply)
            {
                i.Value.ForEach(x =>
                {
                    x.PortName = tmp;
                    x.PortChannel = Name;
                });

                // When the settings have no assignments yet, the pending list itself becomes their
                // list.
                if (i.Key.audioPortAssignments == null)
                    i.Key.audioPortAssignments = i.Value;
                else
                    i.Key.audioPortAssignments.AddRange(i.Value);
            }
            // Clearing the pending routes means a second call does nothing until AddRoute is
            // called again.
            _settingsToApply = null;
        }
    }

    public IEnumerable<AssignmentRecord> GetAssignments(object eventClosure)
    {
        yield break;
    }
}
