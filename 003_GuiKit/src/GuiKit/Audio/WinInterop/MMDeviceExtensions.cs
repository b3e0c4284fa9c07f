using System;

namespace GuiKit.Audio.WinInterop {
	/// <summary>
	/// Short forms of the MMDevice calls that take out parameters.
	/// </summary>
	public static class MMDeviceExtensions {
		/// <summary>
		/// Returns null when there is no default endpoint for the flow and role.
		/// </summary>
		public static IMMDevice GetDefaultAudioEndpoint(this IMMDeviceEnumerator This,
				DataFlow dataFlow, Role role) {
			IMMDevice device;
			if (This.GetDefaultAudioEndpoint(dataFlow, role, out device) != 0) {
				return null;
			}
			return device;
		}

		/// <summary>
		/// Activates the endpoint's IAudioClient.
		/// </summary>
		public static IAudioClient Activate(this IMMDevice This, CLSCTX clsCtx) {
			var iid = typeof(IAudioClient).GUID;
			object client;
			This.Activate(ref iid, clsCtx, IntPtr.Zero, out client);
			return (IAudioClient)client;
		}

		/// <summary>
		/// Reads one property as a managed value (strings only; other types give null).
		/// </summary>
		public static object GetValue(this IPropertyStore This, PROPERTYKEY key) {
			PROPVARIANT value;
			This.GetValue(ref key, out value);
			try {
				return value.ToObject();
			} finally {
				PROPVARIANT.PropVariantClear(ref value);
			}
		}
	}
}
