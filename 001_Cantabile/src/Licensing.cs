/*
 * Holds a project item base class, a persisted license record, a MIDI controller output and a
 * license dialog. ProjectItem writes a "licensed" flag during JSON writing, and the factory from
 * RegisterJsonReader reads that flag back to choose which concrete item class to create.
 * MidiControllerOutput keeps its flags in managed fields, passes each change to its native object
 * through MakeArgument, and turns controller event kinds into MIDI messages that CoreInterop
 * injects. LicenseDialog takes a LicenseInfo2, picks an edition label from it, and, when bit 0 of
 * Flags is set, keeps its button disabled until an asynchronous validation calls back.
 */
using System;
using System.Collections.Generic;
using PetaJson;
using GuiKit;
using GuiKit.Forms;
using Cantabile.Core;

/// <summary>
/// Base for items with an optional PluginHost owner, a configurable name and lifecycle hooks that
/// do nothing unless a subclass overrides them.
/// </summary>
public abstract class ProjectItem : IJsonWriting, ConnectionItem
{
    /// <summary>
    /// Subclasses return the flag that OnJsonWriting stores under "licensed", which the registered
    /// reader later uses to choose the class it builds.
    /// </summary>
    public abstract bool __ne097eceea17289181e32b985();

    public bool IsVisible() => true;

    public PluginHost GetOwner() => m_Owner;
    /// <summary>
    /// NameChanged fires on every owner change, because DescribePath depends on the owner.
    /// OwnerCleared fires only when the new owner is null. OnOwnerChanged runs last, so overrides
    /// see the handlers' effects. Setting the same owner again still raises the events.
    /// </summary>
    public void SetOwner(PluginHost owner)
    {
        m_Owner = owner;
        NameChanged?.Invoke();
        if (m_Owner == null)
            OwnerCleared?.Invoke();
        OnOwnerChanged();
    }

    protected virtual void OnOwnerChanged()
    {
    }


    [Configurable("name")]
    string m_Name;
    public string Name => m_Name;
    /// <summary>
    /// The name is not checked or compared, so null or an unchanged name still raises NameChanged.
    /// </summary>
    public void SetName(string name)
    {
        m_Name = name;
        NameChanged?.Invoke();
    }

    [Configurable("pluginPortName")]
    public string PluginPortName { get; set; }

    /// <summary>
    /// Adds only the "licensed" key here. Any other saved state comes from the serializer's own
    /// handling of the Configurable members.
    /// </summary>
    void IJsonWriting.OnJsonWriting(IJsonWriter w)
    {
        w.WriteKey("licensed");
        w.WriteValue(__ne097eceea17289181e32b985());
    }

    public static void RegisterJsonReader()
    {
        // When the key read is "licensed", the literal is unboxed as bool: true builds a
        // MidiFilterPlugin and false a PluginController. A non-boolean literal makes the cast
        // throw InvalidCastException. Any other key gets null, which leaves that key to the
        // serializer.
        Serializer.RegisterClassFactory(typeof(ProjectItem), (r, t) =>
        {
            if (t == "licensed")
            {
                return r.ReadLiteral(x => (bool)x ? (ProjectItem)new MidiFilterPlugin() : new PluginController());
            }
            return null;
        });
    }

#pragma warning disable 1591
    internal virtual void OnLoaded()
    {
    }

    internal virtual void OnSaved()
    {
    }

    internal virtual void OnStarted()
    {
    }

    internal virtual void OnStopped()
    {
    }

    internal virtual void OnReset()
    {
    }

    internal virtual void OnValidating()
    {
    }

    internal virtual void OnRefreshed()
    {
    }

    internal virtual void OnAttached()
    {
    }

    internal virtual void OnDetached()
    {
    }

    /// <summary>
    /// Returns an empty string without an owner. Otherwise owner "Host" and Name "Pad" give "Host
    /// (Pad)"; a null Name gives "Host ()", since string.Format renders null as empty.
    /// </summary>
    public string DescribePath()
    {
        if (GetOwner() == null)
            return string.Empty;

        return string.Format("{0} ({1})", GetOwner().GetName2(), Name);
    }

    /// <summary>
    /// The event is private, so outside code subscribes only through AddNameChanged and
    /// RemoveNameChanged.
    /// </summary>
    event Action NameChanged;

