/*
 * Tracks which registered view model is current for a song project and keeps a shared selection
 * tracker in step with it. Registering hooks each model's transport to the tracker as its slave
 * clock. Current-model changes run inside batches, and only the outermost EndBatch applies the
 * fallback, updates the tracker and fires notifications. An override mode lets a stored name stand
 * in for the current model's qualified name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public sealed class SelectionManager
{
	SongProject project;
	System.Action changed;
	IViewModel current;
	IViewModel fallback;
	IViewModel previous;
	int batchDepth;
	bool overrideEnabled;
	string overrideName;

	SelectableItemList tracker = new SelectableItemList();

	Dictionary<IViewModel, HostTransport> entries = new Dictionary<IViewModel, HostTransport>();

	public SelectionManager(SongProject a)
	{
		project = a;
	}

	/// <summary>
	/// Lock-free subscription: retries the compare-exchange until no other thread replaced the
	/// delegate between the read and the write.
	/// </summary>
	public void AddChanged(System.Action a)
	{
		System.Action value = changed;
		System.Action comparand;
		do
		{
			comparand = value;
			System.Action value2 = (System.Action)System.Delegate.Combine(comparand, a);
			value = Interlocked.CompareExchange(ref changed, value2, comparand);
		}
		while (value != comparand);
	}

	public void RemoveChanged(System.Action a)
	{
		System.Action value = changed;
		System.Action comparand;
		do
		{
			comparand = value;
			System.Action value2 = (System.Action)System.Delegate.Remove(comparand, a);
			value = Interlocked.CompareExchange(ref changed, value2, comparand);
		}
		while (value != comparand);
	}

	public IViewModel GetCurrent()
	{
		return current;
	}

	public void SetCurrent(IViewModel a)
	{
		BeginBatch();
		current = a;
		EndBatch();
	}

	public IViewModel GetFallback()
	{
		return fallback;
	}

	public void SetFallback(IViewModel a)
	{
		fallback = a;
	}

	public void Register(IViewModel a)
	{
		BeginBatch();
		HostTransport item = a.GetTransport();
		// Dictionary.Add throws if the model is already registered.
		entries.Add(a, item);

		if (item != null)
		{
			item.SetSlaveClock(tracker);
		}

		EndBatch();
	}

	public void Unregister(IViewModel a)
	{
		BeginBatch();
		HostTransport item = entries[a];

		if (item != null)
		{
			item.SetSlaveClock(null);
		}

		entries.Remove(a);

		// Clearing current lets EndBatch pick the fallback instead of keeping a removed model.
		if (current == a)
		{
			current = null;
		}

		EndBatch();
	}

	internal void ReplaceEntry(IViewModel a)
	{
		HostTransport newItem = a.GetTransport();
		HostTransport oldItem;

		if (!entries.TryGetValue(a, out oldItem))
		{
			return;
		}

		if (newItem == oldItem)
		{
			return;
		}

		BeginBatch();

		// The new transport is hooked before the old one is unhooked, and the tracker's selection
		// follows it when this model is current.
		if (newItem != null)
		{
			newItem.SetSlaveClock(tracker);
		}

		if (GetCurrent() == a)
		{
			tracker.SetSelectedItem(newItem);
		}

		if (oldItem != null)
		{
			oldItem.SetSlaveClock(null);
		}

		entries[a] = newItem;
		EndBatch();
	}

	public SelectableItemList GetTracker()
	{
		return tracker;
	}

	public void BeginBatch()
	{
		// Only the outermost call records the starting model, so nested batches compare against
		// the state before the whole batch.
		if (batchDepth == 0)
		{
			previous = current;
		}
		batchDepth++;
	}

	public void EndBatch()
	{
		batchDepth--;
		if (batchDepth > 0)
		{
			return;
		}

		if (current == null)
		{
			current = GetFallback();
		}
		// The tracker selects the current model's transport only while that transport is still
		// slaved to this tracker.
		bool editing = current != null && current.GetTransport() != null && current.GetTransport().GetSlaveClock() == tracker;
		tracker.SetSelectedItem(editing ? current.GetTransport() : null);

		// Order is deactivate old, notify listeners, activate new; nothing fires when the batch
		// ends on the model it started with.
		if (current != previous)
		{
			if (previous != null)
			{
				previous.OnDeactivated();
			}
			if (changed != null)
			{
				changed();
			}
			if (current != null)
			{
				current.OnActivated();
			}
		}
	}

	public bool IsOverrideEnabled()
	{
		return overrideEnabled;
	}

	public void SetOverrideEnabled(bool a)
	{
		overrideEnabled = a;
		// Turning the override off selects the registered model whose qualified name matches the
		// last override name, or none, leaving the fallback to apply.
		if (!overrideEnabled)
		{
			SetOverrideName(overrideName);
		}
	}

	public string GetEffectiveName()
	{
		if (overrideEnabled)
		{
			return overrideName;
		}

		if (current != null)
		{
			return current.GetQualifiedName();
		}

		return null;
	}

	public void SetOverrideName(string a)
	{
		if (IsOverrideEnabled())
		{
			overrideName = a;
			return;
		}

		SetCurrent(Enumerable.FirstOrDefault<IViewModel>(entries.Keys, item => item.GetQualifiedName() == a));
	}

	internal void Attach()
	{
		tracker.SetContainer(project.GetActivationContext().GetMainGraph());
		project.GetActivationContext().SetClockSource(tracker);
	}

	internal void Detach()
	{
		// Clears the clock source only if it still points at this tracker.
		if (project.GetActivationContext().GetClockSource() == tracker)
			project.GetActivationContext().SetClockSource(null);
		tracker.SetContainer(null);
	}

	public bool IsRootItem()
	{
		return GetCurrent() is MetronomeSync || GetCurrent() is MetronomeModule;
	}
}
