/*
 * Holds a song's metronome: time signature, tempo clamped to 30–300, master transport name and
 * three sound settings. The sound settings come from this object's own fields when the engine's
 * Customized flag is set, and otherwise from the engine's global values. Each setter acts only on
 * a real change. It updates the store in use, pushes the effective sound values to the metronome
 * player through SaveTrackStates, raises its event, and marks the song modified only for
 * song-level values. Through the state store, saved states select fields by flag bits: 1 time
 * signature, 2 tempo, 4 master transport, 8 sounds.
 */
using Cantabile.Racks;
using System;
using System.Collections.Generic;

public sealed class MetronomeModule : IStatefulObject, IStateful<MetronomeModule.SavedState>, IViewModel
{
	SongProject _song;
	[Configurable("soundsEnabled")]
	bool _soundsEnabled;
	/// <summary>
	/// Raised after the value has changed, never for a write of an equal value.
	/// </summary>
	public Action TimeSignatureChanged;
	public Action TempoChanged;
	public Action StateChanged;
	[Configurable("stateManager", IsRequired = true)]
	ObjectStateStore<SavedState> _stateManager;
	/// <summary>
	/// Starts at 4/4 and 120, the values the tempo map keeps in step with through the setters.
	/// </summary>
	TimeSignature2 _timeSignature = new TimeSignature2(4, 4);
	int _tempo = 120;
	[Configurable("soundsGain")]
	float _soundsGain = 1.0f;
	[Configurable("measureSoundsEnabled")]
	bool _measureSoundsEnabled = true;
	GridSizeControl _tempoMap = new GridSizeControl();

	public MetronomeModule(SongProject song)
	{
		_song = song;
		// The store keeps a reference back to this module for the IStateful calls below.
		_stateManager = new ObjectStateStore<SavedState>(this, 3, 15);
	}

	public MetronomeSettings GetActiveSettings()
	{
		// A missing song gives null here, but the setters and Attach dereference _song directly.
		if (_song == null)
			return null;

		return _song.GetActivationContext();
	}

	[Configurable("timeSignature")]
	public TimeSignature2 TimeSignature
	{
		get => _timeSignature;
		set
		{
			// A write of an equal numerator and denominator is a no-op: no resize, no event and no
			// modified mark.
			if (_timeSignature.Numerator != value.Numerator ||
				_timeSignature.Denominator != value.Denominator)
			{
				_timeSignature = value;
				_tempoMap.SetSize(_timeSignature.Numerator, _timeSignature.Denominator);
				if (TimeSignatureChanged != null)
					TimeSignatureChanged();
				_song.MarkModified(false, ModifySource.Metronome);
			}
		}
	}

	[Configurable("tempo")]
	public int Tempo
	{
		get => _tempo;
		set
		{
			// Values are clamped before comparison, so 20 becomes 30 and 400 becomes 300. Writing
			// 400 when the tempo is already 300 does nothing.
			if (value < 30)
				value = 30;
			if (value > 300)
				value = 300;

			if (_tempo != value)
			{
				_tempo = value;
				_tempoMap.SetRange(_tempo);
				if (TempoChanged != null)
					TempoChanged();
				_song.MarkModified(false, ModifySource.Metronome);
			}
		}
	}

	public bool IsCustomized()
	{
		return HostController.GetInstance().GetAudioEngine().Customized;
	}

	public void SetCustomized(bool enable)
	{
		// Switching the flag changes which store every sound getter reads, so the player is
		// refreshed and StateChanged fires. The song is not marked modified.
		if (IsCustomized() != enable)
		{
			HostController.GetInstance().GetAudioEngine().Customized = enable;
			SaveTrackStates();
			if (StateChanged != null)
				StateChanged();
		}
	}

	public float GetSoundsGain()
	{
		if (!IsCustomized())
			return HostController.GetInstance().GetAudioEngine().SoundsGain;
		else
			return _soundsGain;
	}

	public void SetSoundsGain(float value)
	{
		// The comparison is with the currently effective value. Customized writes go to the song
		// and mark it modified, while global writes go to the engine only.
		if (GetSoundsGain() != value)
		{
			if (IsCustomized())
			{
				_soundsGain = value;
				_song.MarkModified(false, ModifySource.Metronome);
			}
			else
			{
				HostController.GetInstance().GetAudioEngine().SoundsGain = value;
			}
			SaveTrackStates();
			if (StateChanged != null)
				StateChanged();
		}
	}