    public void AddNameChanged(Action handler)
    {
        NameChanged += handler;
    }

    public void RemoveNameChanged(Action handler)
    {
        NameChanged -= handler;
    }

    /// <summary>
    /// Raised from SetOwner only when the owner is set to null.
    /// </summary>
    event Action OwnerCleared;

    public void AddOwnerCleared(Action handler)
    {
        OwnerCleared += handler;
    }

    public void RemoveOwnerCleared(Action handler)
    {
        OwnerCleared -= handler;
    }

    // Members
    PluginHost m_Owner;
#pragma warning restore 1591
}

#pragma warning disable 1591
/// <summary>
/// A Helper object that is used to deserialize persisted license information.
/// </summary>
public sealed class LicenseInfo2
{
    /// <summary>
    /// LicenseDialog reads TrialExpiry through .Value, and reads bit 0 of Flags to decide whether
    /// the license must be checked before the button is enabled.
    /// </summary>
    [Configurable("licenseHolder")]
    public string LicenseHolder;
    [Configurable("licenseType")]
    public string LicenseType;
    [Configurable("token")]
    public string Token;
    [Configurable("trialExpiry")]
    public long? TrialExpiry;
    [Configurable("subscriptionExpiry")]
    public long? SubscriptionExpiry;
    [Configurable("serial")]
    public string Serial;
    [Configurable("flags")]
    public int Flags;
}
#pragma warning restore 1591


/// <summary>
/// Each setter stores its flag locally and forwards it to the native object as a MakeArgument call
/// with a fixed index. Start, Stop and Attach use indices with no value. The Send overloads inject
/// MIDI messages or callbacks into the native handle.
/// </summary>
public sealed class MidiControllerOutput : AttachableObject, IAttachable
{
    bool m_Enabled;
    /// <summary>
    /// Passthrough starts as true, so IsPassthrough reports true before any setter runs. The other
    /// flags start false.
    /// </summary>
    bool m_Passthrough = true;
    bool m_Recording;
    bool m_Locked;
    object m_Attached;
    /// <summary>
    /// Keeps each callback wrapper reachable from managed code until it runs, when the wrapper
    /// removes itself.
    /// </summary>
    HashSet<Action> m_PendingCallbacks = new HashSet<Action>();

    public MidiControllerOutput()
        : base(CoreInterop.Interop_Construct(HandleKind.MidiControllerOutput, IntPtr.Zero))
    {
    }

    public bool IsEnabled() => m_Enabled;

    /// <summary>
    /// The local field is set before the native call, so IsEnabled reflects the request even if the
    /// native side does nothing with it.
    /// </summary>
    public void SetEnabled(bool b)
    {
        m_Enabled = b;
        MakeArgument(1, b);
    }

    public bool IsPassthrough() => m_Passthrough;

    public void SetPassthrough(bool b)
    {
        m_Passthrough = b;
        MakeArgument(2, b);
    }

    public bool IsRecording() => m_Recording;

    public void SetRecording(bool b)
    {
        m_Recording = b;
        MakeArgument(3, b);
    }

    public bool IsLocked() => m_Locked;

    public void SetLocked(bool b)
    {
        m_Locked = b;
        MakeArgument(5, b);
    }

    public void Start()
    {
        MakeArgument(4);
    }

    public void Stop()
    {
        MakeArgument(6);
    }

    public void Send(MidiMessage message)
    {
        Send((IHandleProvider)null, true, message);
    }

    /// <summary>
    /// A null source is passed as IntPtr.Zero. When the source is a NativeHookHost, the message is
    /// also recorded there after injection.
    /// </summary>
    public void Send(IHandleProvider source, bool immediate, MidiMessage message)
    {
        MidiEvent evt = message.ToNative();
        CoreInterop.InjectMidi(GetHandle(), source == null ? IntPtr.Zero : source.GetNativeHandle(), immediate, ref evt);

        if (source is NativeHookHost hookHost)
            hookHost.RecordEvent(message);
    }

    public void Send(uint timestamp, bool immediate, Action callback)
    {
        // The delegate is declared as null first so the lambda can refer to itself and remove its
        // own entry from m_PendingCallbacks before running the caller's callback.
        Action handler = null;
        handler = () =>
        {
            m_PendingCallbacks.Remove(handler);
            callback();
        };
        m_PendingCallbacks.Add(handler);
        CoreInterop.InjectCallback(GetHandle(), timestamp, immediate, handler);
    }

