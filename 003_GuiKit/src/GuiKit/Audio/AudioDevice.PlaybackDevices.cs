/*
 * Lists the friendly names of the active audio output (render) endpoints through the Windows Core
 * Audio device enumerator, in the enumerator's order. The method is an iterator, so no device is
 * queried until the caller enumerates, and each property store is opened for reading only.
 */
namespace GuiKit.Audio
{
	using System;
	using System.Collections.Generic;
	using GuiKit.Audio.WinInterop;

	public partial class AudioDevice : IDisposable
	{
		public static IEnumerable<String> GetPlaybackDevices()
		{
			var iMMDeviceEnumerator = new MMDeviceEnumeratorObject() as IMMDeviceEnumerator;
			var devices = iMMDeviceEnumerator.EnumAudioEndpoints(DataFlow.Render, DeviceState.Active);
			var deviceCount = devices.GetCount();

			for (int i = 0; i < deviceCount; ++i)
			{
				var dev = devices.Item(i);
				var propStore = dev.OpenPropertyStore(StorageAccess.Read);

				yield return (String)propStore.GetValue(PROPERTYKEY.DeviceFriendlyName);
			}
		}
	}
}
