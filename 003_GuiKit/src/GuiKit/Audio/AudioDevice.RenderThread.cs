using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using GuiKit.Audio.WinInterop;

namespace GuiKit.Audio
{
    public partial class AudioDevice
    {
        /// <summary>
        /// Render thread body. It registers with MMCSS, takes the render client, pre-rolls one
        /// block of silence, starts the stream and signals m_stopEvent; then, until
        /// m_abortThread is set, it fills every free block of m_bufferSize frames from m_stream,
        /// applying the pending gain and the soft saturation and converting to the device
        /// format. With DumpFile set, each block is also written there in the device format. A
        /// failure before the signal is left in m_renderThreadException for Start.
        /// </summary>
        private void RenderThread()
        {
            bool started = false;
            int taskIndex = 0;
            IntPtr avrtHandle = IntPtr.Zero;
            IntPtr dump = IntPtr.Zero;
            try
            {
                avrtHandle = AvSetMmThreadCharacteristics("Pro Audio", ref taskIndex);
                if (!string.IsNullOrEmpty(m_dumpFile))
                {
                    dump = CreateFile(m_dumpFile, GENERIC_WRITE, FILE_SHARE_READ, IntPtr.Zero, CREATE_ALWAYS, 0, IntPtr.Zero);
                    if (dump == INVALID_HANDLE_VALUE)
                    {
                        dump = IntPtr.Zero;
                        throw new Win32Exception();
                    }
                }

                m_renderClient = m_audioClient.GetRenderClientService();

                int channels = ChannelCount;
                int totalFrames = (int)m_audioClient.GetBufferSize();
                var buffer = new float[m_bufferSize * channels];

                // Polls the padding at half the device period (100 ns units), at least every 1 ms.
                long defaultPeriod, minimumPeriod;
                m_audioClient.GetDevicePeriod(out defaultPeriod, out minimumPeriod);
                int sleepMs = Math.Max(1, (int)(defaultPeriod / 20000));

                SubmitSilence();
                m_audioClient.Start();

                started = true;
                m_stopEvent.Set();

                while (!m_abortThread)
                {
                    if (totalFrames - (int)m_audioClient.GetCurrentPadding() < m_bufferSize)
                    {
                        Thread.Sleep(sleepMs);
                        continue;
                    }

                    float gain;
                    int read = m_stream.Read(buffer, 0, m_bufferSize, out gain);
                    if (read < m_bufferSize)
                        SampleConversion.ToFloatSilence(buffer, Math.Max(read, 0) * channels, 1, (m_bufferSize - Math.Max(read, 0)) * channels);

                    if (m_softSaturateThreshold < 1)
                    {
                        for (int i = 0; i < buffer.Length; i++)
                            buffer[i] = (float)Easing.SoftSaturate(buffer[i] * gain, m_softSaturateThreshold);
                    }
                    else
                    {
                        SampleConversion.ApplyGain(buffer, 0, gain, buffer.Length);
                    }

                    IntPtr data = m_renderClient.GetBuffer(m_bufferSize);
                    SampleConversion.FromFloat(buffer, 0, data, buffer.Length, m_sampleFormat);
                    if (dump != IntPtr.Zero)
                    {
                        int written;
                        WriteFile(dump, data, m_bufferSize * m_waveFormat.BlockAlign, out written, IntPtr.Zero);
                    }
                    m_renderClient.ReleaseBuffer(m_bufferSize, AUDCLNT_BUFFERFLAGS.NONE);
                }

                m_audioClient.Stop();
            }
            catch (Exception ex)
            {
                if (!started)
                    m_renderThreadException = ex;
            }
            finally
            {
                // The render client must be released on the thread that obtained it.
                if (m_renderClient != null)
                {
                    Marshal.ReleaseComObject(m_renderClient);
                    m_renderClient = null;
                }
                if (dump != IntPtr.Zero)
                    CloseHandle(dump);
                if (avrtHandle != IntPtr.Zero)
                    AvRevertMmThreadCharacteristics(avrtHandle);
                if (!started)
                    m_stopEvent.Set();
            }
        }

        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_READ = 0x1;
        private const uint CREATE_ALWAYS = 2;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("Kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("Kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