    /// <summary>
    /// Stores the owner and returns the result of MakeArgument(0) as the attached pointer. Detach
    /// clears only the managed reference.
    /// </summary>
    IntPtr IAttachable.Attach(object owner)
    {
        m_Attached = owner;
        return MakeArgument(0);
    }

    void IAttachable.Detach()
    {
        m_Attached = null;
    }

    public void Send(IHandleProvider source, bool immediate, int channel, MidiControllerEventKind eventKind, int controller, int value, uint timestamp)
    {
        // There is no default branch, so an event kind not listed here sends nothing.
        switch (eventKind)
        {
            case MidiControllerEventKind.Controller:
                {
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, controller, value, timestamp));
                    break;
                }

            case MidiControllerEventKind.ControllerSwitch:
                {
                    // Any nonzero value becomes 127. For example 5 sends 127, and 0 sends 0.
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, controller, value == 0 ? 0 : 127, timestamp));
                    break;
                }

            case MidiControllerEventKind.ControllerButton:
                {
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, controller, 127, timestamp));
                    // Sends 127, then 0 scheduled 100 later. A timestamp of 0 schedules the
                    // release at AudioEngine.SystemTimeMS() + 100; otherwise it uses timestamp +
                    // 100.
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, controller, 0, timestamp == 0 ? AudioEngine.SystemTimeMS() + 100u : timestamp + 100u));
                    break;
                }

            case MidiControllerEventKind.ControllerNonEdgeButton:
                {
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, controller, 127, timestamp));
                    break;
                }

            case MidiControllerEventKind.FineController:
                {
                    // Splits a 14-bit value across two controllers. Value 1000 sends 7 (1000 >> 7)
                    // on the controller and 104 (1000 & 127) on controller + 32.
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, controller, (value >> 7) & 127, timestamp));
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, controller + 32, value & 127, timestamp));
                    break;
                }

            case MidiControllerEventKind.ProgramChange:
                {
                    // A negative controller means the program number comes from value; otherwise
                    // the controller itself is the program.
                    var program = controller < 0 ? value : controller;
                    Send(source, immediate, MidiMessage.CreateProgramChange(channel, program, timestamp));
                    break;
                }

            case MidiControllerEventKind.BankedProgramChange:
                {
                    // 0x808080 is handled the same as a negative controller. The program is split
                    // into three 7-bit parts: 20000 sends 1 on controller 0, 28 on controller 32,
                    // and program 32, since 1*16384 + 28*128 + 32 = 20000.
                    var program = (controller < 0 || controller == 0x808080) ? value : controller;
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 0, (program >> 14) & 0x7f, timestamp));
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 32, (program >> 7) & 0x7f, timestamp));
                    Send(source, immediate, MidiMessage.CreateProgramChange(channel, program & 0x7f, timestamp));
                    break;
                }

            case MidiControllerEventKind.PitchBend:
                {
                    // The cast keeps only the low 16 bits of value.
                    Send(source, immediate, MidiMessage.CreatePitchBendMessage(channel, (short)value, timestamp));
                    break;
                }

            case MidiControllerEventKind.ChannelPressure:
                {
                    Send(source, immediate, MidiMessage.CreateChannelPressure(channel, value, timestamp));
                    break;
                }

            case MidiControllerEventKind.Note:
                {
                    // With a negative controller, value is the note and the velocity is 127.
                    // Otherwise controller is the note and value is the velocity.
                    if (controller < 0)
                        Send(source, immediate, MidiMessage.CreateNoteOn(channel, value, 127, timestamp));
                    else
                        Send(source, immediate, MidiMessage.CreateNoteOn(channel, controller, value, timestamp));
                    break;
                }

            case MidiControllerEventKind.NoteOff:
                {
                    Send(source, immediate, MidiMessage.CreateNoteOff(channel, controller < 0 ? value : controller, timestamp));
                    break;
                }

            case MidiControllerEventKind.RpnCoarse:
                {
                    // The parameter number in controller is split into high and low 7-bit parts on
                    // controllers 101 and 100, then the data goes on controller 6. Controller 258
                    // sends 2 and 2. Only the low 7 bits of value are sent.
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 101, (controller >> 7) & 127, timestamp));
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 100, controller & 127, timestamp));
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 6, value & 127, timestamp));
                    break;
                }

            case MidiControllerEventKind.RpnFine:
                {
                    // Same as RpnCoarse, except value is treated as 14 bits: the high part goes on
                    // controller 6 and the low part on controller 38.
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 101, (controller >> 7) & 127, timestamp));
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 100, controller & 127, timestamp));
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 6, (value >> 7) & 127, timestamp));
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 38, value & 127, timestamp));
                    break;
                }

            case MidiControllerEventKind.NRpnCoarse:
                {
                    // Same layout as the RPN cases, but the parameter number goes on controllers
                    // 99 and 98.
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 99, (controller >> 7) & 127, timestamp));
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 98, controller & 127, timestamp));
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 6, value & 127, timestamp));
                    break;
                }

            case MidiControllerEventKind.NRpnFine:
                {
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 99, (controller >> 7) & 127, timestamp));
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 98, controller & 127, timestamp));
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 6, (value >> 7) & 127, timestamp));
                    Send(source, immediate, MidiMessage.CreateControlChange(channel, 38, value & 127, timestamp));
                    break;
                }

            case MidiControllerEventKind.MasterVolume:
            case MidiControllerEventKind.MasterBalance:
                {
                    // The template is filled at four positions. Byte 2 is controller, cast without
                    // masking. Byte 4 is 1 for volume and 2 for balance. Bytes 5 and 6 hold the
                    // low and high 7 bits of value, so 8192 gives 0 and 64.
                    var data = new byte[] { 0xF0, 0x7F, 0, 0x04, 0, 0, 0, 0xF7};
                    data[2] = (byte)controller;
                    data[4] = (byte)((eventKind == MidiControllerEventKind.MasterVolume) ? 0x01 : 0x02);
                    data[5] = (byte)(value & 0x7F);
                    data[6] = (byte)((value >> 7) & 0x7F);
                    Send(source, immediate, MidiMessage.CreateSysEx(data, timestamp));
                    break;
                }

            case MidiControllerEventKind.MmcStop:
            case MidiControllerEventKind.MmcPlay:
            case MidiControllerEventKind.MmcDeferredPlay:
            case MidiControllerEventKind.MmcFastForward:
            case MidiControllerEventKind.MmcRewind:
            case MidiControllerEventKind.MmcRecordPunchIn:
            case MidiControllerEventKind.MmcRecordPunchOut:
            case MidiControllerEventKind.MmcRecordReady:
            case MidiControllerEventKind.MmcPause:
            case MidiControllerEventKind.MmcEject:
            case MidiControllerEventKind.MmcChase:
            case MidiControllerEventKind.MmcReset:
                {
                    // The command byte is the enum value minus 19, so these cases depend on the
                    // numeric order of the MidiControllerEventKind members.
                    var data = new byte[] { 0xF0, 0x7F, (byte)(controller & 0x7F), 0x06, (byte)((int)eventKind - 19), 0xF7 };
                    Send(source, immediate, MidiMessage.CreateSysEx(data, timestamp));
                    break;
                }

            case MidiControllerEventKind.SongSelect:
                {
                    // As with ProgramChange, a negative controller takes the song number from
                    // value.
                    var song = controller < 0 ? value : controller;
                    Send(source, immediate, MidiMessage.CreateSongSelect(song, timestamp));
                    break;
                }

            case MidiControllerEventKind.ClockStart:
                {
                    // The clock cases build a message from a bare status byte with all data fields
                    // zero.
                    Send(source, immediate, new MidiMessage(timestamp, 0xFA, 0, 0, 0));
                    break;
                }

            case MidiControllerEventKind.ClockContinue:
                {
                    Send(source, immediate, new MidiMessage(timestamp, 0xFB, 0, 0, 0));
                    break;
                }

            case MidiControllerEventKind.ClockStop:
                {
                    Send(source, immediate, new MidiMessage(timestamp, 0xFC, 0, 0, 0));
                    break;
                }
        }
    }
}

