/*
 * Exposes the auto-recorder as switch binding points for recording, for the auto-record option and
 * for pinning the newest recording. SetBindingValue drives the recorder obtained from the host,
 * and GetBindingValue reads its state back. The recorder's change events are passed on as
 * notifications through the SubscriptionTable. The object resolves to itself, so it acts as both
 * the source and the resolved binding.
 */
using System;
using System.Collections.Generic;
using Cantabile;

internal sealed class RecorderBindings : IBindingSource, IBindingTarget, BindingSource, IBindingRangeProvider
{
	/// <summary>
	/// These values are the point ids listed by ListBindingPoints and passed to SetBindingValue,
	/// GetBindingValue and Notify.
	/// </summary>
	private enum PointId
	{
		Record = 0,
		AutoRecord = 1,
		PinRecording = 2,
	}

	private HostController _host;
	private SubscriptionTable _subscriptions = new SubscriptionTable();

	/// <summary>
	/// Both change handlers are registered at construction, so notifications begin as soon as the
	/// object exists.
	/// </summary>
	public RecorderBindings(HostController host)
	{
		_host = host;
		_host.GetAutosaveService().AddRecordingsChangedHandler(OnRecordingsChanged);
		_host.GetAutosaveService().AddAutoRecordChangedHandler(OnAutoRecordChanged);
	}

	public static string DisplayName = StringTable2.cca(-1952059485);

	/// <summary>
	/// A negative value toggles the point. Otherwise the point is switched on only above 0.5, so
	/// 0.5 itself turns it off and 1.0 turns it on.
	/// </summary>
	public void SetBindingValue(int pointId, float value, uint flags, int channel)
	{
		// Every write is ignored while there is no current song.
		if (_host.GetCurrentSong() == null)
			return;

		AutoRecorder recorder = _host.GetAutosaveService();
		switch ((PointId)pointId)
		{
			case PointId.Record:
				if (value < 0f)
				{
					if (recorder.IsRecording())
					{
						recorder.StopAutoRecord();
						return;
					}
					recorder.TryStartAutoRecord();
					return;
				}
				if (value > 0.5f)
				{
					recorder.TryStartAutoRecord();
					return;
				}
				recorder.StopAutoRecord();
				return;

			case PointId.AutoRecord:
				if (value < 0f)
				{
					recorder.EnableAutoRecord = !recorder.EnableAutoRecord;
					return;
				}
				recorder.EnableAutoRecord = value > 0.5f;
				return;

			case PointId.PinRecording:
				if (recorder.GetRecordings().Count > 0)
				{
					// The first recording in the list is the one acted on, and the Count check
					// above skips this case when the list is empty.
					SampleEntry latest = recorder.GetRecordings()[0];
					if (value < 0f)
					{
						recorder.SetRecordingPinned(latest, !latest.Pinned);
						return;
					}
					recorder.SetRecordingPinned(latest, value > 0.5f);
				}
				return;
		}
	}

	/// <summary>
	/// Only Record and AutoRecord can be read; any other id, PinRecording included, reaches the
	/// throw.
	/// </summary>
	public float GetBindingValue(int pointId)
	{
		AutoRecorder recorder = _host.GetAutosaveService();
		switch ((PointId)pointId)
		{
			case PointId.Record:
				return recorder.IsRecording() ? 1 : 0;

			case PointId.AutoRecord:
				return recorder.EnableAutoRecord ? 1 : 0;
		}
		throw new NotSupportedException(StringTable2.cca(-1952060343));
	}

	public FloatRange GetBindingRange(int pointId)
	{
		throw new NotSupportedException(StringTable2.cca(-1952060307));
	}

	string IBindingSource.GetStoredName()
	{
		return DisplayName;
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
		return AppInfo.HasEdition(FeatureFlag.AutoRecord);
	}

	bool IBindingSource.CanBindAsTarget()
	{
		return true;
	}

	int IBindingSource.GetIndexLevelCount()
	{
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

	string IBindingSource.GetIndexValueText(int index, int subIndex)
	{
		throw new NotSupportedException();
	}

	BindingSource IBindingSource.ResolveBindingPoints(int[] indices)
	{
		return this;
	}

	IBindingSource BindingSource.GetResolvedFrom()
	{
		return this;
	}

	public string GetBindingDisplayName()
	{
		return Localizer.Localize(StringTable2.cca(-1952060399));
	}

	public SubscriptionTable Notifier()
	{
		return _subscriptions;
	}

	public string GetPickerDescription(bool active)
	{
		return StringTable2.cca(-1952061395);
	}

	public IEnumerable<BindingPoint> ListBindingPoints(bool forEditing, bool includeOptional)
	{
		yield return new BindingPoint(0, StringTable2.cca(-1952059604), Localizer.Localize(StringTable2.cca(-1952059430)), BindingPointKind.Switch, BindingPointParameterKind.None);
		yield return new BindingPoint(1, StringTable2.cca(-1952059454), Localizer.Localize(StringTable2.cca(-1952059413)), BindingPointKind.Switch, BindingPointParameterKind.None);
		// The pin point is offered only when optional points are requested.
		if (includeOptional)
			yield return new BindingPoint(2, StringTable2.cca(-1952059502), Localizer.Localize(StringTable2.cca(-1952059518)), BindingPointKind.Switch, BindingPointParameterKind.None);
	}

	/// <summary>
	/// Changes to the recordings list are reported against point 0 (Record) and auto-record changes
	/// against point 1 (AutoRecord); PinRecording gets no notification.
	/// </summary>
	private void OnRecordingsChanged()
	{
		_subscriptions.Notify(0);
	}

	private void OnAutoRecordChanged()
	{
		_subscriptions.Notify(1);
	}
}
