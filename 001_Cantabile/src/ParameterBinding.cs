/*
 * Connects one named source binding point to one named target binding point inside a rack document
 * and carries values from the first to the second. Editing setters store the source and target
 * settings and finish in RefreshAndRaise, which rebuilds a live binding and then raises change and
 * save notifications. Bind resolves both ends by stored name or alias, caches a BindingMode
 * derived from the two kinds, and attaches a MIDI hook (driving a native processor or the managed
 * OnMidiHookValue path), a keystroke-style listener, or a change subscription. Values then flow
 * through SendValue, which reshapes them by mode and either emits MIDI through the document's
 * router or hands them to ApplyValue, at once or on a scheduled sequence. The IStateful members
 * save, load and merge groups of settings chosen by flag bits, while the Configurable members form
 * the persisted JSON shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PetaJson;
using GuiKit;
using Cantabile;
using Cantabile.Core;
using Cantabile.Racks;

/// <summary>
/// Instances are attached to a PlaylistItem through SetOwner; most lookups walk owner, rack node
/// and document and give up with null, or throw in Bind, when a link is missing.
/// </summary>
public sealed class ParameterBinding : IStatefulObject, IStateful<ParameterBinding.SavedState>, ColorTarget, IJsonLoading, IJsonLoaded, ITriggerable
{
	public ParameterBinding()
	{
		// The curve starts as kind None with input and output both 0..1; CurveKind and CurveAmount
		// later edit this same instance, and Bind hands its handle to the native processor.
		this.stateStore = new ObjectStateStore<ParameterBinding.SavedState>(this, 0, 63);
		this.curve = new CurveMapping
		{
			CurveKind = Cantabile.Core.CurveKind.None,
			InputMin = 0.0,
			InputMax = 1.0,
			OutputMin = 0.0,
			OutputMax = 1.0
		};
	}

	/// <summary>
	/// The getter reads the owner's UniqueId and so needs an owner; the setter writes groupNumber,
	/// which the getter does not read.
	/// </summary>
	[Configurable("groupId")]
	public int GroupID
	{
		get
		{
			return this.GetOwner().UniqueId;
		}
		set
		{
			this.groupNumber = value;
		}
	}

	public PlaylistItem GetOwner()
	{
		return this.owner;
	}

	public void SetOwner(PlaylistItem value)
	{
		this.owner = value;
	}

	/// <summary>
	/// Null when there is no owner; otherwise the list that holds the owning item.
	/// </summary>
	public ItemList GetRackNode()
	{
		PlaylistItem item = this.GetOwner();
		if (item == null)
		{
			return null;
		}
		return item.GetOwner();
	}

	/// <summary>
	/// Returns null at the first missing link of owner, rack node and document; Bind's
	/// preconditions, SysEx variables and SetModified all depend on this chain.
	/// </summary>
	public RackDocument GetSourceContainer()
	{
		ItemList list = this.GetRackNode();
		if (list == null)
		{
			return null;
		}
		return list.GetDocument();
	}

	/// <summary>
	/// Disabled whenever CanBind fails; Unresolved only when Bind set isBound but could not resolve
	/// a source; Normal otherwise, including a binding that was never bound.
	/// </summary>
	public BindingStatus GetBindingStatus()
	{
		if (!this.CanBind())
		{
			return BindingStatus.Disabled;
		}
		if (!this.isBound || this.boundSource != null)
		{
			return BindingStatus.Normal;
		}
		return BindingStatus.Unresolved;
	}

	public void BindAndNotify()
	{
		// Bind throws when the owner chain is incomplete, and in that case no change notification
		// is raised.
		this.Bind();
		this.RaiseChanged();
	}

	public void UnbindAndNotify()
	{
		this.Unbind();
		this.RaiseChanged();
	}

	public void ResetSequenceIndex()
	{
		// Both counters are reset because a live native processor keeps its own count, which
		// Unbind copies back into sequenceCounter.
		this.sequenceCounter = 0;
		if (this.processor != null)
		{
			this.processor.SetCount(0);
		}
	}

	/// <summary>
	/// Stored for the next Bind to apply to a new hook; an existing hook is updated in place
	/// without a rebind.
	/// </summary>
	internal void SetMidiRange(int channel, int note)
	{
		this.hookChannel = channel;
		this.hookNote = note;
		if (this.midiHook != null)
		{
			this.midiHook.SetChannel(channel);
			this.midiHook.SetNote(note);
		}
	}

	private void Bind()
	{
		if (this.GetRackNode() == null)
		{
			// A missing rack node or document is treated as a caller error rather than as an
			// unresolved binding.
			throw new InvalidOperationException(StringTable2.Get(-1952087862));
		}
		if (this.GetSourceContainer() == null)
		{
			throw new InvalidOperationException(StringTable2.Get(-1952087837));
		}
		// Clearing the cached value makes GetCurrentValue read the source afresh; pending range
		// resets left by JSON loading are applied before the ranges are copied into the active
		// fields below.
		this.lastValue = null;
		this.ApplyPendingRangeUpdates();
		// Without the feature isBound stays false, so the status reads Normal and RebindIfBound
		// does nothing.
		if (!AppInfo.HasEdition(FeatureFlag.Bindings))
		{
			return;
		}
		// Set before either end is resolved: if resolution fails, isBound with a null boundSource
		// makes GetBindingStatus report Unresolved, and Unbind still runs its cleanup.
		this.isBound = true;
		if (!this.CanBind())
		{
			return;
		}
		// Cached here; SendValue, UseNativeProcessor and jump prevention use this value until the
		// next rebind, not a fresh GetMode.
		this.mode = this.GetMode();
		if (this.mode == BindingMode.Invalid)
		{
			return;
		}
		this.boundSource = this.FindSourceTarget();
		this.boundTarget = this.FindTargetBindingPoint();
		// A half-resolved pair is dropped so later checks can test either field alone.
		if (this.boundSource == null || this.boundTarget == null)
		{
			this.boundSource = null;
			this.boundTarget = null;
			return;
		}
		this.sourcePoint = ItemLookupExtensions.FindItemByName(this.boundSource, false, this.sourceBindingPointName);
		this.targetPoint = ItemLookupExtensions.FindItemByName(this.boundTarget, true, this.targetBindingPointName);
		if (this.sourcePoint.Kind == BindingPointKind.None || this.targetPoint.Kind == BindingPointKind.None)
		{
			this.boundSource = null;
			this.boundTarget = null;
			return;
		}
		// The active values are working copies; the stored ranges can hold float.MaxValue as a
		// gain placeholder, and only these copies get it replaced.
		this.activeSourceMin = this.sourceRangeMin;
		this.activeSourceMax = this.sourceRangeMax;
		this.activeTargetMin = this.targetRangeMin;
		this.activeTargetMax = this.targetRangeMax;
		// For a gain-level end, a float.MaxValue bound is replaced by the gain curve's value at
		// position 1.0.
		if (this.sourcePoint.Kind == BindingPointKind.GainLevel)
		{
			TimelineRulerConfig gainCurve = HostController.GetInstance().GetMidiGainCurve();
			if (this.activeSourceMin == float.MaxValue)
			{
				this.activeSourceMin = (float)gainCurve.CurveFromPosition(1.0);
			}
			if (this.activeSourceMax == float.MaxValue)
			{
				this.activeSourceMax = (float)gainCurve.CurveFromPosition(1.0);
			}
		}
		if (this.targetPoint.Kind == BindingPointKind.GainLevel)
		{
			TimelineRulerConfig gainCurve2 = HostController.GetInstance().GetMidiGainCurve();
			if (this.activeTargetMin == float.MaxValue)
			{
				this.activeTargetMin = (float)gainCurve2.CurveFromPosition(1.0);
			}
			if (this.activeTargetMax == float.MaxValue)
			{
				this.activeTargetMax = (float)gainCurve2.CurveFromPosition(1.0);
			}
		}
		// MIDI sources are driven by a hook placed in the source's child host; this branch ends in
		// return, so no subscription or initial trigger follows.
		if (this.sourcePoint.Kind == BindingPointKind.Midi)
		{
			this.midiHook = new MidiControllerHook();
			this.midiHook.SetEventKind(this.sourceMidiEventKind);
			this.midiHook.SetControllerValue(this.sourceController);
			this.midiHook.SetControllerNumber(this.sourcePoint.Id);
			this.midiHook.SetRoutingMode(this.routingMode);
			this.midiHook.SetChannel(this.hookChannel);
			this.midiHook.SetNote(this.hookNote);
			// The native processor turns MIDI into MIDI itself, so the hook's managed callback
			// only raises the triggered notification.
			if (this.UseNativeProcessor())
			{
				this.processor = new NativeProcessor();
				this.processor.SetHandle((this.boundTarget as IHasInputPort).GetInputPort());
				this.processor.SetPointer(new ProcessorSettings
				{
					TargetId = this.targetPoint.Id,
					TargetEventKind = this.targetMidiEventKind,
					TargetParameter = this.targetParameter,
					Inverted = this.switchMode == SwitchMode.Inverted,
					LatchMode = this.latchMode,
					Mode = this.mode,
					SourceMax = this.activeSourceMax,
					SourceMin = this.activeSourceMin,
					TargetMax = this.activeTargetMax,
					TargetMin = this.activeTargetMin,
					Curve = this.curve.GetHandle(),
					OutOfRangeMode = this.outOfRangeMode
				});
				// Each sequence level is pushed in order, then the count is restored from
				// sequenceCounter so a rebind resumes mid-sequence.
				if (this.TargetSequence != null)
				{
					EnumerableExtensions2.ForEach<float>(this.TargetSequence, delegate(float level)
					{
						this.processor.SetLevel(level);
					});
				}
				this.processor.SetCount(this.sequenceCounter);
				this.midiHook.SetValueChanged(delegate(MidiControllerEventInfo e)
				{
					this.NotifyTriggered();
				});
				this.midiHook.SetHook(this.processor);
			}
			else
			{
				// Managed path: every hook value goes through OnMidiHookValue and then SendValue.
				this.midiHook.SetValueChanged(new Action<MidiControllerEventInfo>(this.OnMidiHookValue));
			}
			// Without a child host the hook is created but never attached to the source.
			ChildCollectionHost host = (this.boundSource as IChainHolder).GetChildHost();
			if (host != null)
			{
				host.GetItems().Add(this.midiHook);
			}
			return;
		}
		// Command source points get no listener here; TryRouteMidi handles them.
		if (!this.sourcePoint.IsCommand)
		{
			// Keystroke, transport and expression points register with the source parameter
			// string; every other value point subscribes by id and is triggered at once so the
			// target takes the source's current value at bind time.
			if (this.sourcePoint.ParameterKind == BindingPointParameterKind.Keystoke || this.sourcePoint.ParameterKind == BindingPointParameterKind.TransportPosition || this.sourcePoint.ParameterKind == BindingPointParameterKind.TransportRange || this.sourcePoint.ParameterKind == BindingPointParameterKind.StringExpression)
			{
				(this.boundSource as IKeystrokeBinding).AddListener(this.sourcePoint.Id, this.sourceParameter, this);
				return;
			}
			(this.boundSource as IBindingRangeProvider).Notifier().Subscribe(this.sourcePoint.Id, this);
			((ITriggerable)this).Trigger();
		}
	}

	/// <summary>
	/// Native processing needs MIDI at both ends and excludes latch mode, auto-repeat invoke and
	/// SysEx targets, the cases where SendValue keeps managed state: reading the target to toggle,
	/// running a timer, or encoding SysEx text.
	/// </summary>
	private bool UseNativeProcessor()
	{
		if (this.sourcePoint.Kind != BindingPointKind.Midi)
		{
			return false;
		}
		if (this.targetPoint.Kind != BindingPointKind.Midi)
		{
			return false;
		}
		if (this.mode == BindingMode.LatchMode)
		{
			return false;
		}
		if (this.mode == BindingMode.InvokeOnOff && (this.switchMode == SwitchMode.AutoRepeatFast || this.switchMode == SwitchMode.AutoRepeatSlow))
		{
			return false;
		}
		if (this.targetMidiEventKind == MidiControllerEventKind.SysEx)
		{
			return false;
		}
		return true;
	}

	private void ApplyPendingRangeUpdates()
	{
		// Each flag is cleared before its reset so a pending reset runs once.
		if (this.sourceRangeDirty)
		{
			this.sourceRangeDirty = false;
			this.ResetSourceRange();
		}
		if (this.targetRangeDirty)
		{
			this.targetRangeDirty = false;
			this.ResetTargetRange();
		}
		// Settings read through the hidden eventKind key have a plain Controller source upgraded
		// to ControllerButton when the target is a Command or Switch.
		if (this.eventKindDirty)
		{
			if (this.GetSourceBindingInfo().Kind == BindingPointKind.Midi && this.sourceMidiEventKind == MidiControllerEventKind.Controller)
			{
				if (this.GetTargetBindingInfo().Kind == BindingPointKind.Command || this.GetTargetBindingInfo().Kind == BindingPointKind.Switch)
				{
					this.sourceMidiEventKind = MidiControllerEventKind.ControllerButton;
				}
			}
			this.eventKindDirty = false;
		}
	}

	public void Unbind()
	{
		// Runs when unbound too: lastValue is cleared and any auto-repeat timer disposed either
		// way.
		this.lastValue = null;
		if (this.isBound)
		{
			if (this.midiHook != null)
			{
				if (this.midiHook.GetHostTarget() != null)
				{
					this.midiHook.GetHostTarget().GetItems().Remove(this.midiHook);
				}
				this.midiHook = null;
			}
			if (this.processor != null)
			{
				// Keeps the processor's progress so the next Bind restores it through SetCount.
				this.sequenceCounter = this.processor.GetCount();
				this.processor.SetHandle(null);
				this.processor = null;
			}
			// Both listener kinds are removed by type test instead of recording which one Bind
			// used.
			IBindingRangeProvider rangeProvider = this.boundSource as IBindingRangeProvider;
			if (rangeProvider != null)
			{
				rangeProvider.Notifier().Unsubscribe(this.sourcePoint.Id, this);
			}
			IKeystrokeBinding keystrokeBinding = this.boundSource as IKeystrokeBinding;
			if (keystrokeBinding != null)
			{
				keystrokeBinding.RemoveListener(this);
			}
			this.boundSource = null;
			this.boundTarget = null;
			this.isBound = false;
			// -1000 is the "nothing received yet" marker that ApplyValue tests for jump
			// prevention.
			this.jumpLastReceivedValue = -1000f;
			this.jumpLastSetValue = -1000f;
			this.targetPoint = BindingPoint.None;
			this.sourcePoint = BindingPoint.None;
		}
		if (this.autoRepeatTimer != null)
		{
			this.autoRepeatTimer.Dispose();
			this.autoRepeatTimer = null;
		}
	}

	public void RebindIfBound()
	{
		// Each half raises its own change notification, so listeners see two.
		if (this.isBound)
		{
			this.UnbindAndNotify();
			this.BindAndNotify();
		}
	}

	public BindingSource FindSourceTarget()
	{
		if (this.GetSourceContainer() == null)
		{
			return null;
		}
		// Exact stored-name match first, then a case-insensitive alias match.
		IBindingSource route = this.GetSourceContainer().EnumerateRoutes(false).FirstOrDefault(new Func<IBindingSource, bool>(this.IsSourceMatch));
		if (route == null)
		{
			route = this.GetSourceContainer().EnumerateRoutes(false).FirstOrDefault(new Func<IBindingSource, bool>(this.IsSourceAlternateMatch));
		}
		if (route == null)
		{
			return null;
		}
		BindingSource bindingSource = route.ResolveBindingPoints(this.sourceIndices);
		if (bindingSource == null)
		{
			return null;
		}
		// When no point name is stored yet, the source's name for code -1 is recorded, so this
		// lookup can change sourceBindingPointName as a side effect.
		if (this.sourceBindingPointName == null)
		{
			this.sourceBindingPointName = ItemLookupExtensions.GetNameByCode(bindingSource, false, -1);
		}
		return bindingSource;
	}

	/// <summary>
	/// Same two-pass search as FindTargetBindingPoint but for any name; it needs GetSourceContainer
	/// to be non-null.
	/// </summary>
	public BindingSource FindTargetByName(string name)
	{
		IBindingSource route = this.GetSourceContainer().EnumerateRoutes(false).FirstOrDefault((IBindingSource x) => x.CanBindAsTarget() && x.GetStoredName() == name);
		if (route == null)
		{
			route = this.GetSourceContainer().EnumerateRoutes(false).FirstOrDefault((IBindingSource x) => x.CanBindAsTarget() && x.GetBindingAliases().Contains(name, StringComparer.CurrentCultureIgnoreCase));
		}
		if (route == null)
		{
			return null;
		}
		return route.ResolveBindingPoints(this.targetIndices);
	}

	public BindingSource FindTargetBindingPoint()
	{
		if (this.GetSourceContainer() == null)
		{
			return null;
		}
		// Target candidates must allow binding as a target; the stored name is compared exactly,
		// aliases case-insensitively.
		IBindingSource route = this.GetSourceContainer().EnumerateRoutes(false).FirstOrDefault((IBindingSource x) => x.CanBindAsTarget() && x.GetStoredName() == this.GetTargetObject());
		if (route == null)
		{
			route = this.GetSourceContainer().EnumerateRoutes(false).FirstOrDefault(new Func<IBindingSource, bool>(this.IsTargetAlternateMatch));
		}
		if (route == null)
		{
			return null;
		}
		BindingSource bindingSource = route.ResolveBindingPoints(this.targetIndices);
		if (bindingSource == null)
		{
			return null;
		}
		return bindingSource;
	}

	/// <summary>
	/// Resolves from the current settings each call rather than using the bound sourcePoint, so it
	/// reflects edits made before any rebind; BindingPoint.None when the source is unresolved.
	/// </summary>
	public BindingPoint GetSourceBindingInfo()
	{
		BindingSource source = this.FindSourceTarget();
		if (source == null)
		{
			return BindingPoint.None;
		}
		return ItemLookupExtensions.FindItemByName(source, false, this.sourceBindingPointName);
	}

	public BindingPoint GetTargetBindingInfo()
	{
		BindingSource target = this.FindTargetBindingPoint();
		if (target == null)
		{
			return BindingPoint.None;
		}
		return ItemLookupExtensions.FindItemByName(target, true, this.targetBindingPointName);
	}

	/// <summary>
	/// Raised for every value entering SendValue and every native-hook value; stateChanged gets
	/// true and the owning item reports a modified change.
	/// </summary>
	private void NotifyTriggered()
	{
		if (this.stateChanged != null)
		{
			this.stateChanged(true);
		}
		PlaylistItem item = this.GetOwner();
		if (item != null)
		{
			item.RaiseModifiedChanged();
		}
	}

	/// <summary>
	/// Lock-free add: retries the combine until no other thread replaced the delegate between the
	/// read and the swap.
	/// </summary>
	public void AddStateChangedListener(Action<bool> action)
	{
		Action<bool> action2 = this.stateChanged;
		Action<bool> action3;
		do
		{
			action3 = action2;
			Action<bool> value = (Action<bool>)Delegate.Combine(action3, action);
			action2 = Interlocked.CompareExchange<Action<bool>>(ref this.stateChanged, value, action3);
		}
		while (action2 != action3);
	}

	/// <summary>
	/// Lock-free remove using the same compare-and-swap retry as AddStateChangedListener.
	/// </summary>
	public void RemoveStateChangedListener(Action<bool> action)
	{
		Action<bool> action2 = this.stateChanged;
		Action<bool> action3;
		do
		{
			action3 = action2;
			Action<bool> value = (Action<bool>)Delegate.Remove(action3, action);
			action2 = Interlocked.CompareExchange<Action<bool>>(ref this.stateChanged, value, action3);
		}
		while (action2 != action3);
	}

	/// <summary>
	/// True only while some binding's ApplyValue is inside SetBindingValue; shared by every
	/// instance.
	/// </summary>
	public static bool IsDispatching()
	{
		return ParameterBinding.isDispatching;
	}

	/// <summary>
	/// Hands the pending host's Activate to the caller and clears the host, so ApplyValue's finally
	/// block no longer activates it; with nothing pending a no-op delegate comes back.
	/// </summary>
	public static Action TakeBlockingCallback()
	{
		if (ParameterBinding.blockingHost != null)
		{
			Action result = new Action(ParameterBinding.blockingHost.Activate);
			ParameterBinding.blockingHost = null;
			return result;
		}
		return new Action(ParameterBinding.NoOp);
	}

	private static void NoOp()
	{
	}

	public void AddChanged(Action handler)
	{
		Action action = this.changed;
		Action action2;
		do
		{
			action2 = action;
			Action value = (Action)Delegate.Combine(action2, handler);
			action = Interlocked.CompareExchange<Action>(ref this.changed, value, action2);
		}
		while (action != action2);
	}

	public void RemoveChanged(Action handler)
	{
		Action action = this.changed;
		Action action2;
		do
		{
			action2 = action;
			Action value = (Action)Delegate.Remove(action2, handler);
			action = Interlocked.CompareExchange<Action>(ref this.changed, value, action2);
		}
		while (action != action2);
	}

	public void RaiseChanged()
	{
		if (this.changed != null)
		{
			this.changed();
		}
	}

	/// <summary>
	/// Notifies listeners, then asks the rack node to save, passing whether the change counts as a
	/// modification.
	/// </summary>
	public void RaiseChangedWithFlag(bool modified)
	{
		this.RaiseChanged();
		this.RequestSave(modified);
	}

	/// <summary>
	/// Common tail of the setters: a bound binding is rebuilt with the new settings before
	/// notifications go out; an unbound one is only notified.
	/// </summary>
	public void RefreshAndRaise(bool modified)
	{
		this.RebindIfBound();
		this.RaiseChangedWithFlag(modified);
	}

	private void RequestSave(bool modified)
	{
		ItemList list = this.GetRackNode();
		if (list != null)
		{
			list.RequestSave(modified);
		}
	}

	public MidiHookRoutingMode GetRoutingMode()
	{
		return this.routingMode;
	}

	public void SetRoutingMode(MidiHookRoutingMode value)
	{
		this.routingMode = value;
		this.RefreshAndRaise(false);
	}

	public bool IsMidiSource()
	{
		return this.GetSourceBindingInfo().Kind == BindingPointKind.Midi;
	}

	/// <summary>
	/// Requires an owner, this binding enabled and the owner enabled.
	/// </summary>
	public bool CanBind()
	{
		if (this.GetOwner() == null)
		{
			return false;
		}
		return this.enabled && this.GetOwner().GetEnabled();
	}

	internal void Rebind()
	{
		// A disabled binding is skipped entirely, without a change notification.
		if (!this.enabled)
		{
			return;
		}
		this.RebindIfBound();
		this.RaiseChanged();
	}

	public bool IsEnabled()
	{
		return this.enabled;
	}

	public void SetEnabled(bool value)
	{
		this.enabled = value;
		// Whether this counts as a modification comes from behaviour flag 1, the same bit
		// LoadState uses for enabled.
		this.RefreshAndRaise(this.stateStore.GetBehaviourFlag(1));
	}

	public string GetSourceObject()
	{
		return this.sourceObject;
	}

	public void SetSourceObject(string value)
	{
		// The default range is snapshotted before the change and compared after, so the stored
		// source range and encoding are reset only when the default range or mode moved. A new
		// object clears the point name and parameter and takes the first listed point; a MIDI
		// point with no event kind becomes Controller.
		if (this.sourceObject != value)
		{
			this.SnapshotSourceRange();
			this.sourceObject = value;
			this.sourceBindingPointName = null;
			this.sourceParameter = null;
			BindingSource source = this.FindSourceTarget();
			if (source != null)
			{
				BindingPoint bindingPoint = source.ListBindingPoints(true, false).FirstOrDefault();
				if (!bindingPoint.IsNone())
				{
					this.sourceBindingPointName = bindingPoint.Name;
				}
			}
			if (this.GetSourceBindingInfo().Kind == BindingPointKind.Midi && this.sourceMidiEventKind == MidiControllerEventKind.None)
			{
				this.sourceMidiEventKind = MidiControllerEventKind.Controller;
			}
			this.UpdateSourceRangeIfChanged();
		}
		// Runs even when the value did not change.
		this.RefreshAndRaise(false);
	}

	public string GetSourceParameter()
	{
		return this.sourceParameter;
	}

	public void SetSourceParameter(string value)
	{
		this.sourceParameter = value;
		this.RefreshAndRaise(false);
	}

	public int[] GetSourceIndices()
	{
		return this.sourceIndices;
	}

	public void SetSourceIndices(int[] value)
	{
		this.sourceIndices = value;
	}

	public string GetSourceBindingPointName()
	{
		return this.sourceBindingPointName;
	}

	public void SetSourceBindingPointName(string value)
	{
		// The parameter text is dropped only when the parameter kind changes, so moving between
		// two keystroke points keeps it.
		BindingPointParameterKind kind = this.GetSourceBindingInfo().ParameterKind;
		this.SnapshotSourceRange();
		this.sourceBindingPointName = value;
		this.UpdateSourceRangeIfChanged();
		BindingPointParameterKind kind2 = this.GetSourceBindingInfo().ParameterKind;
		if (kind2 != kind)
		{
			this.sourceParameter = null;
		}
		this.RefreshAndRaise(false);
	}

	public MidiControllerEventKind GetSourceMidiEventKind()
	{
		return this.sourceMidiEventKind;
	}

	public void SetSourceMidiEventKind(MidiControllerEventKind value)
	{
		// The controller number is adjusted before the new kind is stored, because
		// AdjustParameterForEventKind needs both the old and the new kind.
		if (this.sourceMidiEventKind != value)
		{
			this.SnapshotSourceRange();
			ParameterBinding.AdjustParameterForEventKind(false, this.sourceMidiEventKind, value, ref this.sourceController);
			this.sourceMidiEventKind = value;
			this.UpdateSourceRangeIfChanged();
			this.RefreshAndRaise(false);
		}
	}

	public int GetSourceController()
	{
		return this.sourceController;
	}

	public void SetSourceController(int value)
	{
		this.SnapshotSourceRange();
		this.sourceController = value;
		this.UpdateSourceRangeIfChanged();
		this.RefreshAndRaise(false);
	}

	public string GetTargetObject()
	{
		return this.targetObject;
	}

	public void SetTargetObject(string value)
	{
		// Mirrors SetSourceObject for the target, and then realigns the source event kind with the
		// new target kind. The modification flag comes from external behaviour flag 8, the
		// target-settings group.
		if (this.targetObject != value)
		{
			this.SnapshotTargetRange();
			this.targetObject = value;
			this.targetBindingPointName = null;
			BindingSource target = this.FindTargetBindingPoint();
			if (target != null)
			{
				BindingPoint bindingPoint = target.ListBindingPoints(false, true).FirstOrDefault();
				if (!bindingPoint.IsNone())
				{
					this.targetBindingPointName = bindingPoint.Name;
				}
			}
			if (this.GetTargetBindingInfo().Kind == BindingPointKind.Midi && this.targetMidiEventKind == MidiControllerEventKind.None)
			{
				this.targetMidiEventKind = MidiControllerEventKind.Controller;
			}
			this.AdjustSourceEventKindForTarget();
			this.UpdateTargetRangeIfChanged();
		}
		this.RefreshAndRaise(this.stateStore.GetExternalBehaviourFlag(8));
	}

	public int[] GetTargetIndices()
	{
		return this.targetIndices;
	}

	public void SetTargetIndices(int[] value)
	{
		this.targetIndices = value;
	}

	public string GetTargetBindingPointName()
	{
		return this.targetBindingPointName;
	}

	public void SetTargetBindingPointName(string value)
	{
		this.SnapshotTargetRange();
		this.targetBindingPointName = value;
		this.AdjustSourceEventKindForTarget();
		this.UpdateTargetRangeIfChanged();
		this.RefreshAndRaise(this.stateStore.GetExternalBehaviourFlag(8));
	}

	/// <summary>
	/// Keeps a MIDI source's event kind fitting the target: a Command target turns Controller or
	/// ControllerSwitch into ControllerNonEdgeButton, a Switch target turns Controller into it, and
	/// any other target turns the button and switch kinds back into Controller. GetTargetKind first
	/// classifies a MIDI target by its own event kind.
	/// </summary>
	private void AdjustSourceEventKindForTarget()
	{
		if (this.GetSourceBindingInfo().Kind != BindingPointKind.Midi)
		{
			return;
		}
		BindingPointKind targetKind = this.GetTargetKind();
		MidiControllerEventKind kind;
		switch (targetKind)
		{
		case BindingPointKind.Command:
			kind = this.GetSourceMidiEventKind();
			if (kind == MidiControllerEventKind.Controller || kind == MidiControllerEventKind.ControllerSwitch)
			{
				this.sourceMidiEventKind = MidiControllerEventKind.ControllerNonEdgeButton;
				return;
			}
			break;
		case BindingPointKind.Switch:
			kind = this.GetSourceMidiEventKind();
			if (kind == MidiControllerEventKind.Controller)
			{
				this.sourceMidiEventKind = MidiControllerEventKind.ControllerNonEdgeButton;
				return;
			}
			break;
		default:
			kind = this.GetSourceMidiEventKind();
			if (kind == MidiControllerEventKind.ControllerButton || kind == MidiControllerEventKind.ControllerNonEdgeButton || kind == MidiControllerEventKind.ControllerSwitch)
			{
				this.sourceMidiEventKind = MidiControllerEventKind.Controller;
			}
			break;
		}
	}

	public MidiControllerEventKind GetTargetMidiEventKind()
	{
		return this.targetMidiEventKind;
	}

	public void SetTargetMidiEventKind(MidiControllerEventKind value)
	{
		if (this.targetMidiEventKind != value)
		{
			this.SnapshotTargetRange();
			// Same parameter adjustment as on the source side, with isTarget true so a banked
			// program change resets the parameter to -1.
			ParameterBinding.AdjustParameterForEventKind(true, this.targetMidiEventKind, value, ref this.targetParameter);
			this.targetMidiEventKind = value;
			this.UpdateTargetRangeIfChanged();
			this.RefreshAndRaise(false);
		}
	}

	public int GetTargetParameter()
	{
		return this.targetParameter;
	}

	public void SetTargetParameter(int value)
	{
		this.SnapshotTargetRange();
		this.targetParameter = value;
		this.UpdateTargetRangeIfChanged();
		this.RefreshAndRaise(false);
	}

	public LatchMode GetLatchMode()
	{
		return this.latchMode;
	}

	public void SetLatchMode(LatchMode value)
	{
		this.latchMode = value;
		this.RefreshAndRaise(this.stateStore.GetExternalBehaviourFlag(8));
	}

	/// <summary>
	/// Hidden key read from older settings; true maps to Inverted and false to Normal, overwriting
	/// any auto-repeat switch mode.
	/// </summary>
	[Configurable("inverted", IsHidden = true)]
	public bool _InvertedDeprecated
	{
		get
		{
			return this.switchMode == SwitchMode.Inverted;
		}
		set
		{
			this.switchMode = (value ? SwitchMode.Inverted : SwitchMode.Normal);
		}
	}

	public SwitchMode GetSwitchMode()
	{
		return this.switchMode;
	}

	public void SetSwitchMode(SwitchMode value)
	{
		this.switchMode = value;
		this.RefreshAndRaise(this.stateStore.GetExternalBehaviourFlag(8));
	}

	public ControllerEncoding GetControllerEncoding()
	{
		return this.controllerEncoding;
	}

	public void SetControllerEncoding(ControllerEncoding value)
	{
		this.controllerEncoding = value;
		this.RefreshAndRaise(false);
	}

	public float GetRelativeScaling()
	{
		return this.relativeScaling;
	}

	public void SetRelativeScaling(float value)
	{
		this.relativeScaling = value;
		this.RefreshAndRaise(false);
	}

	[Configurable("sourceRangeMin")]
	public float SourceRangeMin
	{
		get
		{
			return this.sourceRangeMin;
		}
		set
		{
			this.sourceRangeMin = value;
			this.RefreshAndRaise(false);
			// Clears the pending reset so a range read from JSON survives ApplyPendingRangeUpdates
			// at the next Bind.
			this.sourceRangeDirty = false;
		}
	}

	[Configurable("sourceRangeMax")]
	public float SourceRangeMax
	{
		get
		{
			return this.sourceRangeMax;
		}
		set
		{
			this.sourceRangeMax = value;
			this.RefreshAndRaise(false);
			this.sourceRangeDirty = false;
		}
	}

	/// <summary>
	/// Consulted by ApplyOutOfRange only in the Mapping branch of SendValue.
	/// </summary>
	[Configurable("outOfRangeMode")]
	public OutOfRangeMode OutOfRangeMode
	{
		get
		{
			return this.outOfRangeMode;
		}
		set
		{
			this.outOfRangeMode = value;
			this.RefreshAndRaise(false);
		}
	}

	/// <summary>
	/// Edits the shared curve instance that Mapping uses and whose handle the native processor
	/// holds.
	/// </summary>
	[Configurable("curveKind")]
	public CurveKind CurveKind
	{
		get
		{
			return this.curve.CurveKind;
		}
		set
		{
			this.curve.CurveKind = value;
			this.RefreshAndRaise(false);
		}
	}

	[Configurable("curveAmount")]
	public double CurveAmount
	{
		get
		{
			return this.curve.CurveAmount;
		}
		set
		{
			this.curve.CurveAmount = value;
			this.RefreshAndRaise(false);
		}
	}

	/// <summary>
	/// In SingleValue mode each trigger takes the next element, wrapping around; Bind also loads it
	/// into the native processor.
	/// </summary>
	[Configurable("targetSequence")]
	public float[] TargetSequence
	{
		get
		{
			return this.targetSequence;
		}
		set
		{
			this.targetSequence = value;
			this.RefreshAndRaise(this.stateStore.GetExternalBehaviourFlag(8));
		}
	}

	[Configurable("targetRangeMin")]
	public float TargetRangeMin
	{
		get
		{
			return this.targetRangeMin;
		}
		set
		{
			this.targetRangeMin = value;
			this.RefreshAndRaise(this.stateStore.GetExternalBehaviourFlag(8));
			this.targetRangeDirty = false;
		}
	}

	/// <summary>
	/// A second persisted key that forwards to TargetRangeMax, so either key loads into the same
	/// field.
	/// </summary>
	[Configurable("targetTangeMax")]
	public float TargetRangeMax_deprecated
	{
		get
		{
			return this.TargetRangeMax;
		}
		set
		{
			this.TargetRangeMax = value;
		}
	}

	[Configurable("targetRangeMax")]
	public float TargetRangeMax
	{
		get
		{
			return this.targetRangeMax;
		}
		set
		{
			this.targetRangeMax = value;
			this.RefreshAndRaise(this.stateStore.GetExternalBehaviourFlag(8));
			this.targetRangeDirty = false;
		}
	}

	public int GetPreDelay()
	{
		return this.preDelay;
	}

	public void SetPreDelay(int value)
	{
		this.preDelay = value;
		// The delays are added to the sequence value that TryRouteMidi advances; modification
		// follows external flag 16, the delay group.
		this.RefreshAndRaise(this.stateStore.GetExternalBehaviourFlag(16));
	}

	public int GetPostDelay()
	{
		return this.postDelay;
	}

	public void SetPostDelay(int value)
	{
		this.postDelay = value;
		this.RefreshAndRaise(this.stateStore.GetExternalBehaviourFlag(16));
	}

	public bool GetBlockingDelay()
	{
		return this.blockingDelay;
	}

	public void SetBlockingDelay(bool value)
	{
		this.blockingDelay = value;
		this.RefreshAndRaise(this.stateStore.GetExternalBehaviourFlag(16));
	}

	private string GetStringParameter()
	{
		return this.stringParameter;
	}

	private void SetStringParameter(string value)
	{
		this.stringParameter = value;
		// Dropping the builder forces EncodeSysEx to parse the new text on next use.
		this.messageBuilder = null;
		this.RefreshAndRaise(this.stateStore.GetExternalBehaviourFlag(8));
	}

	public BasicColor Color
	{
		get
		{
			return this.slotColor;
		}
		set
		{
			this.slotColor = value;
			this.RaiseChangedWithFlag(this.stateStore.GetExternalBehaviourFlag(4));
		}
	}

	public string GetUserNotes()
	{
		return this.userNotes;
	}

	public void SetUserNotes(string value)
	{
		this.userNotes = value;
		this.RaiseChangedWithFlag(this.stateStore.GetExternalBehaviourFlag(2));
	}

	void IJsonLoading.OnJsonLoading(IJsonReader r)
	{
		// Marks both ranges for reset before reading; range setters that appear in the file clear
		// the marks again.
		this.sourceRangeDirty = true;
		this.targetRangeDirty = true;
	}

	void IJsonLoaded.OnJsonLoaded(IJsonReader r)
	{
		// A file that turned a range off through the hidden useSourceRange or useTargetRange keys
		// gets that range reset to defaults at the next Bind, and the flag is turned back on so
		// the reset happens once.
		if (!this.useSourceRange)
		{
			this.useSourceRange = true;
			this.sourceRangeDirty = true;
		}
		if (!this.useTargetRange)
		{
			this.useTargetRange = true;
			this.targetRangeDirty = true;
		}
		// When the source name starts with either stored prefix, the text after the first 17 or 15
		// characters is placed into a stored format string to form the new name.
		if (this.sourceObject != null)
		{
			if (this.sourceObject.StartsWith(StringTable2.Get(-1952087892)))
			{
				this.sourceObject = string.Format(StringTable2.Get(-1952087724), this.sourceObject.Substring(17));
			}
			if (this.sourceObject.StartsWith(StringTable2.Get(-1952087705)))
			{
				this.sourceObject = string.Format(StringTable2.Get(-1952087795), this.sourceObject.Substring(15));
			}
		}
	}

	/// <summary>
	/// Hidden key read from older settings; setting it also marks the event kind for the
	/// Command/Switch upgrade in ApplyPendingRangeUpdates.
	/// </summary>
	[Configurable("eventKind", IsHidden = true)]
	private MidiControllerEventKind _eventKindDeprecated
	{
		get
		{
			return this.sourceMidiEventKind;
		}
		set
		{
			this.sourceMidiEventKind = value;
			this.eventKindDirty = true;
		}
	}

	[Configurable("controller", IsHidden = true)]
	private int _controllerDeprecated
	{
		get
		{
			return this.sourceController;
		}
		set
		{
			this.sourceController = value;
		}
	}

	[Configurable("parameter", IsHidden = true)]
	private int _parameterDeprecated
	{
		get
		{
			return this.targetParameter;
		}
		set
		{
			this.targetParameter = value;
		}
	}

	/// <summary>
	/// Hidden keys that load into the target range and, like the public setters, cancel the pending
	/// target range reset.
	/// </summary>
	[Configurable("rangeMin", IsHidden = true)]
	private float _rangeMinDeprecated
	{
		get
		{
			return this.targetRangeMin;
		}
		set
		{
			this.targetRangeMin = value;
			this.targetRangeDirty = false;
		}
	}

	[Configurable("rangeMax", IsHidden = true)]
	private float _rangeMaxDeprecated
	{
		get
		{
			return this.targetRangeMax;
		}
		set
		{
			this.targetRangeMax = value;
			this.targetRangeDirty = false;
		}
	}

	[Configurable("useTargetRange", IsHidden = true)]
	private bool _useTargetRangeDeprecated
	{
		get
		{
			return this.useTargetRange;
		}
		set
		{
			this.useTargetRange = value;
		}
	}

	[Configurable("useSourceRange", IsHidden = true)]
	private bool _useSourceRangeDeprecated
	{
		get
		{
			return this.useSourceRange;
		}
		set
		{
			this.useSourceRange = value;
		}
	}

	/// <summary>
	/// True when the source event kind lies in Note..ChannelPressure or ClockStart..ClockStop by
	/// enum order, or is SongSelect, and the target point is a Command or Switch.
	/// </summary>
	public bool IsControllerBinding()
	{
		MidiControllerEventKind kind = this.sourceMidiEventKind;
		if ((kind < MidiControllerEventKind.Note || kind > MidiControllerEventKind.ChannelPressure) && (kind < MidiControllerEventKind.ClockStart || kind > MidiControllerEventKind.ClockStop) && kind != MidiControllerEventKind.SongSelect)
		{
			return false;
		}
		BindingPointKind targetKind = this.GetTargetBindingInfo().Kind;
		return targetKind == BindingPointKind.Command || targetKind == BindingPointKind.Switch;
	}

	private void ResetSourceRange()
	{
		this.GetDefaultSourceRange(ref this.sourceRangeMin, ref this.sourceRangeMax);
	}

	/// <summary>
	/// The snapshot fields are static and shared by source and target pairs across all instances,
	/// so each snapshot must be followed by its matching Update call before any other snapshot is
	/// taken.
	/// </summary>
	private void SnapshotSourceRange()
	{
		ParameterBinding.snapshotMode = this.GetMode();
		this.GetDefaultSourceRange(ref ParameterBinding.snapshotMin, ref ParameterBinding.snapshotMax);
	}

	/// <summary>
	/// Replaces the stored range and resets encoding to Absolute only when the default range or
	/// mode differs from the snapshot; for example a default that moves from 0..127 to 0..16383
	/// rewrites the range, while an unchanged default keeps the user's range.
	/// </summary>
	private void UpdateSourceRangeIfChanged()
	{
		float min = 0f;
		float max = 0f;
		this.GetDefaultSourceRange(ref min, ref max);
		if (min == ParameterBinding.snapshotMin && max == ParameterBinding.snapshotMax && this.GetMode() == ParameterBinding.snapshotMode)
		{
			return;
		}
		this.sourceRangeMin = min;
		this.sourceRangeMax = max;
		this.controllerEncoding = ControllerEncoding.Absolute;
	}

	/// <summary>
	/// A MIDI source spans 0 to resolution minus 1, so a resolution of 128 gives 0..127. None,
	/// Command and Switch give 0..0; a gain-level max of float.MaxValue is a placeholder that Bind
	/// replaces; Float and Integer ask the resolved source for its range; any other kind leaves
	/// both arguments untouched.
	/// </summary>
	private void GetDefaultSourceRange(ref float minValue, ref float maxValue)
	{
		switch (this.GetSourceBindingInfo().Kind)
		{
		case BindingPointKind.Midi:
			minValue = 0f;
			maxValue = MidiControllerEventInfo.GetResolution(this.sourceMidiEventKind, this.sourceController) - 1;
			return;
		case BindingPointKind.None:
		case BindingPointKind.Command:
		case BindingPointKind.Switch:
			minValue = 0f;
			maxValue = 0f;
			return;
		case BindingPointKind.ProgramNumber:
			minValue = 0f;
			maxValue = 127f;
			return;
		case BindingPointKind.Index:
		case BindingPointKind.BankedProgramNumber:
			minValue = 0f;
			maxValue = 2097152f;
			return;
		case BindingPointKind.Float:
		case BindingPointKind.Integer:
		{
			FloatRange range = (this.FindSourceTarget() as IBindingTarget).GetBindingRange(this.GetSourceBindingInfo().Id);
			minValue = range.Min;
			maxValue = range.Max;
			return;
		}
		case BindingPointKind.GainLevel:
			minValue = 0f;
			maxValue = float.MaxValue;
			return;
		default:
			return;
		}
	}

	private void ResetTargetRange()
	{
		this.GetDefaultTargetRange(ref this.targetRangeMin, ref this.targetRangeMax);
	}

	private void SnapshotTargetRange()
	{
		ParameterBinding.snapshotMode = this.GetMode();
		this.GetDefaultTargetRange(ref ParameterBinding.snapshotMin, ref ParameterBinding.snapshotMax);
	}

	/// <summary>
	/// Like the source version, but a SingleValue mode collapses the range so max equals min.
	/// </summary>
	private void UpdateTargetRangeIfChanged()
	{
		float min = 0f;
		float max = 0f;
		this.GetDefaultTargetRange(ref min, ref max);
		if (min == ParameterBinding.snapshotMin && max == ParameterBinding.snapshotMax && this.GetMode() == ParameterBinding.snapshotMode)
		{
			return;
		}
		this.targetRangeMin = min;
		this.targetRangeMax = max;
		this.controllerEncoding = ControllerEncoding.Absolute;
		if (this.GetMode() == BindingMode.SingleValue)
		{
			this.targetRangeMax = this.targetRangeMin;
		}
	}

	/// <summary>
	/// Same rules as GetDefaultSourceRange, except that the MIDI resolution is taken with -1 rather
	/// than a controller number.
	/// </summary>
	private void GetDefaultTargetRange(ref float minValue, ref float maxValue)
	{
		switch (this.GetTargetBindingInfo().Kind)
		{
		case BindingPointKind.Midi:
			minValue = 0f;
			maxValue = MidiControllerEventInfo.GetResolution(this.targetMidiEventKind, -1) - 1;
			return;
		case BindingPointKind.None:
		case BindingPointKind.Command:
		case BindingPointKind.Switch:
			minValue = 0f;
			maxValue = 0f;
			return;
		case BindingPointKind.ProgramNumber:
			minValue = 0f;
			maxValue = 127f;
			return;
		case BindingPointKind.Index:
		case BindingPointKind.BankedProgramNumber:
			minValue = 0f;
			maxValue = 2097152f;
			return;
		case BindingPointKind.Float:
		case BindingPointKind.Integer:
		{
			FloatRange range = (this.FindTargetBindingPoint() as IBindingTarget).GetBindingRange(this.GetTargetBindingInfo().Id);
			minValue = range.Min;
			maxValue = range.Max;
			return;
		}
		case BindingPointKind.GainLevel:
			minValue = 0f;
			maxValue = float.MaxValue;
			return;
		default:
			return;
		}
	}

	/// <summary>
	/// Unlike the default-range helpers, program, index and gain kinds report FloatRange.Zero here.
	/// </summary>
	public FloatRange GetTargetRange()
	{
		switch (this.GetTargetBindingInfo().Kind)
		{
		case BindingPointKind.Midi:
			return new FloatRange(0f, MidiControllerEventInfo.GetResolution(this.targetMidiEventKind, -1) - 1);
		case BindingPointKind.Float:
		case BindingPointKind.Integer:
			return (this.FindTargetBindingPoint() as IBindingTarget).GetBindingRange(this.GetTargetBindingInfo().Id);
		default:
			return FloatRange.Zero;
		}
	}

	public FloatRange GetSourceRange()
	{
		switch (this.GetSourceBindingInfo().Kind)
		{
		case BindingPointKind.Midi:
			return new FloatRange(0f, MidiControllerEventInfo.GetResolution(this.sourceMidiEventKind, this.sourceController) - 1);
		case BindingPointKind.Float:
		case BindingPointKind.Integer:
			return (this.FindSourceTarget() as IBindingTarget).GetBindingRange(this.GetSourceBindingInfo().Id);
		default:
			return FloatRange.Zero;
		}
	}

	/// <summary>
	/// Null when the source is unresolved or the named point is not found.
	/// </summary>
	private string GetBindingLabel(BindingSource bindingSource, bool isTarget, string name)
	{
		if (bindingSource == null)
		{
			return null;
		}
		BindingPoint bindingPoint = ItemLookupExtensions.FindItemByName(bindingSource, isTarget, name);
		if (bindingPoint.IsNone())
		{
			return null;
		}
		return bindingPoint.Label;
	}

	public string GetSourceBindingName()
	{
		return this.GetBindingLabel(this.FindSourceTarget(), false, this.sourceBindingPointName);
	}

	public string GetTargetBindingName()
	{
		return this.GetBindingLabel(this.FindTargetBindingPoint(), true, this.targetBindingPointName);
	}

	/// <summary>
	/// A MIDI point is reclassified by event kind: program change, note, note-off and song select
	/// are Command when the controller is zero or more and a value kind when it is -1, which is
	/// what AdjustParameterForEventKind stores. A banked change is Command only when the controller
	/// has none of the 8421504 bits set. Otherwise resolution 0 means Command, 1 means Switch, and
	/// larger gives PitchBend or Integer.
	/// </summary>
	public BindingPointKind GetSourceKind()
	{
		BindingPoint bindingPoint = this.GetSourceBindingInfo();
		if (bindingPoint.Kind == BindingPointKind.Midi)
		{
			if (this.sourceMidiEventKind == MidiControllerEventKind.ProgramChange)
			{
				if (this.sourceController >= 0)
				{
					return BindingPointKind.Command;
				}
				return BindingPointKind.ProgramNumber;
			}
			if (this.sourceMidiEventKind == MidiControllerEventKind.Note || this.sourceMidiEventKind == MidiControllerEventKind.SongSelect || this.sourceMidiEventKind == MidiControllerEventKind.NoteOff)
			{
				if (this.sourceController >= 0)
				{
					return BindingPointKind.Command;
				}
				return BindingPointKind.Integer;
			}
			if (this.sourceMidiEventKind == MidiControllerEventKind.BankedProgramChange)
			{
				if ((this.sourceController & 8421504) == 0)
				{
					return BindingPointKind.Command;
				}
				return BindingPointKind.BankedProgramNumber;
			}
			switch (MidiControllerEventInfo.GetResolution(this.sourceMidiEventKind, this.sourceController))
			{
			case 0:
				return BindingPointKind.Command;
			case 1:
				return BindingPointKind.Switch;
			default:
				if (this.sourceMidiEventKind == MidiControllerEventKind.PitchBend)
				{
					return BindingPointKind.PitchBend;
				}
				return BindingPointKind.Integer;
			}
		}
		return bindingPoint.Kind;
	}

	/// <summary>
	/// Target counterpart of GetSourceKind; SysEx becomes Variant, song select is always Integer
	/// and a banked change is always BankedProgramNumber.
	/// </summary>
	public BindingPointKind GetTargetKind()
	{
		BindingPoint bindingPoint = this.GetTargetBindingInfo();
		if (bindingPoint.Kind == BindingPointKind.Midi)
		{
			if (this.targetMidiEventKind == MidiControllerEventKind.SysEx)
			{
				return BindingPointKind.Variant;
			}
			if (this.targetMidiEventKind == MidiControllerEventKind.ProgramChange)
			{
				if (this.targetParameter >= 0)
				{
					return BindingPointKind.Command;
				}
				return BindingPointKind.ProgramNumber;
			}
			if (this.targetMidiEventKind == MidiControllerEventKind.SongSelect)
			{
				return BindingPointKind.Integer;
			}
			if (this.targetMidiEventKind == MidiControllerEventKind.BankedProgramChange)
			{
				return BindingPointKind.BankedProgramNumber;
			}
			switch (MidiControllerEventInfo.GetResolution(this.targetMidiEventKind, this.targetParameter))
			{
			case 0:
				return BindingPointKind.Command;
			case 1:
				return BindingPointKind.Switch;
			default:
				if (this.targetMidiEventKind == MidiControllerEventKind.PitchBend)
				{
					return BindingPointKind.PitchBend;
				}
				return BindingPointKind.Integer;
			}
		}
		return bindingPoint.Kind;
	}

	/// <summary>
	/// The mode is looked up by the source and target kinds; a Mapping from a MIDI source to a
	/// non-MIDI target is upgraded to EncodedMapping, which SendValue turns back into Mapping
	/// unless the encoding is relative.
	/// </summary>
	public BindingMode GetMode()
	{
		BindingPointKind sourceKind = this.GetSourceKind();
		BindingPointKind targetKind = this.GetTargetKind();
		BindingMode mapping = TransitionTable.Table[(int)sourceKind, (int)targetKind];
		if (mapping == BindingMode.Mapping && this.GetSourceBindingInfo().Kind == BindingPointKind.Midi && this.GetTargetBindingInfo().Kind != BindingPointKind.Midi)
		{
			return BindingMode.EncodedMapping;
		}
		return mapping;
	}

	/// <summary>
	/// Null when the source is unresolved or does not implement IBindable.
	/// </summary>
	public IIndexProvider GetSourceEnumOptions()
	{
		BindingSource source = this.FindSourceTarget();
		if (source == null)
		{
			return null;
		}
		IBindable bindable = source as IBindable;
		if (bindable == null)
		{
			return null;
		}
		return bindable.GetIndexProvider(this.GetSourceBindingInfo().Id);
	}

	public IIndexProvider GetTargetEnumOptions()
	{
		BindingSource target = this.FindTargetBindingPoint();
		if (target == null)
		{
			return null;
		}
		IBindable bindable = target as IBindable;
		if (bindable == null)
		{
			return null;
		}
		return bindable.GetIndexProvider(this.GetTargetBindingInfo().Id);
	}

	/// <summary>
	/// Matches either end by stored name or alias; alias comparison here uses default string
	/// equality, unlike the case-insensitive lookups.
	/// </summary>
	public bool MatchesName(BindingSource bindingSource)
	{
		if (this.GetSourceObject() == bindingSource.GetResolvedFrom().GetStoredName() || bindingSource.GetResolvedFrom().GetBindingAliases().Contains(this.GetSourceObject()))
		{
			return true;
		}
		if (this.GetTargetObject() == bindingSource.GetResolvedFrom().GetStoredName() || bindingSource.GetResolvedFrom().GetBindingAliases().Contains(this.GetTargetObject()))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// The script's first line is the text before the first newline; null when the target is not a
	/// script point or no text is stored.
	/// </summary>
	public string GetScriptFirstLine()
	{
		if (this.GetTargetBindingInfo().ParameterKind != BindingPointParameterKind.Script)
		{
			return null;
		}
		if (this.stringParameter == null)
		{
			return null;
		}
		string[] array = this.stringParameter.Split(new char[]
		{
			'\n'
		});
		if (array.Length != 0)
		{
			return array[0];
		}
		return null;
	}

	public void SetScriptFirstLine(string value)
	{
		// Rebuilds the stored text from a stored format with the new first line and the current
		// second line.
		this.SetStringParameter(string.Format(StringTable2.Get(-1952087590), value, this.GetScriptSecondLine()));
	}

	/// <summary>
	/// Second line after splitting on newline; null when there is only one line.
	/// </summary>
	public string GetScriptSecondLine()
	{
		if (this.GetTargetBindingInfo().ParameterKind != BindingPointParameterKind.Script)
		{
			return null;
		}
		if (this.stringParameter == null)
		{
			return null;
		}
		string[] array = this.stringParameter.Split(new char[]
		{
			'\n'
		});
		if (array.Length > 1)
		{
			return array[1];
		}
		return null;
	}

	public void SetScriptSecondLine(string value)
	{
		this.SetStringParameter(string.Format(StringTable2.Get(-1952087590), this.GetScriptFirstLine(), value));
	}

	/// <summary>
	/// Text starting with the stored prefix is returned after its first 16 characters; other text
	/// is converted by FormatHexBytes.
	/// </summary>
	public string GetSysExData()
	{
		if (this.GetTargetBindingInfo().Kind != BindingPointKind.Midi)
		{
			return null;
		}
		if (this.stringParameter == null)
		{
			return null;
		}
		if (this.stringParameter.StartsWith(StringTable2.Get(-1952087608)))
		{
			return this.stringParameter.Substring(16);
		}
		return ParameterBinding.FormatHexBytes(this.stringParameter);
	}

	public void SetSysExData(string value)
	{
		if (this.GetTargetBindingInfo().Kind != BindingPointKind.Midi)
		{
			return;
		}
		// Ignored unless the target is a MIDI point; the value is wrapped by a stored format
		// before being stored.
		this.SetStringParameter(string.Format(StringTable2.Get(-1952087567), value));
	}

	/// <summary>
	/// The builder is cached across calls until the text changes. Names resolve against the given
	/// value under a stored key first and then the document's variables; any exception becomes the
	/// error text with a null result. Empty or missing SysEx text gives null without error.
	/// </summary>
	public byte[] EncodeSysEx(object valueObject, out string error)
	{
		error = null;
		if (string.IsNullOrEmpty(this.GetSysExData()))
		{
			return null;
		}
		byte[] result;
		try
		{
			if (this.messageBuilder == null)
			{
				this.messageBuilder = new ByteSequenceBuilder(this.GetSysExData());
			}
			LayeredSettings values = new LayeredSettings();
			values.SetValue(StringTable2.Get(-1952087653), valueObject);
			BinderChain binderChain = new BinderChain();
			binderChain.Add(values);
			if (this.GetSourceContainer() != null)
			{
				binderChain.Add(this.GetSourceContainer().GetActivationContext().GetVariables());
			}
			result = this.messageBuilder.Build(binderChain);
		}
		catch (Exception ex)
		{
			error = ex.Message;
			result = null;
		}
		return result;
	}

	/// <summary>
	/// Converts only when both native lookups succeed and yield at least one byte; each byte is
	/// formatted with a stored format, joined by a stored separator and wrapped. Otherwise the
	/// result is empty.
	/// </summary>
	public static string FormatHexBytes(string id)
	{
		string text;
		string text2;
		byte[] array;
		string error;
		if (NativeCallbacks.TryGetText(id, out text, out text2) && NativeCallbacks.TryGetBytes(text, out array, out error) && array != null && array.Length != 0)
		{
			return string.Format(StringTable2.Get(-1952087665), string.Join(StringTable2.Get(-1952087678), array.Select((byte x) => x.ToString(StringTable2.Get(-1952088041)))));
		}
		return string.Empty;
	}

	string IStateful<ParameterBinding.SavedState>.ObjectKindName
	{
		get
		{
			return StringTable2.Get(-1952087622);
		}
	}

	/// <summary>
	/// Writes version 2 and only the enabled flag, notes, colour, curve, target-side and delay
	/// settings; source-side settings are not part of this state.
	/// </summary>
	ParameterBinding.SavedState IStateful<ParameterBinding.SavedState>.SaveState(FlagSet flags)
	{
		ParameterBinding.SavedState state = new ParameterBinding.SavedState();
		state.enabled = this.enabled;
		state.userNotes = this.userNotes;
		state.slotColor = this.slotColor;
		state.version = 2;
		state.targetObject = this.targetObject;
		state.targetBindingPoint = this.GetTargetBindingPointName();
		state.targetParameter = this.targetParameter;
		state.targetIndices = this.targetIndices;
		state.latchMode = this.latchMode;
		state.switchMode = this.switchMode;
		state.curveKind = this.CurveKind;
		state.curveAmount = this.CurveAmount;
		state.targetRangeMin = this.targetRangeMin;
		state.targetRangeMax = this.targetRangeMax;
		state.targetSequence = this.targetSequence;
		state.targetMidiEventKind = this.targetMidiEventKind;
		state.preDelay = this.preDelay;
		state.postDelay = this.postDelay;
		state.blockingDelay = this.blockingDelay;
		state.stringParameter = this.stringParameter;
		return state;
	}

	/// <summary>
	/// A missing state carries behaviour 1 with enabled false.
	/// </summary>
	ParameterBinding.SavedState IStateful<ParameterBinding.SavedState>.CreateMissingState()
	{
		ParameterBinding.SavedState state = new ParameterBinding.SavedState();
		state.SavedBehaviour = 1;
		state.enabled = false;
		return state;
	}

	/// <summary>
	/// Each flag bit selects one group of fields; curve and delay groups are applied without by
	/// themselves forcing a refresh.
	/// </summary>
	void IStateful<ParameterBinding.SavedState>.LoadState(ParameterBinding.SavedState state, FlagSet flags)
	{
		bool flag = false;
		if (flags.Contains(1))
		{
			this.enabled = state.enabled;
			flag = true;
		}
		if (flags.Contains(2))
		{
			this.userNotes = state.userNotes;
			flag = true;
		}
		if (flags.Contains(4))
		{
			this.slotColor = state.slotColor;
			flag = true;
		}
		if (flags.Contains(32))
		{
			this.curve.CurveKind = state.curveKind;
			this.curve.CurveAmount = state.curveAmount;
		}
		// Target settings require version 1 or later; event kind and SysEx text need version 2,
		// and the builder cache is dropped with them.
		if (flags.Contains(8) && state.version >= 1)
		{
			this.targetBindingPointName = state.targetBindingPoint;
			this.targetObject = state.targetObject;
			this.targetIndices = state.targetIndices;
			this.targetParameter = state.targetParameter;
			this.latchMode = state.latchMode;
			this.switchMode = state.switchMode;
			this.targetRangeMin = state.targetRangeMin;
			this.targetRangeMax = state.targetRangeMax;
			this.targetSequence = state.targetSequence;
			if (state.version >= 2)
			{
				this.targetMidiEventKind = state.targetMidiEventKind;
				this.stringParameter = state.stringParameter;
				this.messageBuilder = null;
			}
			// A version-1 state that had its target range turned off gets default target bounds
			// instead of the saved ones.
			if (state.version == 1 && !state.useTargetRange)
			{
				this.ResetTargetRange();
			}
			flag = true;
		}
		if (flags.Contains(16) && state.version >= 2)
		{
			this.preDelay = state.preDelay;
			this.postDelay = state.postDelay;
			this.blockingDelay = state.blockingDelay;
		}
		// A refresh also happens when the bound state disagrees with CanBind, for example when the
		// owner was enabled or disabled meanwhile.
		if ((this.boundSource != null) != this.CanBind())
		{
			flag = true;
		}
		if (flag)
		{
			this.RefreshAndRaise(false);
		}
	}

	/// <summary>
	/// Copies groups selected by the flags and raises the destination version to match what was
	/// copied, 1 for the basic target group and 2 for its extra fields or the delays.
	/// </summary>
	void IStateful<ParameterBinding.SavedState>.MergeStates(ParameterBinding.SavedState toState, ParameterBinding.SavedState fromState, FlagSet fromFlags)
	{
		if (fromFlags.Contains(1))
		{
			toState.enabled = fromState.enabled;
		}
		if (fromFlags.Contains(2))
		{
			toState.userNotes = fromState.userNotes;
		}
		if (fromFlags.Contains(4))
		{
			toState.slotColor = fromState.slotColor;
		}
		if (fromFlags.Contains(32))
		{
			toState.curveKind = fromState.curveKind;
			toState.curveAmount = fromState.curveAmount;
		}
		if (fromFlags.Contains(8))
		{
			if (fromState.version >= 1)
			{
				toState.version = 1;
				toState.targetObject = fromState.targetObject;
				toState.targetParameter = fromState.targetParameter;
				toState.targetBindingPoint = fromState.targetBindingPoint;
				toState.targetIndices = fromState.targetIndices;
				toState.latchMode = fromState.latchMode;
				toState.switchMode = fromState.switchMode;
				toState.targetRangeMin = fromState.targetRangeMin;
				toState.targetRangeMax = fromState.targetRangeMax;
				toState.targetSequence = fromState.targetSequence;
			}
			if (fromState.version >= 2)
			{
				toState.version = 2;
				toState.targetMidiEventKind = fromState.targetMidiEventKind;
				toState.stringParameter = fromState.stringParameter;
			}
		}
		if (fromFlags.Contains(16) && fromState.version >= 2)
		{
			toState.version = 2;
			toState.preDelay = fromState.preDelay;
			toState.postDelay = fromState.postDelay;
			toState.blockingDelay = fromState.blockingDelay;
		}
	}

	void IStateful<ParameterBinding.SavedState>.SetModified(bool value)
	{
		// Marks the document rather than this binding; without a document nothing is recorded.
		RackDocument document = this.GetSourceContainer();
		if (document != null)
		{
			document.MarkModified(value, ModifySource.BindingContext);
		}
	}

	public string GetStateTitle()
	{
		return string.Format(StringTable2.Get(-1952087640), this.uniqueId);
	}

	/// <summary>
	/// Yields nothing outside a rack node; the indices match the flag bits LoadState and
	/// MergeStates test.
	/// </summary>
	IEnumerable<IndexedText> IStatefulObject.GetBehaviourSettings()
	{
		if (this.GetRackNode() == null)
		{
			yield break;
		}
		yield return new IndexedText(1, Localizer.Localize(StringTable2.Get(-1952088050)));
		yield return new IndexedText(2, Localizer.Localize(StringTable2.Get(-1952088004)));
		yield return new IndexedText(16, Localizer.Localize(StringTable2.Get(-1952088017)));
		yield return new IndexedText(4, Localizer.Localize(StringTable2.Get(-1952088030)));
		yield return new IndexedText(8, Localizer.Localize(StringTable2.Get(-1952063050)));
		yield return new IndexedText(32, Localizer.Localize(StringTable2.Get(-1952087850)));
	}

	IStateManager IStatefulObject.GetStateManager()
	{
		return this.stateStore;
	}

	string IStatefulObject.GetObjectKindName()
	{
		return Localizer.Localize(StringTable2.Get(-1952087622));
	}

	RackDocument IStatefulObject.GetDocument()
	{
		return this.GetSourceContainer();
	}

	/// <summary>
	/// Unknown encodings return a stored string without localisation.
	/// </summary>
	public static string GetEncodingName(ControllerEncoding value)
	{
		switch (value)
		{
		case ControllerEncoding.Absolute:
			return Localizer.Localize(StringTable2.Get(-1952086438));
		case ControllerEncoding.AbsoluteWithJumpPrevention:
			return Localizer.Localize(StringTable2.Get(-1952086453));
		case ControllerEncoding.RelativeMode1:
			return Localizer.Localize(StringTable2.Get(-1952086425));
		case ControllerEncoding.RelativeMode2:
			return Localizer.Localize(StringTable2.Get(-1952086468));
		case ControllerEncoding.RelativeMode3:
			return Localizer.Localize(StringTable2.Get(-1952086307));
		default:
			return StringTable2.Get(-1952086276);
		}
	}

	public static bool IsRelativeEncoding(ControllerEncoding value)
	{
		return value == ControllerEncoding.RelativeMode1 || value == ControllerEncoding.RelativeMode2 || value == ControllerEncoding.RelativeMode3;
	}

	public static bool IsAboveHalf(float value)
	{
		// Exactly 0.5 counts as above half.
		return value >= 0.5f;
	}

	/// <summary>
	/// Maps an index to 0..1 over paramCount steps: 64 of 128 gives 64/127, about 0.504. Fewer than
	/// two steps or a negative index gives 0.
	/// </summary>
	public static float NormalizeValue(int paramValue, int paramCount)
	{
		if (paramCount < 2)
		{
			return 0f;
		}
		if (paramValue < 0)
		{
			return 0f;
		}
		return (float)paramValue / (float)(paramCount - 1);
	}

	/// <summary>
	/// Turns a 7-bit relative value into a signed step. Mode 1 sign-extends bit 6: 127 gives -1, 65
	/// gives -63. Mode 2 subtracts 64: 65 gives 1, 63 gives -1, with 0 mapped to -63. Mode 3 uses
	/// bit 6 as a sign: 66 gives -2 and 2 stays 2.
	/// </summary>
	private static int DecodeRelative7(int data2, ControllerEncoding encoding)
	{
		if (encoding == ControllerEncoding.RelativeMode1)
		{
			if (data2 >= 64)
			{
				data2 |= -64;
			}
		}
		else if (encoding == ControllerEncoding.RelativeMode2)
		{
			if (data2 == 0)
			{
				data2 = -63;
			}
			else
			{
				data2 -= 64;
			}
		}
		else if (encoding == ControllerEncoding.RelativeMode3 && (data2 & 64) != 0)
		{
			data2 = -(data2 & 63);
		}
		return data2;
	}

	/// <summary>
	/// 14-bit version of DecodeRelative7 with 8192 as the sign point: mode 1 turns 16383 into -1,
	/// mode 2 turns 8193 into 1, mode 3 turns 8194 into -2.
	/// </summary>
	private static int DecodeRelative14(int value14Bit, ControllerEncoding encoding)
	{
		if (encoding == ControllerEncoding.RelativeMode1)
		{
			if (value14Bit >= 8192)
			{
				value14Bit |= -8192;
			}
		}
		else if (encoding == ControllerEncoding.RelativeMode2)
		{
			if (value14Bit == 0)
			{
				value14Bit = -8191;
			}
			else
			{
				value14Bit -= 8192;
			}
		}
		else if (encoding == ControllerEncoding.RelativeMode3 && (value14Bit & 8192) != 0)
		{
			value14Bit = -(value14Bit & 8191);
		}
		return value14Bit;
	}

	/// <summary>
	/// Rewrites a controller or parameter number when the event kind changes. Between note kinds it
	/// is kept; program change, song select and notes get -1; controller-like and
	/// registered-parameter families keep it; a controller number above 31 becomes 0 on switching
	/// to a fine controller; a banked change gets -1 on the target and 8421504 on the source;
	/// everything else becomes 0.
	/// </summary>
	private static void AdjustParameterForEventKind(bool isTarget, MidiControllerEventKind oldValue, MidiControllerEventKind value, ref int currentValue)
	{
		if (oldValue == value)
		{
			return;
		}
		if (value == MidiControllerEventKind.Note || value == MidiControllerEventKind.NoteOff)
		{
			if (oldValue == MidiControllerEventKind.Note || oldValue == MidiControllerEventKind.NoteOff)
			{
				return;
			}
		}
		if (value == MidiControllerEventKind.ProgramChange || value == MidiControllerEventKind.SongSelect || value == MidiControllerEventKind.Note || value == MidiControllerEventKind.NoteOff)
		{
			currentValue = -1;
			return;
		}
		if (MidiControllerEventInfo.IsRegisteredParameter(oldValue) && MidiControllerEventInfo.IsRegisteredParameter(value))
		{
			return;
		}
		if (MidiControllerEventInfo.IsControllerLike(oldValue) && MidiControllerEventInfo.IsControllerLike(value))
		{
			return;
		}
		if (oldValue == MidiControllerEventKind.FineController && MidiControllerEventInfo.IsControllerLike(value))
		{
			return;
		}
		if (MidiControllerEventInfo.IsControllerLike(oldValue) && value == MidiControllerEventKind.FineController)
		{
			if (currentValue > 31)
			{
				currentValue = 0;
			}
			return;
		}
		if (value == MidiControllerEventKind.BankedProgramChange)
		{
			if (isTarget)
			{
				currentValue = -1;
				return;
			}
			currentValue = 8421504;
			return;
		}
		currentValue = 0;
	}

	/// <summary>
	/// Only a bound command source whose resolved stored name equals routeName can match. A source
	/// with its own decoder decides and produces the value; otherwise data1 must equal the point id
	/// and the value stays 0. The delays advance the shared sequence around the send: 100 with pre
	/// 20 and post 30 sends at 120 and leaves 150 for the next binding.
	/// </summary>
	internal bool TryRouteMidi(string routeName, int data1, int data2, ref uint sequence)
	{
		if (this.boundSource == null || this.boundTarget == null)
		{
			return false;
		}
		if (this.boundSource.GetResolvedFrom().GetStoredName() != routeName)
		{
			return false;
		}
		if (!this.sourcePoint.IsCommand)
		{
			return false;
		}
		float value = 0f;
		IMidiValueDecoder decoder = this.boundSource as IMidiValueDecoder;
		if (decoder != null)
		{
			if (!decoder.TryDecode(this.sourcePoint.Id, this.sourceController, data1, data2, ref value))
			{
				return false;
			}
		}
		else if (this.sourcePoint.Id != data1)
		{
			return false;
		}
		if (this.sourcePoint.IsCommand)
		{
			sequence += (uint)this.preDelay;
			this.SendValue(value, null, AudioEngine.SystemTimeMS(), new uint?(sequence));
			sequence += (uint)this.postDelay;
		}
		else
		{
			this.SendValue(value, null, AudioEngine.SystemTimeMS(), new uint?(sequence));
		}
		return true;
	}

	/// <summary>
	/// A float goes through as the numeric value; any other result, including null, goes as the
	/// object value with 0.
	/// </summary>
	public void SendCurrentValue()
	{
		object obj = this.GetCurrentValue();
		if (obj is float)
		{
			this.SendValue((float)obj, null, AudioEngine.SystemTimeMS(), default(uint?));
			return;
		}
		this.SendValue(0f, obj, AudioEngine.SystemTimeMS(), default(uint?));
	}

	/// <summary>
	/// Command targets count as having a value even when none can be read.
	/// </summary>
	public bool HasCurrentValue()
	{
		return this.GetCurrentValue() != null || this.targetPoint.Kind == BindingPointKind.Command;
	}

	/// <summary>
	/// Adjusts a value against a source range that may be reversed (min above max). Slide shifts
	/// the window so the value sits on its edge: with 0..100 and offset 0, 110 makes the offset 10
	/// and the window 10..110, and a later 50 stays inside. Clamp pins to the nearer bound, and
	/// Discard returns false so the caller drops the value.
	/// </summary>
	private bool ApplyOutOfRange(ref float value, ref float min, ref float max)
	{
		switch (this.outOfRangeMode)
		{
		case OutOfRangeMode.Slide:
			if (min < max)
			{
				if (value < min + this.slideOffset)
				{
					this.slideOffset = value - min;
					value = min + this.slideOffset;
				}
				else if (value > max + this.slideOffset)
				{
					this.slideOffset = value - max;
					value = max + this.slideOffset;
				}
			}
			else if (value < max + this.slideOffset)
			{
				this.slideOffset = value - max;
				value = max + this.slideOffset;
			}
			else if (value > min + this.slideOffset)
			{
				this.slideOffset = value - min;
				value = min + this.slideOffset;
			}
			min += this.slideOffset;
			max += this.slideOffset;
			break;
		case OutOfRangeMode.Clamp:
			if (min < max)
			{
				if (value < min)
				{
					value = min;
				}
				if (value > max)
				{
					value = max;
				}
			}
			else
			{
				if (value < max)
				{
					value = max;
				}
				if (value > min)
				{
					value = min;
				}
			}
			break;
		case OutOfRangeMode.Discard:
			if (min < max)
			{
				if (value < min || value > max)
				{
					return false;
				}
			}
			else if (value < max || value > min)
			{
				return false;
			}
			break;
		}
		return true;
	}

	private void SendValue(float value, object objectValue, uint routeId, uint? sequence)
	{
		// Re-entrancy guard: a value arriving while this binding is already sending is dropped.
		if (this.isSending)
		{
			return;
		}
		this.NotifyTriggered();
		if ((HostController.GetInstance().GetDebugFlags() & DebugFlags.LogBindings) != 0)
		{
			DebugLog.Error(string.Format(StringTable2.Get(-1952086282), this.GetDisplayName(), (objectValue == null) ? ((object)value) : objectValue, sequence));
		}
		// Non-relative encodings fall back from EncodedMapping to Mapping and from EncodedIndex to
		// None.
		BindingMode mapping = this.mode;
		if (mapping == BindingMode.EncodedMapping && !ParameterBinding.IsRelativeEncoding(this.controllerEncoding))
		{
			mapping = BindingMode.Mapping;
		}
		if (mapping == BindingMode.EncodedIndex && !ParameterBinding.IsRelativeEncoding(this.controllerEncoding))
		{
			mapping = BindingMode.None;
		}
		switch (mapping)
		{
		case BindingMode.LatchMode:
			switch (this.latchMode)
			{
			case LatchMode.On:
				value = 1f;
				break;
			case LatchMode.Off:
				value = 0f;
				break;
			// Toggle reads the target's current state and sends the opposite; a native host that
			// is not the expected type yields 0.
			case LatchMode.Toggle:
				if (this.boundTarget is IHasInputPort)
				{
					NativeHookHost hookHost = (this.boundTarget as IHasInputPort).GetInputPort() as NativeHookHost;
					if (hookHost != null)
					{
						int state = hookHost.GetValue(this.targetPoint.Id, this.targetParameter);
						value = (state != 0) ? 0f : 1f;
					}
					else
					{
						value = 0f;
					}
				}
				else
				{
					value = ((this.boundTarget as IBindingTarget).GetBindingValue(this.targetPoint.Id) == 0f) ? 1f : 0f;
				}
				break;
			}
			break;
		case BindingMode.Invertable:
			if (this.switchMode == SwitchMode.Inverted)
			{
				value = ((value == 0f) ? 1f : 0f);
			}
			else
			{
				value = ((value == 0f) ? 0f : 1f);
			}
			break;
		case BindingMode.SingleValue:
			// Cycles the sequence: with three elements and counter 4, element 1 is sent and the
			// counter becomes 5. Without a sequence the active target max is sent.
			if (this.TargetSequence != null && this.TargetSequence.Length != 0)
			{
				value = this.TargetSequence[this.sequenceCounter % this.TargetSequence.Length];
				this.sequenceCounter++;
			}
			else
			{
				value = this.activeTargetMax;
			}
			break;
		case BindingMode.OnOffValue:
			if (value == 0f)
			{
				value = this.activeTargetMin;
			}
			else
			{
				value = this.activeTargetMax;
			}
			break;
		case BindingMode.InvokeOnOff:
			// Auto-repeat: zero stops the timer and sends nothing; a positive press is sent and
			// starts a timer whose repeats send -1, which is turned into 0 here. The first repeat
			// waits the keyboard delay, later ones the interval, tripled for the slow mode.
			if (this.switchMode == SwitchMode.AutoRepeatFast || this.switchMode == SwitchMode.AutoRepeatSlow)
			{
				if (value < 0f)
				{
					value = 0f;
				}
				else
				{
					if (value == 0f)
					{
						if (this.autoRepeatTimer != null)
						{
							this.autoRepeatTimer.Dispose();
							this.autoRepeatTimer = null;
						}
						return;
					}
					if (this.autoRepeatTimer != null)
					{
						this.autoRepeatTimer.Dispose();
					}
					this.autoRepeatTimer = new GuiKit.Timer(SystemMetrics.KeyboardAutoRepeatDelay, delegate(GuiKit.Timer t)
					{
						this.SendValue(-1f, null, AudioEngine.SystemTimeMS(), default(uint?));
						this.autoRepeatTimer.Period = SystemMetrics.KeyboardAutoRepeatInterval * ((this.switchMode == SwitchMode.AutoRepeatSlow) ? 3 : 1);
					});
					this.autoRepeatTimer.Start();
				}
			}
			else
			{
				// Normal mode fires on non-zero values and Inverted on zero, always sending 0.
				if (value == 0f != (this.switchMode == SwitchMode.Inverted))
				{
					return;
				}
				value = 0f;
			}
			break;
		case BindingMode.Mapping:
		{
			// When exactly one end is a gain level, the gain-curve conversion is done on that side
			// only, so the mapping runs in curve positions there.
			if ((this.sourcePoint.Kind == BindingPointKind.GainLevel) != (this.targetPoint.Kind == BindingPointKind.GainLevel))
			{
				TimelineRulerConfig gainCurve = HostController.GetInstance().GetMidiGainCurve();
				if (this.sourcePoint.Kind == BindingPointKind.GainLevel)
				{
					float min = (float)gainCurve.CurveFromTime(this.activeSourceMin);
					float max = (float)gainCurve.CurveFromTime(this.activeSourceMax);
					value = (float)gainCurve.CurveFromTime(value);
					if (!this.ApplyOutOfRange(ref value, ref min, ref max))
					{
						return;
					}
					double position = ((double)value - (double)min) / (max - min);
					position = this.curve.Map(position);
					value = (float)(this.activeTargetMin + position * (this.activeTargetMax - this.activeTargetMin));
				}
				else
				{
					float min2 = this.activeSourceMin;
					float max2 = this.activeSourceMax;
					if (!this.ApplyOutOfRange(ref value, ref min2, ref max2))
					{
						return;
					}
					double position2 = ((double)value - (double)min2) / (max2 - min2);
					position2 = this.curve.Map(position2);
					min2 = (float)gainCurve.CurveFromTime(this.activeTargetMin);
					max2 = (float)gainCurve.CurveFromTime(this.activeTargetMax);
					value = (float)gainCurve.CurveFromPosition(min2 + position2 * (max2 - min2));
				}
			}
			else
			{
				float min3 = this.activeSourceMin;
				float max3 = this.activeSourceMax;
				if (!this.ApplyOutOfRange(ref value, ref min3, ref max3))
				{
					return;
				}
				// Position within the source range, then reshaped by the curve and scaled into the
				// target range: 64 in 0..127 is about 0.504, and an unchanged 0.504 with target
				// 0..10 gives 5.04.
				double position3 = ((double)value - (double)min3) / (max3 - min3);
				position3 = this.curve.Map(position3);
				value = (float)(this.activeTargetMin + position3 * (this.activeTargetMax - this.activeTargetMin));
			}
			// The result is clamped to the target range whichever way round its bounds lie.
			if (this.activeTargetMin < this.activeTargetMax)
			{
				if (value < this.activeTargetMin)
				{
					value = this.activeTargetMin;
				}
				if (value > this.activeTargetMax)
				{
					value = this.activeTargetMax;
				}
			}
			else
			{
				if (value < this.activeTargetMax)
				{
					value = this.activeTargetMax;
				}
				if (value > this.activeTargetMin)
				{
					value = this.activeTargetMin;
				}
			}
			break;
		}
		case BindingMode.EncodedMapping:
		{
			// The value is a relative step added to the target's current fraction: current 0.5 in
			// 0..1 plus 0.1 gives 0.6, clamped as in Mapping.
			float current = ((IBindingTarget)this.boundTarget).GetBindingValue(this.targetPoint.Id);
			if (this.targetPoint.Kind == BindingPointKind.GainLevel)
			{
				TimelineRulerConfig gainCurve2 = HostController.GetInstance().GetMidiGainCurve();
				double currentPosition = gainCurve2.CurveFromTime(current);
				double newPosition = currentPosition + value;
				value = (float)gainCurve2.CurveFromPosition(newPosition);
			}
			else
			{
				float fraction = (current - this.activeTargetMin) / (this.activeTargetMax - this.activeTargetMin) + value;
				value = this.activeTargetMin + fraction * (this.activeTargetMax - this.activeTargetMin);
			}
			if (this.activeTargetMin < this.activeTargetMax)
			{
				if (value < this.activeTargetMin)
				{
					value = this.activeTargetMin;
				}
				if (value > this.activeTargetMax)
				{
					value = this.activeTargetMax;
				}
			}
			else
			{
				if (value < this.activeTargetMax)
				{
					value = this.activeTargetMax;
				}
				if (value > this.activeTargetMin)
				{
					value = this.activeTargetMin;
				}
			}
			break;
		}
		case BindingMode.EncodedIndex:
		{
			// Adds the step to the current index, treating a negative index as 0, and rounds:
			// index 3 plus 1 gives 4.
			int index = (int)((IBindingTarget)this.boundTarget).GetBindingValue(this.targetPoint.Id);
			if (index < 0)
			{
				index = 0;
			}
			value = (float)Math.Round((double)((float)index + value));
			break;
		}
		case BindingMode.None:
		case BindingMode.Invalid:
			break;
		}
		this.isSending = true;
		try
		{
			if (this.targetPoint.Kind == BindingPointKind.Midi)
			{
				// MIDI targets use sequence 0 when none was given.
				if (!sequence.HasValue)
				{
					sequence = new uint?(0u);
				}
				MidiControllerOutput output = this.GetSourceContainer().GetActivationContext().GetMidiRouter();
				IHandleProvider port = ((IHasInputPort)this.boundTarget).GetInputPort();
				if (this.targetMidiEventKind == MidiControllerEventKind.SysEx)
				{
					object payload;
					if (this.sourcePoint.Kind == BindingPointKind.Object)
					{
						payload = objectValue;
					}
					else
					{
						payload = value;
					}
					string error;
					byte[] bytes = this.EncodeSysEx(payload, out error);
					if (error != null)
					{
						DebugLog.Info(StringTable2.Get(-1952086351), new object[]
						{
							error
						});
						return;
					}
					MidiMessage message = MidiMessage.CreateSysEx(bytes, sequence.Value);
					if ((HostController.GetInstance().GetDebugFlags() & DebugFlags.LogBindings) != 0)
					{
						DebugLog.Error(string.Format(StringTable2.Get(-1952086201), message));
					}
					// Command sources use the configured blocking flag; other sources always pass
					// true.
					output.Send(port, this.sourcePoint.IsCommand ? this.blockingDelay : true, message);
					return;
				}
				if ((HostController.GetInstance().GetDebugFlags() & DebugFlags.LogBindings) != 0)
				{
					DebugLog.Error(string.Format(StringTable2.Get(-1952086171), new object[]
					{
						this.targetMidiEventKind,
						this.targetParameter,
						(int)Math.Round((double)value),
						sequence
					}));
				}
				output.Send(port, this.sourcePoint.IsCommand ? this.blockingDelay : true, this.targetPoint.Id, this.targetMidiEventKind, this.targetParameter, (int)Math.Round((double)value), sequence.Value);
				return;
			}
			// Without a sequence the value is applied now; with one it is queued on the document's
			// router to run later, so isSending covers only the scheduling call.
			if (!sequence.HasValue)
			{
				if ((HostController.GetInstance().GetDebugFlags() & DebugFlags.LogBindings) != 0)
				{
					DebugLog.Error(StringTable2.Get(-1952086234));
				}
				this.ApplyValue(routeId, value, objectValue);
				return;
			}
			if ((HostController.GetInstance().GetDebugFlags() & DebugFlags.LogBindings) != 0)
			{
				DebugLog.Error(string.Format(StringTable2.Get(-1952086073), routeId));
			}
			MidiControllerOutput scheduler = this.GetSourceContainer().GetActivationContext().GetMidiRouter();
			scheduler.Send(sequence.Value, this.GetBlockingDelay(), delegate
			{
				this.ApplyValue(routeId, value, objectValue);
			});
		}
		finally
		{
			this.isSending = false;
		}
	}

	/// <summary>
	/// Script targets resolve both script lines against the value and the document's variables and
	/// execute the first line with the second as arguments, doing nothing when the first line is
	/// blank. SysEx targets are skipped because SendValue already sent them.
	/// </summary>
	private void ApplyValue(uint routeId, float value, object objectValue)
	{
		if ((HostController.GetInstance().GetDebugFlags() & DebugFlags.LogBindings) != 0)
		{
			DebugLog.Error(string.Format(StringTable2.Get(-1952086113), this.GetDisplayName(), (objectValue == null) ? ((object)value) : objectValue));
		}
		if (this.boundTarget == null)
		{
			return;
		}
		if (this.targetPoint.ParameterKind == BindingPointParameterKind.Script)
		{
			BindingTemplate template = this.GetSourceContainer().GetActivationContext().GetBindingTemplate();
			LayeredSettings values = new LayeredSettings();
			if (this.sourcePoint.Kind == BindingPointKind.Object)
			{
				values.SetValue(StringTable2.Get(-1952087653), objectValue);
			}
			else
			{
				values.SetValue(StringTable2.Get(-1952087653), (object)value);
			}
			BinderChain binderChain = new BinderChain();
			binderChain.Add(values);
			binderChain.Add(this.GetSourceContainer().GetActivationContext().GetVariables());
			string text = template.Resolve(this.GetScriptFirstLine(), binderChain) ?? string.Empty;
			string arguments = template.Resolve(this.GetScriptSecondLine(), binderChain);
			if (string.IsNullOrWhiteSpace(text))
			{
				return;
			}
			GuiKit.Platform.Exec(text, arguments);
			return;
		}
		if (this.targetPoint.Kind == BindingPointKind.Midi && this.targetMidiEventKind == MidiControllerEventKind.SysEx)
		{
			return;
		}
		IBindingTarget target = (IBindingTarget)this.boundTarget;
		// Jump prevention applies only with that encoding on a binding cached as EncodedMapping.
		bool jumpPrevention = this.controllerEncoding == ControllerEncoding.AbsoluteWithJumpPrevention && this.mode == BindingMode.EncodedMapping;
		if (jumpPrevention)
		{
			float current = target.GetBindingValue(this.targetPoint.Id);
			// If the target moved away from what was last set, values are held until one crosses
			// the current value: with current 0.8 and last received 0.3, 0.5 is only recorded, and
			// then 0.85 crosses and is applied.
			if (current != this.jumpLastSetValue)
			{
				bool crossed = (this.jumpLastReceivedValue <= current && value >= current) || (this.jumpLastReceivedValue >= current && value <= current);
				if (this.jumpLastReceivedValue == -1000f || !crossed)
				{
					this.jumpLastReceivedValue = value;
					return;
				}
			}
		}
		// isDispatching is saved and restored so nested dispatches keep the outer state; a
		// blocking hook's host is published so the target can take it through
		// TakeBlockingCallback, and otherwise it is activated in finally.
		bool wasDispatching = ParameterBinding.isDispatching;
		ParameterBinding.isDispatching = true;
		ParameterBinding.blockingHost = null;
		if (this.midiHook != null && this.midiHook.GetRoutingMode() == MidiHookRoutingMode.Blocking)
		{
			ParameterBinding.blockingHost = this.midiHook.GetHostTarget();
		}
		try
		{
			target.SetBindingValue(this.targetPoint.Id, value, routeId, this.targetParameter);
		}
		finally
		{
			if (ParameterBinding.blockingHost != null)
			{
				ParameterBinding.blockingHost.Activate();
			}
			ParameterBinding.isDispatching = wasDispatching;
		}
		// Records what the target actually accepted, which may differ from the value sent.
		if (jumpPrevention)
		{
			this.jumpLastSetValue = target.GetBindingValue(this.targetPoint.Id);
			this.jumpLastReceivedValue = this.jumpLastSetValue;
		}
	}

	/// <summary>
	/// A high limit of 127 means a 7-bit value, anything else is decoded as 14-bit. EncodedMapping
	/// divides the step by the high limit: step 1 with scaling 1 gives 1/127, about 0.0079.
	/// </summary>
	private void OnMidiHookValue(MidiControllerEventInfo eventInfo)
	{
		if (this.mode == BindingMode.EncodedMapping && ParameterBinding.IsRelativeEncoding(this.controllerEncoding))
		{
			float num;
			if (eventInfo.HighLimit == 127)
			{
				num = (float)ParameterBinding.DecodeRelative7(eventInfo.LowLimit, this.controllerEncoding);
			}
			else
			{
				num = (float)ParameterBinding.DecodeRelative14(eventInfo.LowLimit, this.controllerEncoding);
			}
			this.SendValue(num * this.relativeScaling / (float)eventInfo.HighLimit, null, eventInfo.Channel, default(uint?));
			return;
		}
		if (this.mode == BindingMode.EncodedIndex && ParameterBinding.IsRelativeEncoding(this.controllerEncoding))
		{
			float num2;
			if (eventInfo.HighLimit == 127)
			{
				num2 = (float)ParameterBinding.DecodeRelative7(eventInfo.LowLimit, this.controllerEncoding);
			}
			else
			{
				num2 = (float)ParameterBinding.DecodeRelative14(eventInfo.LowLimit, this.controllerEncoding);
			}
			// A scaled index step between -0.5 and 0.5 would round to nothing, so it becomes -1 or
			// 1 by the raw sign: step 1 with scaling 0.25 still moves one index.
			float num3 = num2;
			num2 *= this.relativeScaling;
			if (num2 >= -0.5 && num2 <= 0.5)
			{
				num2 = ((num3 < 0f) ? -1f : 1f);
			}
			this.SendValue(num2, null, eventInfo.Channel, default(uint?));
			return;
		}
		// Every other mode receives the raw low-limit value.
		this.SendValue((float)eventInfo.LowLimit, null, eventInfo.Channel, default(uint?));
	}

	/// <summary>
	/// Used by subscriptions: object sources send their object value, others send the source's
	/// current binding value, or 1 when the source cannot be read.
	/// </summary>
	void ITriggerable.Trigger()
	{
		if (this.sourcePoint.Kind == BindingPointKind.Object)
		{
			IValueProvider valueProvider = this.boundSource as IValueProvider;
			if (valueProvider == null)
			{
				return;
			}
			this.SendValue(0f, valueProvider.GetObjectValue(this.sourcePoint.Id), AudioEngine.SystemTimeMS(), default(uint?));
			return;
		}
		float value = 1f;
		IBindingTarget bindingTarget = this.boundSource as IBindingTarget;
		if (bindingTarget != null)
		{
			value = bindingTarget.GetBindingValue(this.sourcePoint.Id);
		}
		this.SendValue(value, null, AudioEngine.SystemTimeMS(), default(uint?));
	}

	/// <summary>
	/// The value is cached so GetCurrentValue returns it until the next Bind or Unbind.
	/// </summary>
	void ITriggerable.Trigger(float value)
	{
		this.lastValue = value;
		this.SendValue(value, null, AudioEngine.SystemTimeMS(), default(uint?));
	}

	void ITriggerable.Trigger(object value)
	{
		this.lastValue = value;
		this.SendValue(0f, value, AudioEngine.SystemTimeMS(), default(uint?));
	}

	/// <summary>
	/// The cached trigger value wins. MIDI points with zero resolution and command sources report
	/// 1, object sources their object when they take no parameter, and other sources without a
	/// parameter their binding value; failing that a command target reports 1, otherwise null.
	/// </summary>
	public object GetCurrentValue()
	{
		if (this.lastValue != null)
		{
			return this.lastValue;
		}
		BindingPointKind kind = this.GetSourceBindingInfo().Kind;
		switch (kind)
		{
		case BindingPointKind.None:
		case BindingPointKind.Midi:
			if (MidiControllerEventInfo.GetResolution(this.sourceMidiEventKind, this.sourceController) == 0)
			{
				return 1f;
			}
			break;
		case BindingPointKind.Command:
			return 1f;
		case BindingPointKind.Object:
			if (this.GetSourceBindingInfo().ParameterKind != BindingPointParameterKind.None)
			{
				return null;
			}
			return (this.FindSourceTarget() as IValueProvider).GetObjectValue(this.GetSourceBindingInfo().Id);
		default:
			if (this.sourceParameter == null)
			{
				IBindingTarget bindingTarget = this.FindSourceTarget() as IBindingTarget;
				if (bindingTarget != null)
				{
					return bindingTarget.GetBindingValue(this.GetSourceBindingInfo().Id);
				}
			}
			break;
		}
		if (this.GetTargetBindingInfo().Kind == BindingPointKind.Command)
		{
			return 1f;
		}
		return null;
	}

	/// <summary>
	/// Source and target display names joined by a stored separator.
	/// </summary>
	public string GetDisplayName()
	{
		return this.GetSourceDisplayName() + StringTable2.Get(-1952086104) + this.GetTargetDisplayName();
	}

	/// <summary>
	/// Adds the point label, then the MIDI kind and value, the parameter text or the enum option
	/// text, and the document name when there is one.
	/// </summary>
	public string GetSourceDisplayName()
	{
		BindingSource source = this.FindSourceTarget();
		string text = (source == null) ? this.GetSourceObject() : source.GetBindingDisplayName();
		if (!string.IsNullOrEmpty(this.GetSourceBindingName()))
		{
			text = text + StringTable2.Get(-1952086947) + this.GetSourceBindingName();
		}
		BindingPoint sourceBindingPoint = this.GetSourceBindingInfo();
		if (sourceBindingPoint.Kind == BindingPointKind.Midi)
		{
			text = text + StringTable2.Get(-1952086947) + MidiControllerEventInfo.GetKindName(this.GetSourceMidiEventKind());
			text = text + StringTable2.Get(-1952086947) + MidiControllerEventInfo.FormatValue(this.GetSourceMidiEventKind(), this.GetSourceController(), false);
		}
		else if (sourceBindingPoint.ParameterKind == BindingPointParameterKind.Keystoke || sourceBindingPoint.ParameterKind == BindingPointParameterKind.TransportPosition || sourceBindingPoint.ParameterKind == BindingPointParameterKind.TransportRange || sourceBindingPoint.ParameterKind == BindingPointParameterKind.StringExpression)
		{
			text = text + StringTable2.Get(-1952086947) + this.GetSourceParameter();
		}
		else if (sourceBindingPoint.ParameterKind != BindingPointParameterKind.None)
		{
			IIndexProvider options = this.GetSourceEnumOptions();
			text = text + StringTable2.Get(-1952086947) + options.GetText(this.GetSourceController());
		}
		if (this.GetSourceContainer() != null)
		{
			text += string.Format(StringTable2.Get(-1952086953), this.GetSourceContainer().GetNameOrFileName());
		}
		return text;
	}

	/// <summary>
	/// A stored placeholder when the target is unresolved; SysEx text is cut to 64 characters with
	/// a stored suffix and newlines become spaces.
	/// </summary>
	public string GetTargetDisplayName()
	{
		BindingSource target = this.FindTargetBindingPoint();
		if (target == null)
		{
			return StringTable2.Get(-1952086969);
		}
		string text = target.GetBindingDisplayName();
		if (!string.IsNullOrEmpty(this.GetTargetBindingName()))
		{
			text = text + StringTable2.Get(-1952086947) + this.GetTargetBindingName();
		}
		BindingPoint targetBindingPoint = this.GetTargetBindingInfo();
		if (targetBindingPoint.Kind == BindingPointKind.Midi)
		{
			text = text + StringTable2.Get(-1952086947) + MidiControllerEventInfo.GetKindName(this.GetTargetMidiEventKind());
			if (this.GetTargetMidiEventKind() == MidiControllerEventKind.SysEx)
			{
				string text2 = this.GetSysExData() ?? string.Empty;
				if (text2.Length > 64)
				{
					text2 = text2.Substring(0, 64) + StringTable2.Get(-1952086929);
				}
				text2 = text2.Replace('\n', ' ');
				text = text + StringTable2.Get(-1952086947) + text2;
			}
			else
			{
				text = text + StringTable2.Get(-1952086947) + MidiControllerEventInfo.FormatValue(this.GetTargetMidiEventKind(), this.GetTargetParameter(), true);
			}
		}
		else if (targetBindingPoint.ParameterKind == BindingPointParameterKind.Script)
		{
			if (string.IsNullOrEmpty(this.GetScriptFirstLine()))
			{
				text += Localizer.Localize(StringTable2.Get(-1952086943));
			}
			else
			{
				text = text + StringTable2.Get(-1952086947) + this.GetScriptFirstLine();
			}
		}
		else if (targetBindingPoint.ParameterKind != BindingPointParameterKind.None)
		{
			IIndexProvider options = this.GetTargetEnumOptions();
			text += options.GetText(this.GetTargetParameter());
		}
		return text;
	}

	/// <summary>
	/// The candidate must pass __n7b1c92a38126d36a3ff79155 and have exactly the stored source name;
	/// the alternate form compares aliases case-insensitively.
	/// </summary>
	private bool IsSourceMatch(IBindingSource x)
	{
		return x.__n7b1c92a38126d36a3ff79155() && x.GetStoredName() == this.GetSourceObject();
	}

	private bool IsSourceAlternateMatch(IBindingSource x)
	{
		return x.__n7b1c92a38126d36a3ff79155() && x.GetBindingAliases().Contains(this.GetSourceObject(), StringComparer.CurrentCultureIgnoreCase);
	}

	private bool IsTargetAlternateMatch(IBindingSource x)
	{
		return x.CanBindAsTarget() && x.GetBindingAliases().Contains(this.GetTargetObject(), StringComparer.CurrentCultureIgnoreCase);
	}

	/// <summary>
	/// Written through GroupID's setter.
	/// </summary>
	internal int groupNumber;

	private PlaylistItem owner;

	/// <summary>
	/// Set by Bind even when resolution fails; it decides whether Unbind cleans up and whether
	/// RebindIfBound rebuilds.
	/// </summary>
	private bool isBound;

	/// <summary>
	/// Both ends are resolved together in Bind and are either both set or both null.
	/// </summary>
	private BindingSource boundSource;

	private BindingSource boundTarget;

	/// <summary>
	/// Points captured at bind time; BindingPoint.None when unbound.
	/// </summary>
	private BindingPoint sourcePoint;

	private BindingPoint targetPoint;

	/// <summary>
	/// Kept so a hook created in a later Bind gets the same channel and note.
	/// </summary>
	private int hookChannel;

	private int hookNote;

	/// <summary>
	/// Raised with true on each value passed to SendValue.
	/// </summary>
	private Action<bool> stateChanged;

	private MidiControllerHook midiHook;

	private NativeProcessor processor;

	/// <summary>
	/// -1000 means no value recorded yet; these track what jump prevention last set and last
	/// received.
	/// </summary>
	private float jumpLastSetValue = -1000f;

	private float jumpLastReceivedValue = -1000f;

	/// <summary>
	/// Shared by all bindings: true while a value is being dispatched into a target.
	/// </summary>
	private static bool isDispatching;

	/// <summary>
	/// Host to activate after the current dispatch unless TakeBlockingCallback claims it first.
	/// </summary>
	private static ChildCollectionHost blockingHost;

	private Action changed;

	[Configurable("routingMode")]
	private MidiHookRoutingMode routingMode;

	[Configurable("enabled")]
	private bool enabled = true;

	[Configurable("sourceObject")]
	internal string sourceObject;

	[Configurable("sourceParameter")]
	private string sourceParameter;

	[Configurable("sourceIndicies")]
	private int[] sourceIndices;

	[Configurable("sourceBindingPointName")]
	private string sourceBindingPointName;

	[Configurable("sourceMidiEventKind")]
	private MidiControllerEventKind sourceMidiEventKind;

	[Configurable("sourceController")]
	private int sourceController;

	[Configurable("targetObject")]
	internal string targetObject;

	[Configurable("targetIndicies")]
	private int[] targetIndices;

	[Configurable("targetBindingPointName")]
	private string targetBindingPointName;

	[Configurable("targetMidiEventKind")]
	private MidiControllerEventKind targetMidiEventKind;

	[Configurable("targetParameter")]
	private int targetParameter;

	[Configurable("latchMode")]
	private LatchMode latchMode = LatchMode.Toggle;

	[Configurable("switchMode")]
	private SwitchMode switchMode;

	[Configurable("controllerEncoding")]
	private ControllerEncoding controllerEncoding;

	[Configurable("relativeScaling")]
	private float relativeScaling = 1f;

	/// <summary>
	/// Working ranges used by SendValue, copied from the stored ranges with gain placeholders
	/// resolved.
	/// </summary>
	private float activeSourceMin;

	private float activeSourceMax;

	private float activeTargetMin;

	private float activeTargetMax;

	/// <summary>
	/// Mode cached by Bind.
	/// </summary>
	private BindingMode mode;

	private float sourceRangeMin;

	private float sourceRangeMax;

	private OutOfRangeMode outOfRangeMode = OutOfRangeMode.Clamp;

	private CurveMapping curve;

	private float[] targetSequence;

	private float targetRangeMin;

	private float targetRangeMax = 1f;

	[Configurable("preDelay")]
	private int preDelay;

	[Configurable("postDelay")]
	private int postDelay;

	[Configurable("blockingDelay")]
	private bool blockingDelay = true;

	[Configurable("stringParameter")]
	private string stringParameter;

	[Configurable("slotColor")]
	private BasicColor slotColor;

	[Configurable("userNotes")]
	private string userNotes;

	private bool useTargetRange = true;

	private bool useSourceRange = true;

	/// <summary>
	/// Pending resets set by JSON loading and cleared by the range setters or by
	/// ApplyPendingRangeUpdates.
	/// </summary>
	private bool sourceRangeDirty;

	private bool targetRangeDirty;

	private bool eventKindDirty;

	/// <summary>
	/// Static snapshot of default range and mode shared between each Snapshot call and its Update
	/// call.
	/// </summary>
	private static BindingMode snapshotMode;

	private static float snapshotMin;

	private static float snapshotMax;

	/// <summary>
	/// SysEx builder cached across sends until the text changes or state is loaded.
	/// </summary>
	private ByteSequenceBuilder messageBuilder;

	[Configurable("stateManager", IsRequired = true)]
	private ObjectStateStore<ParameterBinding.SavedState> stateStore;

	[Configurable("uniqueID")]
	public int uniqueId;

	/// <summary>
	/// Re-entrancy guard for SendValue.
	/// </summary>
	private bool isSending;

	/// <summary>
	/// Next position in the target sequence; survives rebinds through the processor count.
	/// </summary>
	private int sequenceCounter;

	/// <summary>
	/// Offset kept between values for the Slide out-of-range mode.
	/// </summary>
	private float slideOffset;

	private GuiKit.Timer autoRepeatTimer;

	/// <summary>
	/// Last value passed to Trigger, or null after Bind or Unbind.
	/// </summary>
	private object lastValue;

	/// <summary>
	/// State for one flag group set; only target-side, appearance and delay settings, versioned so
	/// older data loads partially.
	/// </summary>
	public sealed class SavedState : BehaviourSettings, IJsonLoaded
	{
		/// <summary>
		/// Always reads false, and any write marks the state as version 1, so data carrying this
		/// key loads as a version-1 target state.
		/// </summary>
		[Configurable("targetSaved", IsHidden = true)]
		public bool _targetSaved
		{
			get
			{
				return false;
			}
			set
			{
				this.version = 1;
			}
		}

		[Configurable("parameter", IsHidden = true)]
		public int _parameterDeprecated
		{
			get
			{
				return this.targetParameter;
			}
			set
			{
				this.targetParameter = value;
			}
		}

		/// <summary>
		/// Same mapping as the binding's own hidden inverted key.
		/// </summary>
		[Configurable("inverted", IsHidden = true)]
		public bool _invertedDeprecated
		{
			get
			{
				return this.switchMode == SwitchMode.Inverted;
			}
			set
			{
				this.switchMode = (value ? SwitchMode.Inverted : SwitchMode.Normal);
			}
		}

		void IJsonLoaded.OnJsonLoaded(IJsonReader r)
		{
		}

		[Configurable("version")]
		public int version;

		[Configurable("enabled")]
		public bool enabled;

		[Configurable("userNotes")]
		public string userNotes;

		[Configurable("slotColor")]
		public BasicColor slotColor;

		[Configurable("targetObject")]
		public string targetObject;

		[Configurable("targetBindingPoint")]
		public string targetBindingPoint;

		[Configurable("latchMode")]
		public LatchMode latchMode;

		[Configurable("switchMode")]
		public SwitchMode switchMode;

		[Configurable("targetRangeMin")]
		public float targetRangeMin;

		[Configurable("targetRangeMax")]
		public float targetRangeMax;

		[Configurable("targetSequence")]
		public float[] targetSequence;

		[Configurable("curveKind")]
		public Cantabile.Core.CurveKind curveKind = Cantabile.Core.CurveKind.None;

		[Configurable("curveAmount")]
		public double curveAmount;

		[Configurable("useTargetRange", IsHidden = true)]
		public bool useTargetRange;

		[Configurable("targetMidiEventKind")]
		public MidiControllerEventKind targetMidiEventKind;

		[Configurable("targetParameter")]
		public int targetParameter;

		[Configurable("targetIndicies")]
		public int[] targetIndices;

		[Configurable("stringParameter")]
		public string stringParameter;

		[Configurable("preDelay")]
		public int preDelay;

		[Configurable("postDelay")]
		public int postDelay;

		[Configurable("blockingDelay")]
		public bool blockingDelay;
	}
}