	public bool GetSoundsEnabled()
	{
		if (!IsCustomized())
			return HostController.GetInstance().GetAudioEngine().SoundsEnabled;
		else
			return _soundsEnabled;
	}

	public void SetSoundsEnabled(bool value)
	{
		if (GetSoundsEnabled() != value)
		{
			if (IsCustomized())
			{
				_soundsEnabled = value;
				_song.MarkModified(false, ModifySource.Metronome);
			}
			else
			{
				HostController.GetInstance().GetAudioEngine().SoundsEnabled = value;
			}
			SaveTrackStates();
			if (StateChanged != null)
				StateChanged();
		}
	}

	public bool GetMeasureSoundsEnabled()
	{
		if (!IsCustomized())
			return HostController.GetInstance().GetAudioEngine().MeasureSoundsEnabled;
		else
			return _measureSoundsEnabled;
	}

	public void SetMeasureSoundsEnabled(bool value)
	{
		if (GetMeasureSoundsEnabled() != value)
		{
			if (IsCustomized())
			{
				_measureSoundsEnabled = value;
				_song.MarkModified(false, ModifySource.Metronome);
			}
			else
			{
				HostController.GetInstance().GetAudioEngine().MeasureSoundsEnabled = value;
			}
			SaveTrackStates();
			if (StateChanged != null)
				StateChanged();
		}
	}

	/// <summary>
	/// Pushes the effective values to the player: measure sounds drive SetEnabled, sounds drive
	/// SetHighlighted and gain drives SetScale.
	/// </summary>
	void SaveTrackStates()
	{
		PluginWindow player = HostController.GetInstance().GetAudioEngine().GetMetronome();
		if (IsCustomized())
		{
			player.SetEnabled(_measureSoundsEnabled);
			player.SetHighlighted(_soundsEnabled);
			player.SetScale(_soundsGain);
			return;
		}

		// The audio engine doubles as the global MetronomeSettings source.
		MetronomeSettings settings = HostController.GetInstance().GetAudioEngine();
		player.SetEnabled(settings.MeasureSoundsEnabled);
		player.SetHighlighted(settings.SoundsEnabled);
		player.SetScale(settings.SoundsGain);
	}

	/// <summary>
	/// Write-only properties exist for configuration loading and forward restored states and
	/// behaviour to the store.
	/// </summary>
	[Configurable("states", IsHidden = true)]
	Dictionary<long, SavedState> UpdatedSavedStates
	{
		set
		{
			_stateManager.SetStates(value);
		}
	}

	[Configurable("stateBehaviour", IsHidden = true)]
	int UpdatedStateBehaviour
	{
		set
		{
			_stateManager.SetBehaviour(value);
		}
	}

	string IStateful<SavedState>.ObjectKindName
	{
		get { return StringTable2.Get(-1952061379); }
	}

	SavedState IStateful<SavedState>.SaveState(FlagSet flags)
	{
		// Every field is captured from effective values, whatever the flags say; flags only matter
		// when loading or merging.
		var state = new SavedState();
		state.MasterTransportId2 = MasterTransportId;
		state.TimeSignature2 = TimeSignature;
		state.Tempo2 = Tempo;
		state.SoundsEnabled = GetSoundsEnabled();
		state.SoundsGain = GetSoundsGain();
		state.MeasureSoundsEnabled = GetMeasureSoundsEnabled();
		return state;
	}

	SavedState IStateful<SavedState>.CreateMissingState()
	{
		var state = new SavedState();
		state.SavedBehaviour = 0;
		return state;
	}

	void IStateful<SavedState>.LoadState(SavedState state, FlagSet flags)
	{
		// Fields are applied through the public setters, so tempo clamping, events and modified
		// marks happen as for user edits.
		if (flags.Contains(4))
			MasterTransportId = state.MasterTransportId2;
		if (flags.Contains(1))
			TimeSignature = state.TimeSignature2;
		if (flags.Contains(2))
			Tempo = state.Tempo2;
		// Sound values are restored only when customized, so a saved state never overwrites the
		// engine's global settings.
		if (IsCustomized() && flags.Contains(8))
		{
			SetSoundsGain(state.SoundsGain);
			SetSoundsEnabled(state.SoundsEnabled);
			SetMeasureSoundsEnabled(state.MeasureSoundsEnabled);
		}
	}

