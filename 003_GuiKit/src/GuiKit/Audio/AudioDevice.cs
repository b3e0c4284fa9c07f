using System;
using System.Collections.Generic;
using System.Threading;
using GuiKit.Audio.WinInterop;
using System.Runtime.InteropServices;

namespace GuiKit.Audio
{
    /// <summary>
    /// Class that implements low-latency audio output via WASAPI on Windows.
    /// Call Stop or Close when done to end playback and release the device.
    /// </summary>
    public partial class AudioDevice : IDisposable
    {
        public AudioDevice(string deviceName)
        {
            this.ResampleQuality = ResampleQuality.Medium;

            // null selects the default endpoint. If there is none, GetDevice gets null and the
            // constructor throws.
            if (deviceName == null)
                deviceName = AudioDevice.DefaultDevice;
            try
            {
                m_wasapiDevice = GetDevice(deviceName);
                if (m_wasapiDevice == null)
                    throw new InvalidOperationException(string.Format(ResourceStrings.Get(65670201), deviceName));

                m_audioClient = m_wasapiDevice.Activate(CLSCTX.ALL);
                m_waveFormat = m_audioClient.GetMixFormat();
                // Only float, extensible-float and 8-, 16- or 32-bit PCM mix formats are accepted.
                // Anything else throws, and Close releases the COM objects first.
                if (m_waveFormat.FormatTag == WAVE_FORMAT.IEEE_FLOAT)
                    m_sampleFormat = SampleFormat.Float;
                else if (m_waveFormat.FormatTag == WAVE_FORMAT.EXTENSIBLE && m_waveFormat.Extensible.subFormat == WaveFormat.KSDATAFORMAT_SUBTYPE_IEEE_FLOAT)
                    m_sampleFormat = SampleFormat.Float;
                else if (m_waveFormat.FormatTag == WAVE_FORMAT.PCM)
                {
                    switch (m_waveFormat.BitsPerSample)
                    {
                        case 8:
                            m_sampleFormat = SampleFormat.Byte;
                            break;
                        case 16:
                            m_sampleFormat = SampleFormat.Short;
                            break;
                        case 32:
                            m_sampleFormat = SampleFormat.Int;
                            break;
                        default:
                            throw new InvalidOperationException(ResourceStrings.Get(65670170));
                    }
                }
                else
                {
                    throw new InvalidOperationException(ResourceStrings.Get(65670170));
                }
            }
            catch
            {
                // Releases whatever COM objects were obtained before the failure, then rethrows
                // the original exception.
                Close();
                throw;
            }
        }

        /// <summary>
        /// Gets or sets the quality to use when resampling audio data to device sample rate.
        /// Defaults to Medium.
        /// </summary>
        public ResampleQuality ResampleQuality
        {
            get => m_resampleQuality;
            set => m_resampleQuality = value;
        }
        private ResampleQuality m_resampleQuality;

        /// <summary>
        /// Gets the system mixer used to mix attached streams together
        /// </summary>
        public AudioMixer Mixer
        {
            get { return m_mixer; }
        }

        /// <summary>
        /// Start the audio device, creating a thread to read from the 
        /// provided stream and send the data to the device.
        /// </summary>
        /// <param name="stream"></param>
        public void Start(IAudioStream stream)
        {
            m_stream = stream;

            try
            {
                // If no stream was specified, or its channel count differs from the device...
                if (stream == null || ChannelCount != m_stream.ChannelCount)
                {
                    // ...make an audio mixer. This will allow more than one
                    // stream to be connected to the device
                    m_mixer = new AudioMixer(ChannelCount, SampleRate, this.ResampleQuality);

                    // And if there are any streams, add them to the mix
                    if (m_stream != null)
                        m_mixer.AddInput(m_stream, 1.0f);

                    // Now plug the mixer into the input
                    m_stream = m_mixer;
                }

                var waveFormat = m_waveFormat;
                if (m_audioClientInitialized)
                {
                    // An audio client can be initialised only once, so a fresh one is activated.
                    Marshal.ReleaseComObject(m_audioClient);
                    m_audioClient = null;
                    m_audioClient = m_wasapiDevice.Activate(CLSCTX.ALL);
                    m_audioClientInitialized = false;
                }
                // Shared mode with a 200000 × 100 ns = 20 ms buffer. A copy of the format is
                // passed because the call takes it by ref.
                m_audioClient.Initialize(AUDCLNT_SHAREMODE.SHARED, 0, 200000, 0, ref waveFormat, IntPtr.Zero);
                m_audioClientInitialized = true;
                // Half the device buffer is used per submit, so one half can play while the other
                // is being filled.
                m_bufferSize = (int)(m_audioClient.GetBufferSize() / 2);

                // The event signals that the render thread has finished starting up, whether it
                // succeeded or failed. It is disposed once Start stops waiting.
                using (m_stopEvent = new AutoResetEvent(false))
                {
                    m_abortThread = false;

                    // Start thread
                    m_renderThread = new Thread(RenderThread);
                    m_renderThread.Priority = ThreadPriority.Highest;
                    m_renderThread.Name = ResourceStrings.Get(65670394);
                    m_renderThread.Start();

                    // Wait for thread to start
                    m_stopEvent.WaitOne();
                }

                // If the thread died with an error, rethrow it
                if (m_renderThreadException != null)
                {
                    // The thread has already exited, so clearing it stops Stop from setting the
                    // abort flag and joining.
                    m_renderThread = null;	// We no longer Require Stop() to be called
                    throw new InvalidOperationException(ResourceStrings.Get(65670340), m_renderThreadException);
                }
            }
            catch
            {
                // On failure the render thread is stopped, so no thread is left running against a
                // client that was only partly set up.
                Stop();
                throw;
            }
        }

