/*
 * Holds the settings of one trigger: the event that fires it, the MIDI action or script it runs,
 * the target it is routed to, its delays, notes and colour. Fields tagged Configurable are
 * persisted under their keys, and hidden write-only properties translate or forward data while
 * loading. Per-state snapshots go through an ObjectStateStore. SaveState captures every field into
 * a SavedState, while LoadState and MergeStates copy only the field groups whose bits are set in
 * the behaviour flags that GetBehaviourSettings lists. SetAction is the one setter that also
 * resets dependent fields.
 */
using System;
using System.Collections;
using System.Text;
using System.Collections.Generic;
using Cantabile;
using Cantabile.Core;
using Cantabile.PluginAPI;
using Cantabile.Racks;
using Cantabile.Triggers;

public sealed class TriggerSlot : IStatefulObject, IStateful<TriggerSlot.SavedState>, ColorTarget
{
	// General
	[Configurable("enabled")]
	private bool _enabled = true;

	[Configurable("eventKind")]
	private TriggerEventKind _triggerEventKind;

	/// <summary>
	/// Public, unlike the other fields, and used by GetStateTitle to number the trigger.
	/// </summary>
	[Configurable("uniqueID")]
	public int UniqueId;

	[Configurable("customTriggerNumber")]
	private int _customTriggerNumber;

	// MIDI Event
	[Configurable("action")]
	private MidiControllerEventKind _action = MidiControllerEventKind.Controller;

	[Configurable("controller")]
	private int _controller;

	[Configurable("controllerValue")]
	private int _controllerValue;

	// Target area
	[Configurable("targetKind")]
	private RoutableObjectKind _targetKind;

	[Configurable("targetName")]
	internal string targetName;

	[Configurable("targetPort")]
	private string _targetPort;

	[Configurable("targetChannel")]
	private int _targetChannel;

	[Configurable("scriptCommand")]
	private string _scriptCommand;

	[Configurable("scriptWorkingDirectory")]
	private string _ScriptWorkingDirectory;

	// Delays
	[Configurable("preDelay")]
	private int _preDelay;

	[Configurable("postDelay")]
	private int _postDelay;

	[Configurable("userNotes")]
	private string _UserNotes;

	[Configurable("slotColor")]
	private BasicColor _SlotColor;

	/// <summary>
	/// Created in the constructor, so the hidden "states" and "stateBehaviour" setters always have
	/// a store to forward into.
	/// </summary>
	[Configurable("stateManager", IsRequired = true)]
	private ObjectStateStore<SavedState> _StateManager;

	public TriggerSlot()
	{
		// The last argument, 127, equals 1+2+4+8+16+32+64, the sum of all seven field-group bits
		// listed in GetBehaviourSettings.
		_StateManager = new ObjectStateStore<SavedState>(this, 5, 127);
	}

	public static string DefaultCaption = StringTable2.GetString(-1951940143);
	public static int UniqueIdLimit = 10000000;

	public bool GetEnabled()
	{
		return _enabled;
	}
	public void SetEnabled(bool value)
	{
		_enabled = value;
	}
	public TriggerEventKind GetEventKind()
	{
		return _triggerEventKind;
	}
	public void SetEventKind(TriggerEventKind value)
	{
		_triggerEventKind = value;
	}

	// Loading
	[Configurable("event", IsHidden = true)]
	public string OldEvent
	{
		set
		{
			// Maps the hidden "event" key by name. The listed names go to current enum members,
			// and both LoadRackState and RackStateLoaded land on RackStateLoad; any other text is
			// parsed as a TriggerEventKind name.
			switch (value)
			{
				case "StartRack":
					_triggerEventKind = TriggerEventKind.RackStart;
					break;

				case "StopRack":
					_triggerEventKind = TriggerEventKind.RackStop;
					break;

				case "LoadRackState":
					_triggerEventKind = TriggerEventKind.RackStateLoad;
					break;

				case "RackStateLoaded":
					_triggerEventKind = TriggerEventKind.RackStateLoad;
					break;

				case "StartSong":
					_triggerEventKind = TriggerEventKind.SongStart;
					break;

				default:
					try
					{
						// Enum.Parse throws on a null or unrecognised name, and the catch turns
						// that into None instead of failing the load.
						_triggerEventKind = (TriggerEventKind)Enum.Parse(typeof(TriggerEventKind), value);
					}
					catch
					{
						// Just in case someone has enum values that don't exist any more somehow
						_triggerEventKind = TriggerEventKind.None;
					}
					break;
			}
		}
	}

	public int GetCustomTriggerNumber()
	{
		return _customTriggerNumber;
	}
	public void SetCustomTriggerNumber(int value)
	{
		_customTriggerNumber = value;
	}