	void IStateful<SavedState>.MergeStates(SavedState target, SavedState source, FlagSet flags)
	{
		if (flags.Contains(4))
			target.MasterTransportId2 = source.MasterTransportId2;
		if (flags.Contains(1))
			target.TimeSignature2 = source.TimeSignature2;
		if (flags.Contains(2))
			target.Tempo2 = source.Tempo2;
		// Unlike LoadState, merging copies the sound fields whenever bit 8 is set, whether or not
		// the song is customized.
		if (flags.Contains(8))
		{
			target.SoundsEnabled = source.SoundsEnabled;
			target.SoundsGain = source.SoundsGain;
			target.MeasureSoundsEnabled = source.MeasureSoundsEnabled;
		}
	}

	void IStateful<SavedState>.SetModified(bool modified)
	{
		_song.MarkModified(modified, ModifySource.MetronomeStateManager);
	}

	public string GetStateTitle()
	{
		return StringTable2.Get(-1952130471);
	}

	IEnumerable<IndexedText> IStatefulObject.GetBehaviourSettings()
	{
		// The offered bits match those tested in LoadState and MergeStates. Bit 8 is listed only
		// while customized.
		yield return new IndexedText(1, Localizer.Localize(StringTable2.Get(-1952090133)));
		yield return new IndexedText(2, Localizer.Localize(StringTable2.Get(-1952064580)));
		yield return new IndexedText(4, Localizer.Localize(StringTable2.Get(-1952105723)));
		if (IsCustomized())
			yield return new IndexedText(8, Localizer.Localize(StringTable2.Get(-1952161718)));
	}

	string IStatefulObject.GetObjectKindName()
	{
		return Localizer.Localize(StringTable2.Get(-1952061379));
	}

	IStateManager IStatefulObject.GetStateManager()
	{
		return _stateManager;
	}

	RackDocument IStatefulObject.GetDocument()
	{
		return _song;
	}

	string IViewModel.GetDisplayName()
	{
		return Localizer.Localize(StringTable2.Get(-1952061379));
	}

	string IViewModel.GetQualifiedName()
	{
		return StringTable2.Get(-1952130471);
	}

	HostTransport IViewModel.GetTransport()
	{
		return _tempoMap.GetLink();
	}

	void IViewModel.OnActivated()
	{
	}

	void IViewModel.OnDeactivated()
	{
	}

	[Configurable("masterTransportId")]
	public string MasterTransportId
	{
		// The value lives in the song's session controller, not in a field here.
		get => _song.GetSessionController().GetEffectiveName();
		set => _song.GetSessionController().SetOverrideName(value);
	}

	/// <summary>
	/// Rewrites saved states that refer to the old id. The live MasterTransportId is left
	/// untouched.
	/// </summary>
	public void ReplaceMasterTransportId(string oldTransportid, string newTransportId)
	{
		// Fixup state manager object references
		foreach (var s in _stateManager.EnumerateStates())
		{
			if (s.MasterTransportId2 == oldTransportid)
				s.MasterTransportId2 = newTransportId;
		}
	}

	internal void Attach()
	{
		// The active settings are read twice, so a song must be present. The player is refreshed
		// afterwards to match current values.
		_tempoMap.SetContainer(GetActiveSettings().GetMonitorGraph());
		_tempoMap.GetLink().SetContainer(GetActiveSettings().GetMonitorGraph());
		SaveTrackStates();
	}

	internal void Detach()
	{
		// Clears what Attach set, for both the tempo map and its link.
		_tempoMap.SetContainer(null);
		_tempoMap.GetLink().SetContainer(null);
	}

	/// <summary>
	/// One saved snapshot, with fields named to match the module's configuration keys.
	/// </summary>
	public sealed class SavedState : BehaviourSettings
	{
		[Configurable("masterTransportId")]
		public string MasterTransportId2;
		[Configurable("timeSignature")]
		public TimeSignature2 TimeSignature2;
		[Configurable("tempo")]
		public int Tempo2;
		[Configurable("soundsEnabled")]
		public bool SoundsEnabled;
		[Configurable("measureSoundsEnabled")]
		public bool MeasureSoundsEnabled;
		[Configurable("soundsGain")]
		public float SoundsGain;
	}
}
