/*
 * Converts the trigger slots held in this list into parameter bindings inside a rack document's
 * item list, then empties the list. Each slot gets a new binding in the default group. Its enabled
 * flag, delays, colour, ID and notes are copied, its event kind maps to a source object and
 * binding point, and its MIDI action maps to a target object, binding point and parameter. The
 * slot's behaviour flags are remapped onto the binding's state manager. Every scene's saved slot
 * state is converted with CopyControllerMapping and imported under the same scene ID. A shared ref
 * flag is cleared once any slot keeps per-scene events or external states that stop shortcuts from
 * chaining.
 */
using Cantabile.Core;
using Cantabile.Triggers;
using System.Collections.Generic;
using System.Linq;

public sealed class TriggerMappingCollection : List<TriggerSlot>
{
	RackDocument document;
	/// <summary>
	/// Stored under the nextUniqueID key and starts at 1.
	/// </summary>
	[Configurable("nextUniqueID")]
	public int NextUniqueId = 1;

	public TriggerMappingCollection(RackDocument parent)
	{
		SetDocument(parent);
	}

	public RackDocument GetDocument() { return document; }
	internal void SetDocument(RackDocument value) { document = value; }

	/// <summary>
	/// Bindings are added to the default group in list order. canChainShortcuts is only ever set to
	/// false here, so one blocking slot keeps it false for all slots after it.
	/// </summary>
	public void ApplyMappings(ItemList items, ref bool canChainShortcuts)
	{
		foreach (var item in this)
		{
			var binding = new ParameterBinding();
			// The binding joins the group before its fields are filled, so it is already in the
			// document when ApplyMapping runs.
			items.GetDefaultGroup().AddItem(binding);
			ApplyMapping(item, binding, ref canChainShortcuts);
		}
		// Clearing afterwards means a second call adds nothing, instead of creating duplicate
		// bindings for the same slots.
		Clear();
	}

