/*
 * Named, configurable map from a side key to a list of ChannelSettings. It is also reachable
 * through object-tagged accessors, where the tag is cast to string. A list is created and stored
 * the first time its side is requested, and empty lists are dropped just before the map is written
 * to JSON.
 */
using PetaJson;
using System.Collections.Generic;
using System.Linq;

public sealed class AssignmentMap : ConfigurationBase, IJsonWriting
{
	public List<ChannelSettings> GetAssignments(string side)
	{
		// A null side gets a fresh empty list that is not stored, so adding to it changes nothing.
		if (side == null)
			return Enumerable.Empty<ChannelSettings>().ToList();

		List<ChannelSettings> list;
		if (_Assignments.TryGetValue(side, out list))
			return list;

		list = new List<ChannelSettings>();
		_Assignments.Add(side, list);
		return list;
	}

	[Configurable("name")]
	public string Name
	{
		get;
		set;
	}

	[Configurable("assignments")]
	Dictionary<string, List<ChannelSettings>> _Assignments = new Dictionary<string, List<ChannelSettings>> ();

	void IJsonWriting.OnJsonWriting(IJsonWriter writer)
	{
		// Remove any empty assignments
		foreach (var key in _Assignments.Where(o => o.Value.Count == 0).Select(o=>o.Key).ToArray())
			_Assignments.Remove(key);
	}

	public IEnumerable<AssignmentRecord> GetAssignments(object tag)
	{
		// A non-string tag makes the cast throw. A null tag reaches the null-side case.
		return GetAssignments((string)tag);
	}

	public void SetAssignments(object tag, IEnumerable<AssignmentRecord> values)
	{
		var values2 = GetAssignments((string)tag);
		values2.Clear();
		// The list is cleared first. If any value is not a ChannelSettings, Cast throws during
		// AddRange, and the list is left partly filled.
		values2.AddRange(values.Cast<ChannelSettings>());
	}

	public AssignmentRecord CreateAssignment()
	{
		return new ChannelSettings();
	}
}
