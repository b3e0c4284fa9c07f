/*
 * Binding source that offers six keystroke binding points and also keeps a registry of keystroke
 * listeners. AddListener turns a key name into a nonzero index through the HostController and
 * files the listener under that index. TriggerBinding fires every listener stored for an index
 * whose command id matches. The binding-source members describe a source with no index levels that
 * resolves to itself and cannot be a target.
 */
using System.Collections.Generic;
using System.Linq;
using Cantabile;

public sealed class KeyBindingProvider : IBindingSource, IKeystrokeBinding, BindingSource
{
	private HostController controller;
	/// <summary>
	/// Listeners are grouped by resolved key index. One list can hold several entries, including
	/// more than one for the same command.
	/// </summary>
	private Dictionary<int, List<BindingEntry>> bindings = new Dictionary<int, List<BindingEntry>>();

	public KeyBindingProvider(HostController controller)
	{
		this.controller = controller;
	}

	/// <summary>
	/// This static label is the stored name of the source, and it is not localized, unlike Title.
	/// </summary>
	public static string ProviderLabel = StringTable2.Get(-1952059807);

	string IBindingSource.GetStoredName()
	{
		return ProviderLabel;
	}

	string IBindingSource.GetBindingDisplayName()
	{
		return Title;
	}

	IEnumerable<string> IBindingSource.GetBindingAliases()
	{
		yield break;
	}

	bool IBindingSource.__n7b1c92a38126d36a3ff79155()
	{
		return true;
	}

	bool IBindingSource.CanBindAsTarget()
	{
		return false;
	}

	/// <summary>
	/// With zero index levels, the level name and text queries return null and the level value
	/// query returns an empty sequence.
	/// </summary>
	int IBindingSource.GetIndexLevelCount()
	{
		return 0;
	}

	string IBindingSource.GetIndexLevelName(int index)
	{
		return null;
	}

	IEnumerable<int> IBindingSource.GetIndexLevelValues(int index)
	{
		return Enumerable.Empty<int>();
	}

	string IBindingSource.GetIndexValueText(int index, int subIndex)
	{
		return null;
	}

	/// <summary>
	/// The indices are ignored, because this source has no levels to resolve.
	/// </summary>
	BindingSource IBindingSource.ResolveBindingPoints(int[] indices)
	{
		return this;
	}

	IBindingSource BindingSource.GetResolvedFrom()
	{
		return this;
	}

	string BindingSource.GetBindingDisplayName() => Title;

	public string Title
	{
		get { return Localizer.Localize(StringTable2.Get(-1952059895)); }
	}

	public string GetPickerDescription(bool detailed)
	{
		return Localizer.Localize(StringTable2.Get(-1952059845));
	}

	/// <summary>
	/// forSource and forTarget are ignored. Each call yields the same six keystroke-parameterized
	/// points with ids 0 through 5, and IsCommand is cleared on each.
	/// </summary>
	public IEnumerable<BindingPoint> ListBindingPoints(bool forSource, bool forTarget)
	{
		yield return new BindingPoint(0, StringTable2.Get(-1952061115), Localizer.Localize(StringTable2.Get(-1952061062)), BindingPointKind.Command, BindingPointParameterKind.Keystoke) { IsCommand = false };
		yield return new BindingPoint(1, StringTable2.Get(-1952061154), Localizer.Localize(StringTable2.Get(-1952061175)), BindingPointKind.Command, BindingPointParameterKind.Keystoke) { IsCommand = false };
		yield return new BindingPoint(2, StringTable2.Get(-1952061137), Localizer.Localize(StringTable2.Get(-1952060966)), BindingPointKind.Command, BindingPointParameterKind.Keystoke) { IsCommand = false };
		yield return new BindingPoint(3, StringTable2.Get(-1952060929), Localizer.Localize(StringTable2.Get(-1952060956)), BindingPointKind.Command, BindingPointParameterKind.Keystoke) { IsCommand = false };
		yield return new BindingPoint(4, StringTable2.Get(-1952061045), Localizer.Localize(StringTable2.Get(-1952061002)), BindingPointKind.Command, BindingPointParameterKind.Keystoke) { IsCommand = false };
		yield return new BindingPoint(5, StringTable2.Get(-1952059814), Localizer.Localize(StringTable2.Get(-1952059837)), BindingPointKind.Command, BindingPointParameterKind.Keystoke) { IsCommand = false };
	}

	public IEnumerable<string> GetKeyNames()
	{
		yield break;
	}

	/// <summary>
	/// A list is created on first use for a key and stays in the dictionary even after
	/// RemoveListener empties it.
	/// </summary>
	private List<BindingEntry> GetOrCreateList(int nameHash)
	{
		List<BindingEntry> entries;
		if (!bindings.TryGetValue(nameHash, out entries))
		{
			entries = new List<BindingEntry>();
			bindings.Add(nameHash, entries);
		}
		return entries;
	}

	void IKeystrokeBinding.AddListener(int commandId, string keyName, ITriggerable handler)
	{
		int nameHash = HostController.GetInstance().NameToIndexResolver(keyName);
		// A key name that resolves to 0 is treated as unknown, so nothing is registered for it.
		if (nameHash == 0)
			return;

		List<BindingEntry> entries = GetOrCreateList(nameHash);
		entries.Add(new BindingEntry { commandId = commandId, nameHash = nameHash, handler = handler });
	}

	void IKeystrokeBinding.RemoveListener(ITriggerable handler)
	{
		foreach (List<BindingEntry> entries in bindings.Values)
		{
			// Handlers are matched by reference, so removing one handler instance takes it out of
			// every key list it was added to.
			entries.RemoveAll(x => (object)x.handler == (object)handler);
		}
	}

	/// <summary>
	/// Example: if a key's list holds entries for commands 3, 5 and 3, then commandId 3 fires two
	/// handlers and returns true. A key with no list returns false without creating one.
	/// </summary>
	public bool TriggerBinding(int commandId, int nameHash)
	{
		List<BindingEntry> entries;
		if (!bindings.TryGetValue(nameHash, out entries))
			return false;

		bool triggered = false;
		for (int i = 0; i < entries.Count; i++)
		{
			if (entries[i].commandId == commandId)
			{
				// Matching handlers fire in the order they were added, each with a null argument.
				entries[i].handler.Trigger(null);
				triggered = true;
			}
		}
		return triggered;
	}

	private sealed class BindingEntry
	{
		public int commandId;
		public int nameHash;
		public ITriggerable handler;
	}
}