	/// <summary>
	/// Fills the binding in three passes: source from the event kind, then target from the action,
	/// then per-scene states. Event kinds not listed in the first switch leave the source unset.
	/// Actions not listed in the second switch keep only the generic target set above it.
	/// </summary>
	void ApplyMapping(TriggerSlot item, ParameterBinding binding, ref bool canChainShortcuts)
	{
		binding.SetEnabled(item.GetEnabled());
		binding.SetPreDelay(item.GetPreDelay());
		binding.SetPostDelay(item.GetPostDelay());
		binding.Color = item.Color;
		// The binding ID is the slot ID offset by TriggerSlot.UniqueIdLimit rather than the slot
		// ID itself.
		binding.uniqueId = item.UniqueId + TriggerSlot.UniqueIdLimit;
		binding.SetUserNotes(item.GetUserNotes());

		switch (item.GetEventKind())
		{
			case TriggerEventKind.SongStart:
				binding.SetSourceObject(StringTable2.cca(-1952058198));
				binding.SetSourceBindingPointName(StringTable2.cca(-1952059704));
				break;

			case TriggerEventKind.SongStop:
				binding.SetSourceObject(StringTable2.cca(-1952058198));
				binding.SetSourceBindingPointName(StringTable2.cca(-1952059672));
				break;

			case TriggerEventKind.SongStateLoad:
				binding.SetSourceObject(StringTable2.cca(-1952058110));
				binding.SetSourceBindingPointName(StringTable2.cca(-1952059704));
				break;

			case TriggerEventKind.SongStateUnload:
				binding.SetSourceObject(StringTable2.cca(-1952058110));
				binding.SetSourceBindingPointName(StringTable2.cca(-1952059672));
				break;

			case TriggerEventKind.TransportPlay:
				binding.SetSourceObject(StringTable2.cca(-1952087503));
				binding.SetSourceBindingPointName(StringTable2.cca(-1952055382));
				break;

			case TriggerEventKind.TransportPause:
				binding.SetSourceObject(StringTable2.cca(-1952087503));
				binding.SetSourceBindingPointName(StringTable2.cca(-1952056246));
				break;

			case TriggerEventKind.TransportResume:
				binding.SetSourceObject(StringTable2.cca(-1952087503));
				binding.SetSourceBindingPointName(StringTable2.cca(-1952056220));
				break;

			case TriggerEventKind.TransportStop:
				binding.SetSourceObject(StringTable2.cca(-1952087503));
				binding.SetSourceBindingPointName(StringTable2.cca(-1952056320));
				break;

			case TriggerEventKind.TransportPlayOrResume:
				binding.SetSourceObject(StringTable2.cca(-1952087503));
				binding.SetSourceBindingPointName(StringTable2.cca(-1952056288));
				break;

			case TriggerEventKind.TransportStopOrPause:
				binding.SetSourceObject(StringTable2.cca(-1952087503));
				binding.SetSourceBindingPointName(StringTable2.cca(-1952056078));
				break;

			case TriggerEventKind.CustomEvent:
				binding.SetSourceObject(StringTable2.cca(-1952087161));
				binding.SetSourceBindingPointName(StringTable2.cca(-1952087192));
				// Only custom events carry a number, and it is passed on as the source controller.
				binding.SetSourceController(item.GetCustomTriggerNumber());
				break;

			case TriggerEventKind.RackStart:
				binding.SetSourceObject(StringTable2.cca(-1952059732));
				binding.SetSourceBindingPointName(StringTable2.cca(-1952059704));
				break;

			case TriggerEventKind.RackStop:
				binding.SetSourceObject(StringTable2.cca(-1952059732));
				binding.SetSourceBindingPointName(StringTable2.cca(-1952059672));
				break;

			case TriggerEventKind.RackStateLoad:
				binding.SetSourceObject(StringTable2.cca(-1952059632));
				binding.SetSourceBindingPointName(StringTable2.cca(-1952059704));
				break;

			case TriggerEventKind.RackStateUnload:
				binding.SetSourceObject(StringTable2.cca(-1952059632));
				binding.SetSourceBindingPointName(StringTable2.cca(-1952059672));
				break;
		}

		// Every action except ExecuteExternal first gets the generic MIDI target. The target
		// object is built from the target kind, name and port. The binding point is built from the
		// channel plus one, so channel 0 is formatted as 1. The controller value becomes the range
		// maximum.
		if (item.GetAction() != MidiControllerEventKind.ExecuteExternal)
		{
			binding.SetTargetObject(string.Format(StringTable2.cca(-1952061274), item.GetTargetKind().ToString(), item.GetTargetName(), item.GetTargetPort()));
			binding.SetTargetBindingPointName(string.Format(StringTable2.cca(-1952061237), item.GetTargetChannel() + 1));
			binding.SetTargetMidiEventKind(item.GetAction());
			binding.SetTargetParameter(item.GetController());
			binding.TargetRangeMax = item.GetControllerValue();
		}

		switch (item.GetAction())
		{
			case MidiControllerEventKind.ProgramChange:
			case MidiControllerEventKind.SongSelect:
				// For program and song select, the controller value set above is replaced: the
				// controller number becomes the range maximum, and the parameter is set to -1.
				binding.TargetRangeMax = binding.GetTargetParameter();
				binding.SetTargetParameter(-1);
				break;

			case MidiControllerEventKind.BankedProgramChange:
				// Three 7-bit fields held at bits 16, 8 and 0 are packed into bits 14, 7 and 0.
				// For example, 0x010203 gives 0x4000 | 0x100 | 0x03 = 0x4103 (16643).
				binding.TargetRangeMax = ((binding.GetTargetParameter() & 0x7f0000) >> 2) | ((binding.GetTargetParameter() & 0x0007f00) >> 1) | ((binding.GetTargetParameter() & 0x000007f) >> 0);
				binding.SetTargetParameter(-1);
				break;

			case MidiControllerEventKind.SysEx:
				// The slot's script command holds the SysEx bytes, which are stored on the binding
				// through FormatHexBytes.
				binding.SetSysExData(ParameterBinding.FormatHexBytes(item.GetScriptCommand()));
				break;

			case MidiControllerEventKind.ExecuteExternal:
				binding.SetTargetObject(StringTable2.cca(-1952061731));
				binding.SetTargetBindingPointName(StringTable2.cca(-1952061933));
				// For external commands, the command and working directory go into two separate
				// script lines. CopyControllerMapping instead joins them into one string
				// parameter.
				binding.SetScriptFirstLine( item.GetScriptCommand());
				binding.SetScriptSecondLine( item.GetScriptWorkingDirectory());
				break;

			case MidiControllerEventKind.TransportPlay:
				binding.SetTargetObject(StringTable2.cca(-1952087503));
				binding.SetTargetBindingPointName(StringTable2.cca(-1952055506));
				break;

			case MidiControllerEventKind.TransportPause:
				binding.SetTargetObject(StringTable2.cca(-1952087503));
				binding.SetTargetBindingPointName(StringTable2.cca(-1952055340));
				break;

			case MidiControllerEventKind.TransportStop:
				binding.SetTargetObject(StringTable2.cca(-1952087503));
				binding.SetTargetBindingPointName(StringTable2.cca(-1952055300));
				break;
		}

		var sourceStates = ((IStatefulObject)item).GetStateManager();
		var targetStates = ((IStatefulObject)binding).GetStateManager();
		// Source behaviour flags are renumbered onto the binding: 1→1, 64→4, 32→2 and 16→16, and
		// target flag 8 is set if either source flag 8 or 4 is set. The external flags follow the
		// same mapping.
		targetStates.SetBehaviourFlag(1, sourceStates.GetBehaviourFlag(1));
		targetStates.SetBehaviourFlag(4, sourceStates.GetBehaviourFlag(64));
		targetStates.SetBehaviourFlag(8, sourceStates.GetBehaviourFlag(8) || sourceStates.GetBehaviourFlag(4));
		targetStates.SetBehaviourFlag(2, sourceStates.GetBehaviourFlag(32));
		targetStates.SetBehaviourFlag(16, sourceStates.GetBehaviourFlag(16));
		targetStates.SetExternalBehaviourFlag(1, sourceStates.GetExternalBehaviourFlag(1));
		targetStates.SetExternalBehaviourFlag(4, sourceStates.GetExternalBehaviourFlag(64));
		targetStates.SetExternalBehaviourFlag(8, sourceStates.GetExternalBehaviourFlag(8) || sourceStates.GetExternalBehaviourFlag(4));
		targetStates.SetExternalBehaviourFlag(2, sourceStates.GetExternalBehaviourFlag(32));
		targetStates.SetExternalBehaviourFlag(16, sourceStates.GetExternalBehaviourFlag(16));

		if (canChainShortcuts)
		{
			if (sourceStates.GetBehaviourFlag(2))
			{
				// Collects the distinct trigger events across the scenes where this slot's saved
				// state exists and is enabled. More than one distinct event means the slot fires
				// on different events per scene.
				var distinctEventNames = GetDocument().GetStates()
					.Select(x => sourceStates.ExportState(x.GetId()))
					.Where(x => x != null)
					.OfType<TriggerSlot.SavedState>()
					.Where(x => x.Enabled)
					.Select(x => x.TriggerEvent)
					.Distinct()
					.ToList();
				if (distinctEventNames.Count > 1)
					canChainShortcuts = false;
			}

			// Any slot with external flag 2 set clears the flag, whatever its events are.
			if (sourceStates.GetExternalBehaviourFlag(2))
				canChainShortcuts = false;
		}

		// Scenes with no exported state for this slot are skipped, so the binding gets no imported
		// state for them.
		foreach (var scene in GetDocument().GetStates())
		{
			var controllerTargetInfo = (TriggerSlot.SavedState)sourceStates.ExportState(scene.GetId());
			if (controllerTargetInfo != null)
			{
				// When flag 8 is clear, the saved state's target, port and script fields are
				// overwritten with the slot's live values before conversion. When flag 4 is clear,
				// the same happens to the action, controller and value.
				if (!sourceStates.GetBehaviourFlag(8))
				{
					controllerTargetInfo.TargetChannel = item.GetTargetChannel();
					controllerTargetInfo.TargetKind = item.GetTargetKind();
					controllerTargetInfo.TargetName = item.GetTargetName();
					controllerTargetInfo.TargetPort = item.GetTargetPort();
					controllerTargetInfo.ScriptCommand = item.GetScriptCommand();
					controllerTargetInfo.ScriptWorkingDirectory = item.GetScriptWorkingDirectory();
				}
				if (!sourceStates.GetBehaviourFlag(4))
				{
					controllerTargetInfo.Action = item.GetAction();
					controllerTargetInfo.Controller = item.GetController();
					controllerTargetInfo.ControllerValue = item.GetControllerValue();
				}

				var nt = new ParameterBinding.SavedState();
				CopyControllerMapping(controllerTargetInfo, nt);
				// The converted state is imported under the same scene ID it was exported from.
				targetStates.ImportState(scene.GetId(), nt);
			}
		}
	}

