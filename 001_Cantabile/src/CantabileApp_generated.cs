/*
 * Wraps a native transport object and mirrors its play state, position, time-signature entries and
 * sync settings in managed code, raising change callbacks when the native side reports a transport
 * change. Conversions between ticks, microseconds, musical positions and fractions of the length
 * all go through the native handle. Time-signature entries and the smallest bar span are fetched
 * once and then cached. A command button dispatches a named command through the shell when
 * clicked. A websocket session pairs an async receive loop with a dedicated send thread fed by a
 * queue, and two MIDI filter items push each configurable property to the native side as it is
 * set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cantabile;
using Cantabile.Core;
using Cantabile.Utils;
using GuiKit;

public sealed class HostTransport : AttachableObject, ITransportHost
{
	public HostTransport() : base (CoreInterop.Interop_Construct(HandleKind.HostTransport, IntPtr.Zero))
	{
		// The delegate is kept in m_transportCallback so it stays reachable for as long as this
		// object lives, since it is handed to MakeArgument as a Delegate.
		m_transportCallback = new Action(OnNativeTransportChanged);
		MakeArgument(11, (Delegate)m_transportCallback);
	}
	
	public LinkedItemHost GetActiveSet()
	{
		return m_activeSet;
	}
	internal void SetActiveSet(LinkedItemHost activeSet)
	{
		// The managed reference is stored first and the native handle passed next, so
		// transport-changed listeners that run afterwards see the new set on both sides.
		m_activeSet=activeSet;
		MakeArgument(14, NativeHandleExtensions.GetNativeHandle(activeSet));
		if (m_transportChanged!=null) m_transportChanged();
	}
	
	public TransportState GetTransportState()
	{
		return m_transportState;
	}
	public void AddTransportChangedHandler(Action handler)
	{
		// Lock-free add: Delegate.Combine builds a new delegate, and CompareExchange installs it
		// only if the field still holds the value just read; otherwise the loop retries with the
		// newer value, so concurrent subscribers are not lost.
		Action current, prev, next;
		current = m_transportChanged;
		do
		{
			prev = current;
			next = (Action) Delegate.Combine(prev, handler);
			current = Interlocked.CompareExchange(ref m_transportChanged, next, prev);
		} while (current != prev);
	}
	public void RemoveTransportChangedHandler(Action handler)
	{
		Action current, prev, next;
		current = m_transportChanged;
		do
		{
			prev = current;
			// Removing a handler that was never added leaves the list unchanged, and removing the
			// last one leaves the field null.
			next = (Action) Delegate.Remove(prev, handler);
			current = Interlocked.CompareExchange(ref m_transportChanged, next, prev);
		} while (current != prev);
	}
	public void RaiseTransportChanged()
	{
		if (m_transportChanged!=null) m_transportChanged();
	}
	public void AddPositionChangedHandler(Action handler)
	{
		Action current, prev, next;
		current = m_positionChanged;
		do
		{
			prev = current;
			next = (Action) Delegate.Combine(prev, handler);
			current = Interlocked.CompareExchange(ref m_positionChanged, next, prev);
		} while (current != prev);
	}
	public void RemovePositionChangedHandler(Action handler)
	{
		Action current, prev, next;
		current = m_positionChanged;
		do
		{
			prev = current;
			next = (Action) Delegate.Remove(prev, handler);
			current = Interlocked.CompareExchange(ref m_positionChanged, next, prev);
		} while (current != prev);
	}
	public void RaisePositionChanged()
	{
		if (m_positionChanged!=null) m_positionChanged();
	}
	public bool IsBridgeAttached()
	{
		return MakeArgument(12)!=IntPtr.Zero;
	}
	public void Play()
	{
		// Nothing happens without an active container and an attached bridge, and the play command
		// is skipped when already playing, so repeated calls send it only once.
		if (!HasActiveContainer() || !IsBridgeAttached()) return;
		if (GetTransportState() != TransportState.Playing)
		{
			MakeArgument(0);
		}
	}
	public void Stop()
	{
		if (!HasActiveContainer() || !IsBridgeAttached()) return;
		if (GetTransportState() == TransportState.Playing)
		{
			MakeArgument(1);
		}
	}
	public void Rewind()
	{
		if (!HasActiveContainer() || !IsBridgeAttached()) return;
		MakeArgument(3);
	}
	private void OnNativeTransportChanged()
	{
		// m_transportState changes only here, when the native callback fires, so GetTransportState
		// reports the last state the native side announced.
		m_transportState = (TransportState)(int)MakeArgument(4);
		RaiseTransportChanged();
	}
	public long GetPosition()
	{
		return GetLongOption(9, 0);
	}
	public void SeekTo(long position)
	{
		MakeArgument(2, position);
	}
	public long GetLength()
	{
		return GetLongOption(7, 0);
	}
	public long GetLoopEnd()
	{
		return GetLongOption(8, 0);
	}
	public double GetProgress()
	{
		long length = GetLength();
		// A zero length returns 0 instead of dividing; otherwise, for example, position 960 with
		// length 3840 gives 0.25.
		if (length == 0) return 0;
		return ((double)GetPosition()) / GetLength();
	}
	public void SeekToProgress(double progress)
	{
		long length = GetLength();
		if (length == 0) return;
		// The cast truncates toward zero: length 3840 with progress 0.3 seeks to tick 1152.
		SeekTo((long)(GetLength() * progress));
	}
	public long RealTimeMicrosToTicks(long micros)
	{
		return GetLongOption(5, micros);
	}
	public long TicksToMicros(long ticks)
	{
		return GetLongOption(6, ticks);
	}
	public MusicalPosition TicksToMusicalTime(long ticks)
	{
		return CoreInterop.ConvertPositionToMusicalPosition(GetHandle(), ticks);
	}
	public long MusicalTimeToTicks(MusicalPosition position)
	{
		return CoreInterop.ConvertMusicalPositionToPosition(GetHandle(), ref position);
	}
	public NativeResult GetTimeSignature()
	{
		NativeResult result;
		CoreInterop.Interop_InvokePtr(GetHandle(), 10, out result);
		return result;
	}
	public string FormatTime(long ticks, bool musical)
	{
		if (musical)
			return TicksToMusicalTime(ticks).ToString();
		// The real-time path turns ticks into microseconds and then seconds, e.g. 2,500,000
		// microseconds becomes 2.5 seconds before formatting.
		double seconds = TicksToMicros(ticks) / 1e6;
		return TimeSpanFormatter.FormatTimeSpan(seconds);
	}
	public long ConvertTimeCode(TimeCode timeCode)
	{
		switch (timeCode.Kind)
		{
		case TimeCodeKind.Fraction:
			return (long)(GetLength() * timeCode.Fraction);
		case TimeCodeKind.MusicalTime:
			// TimeCode bars and beats count from one while MusicalPosition counts from zero, so
			// bar 3 beat 2 becomes (2, 1.0).
			return MusicalTimeToTicks(new MusicalPosition(timeCode.Bar - 1, timeCode.Beat - 1.0));
		case TimeCodeKind.Opaque:
			return timeCode.OpaqueValue;
		case TimeCodeKind.RealTime:
			// Seconds become whole microseconds before conversion, e.g. 1.5 becomes 1,500,000.
			return RealTimeMicrosToTicks((long)(timeCode.Seconds * 1e6));
		default:
			throw new InvalidOperationException(StringTable2.cca(-1952101459));
		}
	}
	public TickStep[] GetEntries()
	{
		// Entries are read from the native side at index 0, 1, 2 and so on until it reports no
		// more. Nothing here clears m_entries, so the array reflects the entries at the first
		// call.
		if (m_entries==null)
		{
			List<TickStep> entries = new List<TickStep>();
			int index=0;
			TickStep entry;
			while (CoreInterop.GetTransportTimeSignatureEntry(GetHandle(), index++, out entry))
			{
				entries.Add(entry);
			}
			m_entries=entries.ToArray();
		}
		return m_entries;
	}
	public int FindEntryIndex(long ticks)
	{
		TickStep[] entries=GetEntries();
		// With a single entry every tick maps to it. Ticks at or past the last start map to the
		// last entry, and negative ticks map to the first.
		if (entries.Length == 1) return 0;
		int low=0;
		int high=entries.Length-1;
		if (ticks>=entries[high].startTick) return high;
		if (ticks < 0) return 0;
		// Binary search keeps entries[low].startTick <= ticks < entries[high].startTick, so the result is the
		// last entry starting at or before ticks. Example: starts {0, 1920, 3840}, ticks 2500
		// gives index 1.
		while (high-low>1)
		{
			int mid=(low+high)/2;
			long time=entries[mid].startTick;
			// An exact match on a start tick returns that entry at once.
			if (time == ticks) return mid;
			if (ticks<time)
				high = mid;
			else
				low = mid;
		}
		return low;
	}
	public long GetMinSpan()
	{
		// -1 means not yet computed. The span is the smallest beatsPerBar × ticksPerBeat, e.g.
		// entries 4×480 and 3×480 give 1440.
		if (m_minSpan < 0)
		{
			m_minSpan = GetEntries().Min(entry=>entry.beatsPerBar*entry.ticksPerBeat);
		}
		return m_minSpan;
	}
	public SelectableItemList GetPrimaryClock()
	{
		return m_primaryClock;
	}
	public void SetPrimaryClock(SelectableItemList clock)
	{
		m_primaryClock=clock;
	}
	public SelectableItemList GetFallbackClock()
	{
		return m_fallbackClock;
	}
	public void SetFallbackClock(SelectableItemList clock)
	{
		m_fallbackClock=clock;
	}
	
	public bool IsSlaveSyncing()
	{
		// A slave clock alone is not enough: the mode must also be MusicalTime or Realtime.
		return (m_slaveClock!=null && (m_slaveMode==TransportSlaveMode.MusicalTime || m_slaveMode==TransportSlaveMode.Realtime));
	}
	public bool IsSlaveOwner()
	{
		// True when this transport is the item currently selected in the slave clock list.
		return (m_slaveClock!=null && object.ReferenceEquals(m_slaveClock.GetSelectedItem(), this));
	}
	public SelectableItemList GetSlaveClock()
	{
		return m_slaveClock;
	}
	public void SetSlaveClock(SelectableItemList clock)
	{
		// Passing the current list is a no-op, so this transport is not removed and re-added.
		// Otherwise it leaves the old list before joining the new one, and null just detaches it.
		if (object.ReferenceEquals(m_slaveClock, clock)) return;
		if (m_slaveClock!=null)
			m_slaveClock.RemoveItem(this);
		m_slaveClock = clock;
		if (m_slaveClock != null)
			m_slaveClock.AddItem(this);
	}
	public TransportSlaveMode GetSlaveMode()
	{
		return m_slaveMode;
	}
	public void SetSlaveMode(TransportSlaveMode mode)
	{
		m_slaveMode=mode;
		MakeArgument(15, (int)m_slaveMode);
	}
	public void AddAttachment(AudioChannelControl control)
	{
		// The control is listed and registered natively before its owner is set. RemoveAttachment
		// undoes this in reverse, clearing the owner first.
		m_attachments.Add(control);
		MakeArgument(16, (NativeObject)control);
		control.SetOwner(this);
	}
	public void RemoveAttachment(AudioChannelControl control)
	{
		control.SetOwner(null);
		m_attachments.Remove(control);
		MakeArgument(17, (NativeObject)control);
	}
	
	private LinkedItemHost m_activeSet;
	private TransportState m_transportState;
	private Action m_transportChanged;
	private Action m_positionChanged;
	private Action m_transportCallback;
	/// <summary>
	/// Null until GetEntries fills it.
	/// </summary>
	private TickStep[] m_entries;
	private SelectableItemList m_primaryClock;
	private SelectableItemList m_fallbackClock;
	private SelectableItemList m_slaveClock;
	private TransportSlaveMode m_slaveMode;
	private long m_minSpan=-1;
	private List<AudioChannelControl> m_attachments=new List<AudioChannelControl>();
}
/// <summary>
/// A fixed 38×48 toolbar button that never takes focus; its public label doubles as the ITitled
/// title.
/// </summary>
class CommandButton : GuiKit.Composited.Button, ITitled
{
	public string label;
	string ITitled.GetTitle()
	{
		return label;
	}
	public CommandButton(string command=null) : base((string)null)
	{
		Width = 38;
		Height = 48;
		TakesFocus=false;
		m_command = command;
	}
	
	public void SetBasicImage(string image)
	{
		// The pressed image name comes from replacing every "Up" in the name with "Down", e.g.
		// "PlayUp.png" gives "PlayDown.png".
		Image = new SelectDrawable(new ImageDrawable(image, Gravity.CenterMiddle), new ImageDrawable(image.Replace("Up", "Down"), Gravity.CenterMiddle), null, null, null, null, null, null, null);
	}
	public void SetFullImage(string image)
	{
		// Adds rollover and greyed-out variants, built the same way, in two more SelectDrawable
		// slots; the other slots stay empty.
		Image = new SelectDrawable(new ImageDrawable(image, Gravity.CenterMiddle), new ImageDrawable(image.Replace("Up", "Down"), Gravity.CenterMiddle), null, new ImageDrawable(image.Replace("Up", "Rollover"), Gravity.CenterMiddle), new ImageDrawable(image.Replace("Up", "GreyedOut"), Gravity.CenterMiddle), null, null, null, null);
	}
	public override void OnClick()
	{
		// The command is dispatched before the base click handling; a button without a command
		// only runs the base handling.
		if (m_command!=null) AppHost.Shell.GetCommandDispatcher().ExecuteCommand(m_command, null);
		base.OnClick();
	}
	
	private string m_command;
}
class WebSocketSession
{
	public WebSocketSession()
	{
	}
	/// <summary>
	/// Must run before ReceiveLoopAsync. The linked token is cancelled by either this session's own
	/// source or the site's token, and both the receive and send paths watch it.
	/// </summary>
	internal void Initialize(FactoryBase server, WebRequestContext context)
	{
		m_server = server;
		m_context = context;
	
		m_cancelSource = new CancellationTokenSource();
		m_linkedCancelSource = CancellationTokenSource.CreateLinkedTokenSource(m_cancelSource.Token, context.Site().GetCancellationToken());
		
		m_stopped = new ManualResetEventSlim();
		m_sendSignal = new AutoResetEvent(false);
	}
	
	public FactoryBase GetMessageHandler()
	{
		return m_server;
	}
	public WebRequestContext GetListenerContext()
	{
		return m_context;
	}
	public WebSocket GetSocket()
	{
		return m_socket;
	}
	public HttpListenerWebSocketContext GetSocketContext()
	{
		return m_socketContext;
	}
	
	public async Task ReceiveLoopAsync()
	{
		// Accepts the websocket upgrade. The send thread starts and the session is registered with
		// the server only after that, so Send never runs before a socket exists.
		m_socketContext = await m_context.GetHttpContext().AcceptWebSocketAsync(null);
		m_socket = ((WebSocketContext)m_socketContext).WebSocket;
		try
		{
			try
			{
				m_sendThread = new Thread(SendLoop);
				m_sendThread.Start();
				OnConnected();
				m_server.AddSession(this);
				byte[] buffer = new byte[m_server.GetReceiveBufferSize()];
				while (m_socket.State == WebSocketState.Open)
				{
					// Only the first result.Count bytes of the buffer are handed on; the buffer is
					// reused for every receive.
					WebSocketReceiveResult result = await m_socket.ReceiveAsync(new ArraySegment<byte>(buffer), m_linkedCancelSource.Token);
					switch (result.MessageType)
					{
					case WebSocketMessageType.Close:
						// Answering a peer close moves the socket out of the Open state, which
						// ends the loop.
						await m_socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty,
							CancellationToken.None);
						break;
					case WebSocketMessageType.Binary:
						OnRawReceived(new ArraySegment<byte>(buffer, 0, result.Count));
						break;
					case WebSocketMessageType.Text:
						OnMessageReceived(Encoding.UTF8.GetString(buffer, 0, result.Count));
						break;
					}
				}
			}
			catch (OperationCanceledException) { }
		}
		finally
		{
			// Order matters: the session leaves the server, m_closing is set before signalling so
			// the woken send thread returns, and Join waits for it before the socket is disposed.
			// m_stopped is set last, so RunAndWait returns only after all cleanup.
			m_server.RemoveSession(this);
			m_closing = true;
			m_sendSignal.Set();
			m_sendThread.Join();
			OnDisconnected();
			if (m_socket != null)
				m_socket.Dispose();
			m_linkedCancelSource.Dispose(); m_linkedCancelSource = null;
			m_cancelSource.Dispose(); m_cancelSource = null;
			m_socket.Dispose(); m_socket = null;
			m_socketContext = null;
			m_context = null;
			m_server = null;
			m_sendThread = null;
			m_sendSignal = null;
			m_sendQueue = null;
			m_stopped.Set();
		}
	}
	
	public void Send(string message)
	{
		// Once cleanup has cleared the queue, further messages are silently dropped.
		if (m_sendQueue != null)
		{
			m_sendQueue.Enqueue(message);
			m_sendSignal.Set();
		}
	}
	void SendLoop()
	{
		try
		{
			while (true)
			{
				// An AutoResetEvent wakes the thread once per Set, so each wake drains the whole
				// queue; several sends that share one signal are all delivered.
				m_sendSignal.WaitOne();
				// Closing is checked before draining, so messages still queued at close are not
				// sent.
				if (m_closing)
					return;
				string message;
				while (m_sendQueue.TryDequeue(out message))
				{
					byte[] data = Encoding.UTF8.GetBytes(message);
					// Each send blocks until done, so messages go out one at a time in queue
					// order.
					m_socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, m_linkedCancelSource.Token).GetAwaiter().GetResult();
				}
			}
		}
		catch (OperationCanceledException) { }
		catch (WebSocketException) { }
	}
	/// <summary>
	/// Starts the close on the thread pool and blocks until the receive loop's cleanup sets
	/// m_stopped; only then are the wait handles disposed.
	/// </summary>
	protected void RunAndWait()
	{
		if (m_socket == null)
		{
			throw new InvalidOperationException("WebSocket is not connected");
		}
		Task.Run(new Func<Task>(CloseSocketAsync));
		m_stopped.Wait();
		m_stopped.Dispose(); m_stopped=null;
		m_sendSignal?.Dispose(); m_sendSignal = null;
	}
	/// <summary>
	/// After the close handshake, cancelling the own source reaches the linked token and aborts any
	/// pending receive or send.
	/// </summary>
	async Task CloseSocketAsync()
	{
		await m_socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
		m_cancelSource.Cancel();
	}
	
	protected virtual void OnConnected()
	{
	}
	
	protected virtual void OnDisconnected()
	{
	}
	protected virtual void OnRawReceived(ArraySegment<byte> data)
	{
	}
	protected virtual void OnMessageReceived(string message)
	{
	}
	
	private FactoryBase m_server;
	private WebRequestContext m_context;
	private WebSocket m_socket;
	private HttpListenerWebSocketContext m_socketContext;
	private CancellationTokenSource m_cancelSource;
	private CancellationTokenSource m_linkedCancelSource;
	private ManualResetEventSlim m_stopped;
	private AutoResetEvent m_sendSignal;
	private Thread m_sendThread;
	private bool m_closing;
	private ConcurrentQueue<string> m_sendQueue=new ConcurrentQueue<string>();
}
sealed class SysexDecoderItem : MidiFilterItem
{
	private BitPatternMatcher m_pattern;
	private ChannelInfoControl m_patternControl;
	private ControllerKind m_controllerKind;
	private int m_channel=-1;
	private int m_controller;
	private int m_value;
	private bool m_suppress=true;
	
	public SysexDecoderItem() : base(MidiFilterItemType.SysexDecoder)
	{
	}
	
	[Configurable("sysexPattern")] public string SysexPattern
	{
		get
		{
			if (m_pattern==null)
				return null;
			return m_pattern.GetPattern();
		}
		set
		{
			// Each assignment builds a new matcher with the variables value, controller and
			// channel bound to 1, 2 and 3, parses the pattern, and passes a control wrapping it to
			// the native side.
			m_pattern = new BitPatternMatcher();
			m_pattern.AddVariable("value", 1);
			m_pattern.AddVariable("controller", 2);
			m_pattern.AddVariable("channel", 3);
			m_pattern.SetPattern(value);
			m_patternControl=new ChannelInfoControl(m_pattern);
			SetValueAndNotify(80, m_patternControl.GetHandle());
		}
	}
	public string GetPatternText()
	{
		if (m_pattern == null)
			return null;
		// Returns the matcher's error text, or null when no pattern has been set.
		return m_pattern.GetError();
	}
	
	[Configurable("channel")] public int Channel
	{
		get
		{
			return m_channel;
		}
		set
		{
			SetValueAndNotify(54, m_channel=value);
		}
	}
	
	[Configurable("controllerKind")] public ControllerKind ControllerKind
	{
		get
		{
			return m_controllerKind;
		}
		set
		{
			SetValueAndNotify(73, (int) (m_controllerKind=value));
		}
	}
	[Configurable("controller")] public int Controller
	{
		get
		{
			return m_controller;
		}
		set
		{
			SetValueAndNotify(4, m_controller=value);
		}
	}
	
	[Configurable("value")] public int Value
	{
		get
		{
			return m_value;
		}
		set
		{
			SetValueAndNotify(81, m_value=value);
		}
	}
	
	[Configurable("suppress")] public bool Suppress
	{
		get
		{
			return m_suppress;
		}
		set
		{
			m_suppress=value;
			// The native side receives the inverse of the stored flag.
			SetValueAndNotify(7, !value);
		}
	}
	
	public override string GetTitle()
	{
		if (SysexPattern==null)
			return Localizer.Localize(StringTable2.cca(-1952103509));
		// A non-null result from GetPatternText adds " (custom pattern)" to the title.
		return string.Format(Localizer.Localize(StringTable2.cca(-1952104377)), GetPatternText() != null ? " (custom pattern)" : string.Empty, SysexPattern);
	}

}
sealed class PitchedVelocityRampItem : MidiFilterItem
{
	#pragma warning disable 612,618
	/// <summary>
	/// Defaults go through the property setters, so each one is also pushed to the native side; the
	/// mask 65535 sets the low 16 bits.
	/// </summary>
	public PitchedVelocityRampItem() : base(MidiFilterItemType.PitchedVelocityRamp)
	{
		ChannelMask=(uint) 65535;
		KeyRangeMin=0;
		KeyRangeMax=127;
		VelocityScaleMax=1.0;
		VelocityScaleMin=1.0;
		AdjustNotesAbove=true;
		AdjustNotesBelow=true;
	}
	#pragma warning restore
	
	private uint m_channelMask;
	private int m_keyRangeMin;
	private int m_keyRangeMax;
	private double m_velocityScaleMin;
	private double m_velocityScaleMax;
	private bool m_adjustNotesAbove;
	private bool m_adjustNotesBelow;
	[Configurable("channelMask")] public uint ChannelMask
	{
		get
		{
			return m_channelMask;
		}
		set
		{
			SetValueAndNotify(3, m_channelMask=value);
		}
	}
	
	[Configurable("keyRangeMin")] public int KeyRangeMin
	{
		get
		{
			return m_keyRangeMin;
		}
		set
		{
			SetValueAndNotify(31, m_keyRangeMin=value);
		}
	}
	
	[Configurable("keyRangeMax")] public int KeyRangeMax
	{
		get
		{
			return m_keyRangeMax;
		}
		set
		{
			SetValueAndNotify(32, m_keyRangeMax=value);
		}
	}
	
	[Configurable("velocityScaleMin")] public double VelocityScaleMin
	{
		get
		{
			return m_velocityScaleMin;
		}
		set
		{
			SetValueAndNotify(47, m_velocityScaleMin=value);
		}
	}
	
	[Configurable("velocityScaleMax")] public double VelocityScaleMax
	{
		get
		{
			return m_velocityScaleMax;
		}
		set
		{
			SetValueAndNotify(48, m_velocityScaleMax=value);
		}
	}
	
	[Configurable("adjustNotesAbove")] public bool AdjustNotesAbove
	{
		get
		{
			return m_adjustNotesAbove;
		}
		set
		{
			SetValueAndNotify(49, m_adjustNotesAbove=value);
		}
	}
	
	[Configurable("adjustNotesBelow")] public bool AdjustNotesBelow
	{
		get
		{
			return m_adjustNotesBelow;
		}
		set
		{
			SetValueAndNotify(50, m_adjustNotesBelow=value);
		}
	}
	
	public override string GetTitle()
	{
		if (ChannelMask==0)
			return Localizer.Localize(StringTable2.cca(-1952072368));
		// Velocity scales are shown as percentages, e.g. 0.8 displays as 80.
		return string.Format(Localizer.Localize(StringTable2.cca(-1952072334)), AdjustNotesBelow ? "and above " : string.Empty, NoteNameFormatter.FormatNoteName(KeyRangeMin), NoteNameFormatter.FormatNoteName(KeyRangeMax), AdjustNotesAbove ? "and below " : string.Empty, VelocityScaleMin * 100, VelocityScaleMax * 100, MidiFilterItem.FormatByteValue(ChannelMask));
	}
}
