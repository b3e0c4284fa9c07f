/*
 * Base for MIDI filter items. Each one is backed by a native object created with its
 * MidiFilterItemType. Property setters go through SetValueAndNotify, which passes the value with
 * MakeArgument and then calls OnItemsChanged on the owning ChannelGroup, if there is one. For
 * JSON, OnJsonWriting emits the type name under a fixed key. The registered reader parses that
 * name and builds the matching subclass through ResolveImplementationType. Adding a type requires
 * a case in ResolveImplementationType and in GetDisplayName, or both throw ArgumentException.
 */
using PetaJson;
using System;
using System.IO;

public abstract class MidiFilterItem : NativeObject, PetaJson.IJsonWriting, IAttachable
{
    /// <summary>
    /// The owning ChannelGroup, set through SetOwner; when null, property changes are not
    /// broadcast.
    /// </summary>
    private ChannelGroup _broadcastContext;
    private Cantabile.Core.MidiFilterItemType _type;
    private bool _enabled;
    private object _owner;

    /// <summary>
    /// The type is passed to the native constructor as an IntPtr built from its integer value.
    /// </summary>
    public MidiFilterItem(Cantabile.Core.MidiFilterItemType type) : base(CoreInterop.Interop_Construct(HandleKind.MidiFilter, (IntPtr)(int)type))
    {
        _type = type;
        // Runs the setter, so property 0 is passed on; no owner exists yet, so no broadcast
        // follows.
        Enabled = true;
    }

    public ChannelGroup GetOwner() => _broadcastContext;
    /// <summary>
    /// Records the owner and also passes its native handle with slot 2.
    /// </summary>
    internal void SetOwner(ChannelGroup context)
    {
        _broadcastContext = context;
        MakeArgument(2, NativeHandleExtensions.GetNativeHandle(context));
    }

    internal static void RegisterJsonReader()
    {
        Serializer.RegisterKeyedReader(typeof(MidiFilterItem), (ctx, json_ctx) =>
        {
            // Only the type key is handled here; returning null for any other key leaves it to
            // other readers.
            if (json_ctx != StringTable2.cca(-1952073842))
                return null;

            return ctx.ReadLiteral(o =>
            {
                Cantabile.Core.MidiFilterItemType ty;
                // Enum.TryParse is case-sensitive here and also accepts numeric strings. A number
                // outside the listed cases passes this check but then makes
                // ResolveImplementationType throw ArgumentException. A literal that is not a
                // string fails the cast before parsing.
                if (!Enum.TryParse<Cantabile.Core.MidiFilterItemType>((string)o, out ty))
                    throw new InvalidDataException(string.Format(Localizer.Localize(StringTable2.cca(-1952073853)), o));
                // Activator.CreateInstance needs a public parameterless constructor on each
                // implementation type.
                return Activator.CreateInstance(MidiFilterItem.ResolveImplementationType(ty));
            });
        });
    }

    void IJsonWriting.OnJsonWriting(IJsonWriter w)
    {
        // Writes the same key the reader checks for, and the enum name as its value, so a written
        // item reads back to the same subclass.
        w.WriteKey(StringTable2.cca(-1952073842));
        w.WriteStringLiteral(_type.ToString());
    }

