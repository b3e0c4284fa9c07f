/*
 * Keeps a named list of ChannelMixSettings entries and exposes it two ways: as the concrete list,
 * and as AssignmentRecord items through a get/set/create set of methods.
 */
using System.Collections.Generic;
using System.Linq;

public sealed class AssignmentBlock : ConfigurationBase
{
    string m_name;

    [Configurable("assignments")]
    List<ChannelMixSettings> m_assignments = new List<ChannelMixSettings>();

    public AssignmentBlock()
    {
    }

    [Configurable("name")]
    public string Name
    {
        get { return m_name; }
        set { m_name = value; }
    }

    public List<ChannelMixSettings> GetAssignments()
    {
        return m_assignments;
    }

    /// <summary>
    /// The context argument is ignored, and the caller gets the live field rather than a snapshot.
    /// </summary>
    public IEnumerable<AssignmentRecord> GetAssignments(object context)
    {
        return m_assignments;
    }

    public void SetAssignments(object context, IEnumerable<AssignmentRecord> records)
    {
        m_assignments.Clear();
        // Clear runs first, so a record that is not a ChannelMixSettings makes Cast throw during
        // AddRange after the old entries are already gone.
        m_assignments.AddRange(records.Cast<ChannelMixSettings>());
    }

    public AssignmentRecord CreateAssignment()
    {
        return new ChannelMixSettings();
    }
}