	// MIDI event access methods
	public MidiControllerEventKind GetAction()
	{
		return _action;
	}

	public void SetAction(MidiControllerEventKind midiEvent)
	{
		// Setting the action it already has is a no-op, so controller values survive re-selecting
		// the current action. Any real change clears the script command and working directory,
		// whatever the old and new actions are.
		if (_action != midiEvent)
		{
			// Clear unhelpful fields
			_scriptCommand = null;
			_ScriptWorkingDirectory = null;

			// Reset contents
			switch (midiEvent)
			{
				// These three always reset, even when switching among them: for example, going
				// from Note to NoteOff turns a controller number of 72 back into 60.
				case MidiControllerEventKind.Note:
				case MidiControllerEventKind.ProgramChange:
				case MidiControllerEventKind.NoteOff:
					_controller = 60;
					_controllerValue = 0;
					break;

				default:
					// Moves within the registered-parameter kinds, moves within the
					// controller-like kinds, and moves from FineController to a controller-like
					// kind all keep the current number and value.
					if (MidiControllerEventInfo.IsRegisteredParameter(_action) && MidiControllerEventInfo.IsRegisteredParameter(midiEvent))
						break;

					if (MidiControllerEventInfo.IsControllerLike(_action) && MidiControllerEventInfo.IsControllerLike(midiEvent))
						break;

					if (_action == MidiControllerEventKind.FineController && MidiControllerEventInfo.IsControllerLike(midiEvent))
						break;

					// Going from a controller-like kind to FineController keeps numbers 0 to 31
					// and resets larger ones: controller 7 stays 7, while controller 64 becomes 0
					// with value 0.
					if (MidiControllerEventInfo.IsControllerLike(_action) && midiEvent == MidiControllerEventKind.FineController)
					{
						if (_controller > 31)
						{
							_controller = 0;
							_controllerValue = 0;
						}
					}
					else if (midiEvent == MidiControllerEventKind.BankedProgramChange)
					{
						// BankedProgramChange and every remaining kind reset both the controller
						// and the value to 0.
						_controller = 0;
						_controllerValue = 0;
					}
					else
					{
						_controller = 0;
						_controllerValue = 0;
					}
					break;
			}

			// The new action is stored only after the reset logic, because every test above
			// compares against the old value still in _action.
			_action = midiEvent;
		}
	}

	public int GetController()
	{
		return _controller;
	}
	public void SetController(int value)
	{
		_controller = value;
	}

	public int GetControllerValue()
	{
		return _controllerValue;
	}
	public void SetControllerValue(int value)
	{
		_controllerValue = value;
	}

	public RoutableObjectKind GetTargetKind()
	{
		return _targetKind;
	}
	public void SetTargetKind(RoutableObjectKind value)
	{
		_targetKind = value;
	}

	public string GetTargetName()
	{
		return targetName;
	}
	public void SetTargetName(string value)
	{
		targetName = value;
	}

	public string GetTargetPort()
	{
		return _targetPort;
	}
	public void SetTargetPort(string value)
	{
		_targetPort = value;
	}


	public int GetTargetChannel()
	{
		return _targetChannel;
	}
	public void SetTargetChannel(int value)
	{
		_targetChannel = value;
	}

	public string GetScriptCommand()
	{
		return _scriptCommand;
	}
	public void SetScriptCommand(string value)
	{
		_scriptCommand = value;
	}

	public string GetScriptWorkingDirectory()
	{
		return _ScriptWorkingDirectory;
	}
	public void SetScriptWorkingDirectory(string value)
	{
		_ScriptWorkingDirectory = value;
	}

	public int GetPreDelay()
	{
		return _preDelay;
	}
	public void SetPreDelay(int value)
	{
		_preDelay = value;
	}

	public int GetPostDelay()
	{
		return _postDelay;
	}
	public void SetPostDelay(int value)
	{
		_postDelay = value;
	}

	public string GetUserNotes()
	{
		return _UserNotes;
	}
	public void SetUserNotes(string value)
	{
		_UserNotes = value;
	}

	/// <summary>
	/// Implements the ColorTarget colour over the persisted slotColor field.
	/// </summary>
	public BasicColor Color
	{
		get { return _SlotColor; }
		set { _SlotColor = value; }
	}

	[Configurable("states", IsHidden = true)]
	private Dictionary<long, SavedState> UpdatedSavedStates
	{
		// Hidden write-only key: loaded per-state snapshots are passed straight to the state
		// store.
		set { _StateManager.SetStates(value); }
	}

