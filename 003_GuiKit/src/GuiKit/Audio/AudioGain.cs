namespace GuiKit.Audio
{
    /// <summary>
    /// Stream class that separates the gain from the stream. Useful when mixing
    /// audio streams together so that you don't apply the gain multiple times.
    /// </summary>
    public class AudioGain : IAudioStream
    {
        public AudioGain(IAudioStream source, float gain)
        {
            m_source = source;
            m_gain = gain;
        }

        public long CurrentPosition
        {
            get => m_source.CurrentPosition;
            set => m_source.CurrentPosition = value;
        }

        public int ChannelCount => m_source.ChannelCount;

        public int SampleRate => m_source.SampleRate;

        /// <summary>
        /// Samples are passed through unscaled. The gain is multiplied into pendingGain so the
        /// consumer applies it once.
        /// </summary>
        public int Read(float[] buf, int bufIndex, int sampleFrames, out float pendingGain)
        {
            var r = m_source.Read(buf, bufIndex, sampleFrames, out pendingGain);
            pendingGain *= m_gain;
            return r;
        }

        public void Dispose()
        {
            // Disposing this wrapper also disposes the source stream it wraps.
            m_source.Dispose();
        }

        private IAudioStream m_source;
        private float m_gain;
    }

}
