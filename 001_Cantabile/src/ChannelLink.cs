/*
 * Wraps a native channel-link handle, created through CoreInterop with HandleKind.ChannelLink.
 * WhenComplete registers a callback that clears itself after it runs. Release drops that callback
 * and marks the cached enabled flag false. Attach records a target and returns the native result,
 * Detach only forgets the target, and Start re-enables the link through SetEnabled.
 */
using System;
using Cantabile.Core;

/// <summary>
/// Each setter caches the value in a field and passes it to the native object with its own fixed
/// index. The getters return only the cached field, except HasPendingSync and IsActive, which
/// query the native side.
/// </summary>
public sealed class ChannelLink : NativeObject, IAttachable, ILifecycle
{
	private ConnectionNode _owner;
	private Action _syncCallback;
	private int _syncCount;
	private CurveMapping _syncSource;
	private bool _active;
	private object _attachedTo;
	private bool _enabled = true;
	/// <summary>
	/// Defaults: all 16 low mask bits set, -1 for the range and index values, and 64 for the
	/// condition value.
	/// </summary>
	private uint _channelMask = 0xFFFF;
	private int _channelFrom = -1;
	private int _channelTo = -1;
	private int _sourceIndex = -1;
	private int _targetIndex = -1;
	private int _targetOffset = -1;
	private ComparisonOperator _comparison = ComparisonOperator.GreaterThanOrEqual;
	private int _bufferSize = 64;

	public ChannelLink() : base(CoreInterop.Interop_Construct(HandleKind.ChannelLink, IntPtr.Zero))
	{
	}

	public ConnectionNode GetOwner()
	{
		return _owner;
	}

	internal void SetOwner(ConnectionNode owner)
	{
		_owner = owner;
	}

	public bool GetEnabled()
	{
		return _enabled;
	}

	public void SetEnabled(bool value)
	{
		MakeArgument(0, _enabled = value);
	}

	public bool HasPendingSync()
	{
		return MakeArgument(13) != IntPtr.Zero;
	}

	public bool IsActive()
	{
		return MakeArgument(14) != IntPtr.Zero;
	}

	public void Release()
	{
		_syncCallback = null;
		// This changes only the cached flag, without passing index 0, so the native side hears
		// only the index 2 call.
		_enabled = false;
		MakeArgument(2);
	}

	public void WhenComplete(Action callback)
	{
		// Wraps the callback so that _syncCallback is cleared after it runs. If the callback
		// throws, the field is not cleared.
		_syncCallback = () =>
		{
			callback();
			_syncCallback = null;
		};
		MakeArgument(1, _syncCallback);
	}

	public uint GetSourceChannelMask()
	{
		return _channelMask;
	}

	public void SetSourceChannelMask(uint value)
	{
		// The mask is widened to long before it is passed.
		MakeArgument(3, (long)(_channelMask = value));
	}

	public int GetKeyRangeMin()
	{
		return _channelFrom;
	}

	public void SetKeyRangeMin(int value)
	{
		MakeArgument(4, _channelFrom = value);
	}

	public int GetKeyRangeMax()
	{
		return _channelTo;
	}

	public void SetKeyRangeMax(int value)
	{
		MakeArgument(5, _channelTo = value);
	}

	public int GetSourceProgram()
	{
		return _sourceIndex;
	}

	public void SetSourceProgram(int value)
	{
		MakeArgument(6, _sourceIndex = value);
	}

	/// <summary>
	/// The transpose value is kept in _syncCount, and the velocity curve in _syncSource.
	/// </summary>
	public int GetTranspose()
	{
		return _syncCount;
	}

	public void SetTranspose(int value)
	{
		_syncCount = value;
		MakeArgument(7, _syncCount);
	}

	public CurveMapping GetVelocityCurve()
	{
		return _syncSource;
	}

	public void SetVelocityCurve(CurveMapping value)
	{
		_syncSource = value;
		// _syncSource is set before GetNativeHandle is called, so a null curve is cached and then
		// throws NullReferenceException.
		MakeArgument(16, _syncSource.GetNativeHandle());
	}

	public int GetTargetChannel()
	{
		return _targetIndex;
	}

	public void SetTargetChannel(int value)
	{
		MakeArgument(9, _targetIndex = value);
	}

	public int GetConditionCC()
	{
		return _targetOffset;
	}

	public void SetConditionCC(int value)
	{
		MakeArgument(10, _targetOffset = value);
	}

	public ComparisonOperator GetConditionOperator()
	{
		return _comparison;
	}

	public void SetConditionOperator(ComparisonOperator value)
	{
		// The operator is cached as an enum but passed as its int value.
		MakeArgument(11, (int)(_comparison = value));
	}

	public int GetConditionValue()
	{
		return _bufferSize;
	}

	public void SetConditionValue(int value)
	{
		MakeArgument(12, _bufferSize = value);
	}

	public bool GetNotesOnly()
	{
		return _active;
	}

	public void SetNotesOnly(bool value)
	{
		MakeArgument(17, _active = value);
	}

	public void Refresh()
	{
		MakeArgument(15);
	}

	public override string ToString()
	{
		// Shows seven cached values. The condition, curve and notes-only settings are not
		// included.
		return string.Format("Enabled: {0}, ChannelMask: {1}, ChannelFrom: {2}, ChannelTo: {3}, SourceIndex: {4}, SyncCount: {5}, TargetIndex: {6}",
			new object[] { GetEnabled(), GetSourceChannelMask(), GetKeyRangeMin(), GetKeyRangeMax(), GetSourceProgram(), GetTranspose(), GetTargetChannel() });
	}

	IntPtr IAttachable.Attach(object target)
	{
		// Only Attach calls the native side; Detach just clears the stored target.
		_attachedTo = target;
		return MakeArgument(8);
	}

	void IAttachable.Detach()
	{
		_attachedTo = null;
	}

	void ILifecycle.Start()
	{
		// Going through SetEnabled updates both the cache and the native side, unlike Release.
		SetEnabled(true);
	}
}
