/*
 * Managed mirror of a native recorder-properties object: each setter caches its value and forwards
 * it to the native side as argument 0, 1 or 2, and the getters return only the cached copy.
 */
using System;

public sealed class NativeObjectProperties : NativeObject
{
	public WaveRecorder Owner;
	private AudioNode _target;
	private bool _enabled;
	private string _label;

	public NativeObjectProperties()
		: base(CoreInterop.Interop_Construct(HandleKind.RecorderProperties, IntPtr.Zero))
	{
	}

	public AudioNode GetTarget()
	{
		return _target;
	}

	public void SetTarget(AudioNode target)
	{
		_target = target;
		// A null target is sent as a zero handle.
		MakeArgument(0, _target == null ? IntPtr.Zero : _target.GetNativeHandle());
	}

	public bool IsEnabled()
	{
		return _enabled;
	}

	public void SetEnabled(bool enabled)
	{
		_enabled = enabled;
		MakeArgument(1, enabled);
	}

	public string GetLabel3()
	{
		return _label;
	}

	public void SetLabel3(string label)
	{
		_label = label;
		MakeArgument(2, label);
	}
}
