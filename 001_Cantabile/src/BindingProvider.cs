/*
 * Exposes one bindable item that acts as both binding source and target. ListBindingPoints offers
 * up to four points keyed 0 to 3, the same keys as BindingPointKeys. Values that arrive through
 * SetBindingValue are passed to SendValue, which hands them to the host controller. TryDecode
 * turns incoming kind 2 values into results for the two secondary points. GetIndexProvider creates
 * one nested ValueSource on first use and shares it between both trigger points; that ValueSource
 * lists, labels and parses the index numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cantabile;

internal sealed class BindingProvider : IBindingSource, IBindingTarget, BindingSource, IBindable, IMidiValueDecoder
{
	/// <summary>
	/// Receives every outgoing value through SendValue.
	/// </summary>
	private HostController host;
	/// <summary>
	/// Stays null until GetIndexProvider is first asked for a trigger key, then is reused for later
	/// requests.
	/// </summary>
	private ValueSource valueSource;

	public BindingProvider(HostController host)
	{
		this.host = host;
	}

	/// <summary>
	/// Returned as both the item name and the stored name, and sent with each NotifyDocuments call.
	/// </summary>
	public static string ItemName = StringTable2.cca(-1952087161);

	/// <summary>
	/// These values must match the keys given to each BindingPoint in ListBindingPoints and the
	/// literals 2 and 3 tested in TryDecode.
	/// </summary>
	private enum BindingPointKeys
	{
		Trigger = 0,
		SyncIndex = 1,
		ContextMenuTrigger = 2,
		OffSyncIndex = 3,
	}

	IBindingSource BindingSource.GetResolvedFrom()
	{
		return this;
	}

	public string GetItemName()
	{
		return ItemName;
	}

	public string GetBindingDisplayName()
	{
		return Localizer.Localize(StringTable2.cca(-1952087123));
	}

	public string GetPickerDescription(bool state)
	{
		if (state)
		{
			return Localizer.Localize(StringTable2.cca(-1952057523));
		}
		else
		{
			return Localizer.Localize(StringTable2.cca(-1952087134));
		}
	}

	/// <summary>
	/// includeTrigger adds keys 0 and 1, and includeSecondary adds keys 2 and 3. With both false
	/// nothing is yielded; with both true all four come in key order. Key 3 is marked IsCommand
	/// although its kind is Index.
	/// </summary>
	public IEnumerable<BindingPoint> ListBindingPoints(bool includeSecondary, bool includeTrigger)
	{
		if (includeTrigger)
		{
			yield return new BindingPoint(0, StringTable2.cca(-1952087404), Localizer.Localize(StringTable2.cca(-1952087362)), BindingPointKind.Command, BindingPointParameterKind.TriggerNumber);
			yield return new BindingPoint(1, StringTable2.cca(-1952087203), Localizer.Localize(StringTable2.cca(-1952087228)), BindingPointKind.Index, BindingPointParameterKind.None);
		}
		if (includeSecondary)
		{
			yield return new BindingPoint(2, StringTable2.cca(-1952087192), Localizer.Localize(StringTable2.cca(-1952087285)), BindingPointKind.Command, BindingPointParameterKind.TriggerNumber);
			yield return new BindingPoint(3, StringTable2.cca(-1952087251), Localizer.Localize(StringTable2.cca(-1952087091)), BindingPointKind.Index, BindingPointParameterKind.None) { IsCommand = true };
		}
	}

	public IEnumerable<string> EnumerateNames()
	{
		yield break;
	}

	public void SendValue(int value)
	{
		// The middle argument is always 2.
		host.NotifyDocuments(ItemName, 2, value);
	}

	public void SetBindingValue(int bindingPointKey, float value, uint source, int parameter)
	{
		host.GetCurrentSong();

		// Only Trigger and SyncIndex send anything; ContextMenuTrigger and OffSyncIndex fall
		// through without effect.
		switch ((BindingPointKeys)bindingPointKey)
		{
			case BindingPointKeys.Trigger:
				{
					// Trigger sends the parameter and ignores the float value.
					SendValue(parameter);
					break;
				}
			case BindingPointKeys.SyncIndex:
				{
					// The cast truncates toward zero, so 5.9f sends 5.
					SendValue((int)value);
					break;
				}
		}
	}

	public float GetBindingValue(int bindingPointKey)
	{
		// OffSyncIndex is the only key with a readable value, reported as 0; every other key
		// throws.
		if ((BindingPointKeys)bindingPointKey == BindingPointKeys.OffSyncIndex)
		{
			return 0f;
		}
		throw new NotImplementedException(StringTable2.cca(-1952087991));
	}

	public FloatRange GetBindingRange(int bindingPointKey)
	{
		throw new NotImplementedException(StringTable2.cca(-1952087950));
	}

	public IIndexProvider GetIndexProvider(int bindingPointKey)
	{
		// Trigger and ContextMenuTrigger get the same ValueSource; SyncIndex and OffSyncIndex get
		// null.
		switch ((BindingPointKeys)bindingPointKey)
		{
			case BindingPointKeys.Trigger:
			case BindingPointKeys.ContextMenuTrigger:
				{
					if (valueSource == null)
						valueSource = new ValueSource(this);
					return valueSource;
				}
		}
		return null;
	}

	string IBindingSource.GetStoredName()
	{
		return GetItemName();
	}

	string IBindingSource.GetBindingDisplayName()
	{
		return GetBindingDisplayName();
	}

	IEnumerable<string> IBindingSource.GetBindingAliases()
	{
		yield break;
	}

	bool IBindingSource.__n7b1c92a38126d36a3ff79155()
	{
		return AppInfo.HasEdition(FeatureFlag.CustomBindings);
	}

	bool IBindingSource.CanBindAsTarget()
	{
		return true;
	}

	int IBindingSource.GetIndexLevelCount()
	{
		// With zero levels reported, the three index-level members below throw
		// NotSupportedException instead of answering.
		return 0;
	}

	string IBindingSource.GetIndexLevelName(int index)
	{
		throw new NotSupportedException();
	}

	IEnumerable<int> IBindingSource.GetIndexLevelValues(int index)
	{
		throw new NotSupportedException();
	}

	string IBindingSource.GetIndexValueText(int index, int value)
	{
		throw new NotSupportedException();
	}

	BindingSource IBindingSource.ResolveBindingPoints(int[] indices)
	{
		// The indices are not read, so any array resolves to this same instance.
		return this;
	}

	bool IMidiValueDecoder.TryDecode(int bindingPointKey, int current, int kind, int parameter, ref float value)
	{
		// For kind 2 with key 3 and parameter 64, value becomes 64 and the result is true. With
		// key 2, current 5 and parameter 5, the result is true and value is left alone. Any other
		// kind or key returns false and leaves value unchanged.
		if (kind == 2)
		{
			if (bindingPointKey == 3)
			{
				value = parameter;
				return true;
			}
			if (bindingPointKey == 2)
			{
				return current == parameter;
			}
		}
		return false;
	}

	private sealed class ValueSource : IIndexProvider
	{
		private BindingProvider owner;

		public ValueSource(BindingProvider owner)
		{
			this.owner = owner;
		}

		public IEnumerable<int> GetIndices()
		{
			// Yields 16383 numbers, 0 through 16382.
			return Enumerable.Range(0, 16383);
		}

		public string GetItemLabel(int index)
		{
			return string.Format(Localizer.Localize(StringTable2.cca(-1952087052)), index);
		}

		public string FormatIndexLabel(int trigger)
		{
			return string.Format(Localizer.Localize(StringTable2.cca(-1952057654)), trigger);
		}

		public string GroupTitle()
		{
			return StringTable2.cca(-1952087139);
		}

		public int ParseIndex(string text)
		{
			int value;
			// Accepts 0 through 16383 inclusive; text such as "abc", "-1" or "16384" ends in a
			// FormatException with a localized message.
			if (int.TryParse(text, out value) && value >= 0 && value <= 16383)
			{
				return value;
			}
			throw new FormatException(Localizer.Localize(StringTable2.cca(-1952057625)));
		}
	}
}