	// Stateful model
	[Configurable("stateBehaviour", IsHidden = true)]
	private int UpdatedStateBehaviour
	{
		// Hidden write-only key: the loaded behaviour flags are passed straight to the state
		// store.
		set { _StateManager.SetBehaviour(value); }
	}

	string IStateful<SavedState>.ObjectKindName => StringTable2.GetString(-1952059558);

	/// <summary>
	/// Captures every field regardless of mode; filtering by group happens only in LoadState and
	/// MergeStates.
	/// </summary>
	SavedState IStateful<SavedState>.SaveState(FlagSet mode)
	{
		return new SavedState()
		{
			Enabled = _enabled,
			TriggerEvent = _triggerEventKind,
			CustomTriggerNumber = _customTriggerNumber,
			Action = _action,
			Controller = _controller,
			ControllerValue = _controllerValue,
			TargetKind = _targetKind,
			TargetPort = _targetPort,
			TargetName = targetName,
			TargetChannel = _targetChannel,
			ScriptCommand = _scriptCommand,
			ScriptWorkingDirectory = _ScriptWorkingDirectory,
			PreDelay = _preDelay,
			PostDelay = _postDelay,
			UserNotes = _UserNotes,
			SlotColor = _SlotColor,
		};
	}

	/// <summary>
	/// A state built for a missing entry has SavedBehaviour 1 and Enabled false; all its other
	/// fields keep their defaults.
	/// </summary>
	SavedState IStateful<SavedState>.CreateMissingState()
	{
		return new SavedState()
		{
			SavedBehaviour = 1,
			Enabled = false,
		};
	}

	/// <summary>
	/// Each bit of m restores one field group: 1 enabled, 2 event and custom number, 4 action,
	/// controller and value, 8 target and script fields, 16 delays, 32 notes, 64 colour. With m
	/// holding 1 and 16, only the enabled flag and both delays change.
	/// </summary>
	void IStateful<SavedState>.LoadState(SavedState s, FlagSet m)
	{
		if (m.Contains(1))
		{
			_enabled = s.Enabled;
		}

		if (m.Contains(2))
		{
			_triggerEventKind = s.TriggerEvent;
			_customTriggerNumber = s.CustomTriggerNumber;
		}

		if (m.Contains(4))
		{
			_action = s.Action;
			_controller = s.Controller;
			_controllerValue = s.ControllerValue;
		}

		if (m.Contains(8))
		{
			_targetKind = s.TargetKind;
			_targetPort = s.TargetPort;
			targetName = s.TargetName;
			_targetChannel = s.TargetChannel;
			_scriptCommand = s.ScriptCommand;
			_ScriptWorkingDirectory = s.ScriptWorkingDirectory;
		}

		if (m.Contains(16))
		{
			_preDelay = s.PreDelay;
			_postDelay = s.PostDelay;
		}

		if (m.Contains(32))
		{
			_UserNotes = s.UserNotes;
		}

		if (m.Contains(64))
		{
			_SlotColor = s.SlotColor;
		}
	}

	/// <summary>
	/// Copies the same bit-selected groups from s into r and leaves r's other groups untouched, so
	/// the grouping must stay in step with LoadState and GetBehaviourSettings.
	/// </summary>
	void IStateful<SavedState>.MergeStates(SavedState r, SavedState s, FlagSet m)
	{
		if (m.Contains(1))
		{
			r.Enabled = s.Enabled;
		}

		if (m.Contains(2))
		{
			r.TriggerEvent = s.TriggerEvent;
			r.CustomTriggerNumber = s.CustomTriggerNumber;
		}

		if (m.Contains(4))
		{
			r.Action = s.Action;
			r.Controller = s.Controller;
			r.ControllerValue = s.ControllerValue;
		}

		if (m.Contains(8))
		{
			r.TargetKind = s.TargetKind;
			r.TargetPort = s.TargetPort;
			r.TargetName = s.TargetName;
			r.TargetChannel = s.TargetChannel;
			r.ScriptCommand = s.ScriptCommand;
			r.ScriptWorkingDirectory = s.ScriptWorkingDirectory;
		}

		if (m.Contains(16))
		{
			r.PreDelay = s.PreDelay;
			r.PostDelay = s.PostDelay;
		}

		if (m.Contains(32))
		{
			r.UserNotes = s.UserNotes;
		}

		if (m.Contains(64))
		{
			r.SlotColor = s.SlotColor;
		}
	}

	/// <summary>
	/// Modification notices from the state machinery have no effect on this object.
	/// </summary>
	void IStateful<SavedState>.SetModified(bool b)
	{
	}

	public string GetStateTitle()
	{
		return String.Format(AppResources.TriggerNumber, UniqueId);
	}