	/// <summary>
	/// Does the same action-to-target mapping as ApplyMapping, but on saved state fields, and
	/// always writes version 2.
	/// </summary>
	public static void CopyControllerMapping(TriggerSlot.SavedState source, ParameterBinding.SavedState dest)
	{
		dest.version = 2;
		dest.enabled = source.Enabled;
		dest.preDelay = source.PreDelay;
		dest.postDelay = source.PostDelay;
		dest.slotColor = source.SlotColor;
		if (source.Action != MidiControllerEventKind.ExecuteExternal)
		{
			dest.targetObject = string.Format(StringTable2.cca(-1952061274), source.TargetKind.ToString(), source.TargetName, source.TargetPort);
			dest.targetBindingPoint = string.Format(StringTable2.cca(-1952061237), source.TargetChannel + 1);
			dest.targetMidiEventKind = source.Action;
			dest.targetParameter = source.Controller;
			dest.targetRangeMax = source.ControllerValue;
		}
		switch (source.Action)
		{
			case MidiControllerEventKind.ProgramChange:
			case MidiControllerEventKind.SongSelect:
				// This relies on the block above having already copied Controller into
				// targetParameter.
				dest.targetRangeMax = dest.targetParameter;
				dest.targetParameter = -1;
				break;

			case MidiControllerEventKind.BankedProgramChange:
				// This gives the same packing as in ApplyMapping, written with shifts: bits 16 and
				// 8 become 14 and 7, so 0x010203 also gives 16643.
				dest.targetRangeMax = ((source.Controller >> 16) & 0x7f) << (7 + 7) | ((source.Controller >> 8) & 0x7f) << 7 | (source.Controller & 0x7f);
				dest.targetParameter = -1;
				break;

			case MidiControllerEventKind.SysEx:
				// Here the raw script command is stored as is, whereas ApplyMapping passes it
				// through FormatHexBytes.
				dest.stringParameter = source.ScriptCommand;
				break;

			case MidiControllerEventKind.ExecuteExternal:
				// The command and working directory are joined into one string by a format. The
				// target object and binding point are set only in this case, because the generic
				// block above skipped ExecuteExternal.
				dest.stringParameter = string.Format(StringTable2.cca(-1952087590), source.ScriptCommand, source.ScriptWorkingDirectory);
				dest.targetObject = StringTable2.cca(-1952061731);
				dest.targetBindingPoint = StringTable2.cca(-1952061933);
				break;

			case MidiControllerEventKind.TransportPlay:
				dest.targetObject = StringTable2.cca(-1952087503);
				dest.targetBindingPoint = StringTable2.cca(-1952055506);
				break;

			case MidiControllerEventKind.TransportPause:
				dest.targetObject = StringTable2.cca(-1952087503);
				dest.targetBindingPoint = StringTable2.cca(-1952055340);
				break;

			case MidiControllerEventKind.TransportStop:
				dest.targetObject = StringTable2.cca(-1952087503);
				dest.targetBindingPoint = StringTable2.cca(-1952055300);
				break;

		}


	}
}