    // Returns the implementation type of a MidiFilterItemType
    public static Type ResolveImplementationType(Cantabile.Core.MidiFilterItemType ty)
    {
        switch (ty)
        {
            case Cantabile.Core.MidiFilterItemType.CCMap:
                return typeof(ControllerMapFilter);
            case Cantabile.Core.MidiFilterItemType.VelocityCurve:
                return typeof(VelocityCurveFilter);
            case Cantabile.Core.MidiFilterItemType.ChannelMap:
                return typeof(ChannelMapFilterItem);
            case Cantabile.Core.MidiFilterItemType.Transpose:
                return typeof(TransposeFilterItem);
            case Cantabile.Core.MidiFilterItemType.ParameterAutomation:
                return typeof(ParameterAutomationFilter);
            case Cantabile.Core.MidiFilterItemType.NoteAsController:
                return typeof(NoteToControllerItem);
            case Cantabile.Core.MidiFilterItemType.Split:
                return typeof(MidiSplitFilterItem);
            case Cantabile.Core.MidiFilterItemType.ChannelSelect:
                return typeof(ChannelSelectFilter);
            case Cantabile.Core.MidiFilterItemType.SuppressEvents:
                return typeof(MidiSuppressFilter);
            case Cantabile.Core.MidiFilterItemType.ButtonBank:
                return typeof(ButtonBankFilterItem);
            case Cantabile.Core.MidiFilterItemType.KeyRange:
                return typeof(KeyRangeFilterItem);
            case Cantabile.Core.MidiFilterItemType.VelocityGate:
                return typeof(VelocityGateFilter);
            case Cantabile.Core.MidiFilterItemType.PitchedVelocityRamp:
                return typeof(PitchedVelocityRampItem);
            case Cantabile.Core.MidiFilterItemType.CCLatch:
                return typeof(CCLatchItem);
            case Cantabile.Core.MidiFilterItemType.CCToProgramMap:
                return typeof(ProgramCcFilterItem);
            case Cantabile.Core.MidiFilterItemType.AfterTouchToController:
                return typeof(AfterTouchToControllerFilter);
            case Cantabile.Core.MidiFilterItemType.HuiSwitchDecoder:
                return typeof(HuiSwitchDecoderItem);
            case Cantabile.Core.MidiFilterItemType.ProgramMap:
                return typeof(ProgramMapFilterItem);
            case Cantabile.Core.MidiFilterItemType.Sostenuto:
                return typeof(SostenutoFilter);
            case Cantabile.Core.MidiFilterItemType.SysexEncoder:
                return typeof(SysexEncoderFilter);
            case Cantabile.Core.MidiFilterItemType.SysexDecoder:
                return typeof(SysexDecoderItem);
            case Cantabile.Core.MidiFilterItemType.KeyRangeToNote:
                return typeof(KeyRangeToNoteFilter);
            case Cantabile.Core.MidiFilterItemType.StickyNote:
                return typeof(StickyNoteFilterItem);
            default:
                // Reached for any value without a case, including numeric values parsed from JSON.
                throw new ArgumentException();
        }
    }

    // Returns the localised name of a MidiFilterItemType
    public static string GetDisplayName(Cantabile.Core.MidiFilterItemType ty)
    {
        switch (ty)
        {
            case Cantabile.Core.MidiFilterItemType.CCMap:
                return Localizer.Localize(StringTable2.cca(-1952074668));
            case Cantabile.Core.MidiFilterItemType.VelocityCurve:
                return Localizer.Localize(StringTable2.cca(-1952074686));
            case Cantabile.Core.MidiFilterItemType.ChannelMap:
                return Localizer.Localize(StringTable2.cca(-1952074723));
            case Cantabile.Core.MidiFilterItemType.Transpose:
                return Localizer.Localize(StringTable2.cca(-1952074738));
            case Cantabile.Core.MidiFilterItemType.ParameterAutomation:
                return Localizer.Localize(StringTable2.cca(-1952074695));
            case Cantabile.Core.MidiFilterItemType.NoteAsController:
                return Localizer.Localize(StringTable2.cca(-1952074531));
            case Cantabile.Core.MidiFilterItemType.Split:
                return Localizer.Localize(StringTable2.cca(-1952074553));
            case Cantabile.Core.MidiFilterItemType.ChannelSelect:
                return Localizer.Localize(StringTable2.cca(-1952074515));
            case Cantabile.Core.MidiFilterItemType.SuppressEvents:
                return Localizer.Localize(StringTable2.cca(-1952074597));
            case Cantabile.Core.MidiFilterItemType.ButtonBank:
                return Localizer.Localize(StringTable2.cca(-1952074624));
            case Cantabile.Core.MidiFilterItemType.KeyRange:
                return Localizer.Localize(StringTable2.cca(-1952074579));
            case Cantabile.Core.MidiFilterItemType.VelocityGate:
                return Localizer.Localize(StringTable2.cca(-1952074404));
            case Cantabile.Core.MidiFilterItemType.PitchedVelocityRamp:
                return Localizer.Localize(StringTable2.cca(-1952074421));
            case Cantabile.Core.MidiFilterItemType.CCLatch:
                return Localizer.Localize(StringTable2.cca(-1952074386));
            case Cantabile.Core.MidiFilterItemType.CCToProgramMap:
                return Localizer.Localize(StringTable2.cca(-1952074474));
            case Cantabile.Core.MidiFilterItemType.AfterTouchToController:
                return Localizer.Localize(StringTable2.cca(-1952074447));
            case Cantabile.Core.MidiFilterItemType.HuiSwitchDecoder:
                return Localizer.Localize(StringTable2.cca(-1952074292));
            case Cantabile.Core.MidiFilterItemType.ProgramMap:
                return Localizer.Localize(StringTable2.cca(-1952074250));
            case Cantabile.Core.MidiFilterItemType.Sostenuto:
                return Localizer.Localize(StringTable2.cca(-1952074269));
            case Cantabile.Core.MidiFilterItemType.SysexEncoder:
                return Localizer.Localize(StringTable2.cca(-1952074350));
            case Cantabile.Core.MidiFilterItemType.SysexDecoder:
                return Localizer.Localize(StringTable2.cca(-1952074306));
            case Cantabile.Core.MidiFilterItemType.KeyRangeToNote:
                return Localizer.Localize(StringTable2.cca(-1952074326));
            case Cantabile.Core.MidiFilterItemType.StickyNote:
                return Localizer.Localize(StringTable2.cca(-1952073134));
            default:
                throw new ArgumentException();
        }
    }