/// <summary>
/// Shows the installed license level and a deactivate button. When the license needs checking, the
/// button stays disabled until DeactivateAccountCallback reports no error.
/// </summary>
internal sealed class LicenseDialog : HostedLayout
{
    LicenseInfo2 m_License;
    Button m_DeactivateButton;
    public LicenseDialog(LicenseInfo2 licenseInfo)
    {
        m_License = licenseInfo;

        DateTime expiry = UnixTime.FromUnixMilliseconds(licenseInfo.TrialExpiry.Value).ToLocalTime();

        // Stays at this localization key when DetectEdition returns neither edition flag.
        string levelName = "TidyTips_None";
        switch (AppInfo.DetectEdition(m_License))
        {
            case FeatureFlag.FullEdition:
                levelName = "Cantabile 3";
                break;

            case FeatureFlag.StandardEdition:
                levelName = "Cantabile 3 Standard";
                break;
        }

        Gravity = Gravity.Center;
        Padding = new EdgeInsets(10.0);

        InitSubViews = new View[]
        {
            new ImageView(new Image("Cantabile.App.Resources.CantabileLogo.png")) { Gravity = Gravity.Center|Gravity.Top, Width = -1.0, Height = -2.0, MarginTop = 20.0, MarginBottom = 30.0 },
            new Label(string.Empty) { Text = string.Format(Localizer.Localize("You currently have a license key installed for {0}."), levelName), Font = GuiTheme.HeadingFont, MarginTop = 15.0 },
            new Label(string.Empty) { Text = string.Format(Localizer.Localize("The {0} plugin port is currently running on this machine."), levelName, expiry), MarginTop = 15.0, MarginLeft = 30.0, MarginRight = 30.0, TextAlignment = Gravity.Center|Gravity.Top, Font = GuiTheme.DefaultFont },
            new LinearLayout(Orientation.Horizontal) { MarginTop = 40, Spacing = 10.0, Width = -2.0, Height = -2.0, InitSubViews = new View[]
            {
                (m_DeactivateButton = new Button(string.Empty) { IsDefault = true, Width = 200.0, Click = OnDeactivate }),
            } },
            new Label(string.Empty) { Text = Localizer.Localize("Licensing_ActivateProductKeysTip"), Font = GuiTheme.MediumFont, TextAlignment = Gravity.Center|Gravity.Top, MarginTop = 40.0 },
            new FrameLayout() { Height = -1.0 },
            new TitleLabel(Localizer.Localize("Licensing_CustomerSupport_Title")),
            new LinearLayout(Orientation.Horizontal) { Padding = new EdgeInsets(10.0), Height = 48.0, Spacing = 10.0, Width = -2.0, InitSubViews = new View[] {
                new Button(Localizer.Localize("Caption_CustomerSupport")) { Width = 160.0, Click = OnCustomerSupport },
                new Button(Localizer.Localize("Caption_Knowledgebase")) { Click = () => Platform.OpenURL("https://support.example/kb"), Width = 160.0 },
                new Button(Localizer.Localize("Caption_UserForums")) { Click = () => Platform.OpenURL("https://support.example/forum"), Width = 160.0 },
            }},

        };


        // With bit 0 of Flags set, the button shows a checking caption and stays disabled while
        // ValidateLicense runs. The return skips the immediate enabling below, so
        // DeactivateAccountCallback does that later.
        if ((m_License.Flags & 1) != 0)
        {
            m_DeactivateButton.Text = Localizer.Localize("Caption_CheckingLicense");
            m_DeactivateButton.Enabled = false;
            AboutInfoFormatter.Instance.ValidateLicense(m_License, DeactivateAccountCallback);
            return;
        }

        m_DeactivateButton.Text = Localizer.Localize("Caption_DeactivateLicense");
        m_DeactivateButton.Enabled = true;
    }

    /// <summary>
    /// Passes the license to AppInfo.SetHost, then closes the modal with false.
    /// </summary>
    void OnDeactivate()
    {
        AppInfo.SetHost(m_License);
        host.EndModal(false);
    }

    void OnCustomerSupport()
    {
        host.NavigateTo(new SelectionPage(true));
    }


    /// <summary>
    /// A non-empty error is shown in a message box and returns early, so the button keeps its
    /// checking caption and stays disabled. Null or empty means success and enables and focuses the
    /// button.
    /// </summary>
    void DeactivateAccountCallback(string errorString)
    {
        if (!string.IsNullOrEmpty(errorString))
        {
            MessageBox.Error(errorString);
            return;
        }

        m_DeactivateButton.Text = Localizer.Localize("Caption_DeactivateLicense");
        m_DeactivateButton.Enabled = true;
        m_DeactivateButton.TakeFocus();
    }
}
