/*
 * Keeps one process-wide AudioDevice, which exists only while Enabled is true and Start has been
 * called. Every change goes through RecalcDevice, which either creates and starts the device or
 * stops and disposes it. Listeners are told before a start and after a stop. DumpFile and
 * SoftSaturateThreshold are copied into the device only when it is created.
 */
using System.Linq;
using GuiKit.Linqy;

namespace GuiKit.Audio {
	/// <summary>
	/// The SoundManager is a window onto the global AudioDevice instance.
	/// </summary>
	public static class SoundManager {
		public interface IListener {
			void OnWillStart();
			void OnDidStop();
		}

		static bool started;
		static string deviceName;
		static bool enabled = true;
		static ResampleQuality resampleQuality = GuiKit.Audio.ResampleQuality.Medium;
		static string dumpFile;
		static float saturateThreshold = 1.0f;

		static AudioDevice audioDevice = null;

		static WeakList<IListener> listeners = new
			WeakList<IListener>();

		public static bool Enabled {
			get {
				return enabled;
			}
			set {
				enabled = value;
				RecalcDevice();
			}
		}

		public static void Start() {
			started = true;
			RecalcDevice();
		}

		public static void Stop() {
			started = false;
			RecalcDevice();
		}

		public static string DeviceName {
			get {
				return deviceName;
			}
			set {
				if (deviceName != value) {
					deviceName = value;
					Restart();
				}
			}
		}

		public static ResampleQuality ResampleQuality {
			get {
				return resampleQuality;
			}
			set {
				if (resampleQuality != value) {
					resampleQuality = value;
					Restart();
				}
			}
		}

		/// <summary>
		/// Does nothing while no device exists; otherwise Stop then Start disposes the device and
		/// builds a fresh one.
		/// </summary>
		public static void Restart() {
			if (audioDevice != null) {
				Stop();
				Start();
			}
		}

		public static string DumpFile {
			get {
				return dumpFile;
			}
			set {
				dumpFile = value;
			}
		}

		public static float SoftSaturateThreshold {
			get {
				return saturateThreshold;
			}
			set {
				saturateThreshold = value;
			}
		}

		static void RecalcDevice() {
			if (enabled && started) {
				// (Re)Start device.
				if (audioDevice == null) {
					try {
						audioDevice = new AudioDevice(deviceName);
						audioDevice.DumpFile = DumpFile;
						audioDevice.SoftSaturateThreshold =
							SoftSaturateThreshold;

						// Inform listeners of upcoming start.
						listeners.All().ForEach(o => o.OnWillStart());

						audioDevice.Start(null);
					} catch {
						// If the device was constructed but setup or Start threw, it is disposed
						// and started is cleared, so Enabled changes do not retry until Start is
						// called again. The exception still propagates.
						if (audioDevice != null) {
							audioDevice.Dispose();
							audioDevice = null;
							started = false;
						}
						throw;
					}
				}
			} else {
				// Stop device.
				if (audioDevice != null) {
					audioDevice.Stop();

					// Inform listeners of the stop.
					listeners.All().ForEach(o => o.OnDidStop());

					audioDevice.Dispose();
					audioDevice = null;
				}
			}
		}

		public static AudioDevice Device {
			get {
				return audioDevice;
			}
		}

		/// <summary>
		/// A listener added while a device exists gets OnWillStart at once, and one revoked while
		/// it exists gets OnDidStop.
		/// </summary>
		public static void RegisterListener(IListener l) {
			if (audioDevice != null) {
				l.OnWillStart();
			}
			listeners.Add(l);
		}

		public static void RevokeListener(IListener l) {
			if (audioDevice != null) {
				l.OnDidStop();
			}
			listeners.Remove(l);
		}
	}
}