	IEnumerable<IndexedText> IStatefulObject.GetBehaviourSettings()
	{
		// These bit values label the groups that LoadState and MergeStates test, in the same
		// order.
		yield return new IndexedText(1, Localizer.Localize(StringTable2.GetString(-1952088050)));
		yield return new IndexedText(2, Localizer.Localize(StringTable2.GetString(-1952059845)));
		yield return new IndexedText(4, Localizer.Localize(StringTable2.GetString(-1952057523)));
		yield return new IndexedText(8, Localizer.Localize(StringTable2.GetString(-1952063050)));
		yield return new IndexedText(16, Localizer.Localize(StringTable2.GetString(-1952088017)));
		yield return new IndexedText(32, Localizer.Localize(StringTable2.GetString(-1952088004)));
		yield return new IndexedText(64, Localizer.Localize(StringTable2.GetString(-1952088030)));
	}

	IStateManager IStatefulObject.GetStateManager()
	{
		return _StateManager;
	}

	string IStatefulObject.GetObjectKindName()
	{
		return Localizer.Localize(StringTable2.GetString(-1952059558));
	}

	/// <summary>
	/// A trigger slot has no owning document to give; asking for one always throws
	/// InvalidOperationException.
	/// </summary>
	RackDocument IStatefulObject.GetDocument()
	{
		throw new InvalidOperationException();
	}

	/// <summary>
	/// Snapshot of every TriggerSlot field for one state. Its event is stored under the key
	/// "event", not the "eventKind" key the slot itself uses.
	/// </summary>
	public sealed class SavedState : BehaviourSettings
	{
		[Configurable("enabled")]
		public bool Enabled;

		[Configurable("event")]
		public TriggerEventKind TriggerEvent;

		[Configurable("customTriggerNumber")]
		public int CustomTriggerNumber;

		[Configurable("action")]
		public MidiControllerEventKind Action;

		[Configurable("controller")]
		public int Controller;

		[Configurable("controllerValue")]
		public int ControllerValue;

		[Configurable("targetKind")]
		public RoutableObjectKind TargetKind;

		[Configurable("targetName")]
		public string TargetName;

		[Configurable("targetPort")]
		public string TargetPort;

		[Configurable("targetChannel")]
		public int TargetChannel;

		[Configurable("scriptCommand")]
		public string ScriptCommand;

		[Configurable("scriptWorkingDirectory")]
		public string ScriptWorkingDirectory;

		[Configurable("preDelay")]
		public int PreDelay;

		[Configurable("postDelay")]
		public int PostDelay;

		[Configurable("userNotes")]
		public string UserNotes;

		[Configurable("slotColor")]
		public BasicColor SlotColor;
	}

	public sealed class EmptyState
	{
	}

	// A trigger can be routed unless its action is ExecuteExternal or a script action
	public bool IsRoutable()
	{
		// ExecuteProgram and ExecuteShellScript are excluded through IsScriptAction.
		return _action != MidiControllerEventKind.ExecuteExternal && !IsScriptAction();
	}

	public bool IsRackTrigger()
	{
		// Only the six Extended kinds count as rack triggers; every other event kind returns
		// false.
		switch (_triggerEventKind)
		{
			case TriggerEventKind.Extended1:
			case TriggerEventKind.Extended2:
			case TriggerEventKind.Extended3:
			case TriggerEventKind.Extended4:
			case TriggerEventKind.Extended5:
			case TriggerEventKind.Extended6:
				return true;
		}

		return false;
	}

	public bool IsScriptAction()
	{
		// ExecuteProgram, ExecuteShellScript and ExecuteExternal are the only actions treated as
		// scripts.
		switch (_action)
		{
			case MidiControllerEventKind.ExecuteProgram:
			case MidiControllerEventKind.ExecuteShellScript:
			case MidiControllerEventKind.ExecuteExternal:
				return true;
		}

		return false;
	}

	// Unify rack start/state-load triggers into song start/state-load triggers
	public static TriggerEventKind ToSongTrigger(TriggerEventKind kind)
	{
		// Rack unload and stop map to their song counterparts as well, so RackStateUnload gives
		// SongStateUnload; any other kind, including the song kinds, is returned unchanged.
		switch (kind)
		{
			case TriggerEventKind.RackStart:
				return TriggerEventKind.SongStart;
			case TriggerEventKind.RackStateLoad:
				return TriggerEventKind.SongStateLoad;
			case TriggerEventKind.RackStateUnload:
				return TriggerEventKind.SongStateUnload;
			case TriggerEventKind.RackStop:
				return TriggerEventKind.SongStop;
		}
		return kind;
	}
}
