/*
 * Managed wrapper that owns one native handle and passes it to CoreInterop calls. A handle is
 * attached once, either through the constructor or later through AttachHandle. Dispose and the
 * finalizer both run ReleaseNative for subclasses and then free the handle; Dispose also clears it
 * and suppresses finalization. The MakeArgument overloads and the option methods send an op code,
 * and sometimes an index, with a typed value to the matching interop call. String and byte results
 * come back through callbacks, while the label and flag are kept locally and also sent to the
 * native side.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

public class NativeObject : IDisposable
{
	string _label;
	bool _flag;
	IntPtr _handle;

	protected NativeObject()
	{
	}

	protected NativeObject(IntPtr handle)
	{
		AttachHandle(handle);
	}

	protected void AttachHandle(IntPtr handle)
	{
		// A second attach is refused while a handle is held. Attaching zero throws, and the object
		// stays without a handle.
		if (_handle != IntPtr.Zero)
			throw new InvalidOperationException(StringTable2.Get(-1952076445));

		_handle = handle;
		if (_handle == IntPtr.Zero)
			throw new InvalidOperationException(string.Format(StringTable2.Get(-1952076536), ToString()));
	}

	/// <summary>
	/// Only the handles are exchanged. Each object keeps its own label and flag while its native
	/// object changes.
	/// </summary>
	public static void SwapHandles(NativeObject a, NativeObject b)
	{
		var temp = a._handle;
		a._handle = b._handle;
		b._handle = temp;
	}

	/// <summary>
	/// Uses Interop_destroy, while Dispose uses Interop_dispose. ReleaseNative may run here on the
	/// finalizer thread.
	/// </summary>
	~NativeObject()
	{
		if (_handle != IntPtr.Zero)
		{
			ReleaseNative();
			CoreInterop.Interop_destroy(_handle);
		}
	}

	public virtual void Dispose()
	{
		if (_handle != IntPtr.Zero)
		{
			ReleaseNative();
			CoreInterop.Interop_dispose(_handle);
			// Clearing the handle makes a second Dispose do nothing, and SuppressFinalize stops
			// the finalizer from freeing the handle again.
			_handle = IntPtr.Zero;
			GC.SuppressFinalize(this);
		}
	}

	protected virtual void ReleaseNative()
	{
	}

	public string GetLabel()
	{
		return _label;
	}

	public void SetLabel(string label)
	{
		_label = label;
		CoreInterop.Interop_SetDebugName(_handle, label);
		// Runs after both the local and the native label are set.
		OnLabelChanged();
	}

	protected virtual void OnLabelChanged()
	{
	}

	public bool GetFlag()
	{
		return _flag;
	}

	public void SetFlag(bool flag)
	{
		_flag = flag;
		CoreInterop.Interop_SetDebugFlag(_handle, flag);
	}

	internal IntPtr MakeArgument(int op)
	{
		return CoreInterop.Interop_invoke(GetHandle(), op);
	}

	internal IntPtr MakeArgument(int op, bool value)
	{
		return CoreInterop.Interop_InvokeBool(GetHandle(), op, value);
	}

	internal IntPtr MakeArgument(int op, int value)
	{
		return CoreInterop.Interop_InvokeInt(GetHandle(), op, value);
	}

	internal IntPtr MakeArgument(int op, long value)
	{
		return CoreInterop.Interop_InvokeInt64(GetHandle(), op, value);
	}

	internal IntPtr MakeArgument(int op, float value)
	{
		return CoreInterop.Interop_InvokeFloat(GetHandle(), op, value);
	}

	internal IntPtr MakeArgument(int op, double value)
	{
		return CoreInterop.Interop_InvokeDouble(GetHandle(), op, value);
	}

	internal IntPtr MakeArgument(int op, string value)
	{
		return CoreInterop.Interop_InvokeString(GetHandle(), op, value);
	}

	internal IntPtr MakeArgument(int op, NativeObject value)
	{
		// A null object is passed as a zero handle.
		return CoreInterop.Interop_InvokeObject(GetHandle(), op, value == null ? IntPtr.Zero : value.GetHandle());
	}

	internal IntPtr MakeArgument(int op, IntPtr value)
	{
		return CoreInterop.Interop_InvokePtr(GetHandle(), op, value);
	}

	internal IntPtr MakeArgument(int op, Delegate callback)
	{
		if (callback == null)
			return CoreInterop.Interop_InvokePtr(GetHandle(), op, IntPtr.Zero);
		// Only a function pointer is passed, which does not keep the delegate alive. The caller
		// must keep the delegate referenced for as long as native code may call it.
		return CoreInterop.Interop_InvokePtr(GetHandle(), op, Marshal.GetFunctionPointerForDelegate(callback));
	}

	protected void SetPointer(int index, IntPtr item)
	{
		CoreInterop.Interop_InsertItem(GetHandle(), index, item);
	}

	protected void SetCallback(int index, IntPtr item)
	{
		CoreInterop.Interop_UpdateItem(GetHandle(), index, item);
	}

	protected void ResetOption(int index)
	{
		CoreInterop.Interop_RemoveItem(GetHandle(), index);
	}

	protected void SetIntOption(int from, int to)
	{
		CoreInterop.Interop_MoveItem(GetHandle(), from, to);
	}

	internal string GetStringOption(int op, int index)
	{
		string result = null;
		// The result is whatever the callback stored before the call returned, and stays null if
		// the callback never ran.
		CoreInterop.Interop_GetString(GetHandle(), op, index, new StringCallback(s => result = s));
		return result;
	}

	internal float GetFloatOption(int op, int index)
	{
		return CoreInterop.Interop_GetFloat(GetHandle(), op, index);
	}

	internal double GetDoubleOption(int op, int index)
	{
		return CoreInterop.Interop_GetDouble(GetHandle(), op, index);
	}

	internal double GetScaledDouble(int op, double value)
	{
		return CoreInterop.Interop_ConvertDouble(GetHandle(), op, value);
	}

	internal long GetLongOption(int op, long value)
	{
		return CoreInterop.Interop_GetInt64(GetHandle(), op, value);
	}

	internal byte[] GetBytesOption(int op)
	{
		byte[] result = null;
		// The native side reports a length and a pointer, and the bytes are copied into a managed
		// array inside the callback.
		var callback = new ByteBuffer((length, data) =>
		{
			result = new byte[length];
			Marshal.Copy(data, result, 0, length);
		});
		// A false return throws. A true return without the callback having run gives null.
		if (!CoreInterop.Interop_GetByteArray(GetHandle(), op, callback))
			throw new InvalidOperationException(StringTable2.Get(-1952076499));
		return result;
	}

	internal void SetBytesOption(int op, byte[] data)
	{
		if (data == null)
		{
			// Null is sent as length 0 with a zero pointer.
			CoreInterop.Interop_SetByteArray(GetHandle(), op, 0, IntPtr.Zero);
			return;
		}

		int length = data.Length;
		// Pinning stops the array from moving while native code reads it. The finally block frees
		// the pin even when the call fails and throws.
		var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
		var ptr = pin.AddrOfPinnedObject();
		try
		{
			if (!CoreInterop.Interop_SetByteArray(GetHandle(), op, length, ptr))
				throw new InvalidOperationException(StringTable2.Get(-1952076347));
		}
		finally
		{
			pin.Free();
		}
	}

	public IntPtr GetHandle()
	{
		return _handle;
	}

	public virtual void WriteTo(IndentedWriter writer)
	{
		writer.WriteLine(StringTable2.Get(-1952068751), new object[] { GetType().Name, GetLabel() });
	}

	public string ToDebugString()
	{
		// Renders WriteTo into a string, so an override of WriteTo changes this output too.
		var sw = new StringWriter();
		var writer = new IndentedWriter(sw);
		WriteTo(writer);
		return sw.ToString();
	}
}