        /// <summary>
        /// Stop playback through this device
        /// </summary>
        public void Stop()
        {
            if (m_renderThread != null)
            {
                m_abortThread = true;
                // Blocks until the render thread sees m_abortThread and exits. m_renderThread is
                // not cleared afterwards, so a later Stop joins again.
                m_renderThread.Join();
            }

            m_stream = null;
        }

        /// <summary>
        /// Call to release underlying resources
        /// </summary>
        public void Close()
        {
            // Playback must stop before the COM objects are released, because the render thread
            // uses them.
            Stop();

            if (m_audioClient != null)
            {
                Marshal.ReleaseComObject(m_audioClient);
                m_audioClient = null;
            }

            if (m_wasapiDevice != null)
            {
                Marshal.ReleaseComObject(m_wasapiDevice);
                m_wasapiDevice = null;
            }
        }

        /// <summary>
        /// Gets or sets the path to a file to dump all the decoded output from
        /// this device to.
        /// </summary>
        public string DumpFile
        {
            get => m_dumpFile;
            set => m_dumpFile = value;
        }
        private string m_dumpFile;

        /// <summary>
        /// Gets or sets the threshold above which signals that overflow the -1/1 range
        /// are soft-saturated.
        /// </summary>
        public float SoftSaturateThreshold
        {
            get => m_softSaturateThreshold;
            set => m_softSaturateThreshold = value;
        }
        private float m_softSaturateThreshold = 1;

        /// <summary>
        /// Returns the sample format supported by the device
        /// </summary>
        public SampleFormat SampleFormat
        {
            get { return m_sampleFormat; }
        }

        /// <summary>
        /// Returns the suggested max number of frames per submit
        /// </summary>
        public int BufferSize
        {
            get { return m_bufferSize; }
        }

        /// <summary>
        /// Returns the number of channels
        /// </summary>
        public int ChannelCount
        {
            get { return m_waveFormat.Channels; }
        }

        /// <summary>
        /// Returns the sample rate
        /// </summary>
        public int SampleRate
        {
            get { return m_waveFormat.SampleRate; }
        }

        /// <summary>
        /// Call to xmit an entire buffer of silence
        /// </summary>
        public void SubmitSilence()
        {
            // Requires a started device, since m_renderClient is set only by the render thread.
            m_renderClient.GetBuffer(m_bufferSize);
            m_renderClient.ReleaseBuffer(m_bufferSize, AUDCLNT_BUFFERFLAGS.SILENT);
        }

        /// <summary>
        /// Just calls Close
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Gets an enumeration device names, which can be passed into the constructor an instance
        /// to use a specific device for rendering
        /// </summary>
        public static IEnumerable<string> AvailableDevices
        {
            get
            {
                var enumerator = new MMDeviceEnumeratorObject() as IMMDeviceEnumerator;
                var devices = enumerator.EnumAudioEndpoints(DataFlow.Render, DeviceState.Active);
                // Only active render endpoints are listed, by friendly name. Two devices with the
                // same name look identical here.
                for (int i = 0, ic = devices.GetCount(); i < ic; i++)
                {
                    var device = devices.Item(i);
                    var props = device.OpenPropertyStore(StorageAccess.Read);
                    string friendlyName = (string)props.GetValue(PROPERTYKEY.DeviceFriendlyName);
                    yield return friendlyName;
                }
            }
        }

        /// <summary>
        /// Returns the default device, if available. Returns null if not.
        /// </summary>
        public static string DefaultDevice
        {
            get
            {
                var enumerator = new MMDeviceEnumeratorObject() as IMMDeviceEnumerator;
                var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                if (device == null)
                    return null;
                var props = device.OpenPropertyStore(StorageAccess.Read);
                return (string)props.GetValue(PROPERTYKEY.DeviceFriendlyName);
            }
        }

        static IMMDevice GetDevice(string deviceName)
        {
            var enumerator = new MMDeviceEnumeratorObject() as IMMDeviceEnumerator;
            var devices = enumerator.EnumAudioEndpoints(DataFlow.Render, DeviceState.Active);
            for (int i = 0, ic = devices.GetCount(); i < ic; i++)
            {
                var device = devices.Item(i);
                var props = device.OpenPropertyStore(StorageAccess.Read);
                string friendlyName = (string)props.GetValue(PROPERTYKEY.DeviceFriendlyName);
                // The first endpoint whose friendly name matches exactly (case-sensitive) is used.
                if (friendlyName == deviceName)
                    return device;
            }

            return null;
        }

        [DllImport("Kernel32.dll", EntryPoint = "WriteFile")]
        private static extern bool WriteFile(IntPtr hFile, IntPtr lpBuffer, int nNumberOfBytesToWrite,
           out int nNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport("Avrt.dll", EntryPoint = "AvSetMmThreadCharacteristics", CharSet = CharSet.Unicode)]
        internal static extern IntPtr AvSetMmThreadCharacteristics([MarshalAs(UnmanagedType.LPWStr)]string taskName, [In, Out]ref int taskIndex);

        [DllImport("Avrt.dll", EntryPoint = "AvRevertMmThreadCharacteristics")]
        internal static extern bool AvRevertMmThreadCharacteristics(IntPtr avrtHandle);

        private AudioMixer m_mixer;
        private Thread m_renderThread;
        private AutoResetEvent m_stopEvent;
        private Exception m_renderThreadException;
        private bool m_abortThread;
        private IAudioStream m_stream;
        private IMMDevice m_wasapiDevice;
        private IAudioClient m_audioClient;
        private bool m_audioClientInitialized;
        private IAudioRenderClient m_renderClient;
        private WaveFormat m_waveFormat;
        private int m_bufferSize;
        private SampleFormat m_sampleFormat;
    }
}
