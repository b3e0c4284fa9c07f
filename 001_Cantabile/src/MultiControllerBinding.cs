/// <summary>
/// Audio session on a Multi driver device that keeps a list of engine settings and mirrors list
/// edits into the base session. An insert stores the item's handle at the insert index, a removal
/// resets the option at that index, and a move passes the old and new index to SetIntOption. Start
/// and end are plain stored values with no effect on the list.
/// </summary>
internal sealed class MultiControllerBinding : AudioSession
	{
		private double start;
		private double end;
		private ObservableList2<AudioEngineSettings> items = new ObservableList2<AudioEngineSettings>();
		public MultiControllerBinding(AudioEngine engine, string deviceId, string deviceName)
			: base(engine, new AudioDevice(AudioDriverHost.Multi, deviceId, deviceName))
		{
			items.AfterInsert = new System.Action<int, AudioEngineSettings>(OnItemInserted);
			items.AfterRemove = new System.Action<int, AudioEngineSettings>(OnItemRemoved);
			items.Moved = delegate(int from, int to)
			{
				SetIntOption(from, to);
			};
		}

		public double GetStart()
		{
			return start;
		}

		public void SetStart(double value)
		{
			start = value;
		}

		public double GetEnd()
		{
			return end;
		}

		public void SetEnd(double value)
		{
			end = value;
		}

		public ObservableList2<AudioEngineSettings> GetItems()
		{
			return items;
		}

		private void OnItemInserted(int index, AudioEngineSettings item)
		{
			// The list position is used as the base slot index, so slots stay aligned with list
			// order.
			SetPointer(index, item.GetHandle());
		}

		private void OnItemRemoved(int index, AudioEngineSettings item)
		{
			ResetOption(index);
		}
	}
