using System.Collections.Generic;

namespace GuiKit
{
	/// <summary>
	/// Picks a value by control state: the first option whose masked state matches wins, so
	/// options go from most specific to least, and an option without state is the fallback.
	/// </summary>
	public class StyleSelector<T> : IStateSensitiveDrawable
	{
		public class Option
		{
			public ControlState State;
			public ControlState Mask;
			public T Value;

			/// <summary>
			/// Matches when the current state, masked by <paramref name="mask"/>, equals
			/// <paramref name="state"/>.
			/// </summary>
			public Option(ControlState state, ControlState mask, T value)
			{
				State = state;
				Mask = mask;
				Value = value;
			}

			public Option(ControlState state, T value)
				: this(state, state, value)
			{
			}

			public Option(T value)
				: this(ControlState.Normal, ControlState.Normal, value)
			{
			}

			public bool Matches(ControlState state)
			{
				return (state & Mask) == State;
			}
		}

		readonly List<Option> options = new List<Option>();

		public StyleSelector()
		{
		}

		public StyleSelector(IEnumerable<Option> entries)
		{
			if (entries != null)
				options.AddRange(entries);
		}

		public void Add(Option option)
		{
			options.Add(option);
		}

		public void Add(ControlState state, ControlState mask, T value)
		{
			options.Add(new Option(state, mask, value));
		}

		int IndexOf(ControlState state)
		{
			for (int i = 0; i < options.Count; i++)
			{
				if (options[i].Matches(state))
					return i;
			}
			return -1;
		}

		public T Resolve(ControlState state)
		{
			int i = IndexOf(state);
			return i < 0 ? default(T) : options[i].Value;
		}

		/// <summary>
		/// True when the two states pick different options, or the picked value itself reacts to
		/// the change.
		/// </summary>
		public bool DoesNeedRedraw(ControlState oldState, ControlState newState)
		{
			int a = IndexOf(oldState);
			int b = IndexOf(newState);
			if (a != b)
				return true;
			if (a >= 0 && options[a].Value is IStateSensitiveDrawable inner)
				return inner.DoesNeedRedraw(oldState, newState);
			return false;
		}
	}
}
