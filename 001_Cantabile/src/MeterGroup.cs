/*
 * Combines levels from several AudioOutput2 sources into one meter array: each entry maps a source
 * channel to a target slot, and a slot shows the loudest entry mapped to it. Activation is
 * reference counted, so only the first Activate and the matching last Deactivate switch the group.
 * That switch activates or deactivates every distinct source, and so do sources added or removed
 * while the group is active. ProcessCycle runs at most once per cycle number: it processes each
 * source, then rebuilds the slot levels. GetLevel scales a slot by the output gain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class MeterGroup : AudioOutput2
{
	private sealed class MeterEntry
	{
		public AudioOutput2 Source;

		public int SourceChannel;

		public int TargetIndex;
	}

	private int activeCount;

	private bool active;

	private List<AudioOutput2> sources = new List<AudioOutput2>();

	private List<MeterEntry> entries = new List<MeterEntry>();

	/// <summary>
	/// Starts at uint.MaxValue so that the first ProcessCycle with any other number is not skipped.
	/// </summary>
	private uint lastCycle = uint.MaxValue;

	private float[] levels;

	private float outputGain = 1f;

	public void Reset()
	{
		if (active)
		{
			sources.ForEach(delegate(AudioOutput2 source)
			{
				source.Deactivate();
			});
		}
		sources.Clear();
		entries.Clear();
		levels = null;
	}

	public void AddAllChildren(AudioOutput2 source)
	{
		for (int i = 0; i < source.GetCount(); i++)
		{
			AddChild(source, i, i);
		}
	}

	public void RemoveChild(AudioOutput2 source)
	{
		if (sources.Remove(source) && active)
		{
			source.Deactivate();
		}
		entries.RemoveAll((MeterEntry m) => m.Source == source);
		if (entries.Any())
		{
			// The array is resized to the largest remaining target plus one, so targets 0 and 3
			// give length 4. Stored levels are discarded.
			levels = new float[entries.Max((MeterEntry m) => m.TargetIndex) + 1];
		}
		else
		{
			levels = null;
		}
	}

	public void AddChild(AudioOutput2 source, int sourceChannel, int targetIndex)
	{
		if (levels == null || targetIndex >= levels.Length)
		{
			levels = new float[targetIndex + 1];
		}
		// A source with several entries is held, and activated, only once.
		if (!sources.Contains(source))
		{
			sources.Add(source);
			if (active)
			{
				source.Activate();
			}
		}
		entries.Add(new MeterEntry
		{
			Source = source,
			SourceChannel = sourceChannel,
			TargetIndex = targetIndex
		});
	}

	public void ProcessCycle(uint cycle)
	{
		if (lastCycle == cycle)
		{
			return;
		}
		lastCycle = cycle;
		if (levels == null)
		{
			return;
		}
		for (int i = 0; i < levels.Length; i++)
		{
			levels[i] = 0f;
		}
		for (int num = sources.Count - 1; num >= 0; num--)
		{
			sources[num].ProcessCycle(cycle);
		}
		for (int num2 = entries.Count - 1; num2 >= 0; num2--)
		{
			MeterEntry entry = entries[num2];
			float level = entry.Source.GetLevel(entry.SourceChannel);
			// Out-of-range targets are skipped. The negated comparison keeps the maximum level per
			// slot.
			if (entry.TargetIndex >= 0 && entry.TargetIndex < levels.Length && !(level <= levels[entry.TargetIndex]))
			{
				levels[entry.TargetIndex] = level;
			}
		}
	}

	public void Activate()
	{
		activeCount++;
		if (activeCount == 1)
		{
			SetActive(true);
		}
	}

	public void Deactivate()
	{
		activeCount--;
		if (activeCount == 0)
		{
			SetActive(false);
		}
	}

	private bool IsActive()
	{
		return active;
	}

	private void SetActive(bool value)
	{
		active = value;
		for (int i = 0; i < sources.Count; i++)
		{
			if (active)
			{
				sources[i].Activate();
			}
			else
			{
				sources[i].Deactivate();
			}
		}
	}

	public float GetLevel(int index)
	{
		return levels[index] * outputGain;
	}

	public int GetCount()
	{
		if (levels != null)
		{
			return levels.Length;
		}
		return 0;
	}

	public float GetOutputGain()
	{
		return outputGain;
	}

	public void SetOutputGain(float gain)
	{
		outputGain = gain;
	}
}