    public Cantabile.Core.MidiFilterItemType GetItemType() => _type;

    // Clients need to set this to false to turn off.
    [Configurable("enabled")]
    public bool Enabled
    {
        get { return _enabled; }
        set
        {
            // The assignment expression gives the new value, so the field is updated before it is
            // passed on. Setting the same value again still passes it on and broadcasts.
            SetValueAndNotify(0, _enabled = value);
        }
    }

    public virtual string GetTitle()
    {
        // Default title shared by subclasses that do not override it.
        return Localizer.Localize(StringTable2.cca(-1952073092));
    }

    public static string FormatByteValue(uint value)
    {
        // Passes the value to BitmaskLabeler with three localised strings that it uses to produce
        // the label.
        return BitmaskLabeler.Format(value, Localizer.Localize(StringTable2.cca(-1952073119)), Localizer.Localize(StringTable2.cca(-1952073193)), Localizer.Localize(StringTable2.cca(-1952073212)));
    }

    // Holds the owner control that is displaying this MidiFilter
    IntPtr IAttachable.Attach(object owner)
    {
        // Stores the displaying owner and returns the handle produced by MakeArgument(1).
        _owner = owner;
        return MakeArgument(1);
    }

    void IAttachable.Detach()
    {
        _owner = null;
    }

    private void BroadcastChange()
    {
        // Owner is read through GetOwner, so clearing it with SetOwner(null) stops all further
        // broadcasts.
        if (GetOwner() != null)
        {
            GetOwner().OnItemsChanged();
        }
    }

    // Fire a PropertyChange event and broadcast the change back to the host
    protected void SetValueAndNotify(int iProperty, int value)
    {
        MakeArgument(iProperty, value);
        BroadcastChange();
    }

    protected void SetValueAndNotify(int iProperty, uint value)
    {
        // Widening to long keeps the full unsigned range; for example, 4294967295 stays positive
        // instead of needing an int.
        MakeArgument(iProperty, (long)value);
        BroadcastChange();
    }

    protected void SetValueAndNotify(int iProperty, bool value)
    {
        MakeArgument(iProperty, value);
        BroadcastChange();
    }

    protected void SetValueAndNotify(int iProperty, string value)
    {
        MakeArgument(iProperty, value);
        BroadcastChange();
    }

    protected void SetValueAndNotify(int iProperty, float value)
    {
        MakeArgument(iProperty, value);
        BroadcastChange();
    }

    protected void SetValueAndNotify(int iProperty, double value)
    {
        MakeArgument(iProperty, value);
        BroadcastChange();
    }

    protected void SetValueAndNotify(int iProperty, IntPtr value)
    {
        MakeArgument(iProperty, value);
        BroadcastChange();
    }
}
