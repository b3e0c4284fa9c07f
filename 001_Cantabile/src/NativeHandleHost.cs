/*
 * Wraps a native node-host handle as an AudioNode: SetChild passes the child's native handle to
 * argument slot 0, and the host's own handle is read from slot 1.
 */
using System;

internal sealed class NativeHandleHost : AttachableObject, AudioNode
{
	public NativeHandleHost() : base(CoreInterop.Interop_Construct(HandleKind.NodeHost, IntPtr.Zero))
	{
	}

	public AudioNode GetChild()
	{
		return _child;
	}

	public void SetChild(AudioNode child)
	{
		_child = child;
		MakeArgument(0, child == null ? IntPtr.Zero : child.GetNativeHandle());
	}

	IntPtr AudioNode.GetNativeHandle()
	{
		return MakeArgument(1);
	}

	int AudioNode.GetChannelCount()
	{
		if (_child != null)
			return _child.GetChannelCount();
		return 0;
	}

	AudioNode _child;
}
