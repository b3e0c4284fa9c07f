/*
 * Hosts one native plugin inside a routing graph. It loads the plugin through a NativeSession,
 * builds MixerChannelGroups for the plugin's inputs, its outputs and each AudioPort, and wires
 * PanFadeEffect routes between them in Enable. The lifecycle overrides share the pendingStart and
 * pendingStop fields: OnStarting sets them, and OnConnectionsChanged, OnPrepare and OnRecording
 * act on them, so OnStarting has to run first. While no session is loaded, pluginData,
 * parameterData, selectedProgram and pendingParameters hold values until LoadPluginInstance
 * applies them or UnloadPluginInstance refills them. Saved states are PluginState objects that are
 * captured, applied and merged under a FlagSet mask, with bank bytes held once in a BlobCache and
 * referenced by key. Morph sets, keyed by program number, interpolate selected parameters between
 * a start value and an end value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PetaJson;
using Cantabile;
using Cantabile.Racks;

public sealed class PluginHost: RoutableObject, IDescribable, IChildrenSource, IStatefulObject, IStateful<PluginHost.PluginState>, IStateDisposer<PluginHost.PluginState>, IStateSerializer<PluginHost.PluginState>, IPluginHostRoutable, IPerformanceControl, IBindingSource, PetaJson.IJsonLoaded, IPluginControlSurface, SamplingProfiler.INamedTarget
{
	/// <summary>
	/// Splits the int key space between two label sources: the constructor gives every negative key
	/// to parameterNames, and LoadPluginInstance gives 0..int.MaxValue to the session until
	/// UnloadPluginInstance removes it again.
	/// </summary>
	private RangeMap labelMap;
	private ParameterNameProvider parameterNames;
	/// <summary>
	/// Set by OnPrepared and cleared by OnCleared. While it is false, the two editor setters only
	/// record the preference in UISettings and touch no window.
	/// </summary>
	private bool prepared;
	/// <summary>
	/// Decisions made in OnStarting. pendingStart makes OnConnectionsChanged raise the session's
	/// output routes to gain 1. pendingStop makes it drop them to 0, then OnPrepare calls StopAudio
	/// and OnRecording calls DisconnectAudio. The two are never both true.
	/// </summary>
	private bool pendingStop;
	private bool pendingStart;

	/// <summary>
	/// ResolvePluginPath calls this with (pluginId, pluginPath). A result is used only when the
	/// file part of its Path exists on disk.
	/// </summary>
	public static Func<string, string, AudioDeviceInfo> PluginResolver;

	[Configurable("shouldFlushTailSounds")]
	private bool shouldFlushTailSounds;
	/// <summary>
	/// Filled by CaptureProgramData from CreateProgramSnapshot. RestoreProgramData hands it back to
	/// ApplyProgramSnapshot, and does nothing while it is null.
	/// </summary>
	private ProgramMorphSnapshot savedProgram;
	private Action<int, float> parameterChanged;
	/// <summary>
	/// Null while the plugin is unloaded or after a failed load. Most members branch on this,
	/// reading live values from the session when one is present and cached fields otherwise.
	/// </summary>
	private NativeSession session;
	private PluginChain chain;
	private MixerChannelGroup inputGroup;
	private MixerChannelGroup outputGroup;
	/// <summary>
	/// One group per AudioPort, built in Enable and disposed and set to null in OnSaving.
	/// FindAudioNode and FindDevice index it directly, so they need Enable to have run.
	/// </summary>
	private Dictionary<AudioPort, MixerChannelGroup> portGroups;
	private List<PanFadeEffect> routes;
	/// <summary>
	/// Null means the last load attempt succeeded. Otherwise it holds the exception message that
	/// LoadPluginInstance caught. SetRunMode clears it before retrying.
	/// </summary>
	public string LoadError;
	private AudioDeviceInfo pluginInfo;
	private string pluginPath;
	private string pluginId;
	private int selectedProgram;
	/// <summary>
	/// Parameter values from LoadState that arrived while no session existed. LoadPluginInstance
	/// applies them in ascending key order after the bank, so they override the bank's values.
	/// </summary>
	private Dictionary<int, float> pendingParameters;
	/// <summary>
	/// Compressed bank bytes kept only while unloaded. Once a session exists, the PluginData
	/// property reads and writes the session and sets this field to null.
	/// </summary>
	private byte[] pluginData;
	private byte[] parameterData;
	/// <summary>
	/// Routes that feed back into the plugin's input group. Each carries trim gain
	/// gain*(1-effective wet), and UpdateGains rewrites all of them whenever gain, wet/dry or
	/// bypass changes.
	/// </summary>
	private List<PanFadeEffect> wetRoutes;

	[Configurable("audioBypass")]
	private bool audioBypass;

	[Configurable("panPosition")]
	private float panPosition;

	[Configurable("switchPresetOnProgramChange")]
	private bool switchPresetOnProgramChange;

	private Dictionary<string, object> uiSettings;

	[Configurable("userNotes")]
	private string userNotes;

	[Configurable("stateManager", IsRequired = true)]
	private ObjectStateStore<PluginState> stateManager;

	private ControllerBindingSource bindingSource;
	private Action changed;

	[Configurable("solo")]
	private bool solo;

	/// <summary>
	/// True while this class itself writes parameter levels, so that the resulting parameter-change
	/// callbacks do not rewrite morph start and end values in TrackMorphParameter.
	/// </summary>
	private bool suppressMorphTracking;
	private Random random;
	private Action programChanged;
	private Action morphChanged;
	private Action<int> parameterMorphed;
	private Action morphRandomized;
	private bool trackParameterChanges;

	static PluginHost()
	{
		ProjectItem.RegisterJsonReader();
	}

	/// <summary>
	/// Its source node is outputGroup, set in Enable and cleared in OnSaving. GetSceneRouter
	/// exposes it.
	/// </summary>
	private MeterNode meter=new MeterNode();

	[Configurable("runMode")]
	private Cantabile.RunMode runMode=Cantabile.RunMode.Running;

	[Configurable("midiPorts")] 
	private List<ProjectItem> midiPorts = new List<ProjectItem>();
	[Configurable("audioPorts")]
	private List<AudioPort> audioPorts = new List<AudioPort>();

	// Config Parameters
	[Configurable("gain")]
	private float gain=1f;
	[Configurable("wetDryBalance")]
	private float wetDryBalance=1f;
	[Configurable("fadePosition")]
	private float fadePosition=1f;
	[Configurable("pluginInputChannelCount")]
	private int inputChannelCount=-1;
	[Configurable("pluginOutputChannelCount")]
	private int outputChannelCount=-1;

	/// <summary>
	/// Holds bank bytes once per key. Each PluginState stores only the key in BankBlob. Keys are
	/// referenced in SaveState, ImportState and OnJsonLoaded, and released by DisposeState and
	/// LoadPluginFile.
	/// </summary>
	private BlobCache blobs=new BlobCache();

	[Configurable("soloControl")]
	private bool soloControl=HostController.GetInstance().DefaultSoloControlOn;

	[Configurable("morphSets")]
	private Dictionary<int, MorphSet2> morphSets=new Dictionary<int, MorphSet2>();

	/// <summary>
	/// Registers parameterNames for the negative keys straight away, so parameter-name labels
	/// resolve even before a session claims the non-negative range.
	/// </summary>
	public PluginHost()
	{
		// Assigned first because the editor getters read UISettings unguarded.
		UISettings=new Dictionary<string, object>();

		stateManager=new ObjectStateStore<PluginState>(this, 115, 0xfff);
		labelMap=new RangeMap();
		parameterNames=new ParameterNameProvider(this);
		labelMap.AddRange(parameterNames, int.MinValue, -1);
	}

	string SamplingProfiler.INamedTarget.GetName()
	{
		// Inside a rack host, the rack's title is put in front of the formatted plugin name.
		// Elsewhere only the formatted name is returned.
		if (GetHost()!=null && GetHost().IsAdaRack())
			return ((RackDocument)GetHost()).GetTitle() + StringTable2.cca(-1952086947) + string.Format(Localizer.Localize(StringTable2.cca(-1952160164)), ReadName());

		return string.Format(Localizer.Localize(StringTable2.cca(-1952160164)), ReadName());
	}

	int SamplingProfiler.INamedTarget.GetDepth()
	{
		return 0;
	}

	public ILabelSource GetRoutingGraph()
	{
		return labelMap;
	}

	protected override void OnColorChanged()
	{
		OnModified(stateManager.GetExternalBehaviourFlag(256), ModifySource.SlotColor);
	}

	/// <summary>
	/// After base initialisation, sends MIDI controller 64 (sustain) value 0, then 120 (all sound
	/// off) and 123 (all notes off), on all 16 channels of every aux channel counted by
	/// GetChannelTotal(true). With 2 such channels that is 2*16*3 = 96 messages.
	/// </summary>
	public override void OnInitialized()
	{
		base.OnInitialized();

		// Send all notes off
		if (session!=null)
		{
			for (int i=0; i<session.GetChannelTotal(true); i++)
			{
				for (int ch=0; ch<16; ch++)
				{
					GetHost().GetActivationContext().GetMidiRouter().Send((IHandleProvider) session.GetAuxChannel(i), true, MidiMessage.CreateControlChange(ch, 64, 0, 0));
					GetHost().GetActivationContext().GetMidiRouter().Send((IHandleProvider) session.GetAuxChannel(i), true, MidiMessage.CreateControlChange(ch, 120, 0, 0));
					GetHost().GetActivationContext().GetMidiRouter().Send((IHandleProvider) session.GetAuxChannel(i), true, MidiMessage.CreateControlChange(ch, 123, 0, 0));
				}
			}
		}
	}

	/// <summary>
	/// A missing key reads as false. The value is stored as a boxed bool, so anything else stored
	/// under this key would make the cast throw.
	/// </summary>
	public bool GetParameterEditorOpen()
	{
		object st;
		return UISettings.TryGetValue(StringTable2.cca(-1952144061), out st) && (bool) st;
	}

	/// <summary>
	/// Always records the wish in UISettings. It acts only when a session exists and the host is
	/// prepared. Opening goes through ComponentToggled with false, the flag used for the primary
	/// handle. Closing releases the primary handle directly.
	/// </summary>
	public void SetParameterEditorOpen(bool value)
	{
		UISettings[StringTable2.cca(-1952144061)]=value;
		if (session!=null && prepared)
		{
			if (value)
			{
				if (session.GetPrimaryHandle()==null && HostController.GetInstance().ComponentToggled!=null)
					HostController.GetInstance().ComponentToggled(this, false);
			}
			else
			{
				// Close the gui window
				if (session.GetPrimaryHandle()!=null)
					session.GetPrimaryHandle().Release();
			}
		}
	}

	public bool GetGuiEditorOpen()
	{
		object st;
		return UISettings.TryGetValue(StringTable2.cca(-1952144017), out st) && (bool) st;
	}

	/// <summary>
	/// Same pattern as SetParameterEditorOpen, but for the secondary handle, and ComponentToggled
	/// receives true.
	/// </summary>
	public void SetGuiEditorOpen(bool value)
	{
		UISettings[StringTable2.cca(-1952144017)]=value;

		if (session!=null && prepared)
		{
			if (value)
			{
				if (session.GetSecondaryHandle()==null && HostController.GetInstance().ComponentToggled!=null)
					HostController.GetInstance().ComponentToggled(this, true);
			}
			else
			{
				// Close the gui window
				if (session.GetSecondaryHandle()!=null)
					session.GetSecondaryHandle().Release();
			}
		}
	}

	/// <summary>
	/// Calls ComponentToggled(this, false) only when no primary handle exists, which is the same
	/// call SetParameterEditorOpen(true) makes. When a handle is already present it does nothing.
	/// </summary>
	public void EnsureParameterEditorClosed()
	{
		if (session==null)
			return;

		if (HostController.GetInstance().ComponentToggled!=null && session.GetPrimaryHandle()==null)
		{
			HostController.GetInstance().ComponentToggled(this, false);
		}
	}

	/// <summary>
	/// Counterpart for the secondary handle: ComponentToggled(this, true) runs only while
	/// GetSecondaryHandle() is null.
	/// </summary>
	public void EnsureGuiEditorClosed()
	{
		if (session==null)
			return;

		if (HostController.GetInstance().ComponentToggled!=null && session.GetSecondaryHandle()==null)
		{
			HostController.GetInstance().ComponentToggled(this, true);
		}
	}

	public bool IsParameterEditorOpen()
	{
		return session!=null && session.GetPrimaryHandle()!=null;
	}

	public bool IsGuiEditorOpen()
	{
		return session!=null && session.GetSecondaryHandle()!=null;
	}

	public void CloseParameterEditor()
	{
		if (session!=null && session.GetPrimaryHandle()!=null)
			session.GetPrimaryHandle().Release();
	}

	public void CloseGuiEditor()
	{
		if (session!=null && session.GetSecondaryHandle()!=null)
			session.GetSecondaryHandle().Release();
	}

	/// <summary>
	/// prepared is set before the session check, so a session that loads later can still open
	/// editors through the setters. With a session, any editor recorded as open in UISettings whose
	/// handle is missing is requested again.
	/// </summary>
	public override void OnPrepared()
	{
		prepared=true;
		if (session==null)
			return;

		// Autoshow plugin gui?
		if (HostController.GetInstance().ComponentToggled!=null)
		{
			if (GetGuiEditorOpen() && session.GetSecondaryHandle()==null)
				HostController.GetInstance().ComponentToggled(this, true);
			if (GetParameterEditorOpen() && session.GetPrimaryHandle()==null)
				HostController.GetInstance().ComponentToggled(this, false);
		}
	}

	/// <summary>
	/// Releases the session's window handles but keeps the UISettings flags, so the next OnPrepared
	/// can reopen the same editors.
	/// </summary>
	public override void OnCleared()
	{
		prepared=false;
		if (session!=null)
			session.ReleaseHandles();
	}

	public override void OnFileOpened(string kind)
	{
		base.OnFileOpened(kind);
		if (session!=null)
			session.ResetHandles();
	}

	public override RoutableObjectKind GetKind()
	{
		return RoutableObjectKind.Plugin;
	}

	public AudioOutput2 GetSceneRouter()
	{
		return meter;
	}

	public override bool GetEditable()
	{
		return true;
	}

	public override bool GetCustomEditable()
	{
		return true;
	}

	public override bool IsRoutable()
	{
		return runMode!=RunMode.Unloaded;
	}

	/// <summary>
	/// Makes the session the parent host of inputGroup and adds one PanFadeEffect per output bus to
	/// the matching outputGroup channel, at output gain level. The loop stops at the smaller of the
	/// bus count and the output channel count. OnStarting passes 0, so the plugin stays silent
	/// until OnConnectionsChanged sets those effects to 1.
	/// </summary>
	void StartAudio(float level)
	{
		session.SetParentHost(inputGroup);
		for (int i=0; i<Math.Min(session.GetBusCount(), GetPluginOutputChannelCount()); i++)
		{
			var effect=new PanFadeEffect(session, i, 1f);
			effect.SetOutputGain(level);
			outputGroup.GetChannels()[i].GetChildren().AddItem(effect);
		}
		GetMidiPorts().ForEach(x => 
		{
			x.OnStarted();
		});
		session.SetContainer(GetAutomationContext());
	}

	/// <summary>
	/// Undoes the MIDI and container side of StartAudio. In Unloaded mode it first clears the
	/// session's flag, which SetShouldFlushTailSounds otherwise controls.
	/// </summary>
	void StopAudio()
	{
		if (runMode==RunMode.Unloaded)
			session.SetFlagged(false);

		GetMidiPorts().ForEach(x =>
		{
			x.OnStopped();
		});

		if (session!=null)
			session.SetContainer(null);
	}

	public PluginChain GetAutomationContext()
	{
		return chain;
	}

	/// <summary>
	/// Undoes the audio wiring from StartAudio: it clears the input parent host, calls
	/// ApplyOwnerFilter for the session on outputGroup, resets every MIDI port and detaches the
	/// session from the chain.
	/// </summary>
	void DisconnectAudio()
	{
		if (session!=null)
		{
			// Disconnect outputs
			session.SetParentHost(null);
			outputGroup.ApplyOwnerFilter(session, true);
		}

		GetMidiPorts().ForEach(x => 
		{
			x.OnReset();
		});

		if (session!=null)
			session.SetContainer(null);
	}

	public override void OnChanging()
	{
		base.OnChanging();
	}

	/// <summary>
	/// Builds the whole audio graph for this plugin. It creates the chain, an input group, an
	/// output group and one group per audio port, then routes from each port's assignments,
	/// validates MIDI ports and attaches every group and the meter to the chain. Audio starts if
	/// the plugin is running. Only then is the chain attached to the audio core.
	/// </summary>
	public override void Enable()
	{
		base.Enable();

		// Create canvas
		chain=new PluginChain(this);

		// Create buckets
		inputGroup=new MixerChannelGroup();
		// Input channels are created active, and their count comes from
		// GetPluginInputChannelCount, so they follow the loaded session or the cached count.
		for (int i=0; i<GetPluginInputChannelCount(); i++)
		{
			var item=new ItemContainer();
			item.SetActive(true);
			inputGroup.GetChannels().AddItem(item);
		}

		outputGroup=new MixerChannelGroup();
		for (int i=0; i<GetPluginOutputChannelCount(); i++)
		{
			outputGroup.GetChannels().AddItem(new ItemContainer());
		}

		// Output gain is gain times effective wet. For example, gain 0.8 with wet/dry 0.75 gives
		// 0.6, and audio bypass makes it 0.
		outputGroup.SetGain(gain*GetEffectiveWetDry());
		outputGroup.SetOffset(panPosition);
		outputGroup.SetBalance(fadePosition);

		// Create a bucket for each audio port
		portGroups=new Dictionary<AudioPort, MixerChannelGroup>();

		// Each port group gets one channel per AssignmentBlock, so channel n of a port group lines
		// up with the port's n-th block. The route slots built below depend on that order.
		foreach (AudioPort i in GetAudioPorts())
		{
			var o=new MixerChannelGroup();
			o.SetLabel(i.Name);
			portGroups.Add(i, o);
			o.SetOffset(panPosition);
			o.SetBalance(fadePosition);

			foreach (AssignmentBlock j in i.GetChannels())
			{
				var k=new ItemContainer();
				o.GetChannels().AddItem(k);
			}
		}


		// Build audio connections
		routes=new List<PanFadeEffect>();


		foreach (var o in GetAudioPorts())
		{
			var p=portGroups[o];

			// Input port?
			if (o.__ne097eceea17289181e32b985())
			{
				// Route the port directly into the plugin's input channels
				int st=0;
				// st counts blocks, not assignments. Every assignment in block n creates a route
				// from slot n of this port's group into the plugin input channel that
				// IndexParser.ParseIndex reads from AssignedChannel. Indexes outside 0..input
				// count-1 create no route.
				foreach (AssignmentBlock j in o.GetChannels())
				{
					foreach (ChannelMixSettings k in j.GetAssignments())
					{
						int d=IndexParser.ParseIndex(k.AssignedChannel);
						if (d>=0 && d<inputGroup.GetChannels().Count)
						{
							var effect=new PanFadeEffect();
							effect.SetBaseGain(k.MixLevel);
							effect.SetOutputGain(1f);
							effect.SetTarget(p);
							effect.SetSlot(st);
							inputGroup.GetChannels()[d].GetChildren().AddItem(effect);
						}
					}
					st++;
				}
			}
			else
			{
				// Connect outputs to their destination
				int sp=0;
				foreach (AssignmentBlock j in o.GetChannels())
				{
					foreach (ChannelMixSettings k in j.GetAssignments())
					{
						// Splits at the first backslash only, so "A\B\C" gives ["A", "B\C"]. A
						// value without a backslash gives one part and creates no route.
						var imap = k.AssignedChannel.Split(new char[] { '\\' }, 2);
						if (imap.Length==2)
						{
							// The first part picks the destination. One fixed name routes to an
							// outputGroup slot with fade and pan. A second fixed name routes into
							// inputGroup and records the route in wetRoutes. Any other text is
							// looked up as the name of another audio port.
							if (imap[0]==StringTable2.cca(-1952160183))
							{
								int d=IndexParser.ParseIndex(imap[1]);
								if (d>=0 && d<outputGroup.GetChannels().Count)
								{
									var effect=new PanFadeEffect();
									effect.SetBaseGain(k.MixLevel);
									effect.SetOutputGain(1f);
									effect.SetTarget(outputGroup);
									effect.SetSlot(d);
									effect.SetFade(k.FadePlacement);
									effect.SetPan(k.PanPlacement);
									p.GetChannels()[sp].GetChildren().AddItem(effect);
								}
							}
							else if (imap[0]==StringTable2.cca(-1952160134))
							{
								int d=IndexParser.ParseIndex(imap[1]);
								if (d>=0 && d<inputGroup.GetChannels().Count)
								{
									var effect=new PanFadeEffect();
									effect.SetBaseGain(k.MixLevel);
									effect.SetOutputGain(1f);
									// Trim gain is gain*(1-wet). With gain 1 and wet 0.75 this
									// route gets 0.25 while outputGroup gets 0.75. With bypass on,
									// effective wet is 0, so this route carries the full gain and
									// outputGroup carries 0.
									effect.SetTrimGain(gain*(1f-GetEffectiveWetDry()));
									effect.SetTarget(inputGroup);
									effect.SetSlot(d);
									effect.SetFade(k.FadePlacement);
									effect.SetPan(k.PanPlacement);
									p.GetChannels()[sp].GetChildren().AddItem(effect);
									if (wetRoutes==null)
										wetRoutes=new List<PanFadeEffect>();
									wetRoutes.Add(effect);
								}
							}
							else
							{
								// Assigned to another port, find that port's channel
								var sc=GetAudioPorts().FirstOrDefault(n => n.Name==imap[0]);
								if (sc!=null)
								{
									var scp=sc.GetChannels().FirstOrDefault(n=>n.Name==imap[1]);
									if (scp!=null)
									{
										int ist = sc.GetChannels().IndexOf(scp);
										var effect=new PanFadeEffect();
										effect.SetBaseGain(k.MixLevel);
										effect.SetOutputGain(1f);
										effect.SetTarget(portGroups[sc]);
										effect.SetSlot(ist);
										p.GetChannels()[sp].GetChildren().AddItem(effect);
									}
								}
							}
						}
					}
					// sp advances once per block even when no assignment produced a route, so it
					// always matches the channel index of this port's group.
					sp++;
				}
			}
		}

		// Wire up midi ports
		GetMidiPorts().ForEach(x =>
		{
			x.OnValidating();
		});

		// Connect all buckets to the canvas
		meter.SetSourceNode(outputGroup);
		// Every group and the meter join the chain before StartAudio and chain.Attach run at the
		// end of Enable.
		EnumerableExtensions2.ForEach(portGroups.Values, q => q.SetContainer(chain));
		outputGroup.SetContainer(chain);
		outputGroup.SetLabel(StringTable2.cca(-1952160156));
		inputGroup.SetContainer(chain);
		inputGroup.SetLabel(StringTable2.cca(-1952160239));
		meter.SetContainer(chain);
		meter.SetLabel(StringTable2.cca(-1952160253));
		parameterNames.SetContainer(chain);

		// Audio starts at full output gain only in Running mode with no load error. In other modes
		// the graph is built but the session is not connected.
		if (runMode==RunMode.Running && !HasLoadError())
		{
			StartAudio(1f);
		}

		chain.Attach(GetHostInfo().GetAudioCore());
	}

	/// <summary>
	/// Compares the wanted state with the session. Running mode without an active container means
	/// start. Another mode with an active container means stop. Anything else, including a load
	/// error or no session, means neither. A host that does not preserve state never gets a pending
	/// start.
	/// </summary>
	public override void OnStarting()
	{
		base.OnStarting();

		if (!HasLoadError() && runMode==RunMode.Running && session!=null && !session.HasActiveContainer())
		{
			pendingStart = true;
			pendingStop = false;
		}
		else if (!HasLoadError() && runMode!=RunMode.Running && session!=null && session.HasActiveContainer())
		{
			pendingStart = false;
			pendingStop = true;
		}
		else
		{
			pendingStart = false;
			pendingStop = false;
		}

		if (!GetHost().GetPreserveState())
			pendingStart = false;

		if (pendingStart)
			StartAudio(0f);
	}

	public override void OnUpdated()
	{
		base.OnUpdated();
		GetMidiPorts().ForEach(x =>
		{
			x.OnRefreshed();
		});
	}

	/// <summary>
	/// Stops audio only when Enable would have started it, notifies MIDI ports, and schedules the
	/// chain to detach rather than detaching it at once.
	/// </summary>
	public override void Disable()
	{
		if (runMode==RunMode.Running && !HasLoadError())
		{
			StopAudio();
		}

		GetMidiPorts().ForEach(a=>
		{
			a.OnAttached();
		});

		chain.ScheduleDetach();

		base.Disable();
	}

	/// <summary>
	/// Tears down what Enable built, in roughly reverse order: it disconnects audio, detaches every
	/// node from the chain, then clears and disposes the groups. portGroups and wetRoutes end up
	/// null, so only a new Enable rebuilds them.
	/// </summary>
	public override void OnSaving()
	{
		// Unwire audio inputs
		if (runMode==RunMode.Running && !HasLoadError())
		{
			DisconnectAudio();
		}

		GetMidiPorts().ForEach(a=>
		{
			a.OnDetached();
		});

		// Detach from the canvas
		parameterNames.SetContainer(null);
		meter.SetContainer(null);
		inputGroup.SetContainer(null);
		outputGroup.SetContainer(null);
		EnumerableExtensions2.ForEach(portGroups.Values, q => q.SetContainer(null));

		// Free ports
		if (inputGroup!=null)
		{
			inputGroup.ClearChannels();
			inputGroup.Dispose();
			inputGroup=null;
		}

		if (outputGroup!=null)
		{
			outputGroup.ClearChannels();
			outputGroup.Dispose();
			outputGroup=null;
		}

		foreach (var i in portGroups.Values)
		{
			i.ClearChannels();
		}

		foreach (var i in portGroups.Values)
		{
			i.Dispose();
		}

		portGroups.Clear();
		portGroups = null;

		if (wetRoutes != null)
		{
			wetRoutes.Clear();
			wetRoutes = null;
		}

		meter.SetSourceNode(null);

		base.OnSaving();
	}

	/// <summary>
	/// Only the outputGroup effects whose target is the session, which are the ones StartAudio
	/// created, are changed. Pending start sets them to 1 and pending stop sets them to 0.
	/// </summary>
	public override void OnConnectionsChanged()
	{
		base.OnConnectionsChanged();

		// Post-process
		if (pendingStart || pendingStop)
		{
			foreach (var i in outputGroup.GetChannels().SelectMany(a => a.GetChildren()).Where(a => a.GetTarget() == session))
			{
				i.SetOutputGain(pendingStart ? 1 : 0);
			}
		}
	}

	public override void OnPrepare()
	{
		base.OnPrepare();
		if (pendingStop)
			StopAudio();
	}

	/// <summary>
	/// Drops any queued parameter values. In Unloaded mode it unloads the session with state saved,
	/// so the bank, parameters and program survive in the cached fields.
	/// </summary>
	public override void OnRecording()
	{
		base.OnRecording();
		pendingParameters=null;

		if (pendingStop)
		{
			DisconnectAudio();
		}

		if (runMode==RunMode.Unloaded && session!=null)
		{
			UnloadPluginInstance(true);
		}
	}

	/// <summary>
	/// The plugin is loaded before base.OnConfigured runs, unless the mode is Unloaded.
	/// </summary>
	public override void OnConfigured()
	{
		// Create the plugin
		if (runMode!=RunMode.Unloaded)
		{
			LoadPluginInstance();
		}

		base.OnConfigured();
	}

	/// <summary>
	/// Unloads without saving state, so the cached fields keep whatever they held before, and then
	/// disposes the chain.
	/// </summary>
	public override void OnAfterLoad()
	{
		UnloadPluginInstance(false);
		if (chain!=null)
		{
			chain.Dispose();
			chain=null;
		}
		base.OnAfterLoad();
	}

	/// <summary>
	/// Tries the resolver first and falls back to the stored path. It returns null when neither
	/// exists. File.Exists is checked on NativeSession.GetPathPart of a path, but the full path is
	/// what gets returned.
	/// </summary>
	public string ResolvePluginPath()
	{
		if (pluginId!=null && PluginResolver!=null)
		{
			var plug = PluginResolver(pluginId, pluginPath);
			if (plug!=null && File.Exists(NativeSession.GetPathPart(plug.Path)))
				return plug.Path;
		}

		if (File.Exists(NativeSession.GetPathPart(pluginPath)))
			return pluginPath;

		return null;
	}

	public bool GetShouldFlushTailSounds()
	{
		return shouldFlushTailSounds;
	}

	public void SetShouldFlushTailSounds(bool val)
	{
		shouldFlushTailSounds=val;

		if (session!=null)
		{
			session.SetFlagged(val);
		}

		OnModified(false, ModifySource.PluginTailSounds);
	}

	/// <summary>
	/// Does nothing when a session already exists. Otherwise it resolves the file, creates the
	/// session, claims the non-negative label range, creates ports only if none are saved, then
	/// restores the cached bank, the queued parameters and the selected program, in that order,
	/// before subscribing handlers. Any exception unloads again and leaves the message in
	/// LoadError.
	/// </summary>
	public void LoadPluginInstance()
	{
		// Already loaded?
		if (session!=null)
		{
			return;
		}

		LoadError = null;

		try
		{
			// Load it
			string file=ResolvePluginPath();

			if (file==null)
				throw new InvalidOperationException(string.Format(Localizer.Localize(StringTable2.cca(-1952160212)), ReadName(), pluginId, pluginPath));

			session = new NativeSession(file);

			session.SetFlagged(shouldFlushTailSounds);
			labelMap.AddRange(session, 0, int.MaxValue);
			// Stores the resolved path, so a path found by PluginResolver replaces the saved one.
			pluginPath=file;

			EnsureAudioPorts();
			EnsureMidiPorts();

			// The cached bank is loaded and then set to null, so from here on PluginData reads the
			// session.
			if (pluginData!=null)
			{
				session.LoadFromBytes(DeflateHelper.Decompress(pluginData));
				CaptureProgramData();
				pluginData = null;
			}

			if (pendingParameters!=null)
			{
				// Levels are written in key order while the session is suspended. Because this
				// runs after the bank load, queued values override the bank's.
				session.SetSuspended(true);
				foreach (var i in pendingParameters.OrderBy(x=>x.Key))
				{
					session.SetLevel(i.Key, i.Value, true);
				}
				session.SetSuspended(false);
				pendingParameters = null;
			}

			session.SeekTo(selectedProgram);
			// Handlers are attached after the bank, parameter and program restore.
			session.AddUpdatedHandler(new Action(OnProgramChangedInternal));
			session.AddLevelHandler(new Action<int, float>(OnParameterChangedInternal));
			session.AddClosedHandler(new Action(OnChanged));
			session.AddStateHandler(new Action<bool>(OnEditorStateChanged));

			GetMidiPorts().ForEach(a =>
			{
				a.OnLoaded();
			});

			var doc=GetHost() as RackDocument;
			if (doc!=null && bindingSource!=null)
				doc.HandleMidiInput(bindingSource);
		}
		catch (Exception x)
		{
			UnloadPluginInstance(false);
			LoadError = x.Message;
		}
	}

	/// <summary>
	/// MIDI ports save first, while the session still exists. With saveState, the bank, the album
	/// blob and the program offset are copied into the cached fields, so the getters keep reporting
	/// them after unload.
	/// </summary>
	void UnloadPluginInstance(bool saveState)
	{
		if (session!=null)
		{
			// First let the ports collect the state of the plugin
			GetMidiPorts().ForEach(a=>
			{
				a.OnSaved();
			});

			// Save program
			if (saveState)
			{
				pluginData=DeflateHelper.Compress(session.GetTitleBlob());
				parameterData=DeflateHelper.Compress(session.GetAlbumBlob());
				selectedProgram = session.GetOffset();
			}

			// Removing a freshly created delegate works because delegates over the same target and
			// method compare equal, so these calls remove the handlers added in
			// LoadPluginInstance.
			session.RemoveClosedHandler(new Action(OnChanged));
			session.RemoveUpdatedHandler(new Action(OnProgramChangedInternal));
			session.RemoveLevelHandler(new Action<int, float>(OnParameterChangedInternal));
			session.RemoveStateHandler(new Action<bool>(OnEditorStateChanged));

			labelMap.RemoveSource(session);
			session.Dispose();
			session = null;

			var doc=GetHost() as RackDocument;
			if (doc!=null && bindingSource!=null)
				doc.HandleMidiInput(bindingSource);
		}
	}

	/// <summary>
	/// Skipped while the session is loading, so a half-loaded program is never captured as
	/// savedProgram.
	/// </summary>
	public void CaptureProgramData()
	{
		if (session==null || session.IsLoading())
			return;
		savedProgram = CreateProgramSnapshot();
	}

	public void RestoreProgramData()
	{
		if (savedProgram!=null)
			ApplyProgramSnapshot(savedProgram);
	}

	public void OnProgramChangedInternal()
	{
		OnChanged();

		OnModified(stateManager.GetExternalBehaviourFlag(2), ModifySource.PluginProgramChange);

		if (programChanged!=null)
			programChanged();

		if (morphRandomized!=null)
			morphRandomized();

		CaptureProgramData();
	}

	/// <summary>
	/// The flag passed is 0x40000000|parameter, the same encoding that GetParameterValues and
	/// GetBehaviourSettings use. For example, parameter 5 maps to 0x40000005. Morph tracking runs
	/// after the listeners.
	/// </summary>
	public void OnParameterChangedInternal(int parameter, float value)
	{
		OnModified(stateManager.GetExternalBehaviourFlag(0x40000000|parameter), ModifySource.PluginParameterChange);

		if (parameterChanged!=null)
			parameterChanged(parameter, value);

		TrackMorphParameter(parameter, value);
	}

	public void AddParameterChanged(Action<int, float> callback)
	{
		parameterChanged += callback;
	}

	public void RemoveParameterChanged(Action<int, float> callback)
	{
		parameterChanged -= callback;
	}

	public void OnEditorStateChanged(bool shown)
	{
		OnModified(stateManager.GetExternalBehaviourFlag(4), shown ? ModifySource.PluginGuiShown : ModifySource.PluginGuiMaximized);
	}

	internal void SetRunModeInternal(RunMode mode)
	{
		runMode=mode;
	}

	// Load/Unload the plugin
	public RunMode GetRunMode()
	{
		return runMode;
	}

	/// <summary>
	/// Returns early only when the mode is unchanged and there is no load error, so calling it
	/// again with the same mode retries a failed load. With an open change batch, the mode is
	/// recorded and set without unloading, and OnRecording does the unload later. Without a batch,
	/// switching to Unloaded unloads at once with state saved.
	/// </summary>
	public void SetRunMode(RunMode mode)
	{
		if (runMode==mode && !HasLoadError())
			return;

		LoadError = null;

		// Try to jit load the library
		if (mode!=RunMode.Unloaded && session==null)
		{
			LoadPluginInstance();
		}

		if (GetHost()!=null && GetHost().GetChangeBatch()!=null)
		{
			GetHost().RecordChange(StringTable2.cca(-1952160120));
			runMode = mode;
			GetHost().NotifyContentChanged();
		}
		else
		{
			runMode = mode;
			if (session!=null && runMode==RunMode.Unloaded)
			{
				UnloadPluginInstance(true);
			}
		}

		OnChanged();

		OnModified(stateManager.GetExternalBehaviourFlag(1), ModifySource.PluginProcessingMode);
	}

	public bool HasLoadError()
	{
		return LoadError!=null;
	}

	public string GetLoadError()
	{
		return LoadError;
	}

	public NativeSession GetPluginInstance()
	{
		return session;
	}

	/// <summary>
	/// The result is cached only when something is found. A null result is looked up again on the
	/// next call, first through the command router and then from the live session.
	/// </summary>
	public AudioDeviceInfo GetPluginInfo()
	{
		if (pluginInfo==null)
		{
			// Find the plugin info
			pluginInfo = HostController.GetInstance().GetCommandRouter().FindPlugin(PluginId, pluginPath);

			if (pluginInfo==null && session!=null)
			{
				pluginInfo = PluginScanner.CreateFromInfo(session);
			}
		}
		return pluginInfo;
	}

	[Configurable("pluginPath")]
	public string PluginPath
	{
		get
		{
			return pluginPath;
		}
		set
		{
			pluginPath=value;
		}
	}

	/// <summary>
	/// While loaded, the value comes from session.GetWarningText(). The morph and program snapshots
	/// compare that same value as the plugin identity. The stored pluginId is returned only when
	/// unloaded.
	/// </summary>
	[Configurable("pluginId")]
	public string PluginId
	{
		get
		{
			if (session!=null)
				return session.GetWarningText();
			return pluginId;
		}
		set
		{
			pluginId=value;
		}
	}

	[Configurable("selectedProgram")]
	public int SelectedProgram
	{
		get
		{
			if (session!=null)
				return session.GetOffset();
			return selectedProgram;
		}
		// Without a session the value is only stored until LoadPluginInstance seeks to it. With a
		// session it seeks at once. Both paths report a change under flag 2.
		set
		{
			if (session==null)
				selectedProgram=value;
			else
				session.SeekTo(value);

			OnModified(stateManager.GetExternalBehaviourFlag(2), ModifySource.PluginSelectedProgram);
		}
	}

	// This is the last saved version of the plugin state.
	[Configurable("pluginData")]
	public byte[] PluginData
	{
		// Reading while loaded compresses a fresh bank from the session and discards the cached
		// copy.
		get
		{
			if (session!=null)
			{
				// Save the library state, null out our cached copy
				pluginData = null;
				return DeflateHelper.Compress(session.GetTitleBlob());
			}
			else
				return pluginData;
		}
		set
		{
			// Writing while loaded pushes the bank into the session, then calls ApplyMorphPosition
			// with the current morph position, which does nothing unless that position is exactly
			// 0 or 1 (GetMorphPosition gives -1 when there is no morph set), and captures the new
			// program.
			if (session!=null)
			{
				pluginData = null;
				session.LoadFromBytes(DeflateHelper.Decompress(value));
				ApplyMorphPosition(GetMorphPosition());
				CaptureProgramData();
			}
			else
				pluginData = value;
		}
	}

	// This is the last saved version of the plugin parameters
	[Configurable("parameterData")]
	public byte[] ParameterData
	{
		get
		{
			if (session!=null)
			{
				// Save the library state, null out our cached copy
				parameterData = null;
				return DeflateHelper.Compress(session.GetAlbumBlob());
			}
			else
				return parameterData;
		}
		// The setter only caches the value. Nothing here pushes parameterData into a session.
		set
		{
			parameterData = value;
		}
	}

	public List<ProjectItem> GetMidiPorts()
	{
		return midiPorts;
	}

	/// <summary>
	/// Old ports lose their owner before the list is replaced, then the new ports are owned by this
	/// host and the object is refreshed.
	/// </summary>
	public void SetMidiPorts(List<ProjectItem> value)
	{
		if (midiPorts!=null)
			midiPorts.ForEach(p => p.SetOwner(null));

		midiPorts=value;

		if (midiPorts!=null)
			midiPorts.ForEach(p => p.SetOwner(this));

		Refresh();

		OnModified(false, ModifySource.PluginMidiPorts);
	}

	public List<AudioPort> GetAudioPorts()
	{
		return audioPorts;
	}

	public void SetAudioPorts(List<AudioPort> value)
	{
		if (audioPorts!=null)
			audioPorts.ForEach(p => p.SetParent(null));

		audioPorts=value;

		if (audioPorts!=null)
			audioPorts.ForEach(p => p.SetParent(this));

		Refresh();

		OnModified(false, ModifySource.PluginAudioPorts);
	}

	/// <summary>
	/// Keeps the two gain paths complementary: outputGroup at gain*wet and every wet route at
	/// gain*(1-wet).
	/// </summary>
	void UpdateGains()
	{
		if (outputGroup!=null)
			outputGroup.SetGain(gain*GetEffectiveWetDry());
		if (wetRoutes!=null)
			wetRoutes.ForEach(a=>a.SetTrimGain(gain*(1-GetEffectiveWetDry())));
	}

	public float GetGain()
	{
		return gain;
	}

	public void SetGain(float val)
	{
		if (gain==val)
			return;
		gain=val;
		UpdateGains();
		OnChanged();

		OnModified(stateManager.GetExternalBehaviourFlag(16), ModifySource.PluginGain);
	}

	/// <summary>
	/// Bypass forces the effective wet value to 0 without changing wetDryBalance, so turning bypass
	/// off restores the previous balance.
	/// </summary>
	float GetEffectiveWetDry()
	{
		if (!audioBypass)
			return wetDryBalance;
		return 0;
	}

	public bool GetAudioBypass()
	{
		return audioBypass;
	}

	public void SetAudioBypass(bool val)
	{
		if (audioBypass==val)
			return;
		audioBypass = val;
		UpdateGains();
		OnChanged();

		OnModified(stateManager.GetExternalBehaviourFlag(1), ModifySource.PluginAudioBypass);
	}

	public float GetWetDryBalance()
	{
		return wetDryBalance;
	}

	public void SetWetDryBalance(float val)
	{
		if (wetDryBalance==val)
			return;
		wetDryBalance=val;
		UpdateGains();
		OnChanged();

		OnModified(stateManager.GetExternalBehaviourFlag(32), ModifySource.PluginWetDry);
	}

	public float GetPanPosition()
	{
		return panPosition;
	}

	public void SetPanPosition(float val)
	{
		// Only the groups of ports where __ne097eceea17289181e32b985() is false are updated here.
		// Before Enable has run, only the field changes.
		panPosition=val;

		if (portGroups!=null)
			EnumerableExtensions2.ForEach(audioPorts.Where(a => !a.__ne097eceea17289181e32b985()).Select(a => portGroups[a]), q => q.SetOffset(val));

		OnChanged();

		OnModified(stateManager.GetExternalBehaviourFlag(64), ModifySource.PluginPan);
	}

	public float GetFadePosition()
	{
		return fadePosition;
	}

	public void SetFadePosition(float val)
	{
		fadePosition=val;

		if (portGroups!=null)
			EnumerableExtensions2.ForEach(audioPorts.Where(a => !a.__ne097eceea17289181e32b985()).Select(a => portGroups[a]), q => q.SetBalance(val));

		OnChanged();

		OnModified(stateManager.GetExternalBehaviourFlag(64), ModifySource.PluginFade);
	}

	/// <summary>
	/// Refreshes the cached count from the session while loaded and falls back to 2 when the count
	/// is unknown. The cache survives unload, so a plugin that reported 6 tracks keeps reporting 6
	/// until LoadPluginFile resets the count to -1.
	/// </summary>
	public int GetPluginInputChannelCount()
	{
		if (session!=null)
			inputChannelCount=session.GetTrackCount();
		if (inputChannelCount<0)
			inputChannelCount=2;
		return inputChannelCount;
	}

	public int GetPluginOutputChannelCount()
	{
		if (session!=null)
			outputChannelCount=session.GetBusCount();
		if (outputChannelCount<0)
			outputChannelCount=2;
		return outputChannelCount;
	}

	public bool GetSwitchPresetOnProgramChange()
	{
		return switchPresetOnProgramChange;
	}

	public void SetSwitchPresetOnProgramChange(bool value)
	{
		// MIDI filter program hooks are updated only when the plugin sits in a host. The
		// modification is reported whenever the value actually changes.
		if (switchPresetOnProgramChange!=value)
		{
			switchPresetOnProgramChange=value;

			if (GetHost()!=null)
			{
				foreach (MidiFilterPlugin i in midiPorts.OfType<MidiFilterPlugin>())
				{
					i.UpdateBankProgramHook();
				}
			}

			OnModified(stateManager.GetExternalBehaviourFlag(2), ModifySource.PluginSwitchPresetOnProgramChange);
		}
	}

	// A MIDI filter's enabled state changed: views showing filter state refresh.
	public void RefreshMidiFilters()
	{
		OnChanged();
	}

	/// <summary>
	/// ORs over every MIDI filter port without stopping early. With no filters the result is false.
	/// </summary>
	public bool HasActiveMidiBindings()
	{
		bool rc=false;
		foreach (MidiFilterPlugin i in midiPorts.OfType<MidiFilterPlugin>())
		{
			rc|=i.GetOutputRouting().IsActive();
		}

		return rc;
	}

	public bool HasActiveAudioBindings()
	{
		bool rc=false;
		foreach (PluginController i in midiPorts.OfType<PluginController>())
		{
			rc|=i.view.IsActive();
		}

		return rc;
	}

	/// <summary>
	/// Ports where __ne097eceea17289181e32b985() is false are listed by bare name, the others by
	/// name plus a fixed suffix. IsInputNameValid rejects names ending in that suffix, so no input
	/// name can carry it.
	/// </summary>
	public override IEnumerable<string> GetPrimaryPorts(bool includeUnprefixed)
	{
		if (GetMidiPorts()==null)
			return Enumerable.Empty<string>();

		return Enumerable.Concat(
			GetMidiPorts().Where(b => !b.__ne097eceea17289181e32b985()).Select(b => b.Name), 
			GetMidiPorts().Where(b => b.__ne097eceea17289181e32b985()).Select(b => b.Name+StringTable2.cca(-1952161332)));
	}

	protected override bool IsInputNameValid(string a)
	{
		if (a.EndsWith(StringTable2.cca(-1952161332)))
			return false;

		return base.IsInputNameValid(a);
	}

	public override IEnumerable<string> GetSecondaryPorts(bool includeUnprefixed)
	{
		if (GetMidiPorts()==null)
			return Enumerable.Empty<string>();

		return GetMidiPorts().Where(b => b.__ne097eceea17289181e32b985()).Select(b => b.Name);
	}

	public override IEnumerable<string> GetBackupPorts(bool includeUnprefixed)
	{
		if (GetAudioPorts()==null)
			return Enumerable.Empty<string>();

		return GetAudioPorts().Where(b => !b.__ne097eceea17289181e32b985()).Select(b => b.Name);
	}

	public override IEnumerable<string> GetAuxiliaryPorts(bool includeUnprefixed)
	{
		if (GetAudioPorts()==null)
			return Enumerable.Empty<string>();
		return GetAudioPorts().Where(b => b.__ne097eceea17289181e32b985()).Select(b => b.Name);
	}

	/// <summary>
	/// Two passes: an exact name among ports where __ne097eceea17289181e32b985() is false, cast to
	/// PluginController, and then name plus the fixed suffix among the others, cast to
	/// MidiFilterPlugin.
	/// </summary>
	public ProjectItem FindMidiPortByName(string a)
	{
		if (GetMidiPorts()==null)
			return null;

		var rc=(PluginController) GetMidiPorts().FirstOrDefault(b => !b.__ne097eceea17289181e32b985() && b.Name==a);
		if (rc!=null)
			return rc;

		var rc2=(MidiFilterPlugin) GetMidiPorts().FirstOrDefault(b => b.__ne097eceea17289181e32b985() && b.Name+StringTable2.cca(-1952161332)==a);
		if (rc2!=null)
			return rc2;

		return null;
	}

	public override ConnectionNode FindChild(string a)
	{
		var rc=FindMidiPortByName(a);
		var controller=rc as PluginController;
		if (controller!=null)
			return controller.view;
		var filter=rc as MidiFilterPlugin;
		if (filter!=null)
			return filter.GetOutputRouting();
		return null;
	}

	/// <summary>
	/// Looks only at PluginController ports and returns their model. Suffixed names never match
	/// here.
	/// </summary>
	public override ChildCollectionHost FindInput(string a)
	{
		if (GetMidiPorts()==null)
			return null;

		var rc=(PluginController) GetMidiPorts().FirstOrDefault(b => !b.__ne097eceea17289181e32b985() && b.Name==a);
		if (rc!=null)
			return rc.model;

		return null;
	}

	public MidiFilterPlugin FindMidiBindingByName(string a)
	{
		if (GetMidiPorts()==null)
			return null;

		return (MidiFilterPlugin) GetMidiPorts().FirstOrDefault(b => b.__ne097eceea17289181e32b985() && b.Name==a);
	}

	public override NativeHookHost FindHook(string a)
	{
		var pi=FindMidiBindingByName(a);
		if (pi==null)
			return null;
		return pi.GetNoteInput();
	}

	public AudioPort FindAudioPortByName(string a)
	{
		if (GetAudioPorts()==null)
			return null;
		return GetAudioPorts().FirstOrDefault(b => !b.__ne097eceea17289181e32b985() && b.Name==a);
	}

	public override AudioNode FindAudioNode(string a)
	{
		var pi=FindAudioPortByName(a);
		if (pi==null)
			return null;
		return portGroups[pi];
	}

	public AudioPort FindAudioPortByUid(string a)
	{
		if (GetAudioPorts()==null)
			return null;
		return GetAudioPorts().FirstOrDefault(b => b.__ne097eceea17289181e32b985() && b.Name==a);
	}

	public override MixerChannelGroup FindDevice(string a)
	{
		var pi=FindAudioPortByUid(a);
		if (pi==null)
			return null;
		return portGroups[pi];
	}

	/// <summary>
	/// After the bare-name check, one fixed input name is swapped for another before the suffixed
	/// names are compared, so callers may pass either form.
	/// </summary>
	public override string GetInputLabel(string a)
	{
		if (GetMidiPorts()==null)
			return null;

		if (GetMidiPorts().Any(b => !b.__ne097eceea17289181e32b985() && b.Name==a))
			return a;

		if (a==StringTable2.cca(-1952160074))
			a=StringTable2.cca(-1952159905);

		if (GetMidiPorts().Any(b => b.__ne097eceea17289181e32b985() && b.Name+StringTable2.cca(-1952161332) == a))
			return a;

		return null;
	}

	public override string GetOutputLabel(string a)
	{
		if (GetMidiPorts()!=null && GetMidiPorts().Any(b => b.__ne097eceea17289181e32b985() && b.Name==a))
			return a;

		return null;
	}

	public override string GetPortLabel(string a)
	{
		if (GetAudioPorts() != null && GetAudioPorts().Any(b => !b.__ne097eceea17289181e32b985() && b.Name == a))
			return a;

		return null;
	}

	public override string GetAuxiliaryLabel(string a)
	{
		if (GetAudioPorts() != null && GetAudioPorts().Any(b => b.__ne097eceea17289181e32b985() && b.Name == a))
			return a;

		return null;
	}

	// Select next/prev program
	public void StepProgram(int direction)
	{
		if (session==null)
			return;
		int idx = session.GetOffset() + direction;
		if (idx<0)
			idx = session.GetLatency()-1;
		else if (idx >= session.GetLatency())
			idx=0;
		session.SeekTo(idx);
	}

	/// <summary>
	/// Creates ports from the session's channel layout only when none exist, so saved port layouts
	/// are kept.
	/// </summary>
	void EnsureAudioPorts()
	{
		if (audioPorts.Count>0)
			return;

		if (session==null)
			return;

		audioPorts = ChannelLayoutBuilder.CreateChannelList(session, true).ToList();
		audioPorts.ForEach(a => a.SetParent(this));
	}

	/// <summary>
	/// Builds ports only when the list is empty. It adds one MidiFilterPlugin per channel detail
	/// for true, then one PluginController per channel detail for false, copying each detail's name
	/// into both Name and PluginPortName.
	/// </summary>
	void EnsureMidiPorts()
	{
		if (midiPorts.Count>0)
			return;
		if (session==null)
			return;

		if (midiPorts!=null)
		{
			midiPorts.ForEach(a => a.SetOwner(null));
		}

		midiPorts = new List<ProjectItem>();

		for (int i=0; i<session.GetChannelTotal(true); i++)
		{
			// Create midi ports
			ChannelDetail p = session.GetChannelDetail(true, i);
			var x = new MidiFilterPlugin();
			x.SetName(p.Name);
			x.PluginPortName = p.Name;
			midiPorts.Add(x);
		}

		for (int i=0; i<session.GetChannelTotal(false); i++)
		{
			// Create midi ports
			ChannelDetail p = session.GetChannelDetail(false, i);
			var x=new PluginController();
			x.SetName(p.Name);
			x.PluginPortName = p.Name;
			midiPorts.Add(x);
		}

		// Wire up
		midiPorts.ForEach(a => a.SetOwner(this));
	}

	[Configurable("uiSettings", IsRequired = true)]
	public Dictionary<string, object> UISettings
	{
		get
		{
			return uiSettings;
		}
		set
		{
			uiSettings=value;
		}
	}

	public string GetUserNotes()
	{
		return userNotes;
	}

	public void SetUserNotes(string value)
	{
		userNotes=value;
		OnChanged();
	}

	/// <summary>
	/// Gives ports read straight into the fields the same owner and parent that SetMidiPorts and
	/// SetAudioPorts would set. It then counts one reference per saved state's bank key and drops
	/// blobs no state references.
	/// </summary>
	void PetaJson.IJsonLoaded.OnJsonLoaded(PetaJson.IJsonReader r)
	{
		if (midiPorts!=null)
			midiPorts.ForEach(a => a.SetOwner(this));
		if (audioPorts!=null)
			audioPorts.ForEach(a => a.SetParent(this));

		// Register blob references
		foreach (PluginState i in stateManager.EnumerateStates())
		{
			blobs.AddReference(i.BankBlob);
		}

		blobs.RemoveUnreferenced();
	}

	IEnumerable<object> IChildrenSource.GetChildren()
	{
		return midiPorts;
	}

	/// <summary>
	/// Write-only, hidden settings that only pass loaded values on to the state manager.
	/// </summary>
	[Configurable("states", IsHidden = true)]
	private Dictionary<long, PluginState> UpdatedSavedStates
	{
		set
		{
			stateManager.SetStates(value);
		}
	}

	[Configurable("stateBehaviour", IsHidden = true)]
	private int UpdatedStateBehaviour
	{
		set
		{
			stateManager.SetBehaviour(value);
		}
	}

	[Configurable("stateBahaviourParameters", IsHidden = true)]
	public int[] StateBehaviourParameters
	{
		set
		{
			stateManager.SetBehaviourIndices(value);
		}
	}

	[Configurable("blobs")]
	public Dictionary<string, byte[]> Blobs
	{
		get
		{
			return blobs.ExportBlobs();
		}
		set
		{
			blobs.ImportBlobs(value);
		}
	}

	void IStateDisposer<PluginState>.DisposeState(PluginState state)
	{
		blobs.ReleaseReference(state.BankBlob);
	}

	string IStateful<PluginState>.ObjectKindName
	{
		get { return StringTable2.cca(-1952089382); }
	}

	/// <summary>
	/// Resets window handles before capturing. The bank is stored only when mask contains 4, and
	/// its BlobCache key goes into BankBlob. Parameters come from the mask's parameter flags. The
	/// two editor flags are stored crossed, and LoadState reads them crossed the same way, so each
	/// returns to the setter it came from.
	/// </summary>
	PluginState IStateful<PluginState>.SaveState(FlagSet mask)
	{
		if (session!=null)
			session.ResetHandles();
		var st=new PluginState();
		st.RunMode = GetRunMode();
		st.AudioBypass = GetAudioBypass();
		st.Solo = GetSolo();
		st.SoloControl = GetSoloControl();
		st.SelectedProgram2 = SelectedProgram;
		st.GainLevel = GetGain();
		st.WetDryBalance = GetWetDryBalance();
		st.PanPosition = GetPanPosition();
		st.FadePosition = GetFadePosition();
		st.MorphPosition = GetMorphPosition();
		st.BankBlob = mask.Contains(0x00000004) ? blobs.Store(PluginData) : null;
		st.Parameters = GetParameterValues(mask);
		st.UserNotes = GetUserNotes();
		st.SlotColor = Color;
		st.GuiEditorOpen = GetParameterEditorOpen();
		st.ParameterEditorOpen = GetGuiEditorOpen();
		return st;
	}

	/// <summary>
	/// Reads only the flags with bit 0x40000000 and strips that bit to get the index. A mask
	/// holding 0x40000003 and 0x40000007 yields {3: level, 7: level}. With no session the result is
	/// null, not empty.
	/// </summary>
	private Dictionary<int, float> GetParameterValues(FlagSet mask)
	{
		if (session == null)
			return null;

		var rc = new Dictionary<int, float>();

		foreach (var i in mask.AsEnumerable().Where(x => (x & 0x40000000) != 0).Select(x => x & 0x3fffffff))
		{
			rc.Add(i, session.GetLevel(i));
		}

		return rc;
	}

	/// <summary>
	/// A state that was never saved defaults to Suspended with audio bypass on.
	/// </summary>
	PluginState IStateful<PluginState>.CreateMissingState()
	{
		var st=new PluginState();
		st.SavedBehaviour = 1;
		st.RunMode = RunMode.Suspended;
		st.AudioBypass = true;
		return st;
	}

	/// <summary>
	/// Applies each group only if its flag is in mask. Run mode comes first, so SetRunMode can load
	/// the session before the bank is written into it rather than into the cache. The program is
	/// set before the morph position, so the position lands on the new program's morph set.
	/// </summary>
	void IStateful<PluginState>.LoadState(PluginState state, FlagSet mask)
	{
		AudioEngine.SystemTimeMS();

		if (mask.Contains(0x00000001))
		{
			SetRunMode(state.RunMode);
			SetAudioBypass(state.AudioBypass);
		}

		if (mask.Contains(0x00000800))
			solo = state.Solo;

		if (mask.Contains(0x00000400))
			soloControl = state.SoloControl;

		if (mask.Contains(0x00000004))
		{
			byte[] state3=blobs.Retrieve(state.BankBlob);
			// The byte-by-byte comparison skips reloading a bank identical to the current one.
			if (state3!=null && !(StructuralComparisons.StructuralEqualityComparer.Equals(state3, this.PluginData)))
			{
				PluginData=state3;
			}
		}

		if (mask.Contains(0x00000002))
			SelectedProgram=state.SelectedProgram2;

		if (mask.Contains(0x00000010))
			SetGain(state.GainLevel);

		if (mask.Contains(0x00001000))
			SetMorphPosition(state.MorphPosition);

		if (mask.Contains(0x00000020))
			SetWetDryBalance(state.WetDryBalance);

		if (mask.Contains(0x00000040))
		{
			SetPanPosition(state.PanPosition);
			SetFadePosition(state.FadePosition);
		}

		if (mask.Contains(0x00000080))
			SetUserNotes(state.UserNotes);

		if (mask.Contains(0x00000100))
			Color=state.SlotColor;

		// Parameters are handled whatever the other flags are, but each key passes only if its own
		// 0x40000000 flag is in mask. Without a session they replace pendingParameters. Otherwise
		// they are written in key order while the session is suspended.
		if (state.Parameters!=null)
		{
			if (session == null)
			{
				pendingParameters = new Dictionary<int, float>();
				foreach (var i in state.Parameters)
				{
					if (mask.Contains(i.Key | 0x40000000))
						pendingParameters[i.Key] = i.Value;
				}
			}
			else
			{
				session.SetSuspended(true);
				foreach (var i in state.Parameters.OrderBy(x => x.Key))
				{
					if (mask.Contains(i.Key | 0x40000000))
						session.SetLevel(i.Key, i.Value, true);
				}
				session.SetSuspended(false);
			}
		}

		if (mask.Contains(0x00000200))
		{
			SetGuiEditorOpen(state.ParameterEditorOpen);
			SetParameterEditorOpen(state.GuiEditorOpen);
		}

		AudioEngine.SystemTimeMS();
	}

	/// <summary>
	/// Copies the same flag groups from src into dest as LoadState applies. Parameters merge key by
	/// key, so dest keeps keys that src lacks or that the mask excludes.
	/// </summary>
	void IStateful<PluginState>.MergeStates(PluginState dest, PluginState src, FlagSet mask)
	{
		if (mask.Contains(0x00000001))
		{
			dest.RunMode=src.RunMode;
			dest.AudioBypass=src.AudioBypass;
		}

		if (mask.Contains(0x00000800))
			dest.Solo = src.Solo;

		if (mask.Contains(0x00000400))
			dest.SoloControl = src.SoloControl;

		if (mask.Contains(0x00000004))
			dest.BankBlob = src.BankBlob;

		if (mask.Contains(0x00000002))
			dest.SelectedProgram2 = src.SelectedProgram2;

		if (mask.Contains(0x00001000))
			dest.MorphPosition = src.MorphPosition;

		if (mask.Contains(0x00000010))
			dest.GainLevel = src.GainLevel;

		if (mask.Contains(0x00000020))
			dest.WetDryBalance = src.WetDryBalance;

		if (mask.Contains(0x00000040))
		{
			dest.PanPosition = src.PanPosition;
			dest.FadePosition = src.FadePosition;
		}

		if (mask.Contains(0x00000080))
			dest.UserNotes = src.UserNotes;

		if (mask.Contains(0x00000100))
			dest.SlotColor = src.SlotColor;

		if (src.Parameters!=null)
		{
			if (dest.Parameters==null)
				dest.Parameters = new Dictionary<int, float>();

			foreach (var i in src.Parameters)
			{
				if (mask.Contains(i.Key | 0x40000000))
					dest.Parameters[i.Key] = i.Value;
			}
		}
	}

	void IStateful<PluginState>.SetModified(bool modified)
	{
		GetHost().MarkModified(modified, ModifySource.PluginStateManager);
	}

	/// <summary>
	/// An exported copy carries the bank bytes themselves instead of a BlobCache key. ImportState
	/// stores those bytes back in the cache and keeps the new key.
	/// </summary>
	PluginState IStateSerializer<PluginState>.ExportState(PluginState state)
	{
		var temp = Serializer.DeepCopy(state);
		temp.BankBlob = null;
		temp.BankData2 = blobs.Retrieve(state.BankBlob);
		return temp;
	}

	PluginState IStateSerializer<PluginState>.ImportState(PluginState state)
	{
		var temp = Serializer.DeepCopy(state);
		temp.BankBlob = blobs.Store(state.BankData2);
		temp.BankData2=null;
		return temp;
	}

	IStateManager IStatefulObject.GetStateManager()
	{
		return stateManager;
	}

	public string GetStateTitle()
	{
		return string.Format(StringTable2.cca(-1952159933), UniqueId);
	}

	/// <summary>
	/// Lists the fixed behaviour flags, then, while a session exists, one entry per parameter with
	/// flag 0x40000000|i. Labels show i+1, so parameter 0 is shown as 1.
	/// </summary>
	IEnumerable<IndexedText> IStatefulObject.GetBehaviourSettings()
	{
		yield return new IndexedText(1, Localizer.Localize(StringTable2.cca(-1952161285)));
		yield return new IndexedText(0x800, Localizer.Localize(StringTable2.cca(-1952119031)));
		yield return new IndexedText(0x400, Localizer.Localize(StringTable2.cca(-1952131928)));
		yield return new IndexedText(2, Localizer.Localize(StringTable2.cca(-1952161379)));
		yield return new IndexedText(4, Localizer.Localize(StringTable2.cca(-1952161398)));
		yield return new IndexedText(0x10, Localizer.Localize(StringTable2.cca(-1952163094)));
		yield return new IndexedText(0x20, Localizer.Localize(StringTable2.cca(-1952139390)));
		yield return new IndexedText(0x40, Localizer.Localize(StringTable2.cca(-1952162695)));
		yield return new IndexedText(0x1000, Localizer.Localize(StringTable2.cca(-1952142344)));
		yield return new IndexedText(0x80, Localizer.Localize(StringTable2.cca(-1952088004)));
		yield return new IndexedText(0x100, Localizer.Localize(StringTable2.cca(-1952088030)));
		yield return new IndexedText(0x200, Localizer.Localize(StringTable2.cca(-1952161356)));

		if (GetPluginInstance()!=null)
		{
			for (int i=0; i<GetPluginInstance().GetLevelCount(); i++)
			{
				yield return new IndexedText(0x40000000|i, string.Format(StringTable2.cca(-1952078983), i+1, GetPluginInstance().GetLabelOrNull(i)));
			}
		}
	}

	string IStatefulObject.GetObjectKindName()
	{
		return Localizer.Localize(StringTable2.cca(-1952089382));
	}

	RackDocument IStatefulObject.GetDocument()
	{
		return GetHost() as RackDocument;
	}

	string IBindingSource.GetStoredName()
	{
		return string.Format(StringTable2.cca(-1952159933), ReadName());
	}

	string IBindingSource.GetBindingDisplayName()
	{
		return ReadName();
	}

	IEnumerable<string> IBindingSource.GetBindingAliases()
	{
		yield break;
	}

	bool IBindingSource.__n7b1c92a38126d36a3ff79155()
	{
		return AppInfo.HasEdition(FeatureFlag.Ports);
	}

	bool IBindingSource.CanBindAsTarget()
	{
		return true;
	}

	int IBindingSource.GetIndexLevelCount()
	{
		return 0;
	}

	string IBindingSource.GetIndexLevelName(int a)
	{
		throw new NotSupportedException();
	}

	IEnumerable<int> IBindingSource.GetIndexLevelValues(int a)
	{
		throw new NotSupportedException();
	}

	string IBindingSource.GetIndexValueText(int a, int b)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// The StateAdapter is created lazily on first use. Once it exists, loading and unloading the
	/// plugin pass it to the rack's HandleMidiInput.
	/// </summary>
	BindingSource IBindingSource.ResolveBindingPoints(int[] a)
	{
		if (this.bindingSource==null)
			this.bindingSource=new StateAdapter(this);
		return this.bindingSource;
	}

	/// <summary>
	/// GetLatency() serves as the program count here, in StepProgram and in the control surface.
	/// </summary>
	int IPerformanceControl.GetProgramCount()
	{
		if (session==null)
			return 0;
		else
			return session.GetLatency();
	}

	int IPerformanceControl.GetProgramIndex()
	{
		if (session==null)
			return 0;
		else
			return session.GetOffset();
	}

	void IPerformanceControl.LoadPreset(int index)
	{
		if (session!=null)
		{
			session.SeekTo(index);
		}
	}

	string IPluginControlSurface.GetDisplayName()
	{
		return ReadName();
	}

	string IPluginControlSurface.GetNotes()
	{
		return GetUserNotes();
	}

	string IPluginControlSurface.GetStatusText()
	{
		if (session!=null)
			return session.GetMetadataText();
		return string.Empty;
	}

	int IPluginControlSurface.GetProgramCount()
	{
		if (session==null)
			return 0;
		else
			return session.GetLatency();
	}

	int IPluginControlSurface.GetProgramIndex()
	{
		return SelectedProgram;
	}

	void IPluginControlSurface.SetProgramIndex(int index)
	{
		SelectedProgram=index;
	}

	float IPluginControlSurface.Gain
	{
		get
		{
			return GetGain();
		}
		set
		{
			SetGain(value);
		}
	}

	// No longer use the Level property
	float IPluginControlSurface.GetLevel() { return 1f; }
	void IPluginControlSurface.SetLevel(float p) {}

	string IPerformanceControl.GetPreset(int a)
	{
		if (session==null)
			return null;
		return session.GetLabel(a);
	}

	public IEnumerable<ChannelGroup> GetFilterChannelGroups()
	{
		foreach (var i in midiPorts.OfType<FilterDocument>())
		{
			yield return i.GetMidiFilter();
		}
	}

	public void RaiseChanged()
	{
		if (changed!=null)
			changed();
	}

	public void AddChanged(Action callback)
	{
		changed += callback;
	}

	public void RemoveChanged(Action callback)
	{
		changed -= callback;
	}

	/// <summary>
	/// Runs inside a WorkScope while holding the audio engine lock. One group of extensions is read
	/// as a bank file: the plugin is found by the id formatted from its header value, and the whole
	/// file becomes pluginData. A second group is treated as a plugin binary path. Any other
	/// extension throws before anything changes.
	/// </summary>
	public void LoadPluginFile(string name)
	{
		using (new WorkScope())
		using (HostController.GetInstance().GetAudioEngine().Lock())
		{
			// What type of plugin are we going to try to load?
			string extension=Path.GetExtension(NativeSession.GetPathPart(name)).ToLower();
			var doc=(RackDocument) GetHost();
			string uniqueName=null;

			if (extension==StringTable2.cca(-1952163910) || extension==StringTable2.cca(-1952163921) || extension==StringTable2.cca(-1952163936))
			{
				// Read the file and find the plugin it belongs to
				byte[] data=File.ReadAllBytes(name);
				uint rc=NativeSession.ReadHeaderVersion(data);

				var plug=HostController.GetInstance().GetCommandRouter().GetAllPlugins().FirstOrDefault(x => x.Id==string.Format(StringTable2.cca(-1952165711), rc));

				if (plug==null)
					throw new InvalidOperationException(string.Format(Localizer.Localize(StringTable2.cca(-1952164788)), rc));

				uniqueName=doc.MakeUniquePluginName(plug.Name, plug.Id);

				// Update
				SetRunMode(RunMode.Unloaded);
				pluginPath=plug.Path;
				pluginId=plug.Id;

				// Load the bank
				pluginData=DeflateHelper.Compress(data);
			}
			else if (extension==StringTable2.cca(-1952144870) || extension==StringTable2.cca(-1952144799) || extension==StringTable2.cca(-1952103309))
			{
				var st=HostController.GetInstance().GetCommandRouter().GetAllPlugins().FirstOrDefault(p => p.Path==name);

				string pluginName = st!=null ? st.Name : Path.GetFileNameWithoutExtension(name);
				uniqueName=doc.MakeUniquePluginName(pluginName, st==null? string.Empty : st.Id);

				SetRunMode(RunMode.Unloaded);
				pluginPath=name;
				pluginId=null;
				pluginData=null;
			}
			else
			{
				throw new Exception(Localizer.Localize(StringTable2.cca(-1952159886)));
			}

			// Resets the cached layout and program so the new plugin's own counts and program 0
			// apply.
			inputChannelCount=-1;
			outputChannelCount=-1;
			selectedProgram=0;
			pendingParameters=null;

			// Saved states from the previous plugin lose their bank reference and their
			// parameters, and the morph sets and behaviours are cleared, because none of them
			// would match the new plugin.
			foreach (var i in this.stateManager.EnumerateStates())
			{
				this.blobs.ReleaseReference(i.BankBlob);
				i.BankBlob=null;
				i.BankData2=null;
				i.Parameters=null;
			}

			morphSets.Clear();
			stateManager.ClearBehaviours();

			SetRunMode(RunMode.Running);

			doc.RenameItem(this, uniqueName);

			doc.GetUndoManager().Reset();
		}
	}

	public bool GetSolo()
	{
		return solo;
	}

	public void SetSolo(bool val)
	{
		// Records the change on the host before changing solo, then notifies content and reports
		// the modification.
		GetHost().RecordChange(StringTable2.cca(-1952162453));
		solo=val;
		GetHost().NotifyContentChanged();
		OnModified(stateManager.GetExternalBehaviourFlag(2048), ModifySource.PluginSolo);
	}

	public bool GetSoloControl()
	{
		return soloControl;
	}

	public void SetSoloControl(bool val)
	{
		GetHost().RecordChange(StringTable2.cca(-1952162532));
		soloControl=val;
		GetHost().NotifyContentChanged();
		OnModified(stateManager.GetExternalBehaviourFlag(1024), ModifySource.PluginSoloControl);
	}

	public bool HasMorphSet()
	{
		if (morphSets.TryGetValue(SelectedProgram, out var val))
			return true;
		return false;
	}

	/// <summary>
	/// Enabling creates a morph set for the current program only if none exists: position 1,
	/// randomize amount 0.1, and one entry per parameter where session.HasFlag(i), with start and
	/// end both at the current level. This path needs a loaded session. Disabling removes the
	/// program's set.
	/// </summary>
	public void SetMorphMode(bool val)
	{
		if (HasMorphSet()==val)
			return;

		if (!val)
		{
			morphSets.Remove(SelectedProgram);
		}
		else
		{
			if (!morphSets.TryGetValue(SelectedProgram, out var mset))
			{
				mset = new MorphSet2
				{
					ProgramNumber = SelectedProgram,
					MorphPosition = 1,
					RandomizeAmount = 0.1f,
					ConstrainRandomization = false,
					Parameters = Enumerable.Range(0, this.session.GetLevelCount()).Where(i => this.session.HasFlag(i)).Select(i => new MorphParameter
					{
						ParameterNumber = i,
						StartValue = this.session.GetLevel(i),
						EndValue = this.session.GetLevel(i),
					}).ToDictionary(
						r => r.ParameterNumber, 
						r => r
					)
				};
				morphSets[SelectedProgram]=mset;
			}
		}

		if (programChanged != null)
		{
			programChanged();
		}

		if (morphChanged != null)
		{
			morphChanged();
		}

		OnModified(false, ModifySource.PluginMorphMode);
	}

	/// <summary>
	/// -1 means the current program has no morph set. Callers such as the PluginData setter pass
	/// this value on unchanged.
	/// </summary>
	public float GetMorphPosition()
	{
		if (!morphSets.TryGetValue(SelectedProgram, out var val))
			return -1;

		return val.MorphPosition;
	}

	/// <summary>
	/// Stores any position but applies it only inside 0..1, by linear interpolation. For example,
	/// start 0.2, end 0.6 and position 0.25 give 0.2+0.4*0.25 = 0.3. Parameters whose two ends are
	/// equal are not written. Tracking is suppressed so these writes do not rewrite the ends.
	/// </summary>
	public void SetMorphPosition(float position)
	{
		if (!morphSets.TryGetValue(SelectedProgram, out var val))
		{
			return;
		}

		val.MorphPosition = position;
		if (val.MorphPosition >= 0 && val.MorphPosition <= 1)
		{
			suppressMorphTracking = true;
			session.SetSuspended(true);
			foreach (var p in val.Parameters.Values.Where(a => a.StartValue != a.EndValue))
			{
				session.SetLevel(p.ParameterNumber, p.StartValue+(p.EndValue-p.StartValue)*val.MorphPosition, true);
			}
			session.SetSuspended(false);
			suppressMorphTracking = false;
		}

		if (morphChanged != null)
		{
			morphChanged();
		}

		OnModified(stateManager.GetExternalBehaviourFlag(4096), ModifySource.PluginMorphPosition);
	}

	/// <summary>
	/// Acts only at exactly 0 or 1. It records each morph parameter's current level into the start
	/// (0) or end (1) value by calling TrackMorphParameter, since tracking is not suppressed here.
	/// </summary>
	public void ApplyMorphPosition(float position)
	{
		if (position != 0 && position != 1)
			return;

		if (!morphSets.TryGetValue(SelectedProgram, out var val))
		{
			return;
		}

		val.MorphPosition = position;
		session.SetSuspended(true);
		foreach (var p in val.Parameters.Values)
		{
			TrackMorphParameter(p.ParameterNumber, session.GetLevel(p.ParameterNumber));
		}
		session.SetSuspended(false);

		if (morphChanged != null)
		{
			morphChanged();
		}
	}

	/// <summary>
	/// Skips changes made by this class or while the session is updating. At position 0 the change
	/// edits the start value and at 1 the end value. At any position in between it sets both ends,
	/// so after a move to 0.7 at position 0.5 that parameter stays at 0.7 across the whole morph.
	/// </summary>
	void TrackMorphParameter(int parameterNumber, float value)
	{
		if (suppressMorphTracking || session.IsUpdating())
			return;

		if (!morphSets.TryGetValue(SelectedProgram, out var val))
		{
			return;
		}

		if (!val.Parameters.TryGetValue(parameterNumber, out var p))
		{
			return;
		}

		if (val.MorphPosition == 0)
		{
			p.StartValue = value;
			if (parameterMorphed!=null)
				parameterMorphed(parameterNumber);
		}
		else if (val.MorphPosition == 1)
		{
			p.EndValue = value;
			if (parameterMorphed!=null)
				parameterMorphed(parameterNumber);
		}
		else
		{
			p.StartValue = value;
			p.EndValue = value;
			if (parameterMorphed!=null)
				parameterMorphed(parameterNumber);
		}

		OnModified(false, ModifySource.PluginMorphParameter);
	}

	public MorphParameter GetMorphParameter(int parameterNumber)
	{
		if (!morphSets.TryGetValue(SelectedProgram, out var val))
		{
			return null;
		}

		if (!val.Parameters.TryGetValue(parameterNumber, out var p))
		{
			return null;
		}

		return p;
	}

	/// <summary>
	/// Only parameters the session flags can join a set. A newly added parameter starts with both
	/// ends at its current level, and removing one that is absent changes nothing. Listeners are
	/// told in both cases.
	/// </summary>
	public void SetMorphParameter(int parameterNumber, bool selected)
	{
		if (!session.HasFlag(parameterNumber))
			return;

		if (!morphSets.TryGetValue(SelectedProgram, out var val))
		{
			return;
		}

		if (!selected)
		{
			val.Parameters.Remove(parameterNumber);
		}
		else
		{
			if (!val.Parameters.ContainsKey(parameterNumber))
			{
				val.Parameters.Add(parameterNumber, new MorphParameter
				{
					ParameterNumber = parameterNumber,
					StartValue = session.GetLevel(parameterNumber),
					EndValue = session.GetLevel(parameterNumber),
				});
			}
		}

		if (parameterMorphed!=null)
			parameterMorphed(parameterNumber);
	}

	public float GetRandomizeAmount()
	{
		if (!morphSets.TryGetValue(SelectedProgram, out var val))
		{
			return 0;
		}

		return val.RandomizeAmount;
	}

	public void SetRandomizeAmount(float value)
	{
		if (!morphSets.TryGetValue(SelectedProgram, out var val))
		{
			return;
		}

		val.RandomizeAmount = value;
		if (morphRandomized != null)
		{
			morphRandomized();
		}
	}

	public bool GetConstrainRandomization()
	{
		if (!morphSets.TryGetValue(SelectedProgram, out var val))
		{
			return false;
		}

		return val.ConstrainRandomization;
	}

	public void SetConstrainRandomization(bool value)
	{
		if (!morphSets.TryGetValue(SelectedProgram, out var val))
		{
			return;
		}

		val.ConstrainRandomization = value;
		if (morphRandomized != null)
		{
			morphRandomized();
		}
	}

	/// <summary>
	/// Picks a uniform value in level±amount. Unconstrained, the range is clipped to 0..1.
	/// Constrained, it is clipped to the span between start and end, and parameters with equal ends
	/// are skipped. With level 0.5, amount 0.1, start 0.45 and end 0.9, the value falls in [0.45,
	/// 0.6). Only constrained runs suppress tracking.
	/// </summary>
	public void RandomizeMorph()
	{
		if (!morphSets.TryGetValue(SelectedProgram, out var m))
		{
			return;
		}
		if (m.RandomizeAmount==0)
			return;

		if (random == null)
			this.random = new Random();

		session.SetSuspended(true);
		suppressMorphTracking = m.ConstrainRandomization;
		foreach (var i in m.Parameters.Values)
		{
			if (!m.ConstrainRandomization || i.StartValue != i.EndValue)
			{
				float value=session.GetLevel(i.ParameterNumber);
				float p1 = value - m.RandomizeAmount;
				float p2 = value + m.RandomizeAmount;
				if (m.ConstrainRandomization)
				{
					if (i.StartValue <= i.EndValue)
					{
						if (p1 < i.StartValue)
							p1 = i.StartValue;
						if (p2 > i.EndValue)
							p2 = i.EndValue;
					}
					else
					{
						if (p1 < i.EndValue)
							p1 = i.EndValue;
						if (p2 > i.StartValue)
							p2 = i.StartValue;
					}
				}
				else
				{
					if (p1 < 0)
						p1 = 0;
					if (p2 > 1)
						p2 = 1;
				}
				double newValue = p1 + this.random.NextDouble() * (p2 - p1);
				session.SetLevel(i.ParameterNumber, (float) newValue, true);
			}
		}
		session.SetSuspended(false);
		suppressMorphTracking = false;
	}

	/// <summary>
	/// Fetches the levels of program `program` and writes them into the start value (p == 0) or the
	/// end value (any other p), only for parameters already in the current set, then applies
	/// position p.
	/// </summary>
	public void LoadMorphSnapshot(float p, int program)
	{
		if (!morphSets.TryGetValue(SelectedProgram, out var m))
		{
			return;
		}

		// Get the parameter settings for the preset we're switching to
		var values=session.GetProgramParameters(program);

		// Store the values as the morph start or end point
		for (int i=0; i<session.GetLevelCount(); i++)
		{
			if (m.Parameters.TryGetValue(i, out MorphParameter pd))
			{
				if (p==0)
				{
					pd.StartValue=values[i];
				}
				else
				{
					pd.EndValue=values[i];
				}
			}
		}
		SetMorphPosition(p);

		if (parameterMorphed!=null)
		{
			for (int i=0; i<session.GetLevelCount(); i++)
				parameterMorphed(i);
		}
	}

	/// <summary>
	/// Makes both ends equal. p == 0 copies the end into the start, and any other p copies the
	/// start into the end. The session is set to the start value. Listeners are told before the
	/// session is resumed.
	/// </summary>
	public void SwapMorphSnapshot(float p)
	{
		if (!morphSets.TryGetValue(SelectedProgram, out var m))
		{
			return;
		}

		session.SetSuspended(true);
		suppressMorphTracking = true;
		for (int i=0; i<session.GetLevelCount(); i++)
		{
			if (m.Parameters.TryGetValue(i, out MorphParameter pd))
			{
				if (p==0)
				{
					pd.StartValue=pd.EndValue;
				}
				else
				{
					pd.EndValue=pd.StartValue;
				}

				session.SetLevel(i, pd.StartValue, true);
			}
		}
		suppressMorphTracking = false;

		SetMorphPosition(p);
		if (parameterMorphed!=null)
		{
			for (int i=0; i<session.GetLevelCount(); i++)
				parameterMorphed(i);
		}
		session.SetSuspended(false);
	}

	/// <summary>
	/// Swaps only pairs that differ, then reapplies the current position. At 0.25 with start 0.2
	/// and end 0.6, the value moves from 0.3 to 0.6+(0.2-0.6)*0.25 = 0.5.
	/// </summary>
	public void InvertMorph()
	{
		if (!morphSets.TryGetValue(SelectedProgram, out var m))
		{
			return;
		}

		for (int i=0; i<session.GetLevelCount(); i++)
		{
			if (m.Parameters.TryGetValue(i, out MorphParameter pd))
			{
				if (pd.StartValue != pd.EndValue)
				{
					float temp=pd.StartValue;
					pd.StartValue=pd.EndValue;
					pd.EndValue=temp;

					if (parameterMorphed!=null)
						parameterMorphed(i);
				}
			}
		}

		SetMorphPosition(GetMorphPosition());
	}

	public void AddProgramChanged(Action callback)
	{
		programChanged += callback;
	}

	public void RemoveProgramChanged(Action callback)
	{
		programChanged -= callback;
	}

	public void AddMorphChanged(Action callback)
	{
		morphChanged += callback;
	}

	public void RemoveMorphChanged(Action callback)
	{
		morphChanged -= callback;
	}

	public void AddParameterMorphed(Action<int> callback)
	{
		parameterMorphed += callback;
	}

	public void RemoveParameterMorphed(Action<int> callback)
	{
		parameterMorphed -= callback;
	}

	public void AddMorphRandomized(Action callback)
	{
		morphRandomized += callback;
	}

	public void RemoveMorphRandomized(Action callback)
	{
		morphRandomized -= callback;
	}

	/// <summary>
	/// Captures the whole bank plus a deep copy of every morph set. ApplyMorphSnapshot accepts it
	/// only for the same plugin identity.
	/// </summary>
	public BankSnapshot CreateMorphSnapshot()
	{
		return new BankSnapshot
		{
			PluginId = session.GetWarningText(),
			BankData = session.GetTitleBlob(),
			MorphSets = this.morphSets == null ? null : Serializer.DeepCopy(morphSets),
		};
	}

	/// <summary>
	/// Throws when the identity differs. Otherwise it replaces morphSets with a copy, loads the
	/// bank with tracking suppressed, notifies every listener group and captures the new program
	/// data.
	/// </summary>
	public void ApplyMorphSnapshot(BankSnapshot config)
	{
		if (config.PluginId != session.GetWarningText())
			throw new InvalidOperationException(StringTable2.cca(-1952159983)); // Different plugin

		// Load back in the state
		morphSets = config.MorphSets == null ? null : Serializer.DeepCopy(config.MorphSets);
		suppressMorphTracking = true;
		session.LoadFromBytes(config.BankData);
		suppressMorphTracking = false;

		// Update the ui
		if (programChanged != null)
		{
			programChanged();
		}

		if (morphChanged != null)
		{
			morphChanged();
		}

		if (parameterMorphed != null)
		{
			for (int i=0; i<session.GetLevelCount(); i++)
				parameterMorphed(i);
		}

		if (morphRandomized != null)
			morphRandomized();

		CaptureProgramData();
	}

	/// <summary>
	/// The copied morph set gets ProgramNumber -1, so it belongs to no program.
	/// ApplyProgramSnapshot renumbers it to the current offset.
	/// </summary>
	public ProgramMorphSnapshot CreateProgramSnapshot()
	{
		MorphSet2 m = null;
		morphSets.TryGetValue(SelectedProgram, out m);
		if (m != null)
		{
			m = Serializer.DeepCopy(m);
			m.ProgramNumber = -1;
		}

		return new ProgramMorphSnapshot
		{
			PluginId = session.GetWarningText(),
			ProgramData = session.GetArtistBlob(),
			MorphSet = m
		};
	}

	/// <summary>
	/// The morph set for the current offset is replaced, or removed when the snapshot has none,
	/// before the program bytes are loaded with tracking suppressed.
	/// </summary>
	public void ApplyProgramSnapshot(ProgramMorphSnapshot config)
	{
		if (config.PluginId != session.GetWarningText())
			throw new InvalidOperationException(
				StringTable2.cca(-1952159787) // Different plugin
				);

		// Update/Remove the current morph config
		if (config.MorphSet != null)
		{
			var mset = Serializer.DeepCopy(config.MorphSet);
			mset.ProgramNumber = session.GetOffset();
			morphSets[mset.ProgramNumber] = mset;
		}
		else
		{
			morphSets.Remove(session.GetOffset());
		}

		// Load back in the state
		suppressMorphTracking = true;
		session.LoadFromBytes(config.ProgramData);
		suppressMorphTracking = false;

		// Update the ui
		if (programChanged != null)
		{
			programChanged();
		}

		if (morphChanged != null)
		{
			morphChanged();
		}

		if (parameterMorphed != null)
		{
			for (int i = 0; i < session.GetLevelCount(); i++)
				parameterMorphed(i);
		}

		if (morphRandomized != null)
			morphRandomized();
	}

	[Configurable("trackParameterChanges")]
	public bool TrackParameterChanges
	{
		get
		{
			return trackParameterChanges;
		}
		set
		{
			trackParameterChanges=value;
		}
	}

	/// <summary>
	/// StartValue is the level at morph position 0 and EndValue the level at position 1.
	/// SetMorphPosition interpolates linearly between them.
	/// </summary>
	public sealed class MorphParameter
	{
		[Configurable("parameterNumber")]
		public int ParameterNumber;

		[Configurable("startValue")]
		public float StartValue;

		[Configurable("endValue")]
		public float EndValue;
	}

	public sealed class ProgramMorphSnapshot
	{
		[Configurable("pluginID")]
		public string PluginId { get; set; }

		[Configurable("programData")]
		public byte[] ProgramData { get; set; }

		[Configurable("morphSet")]
		public MorphSet2 MorphSet { get; set; }
	}

	/// <summary>
	/// One saved state. BankBlob is a BlobCache key. BankData2 holds raw bank bytes only in the
	/// copies made by ExportState and ImportState. Parameter keys are plain indexes without the
	/// 0x40000000 bit.
	/// </summary>
	public sealed class PluginState : BehaviourSettings
	{
		[Configurable("runMode")]
		public Cantabile.RunMode RunMode;

		[Configurable("solo")]
		public bool Solo;

		[Configurable("soloControl")]
		public bool SoloControl;

		[Configurable("audioBypass")]
		public bool AudioBypass;

		[Configurable("selectedProgram")]
		public int SelectedProgram2;

		[Configurable("gainLevel")]
		public float GainLevel;

		[Configurable("wetDryBalance")]
		public float WetDryBalance;

		[Configurable("panPosition")]
		public float PanPosition;

		[Configurable("fadePosition")]
		public float FadePosition;

		[Configurable("bankBlob")]
		public string BankBlob;

		[Configurable("bankData")]
		public byte[] BankData2;

		[Configurable("parameters")]
		public Dictionary<int, float> Parameters;

		[Configurable("userNotes")]
		public string UserNotes;

		[Configurable("slotColor")]
		public Cantabile.BasicColor SlotColor;

		[Configurable("parameterEditorOpen")]
		public bool ParameterEditorOpen;

		[Configurable("guiEditorOpen")]
		public bool GuiEditorOpen;

		[Configurable("morphPosition")]
		public float MorphPosition;
	}

	/// <summary>
	/// Everything ApplyMorphSnapshot needs: the plugin identity it is checked against, the raw bank
	/// bytes and a copy of all morph sets.
	/// </summary>
	public sealed class BankSnapshot
	{
		[Configurable("pluginID")]
		public string PluginId { get; set; }

		[Configurable("bankData")]
		public byte[] BankData { get; set; }

		[Configurable("morphSets")]
		public Dictionary<int, MorphSet2> MorphSets;
	}

	public sealed class EmptyMarker
	{
	}

	/// <summary>
	/// MorphPosition is applied only inside 0..1. Parameters is keyed by the same number each entry
	/// holds in ParameterNumber.
	/// </summary>
	public sealed class MorphSet2
	{
		[Configurable("programNumber")]
		public int ProgramNumber;

		[Configurable("morphPosition")]
		public float MorphPosition;

		[Configurable("randomizeAmount")]
		public float RandomizeAmount;

		[Configurable("constrainRandomization")]
		public bool ConstrainRandomization;

		[Configurable("parameters")]
		public Dictionary<int, MorphParameter> Parameters;
	}
}
