/*
 * Converts interleaved float audio between two sample rates with a windowed-sinc filter kept as a
 * polyphase table. ResampleKernel builds one table per quality on first use; it holds the right
 * half of a symmetric kernel, so each output frame sums frames behind its position at one phase
 * and frames ahead at the complementary phase. The frame-range Resample maps each output frame to
 * a fractional source position and takes the upsampling or downsampling path fixed at
 * construction. Downsampling stretches the kernel over more source frames using fixed-point phase
 * steps and scales the sum by the rate ratio.
 */
using System;
using GuiKit.Audio;

internal sealed class SincResampler
{
    /// <summary>
    /// Downsampling phase positions are fixed point: the bits above the low 17 select a table row,
    /// and the low 17 bits, masked by this value, are the interpolation fraction.
    /// </summary>
    private const uint PhaseFractionMask = 131071;
    private const int PhaseFractionBits = 17;
    /// <summary>
    /// Multiplying a masked fraction, at most 131071, by this scale gives a weight from 0 up to
    /// about 1.0.
    /// </summary>
    private const double PhaseFractionScale = 7.629452739355006e-06;

    private ResampleKernel m_table;

    private double m_sampleCountOriginal;
    private double m_sampleCountTarget;

    private double m_sampleCountRatiosTargetToOriginal;
    private double m_sampleCountRatiosOriginalToTarget;

    private int m_tablePositiveIndexMax;

    private int m_tableUpsampling;

    private bool m_isUpsampling;

    public SincResampler(int sampleCountOriginal, int sampleCountTarget, ResampleQuality quality)
    {
        m_table = ResampleKernel.GetKernel(quality);

        m_sampleCountOriginal = sampleCountOriginal;
        m_sampleCountTarget = sampleCountTarget;

        m_sampleCountRatiosTargetToOriginal = m_sampleCountTarget / m_sampleCountOriginal;
        m_sampleCountRatiosOriginalToTarget = m_sampleCountOriginal / m_sampleCountTarget;

        // Stride in doubles between successive taps: each table row is a (value, delta) pair, and
        // taps lie Phases rows apart.
        m_tableUpsampling = m_table.Phases() * 2;

        // Equal rates take the downsampling path with a ratio of 1, where the kernel is not
        // stretched.
        m_isUpsampling = sampleCountTarget > sampleCountOriginal;

        // Example: at High quality, 48000 to 44100 gives 133 × 1.0884 ≈ 144.76, truncated to 144,
        // plus 2 is 146; upsampling gives 133 + 2 = 135.
        m_tablePositiveIndexMax = m_isUpsampling ? m_table.Taps() : (int)(m_table.Taps() * m_sampleCountRatiosOriginalToTarget);
        m_tablePositiveIndexMax += 2;
    }

    public int InputRate()
    {
        return (int)m_sampleCountOriginal;
    }

    public int OutputRate()
    {
        return (int)m_sampleCountTarget;
    }

    public int BufferLength()
    {
        return m_tablePositiveIndexMax;
    }

    public double InputToOutputRatio()
    {
        return m_sampleCountRatiosOriginalToTarget;
    }

    public double OutputToInputRatio()
    {
        return m_sampleCountRatiosTargetToOriginal;
    }

    public double ScaleToOutput(double originalSampleRate)
    {
        return originalSampleRate * m_sampleCountTarget / m_sampleCountOriginal;
    }

    public double ScaleToInput(double targetSampleRate)
    {
        return targetSampleRate * m_sampleCountOriginal / m_sampleCountTarget;
    }

    /// <summary>
    /// Writes targetFrames interleaved output frames from targetIndex on. Both first-frame
    /// arguments are absolute frame numbers, so the computed position is relative to the start of
    /// source, which must hold enough frames around each position or the indexing throws.
    /// </summary>
    public void Resample(float[] source, long sourceFirstFrame, float[] target, int targetIndex, long targetFirstFrame, int targetFrames, int channelCount)
    {
        for (int i = 0; i < targetFrames; i++)
        {
            // Example: at 44100 to 48000, output frame 480 maps to 480 × 44100 / 48000 = 441.0,
            // and with sourceFirstFrame 400 the position is 41.0 in the array.
            double originalLocation = (targetFirstFrame * m_sampleCountOriginal / m_sampleCountTarget) - sourceFirstFrame;
            Resample(target, targetIndex, source, originalLocation, channelCount);
            targetIndex += channelCount;
            targetFirstFrame++;
        }
    }

    public void Resample(float[] target, int targetIndex, float[] source, double sourceLocation, int channelCount)
    {
        if (m_isUpsampling)
        {
            ResampleUp(target, targetIndex, source, sourceLocation, channelCount);
        }
        else
        {
            ResampleDown(target, targetIndex, source, sourceLocation, channelCount);
        }
    }

    /// <summary>
    /// Interpolates without stretching the kernel. It sums Taps frames ending at sourceLocationInt
    /// and Taps frames starting at sourceLocationInt + 1, so source must cover sourceLocationInt −
    /// (Taps − 1) through sourceLocationInt + Taps.
    /// </summary>
    private void ResampleUp(float[] target, int targetIndex, float[] source, double sourceLocation, int channelCount)
    {
        int sourceLocationInt = (int)sourceLocation;

        double[] values = m_table.Coefficients();

        double overshootPrevious = sourceLocation - sourceLocationInt;

        // The phase splits into a table row and a weight for linear interpolation toward the next
        // row. Example with 128 phases: fraction 0.3 gives position 38.4, row 38, weight 0.4,
        // starting index 76.
        double tablePosition = overshootPrevious * m_table.Phases();
        int tableIndexInt = (int)tablePosition;
        double tableIndexOvershoot = tablePosition - tableIndexInt;

        int tableIndex = tableIndexInt * 2;

        // Right half: the phase is the distance to the next frame, and the taps go forwards from
        // that next frame.
        double overshootNext = 1d - overshootPrevious;

        // For fraction 0.3 this is 0.7 × 128 = 89.6, row 89. At fraction 0 the row is 128, and the
        // last tap lands on the zero padding row past the table.
        double tableTargetPosition = overshootNext * m_table.Phases();
        int tableTargetIndexInt = (int)tableTargetPosition;
        double tableIndexTargetOvershoot = tableTargetPosition - tableTargetIndexInt;

        int tableIndexTarget = tableTargetIndexInt * 2;

        // The mono and stereo paths accumulate in doubles and store once; the general path adds
        // straight into the float target, rounding each product to float.
        if (channelCount == 1)
        {
            double valueSum = 0;
            for (int tapIndex = 0; tapIndex < m_table.Taps(); tapIndex++)
            {
                double value = (values[tableIndex + 1] * tableIndexOvershoot) + values[tableIndex];
                valueSum += value * source[sourceLocationInt - tapIndex];
                tableIndex += m_tableUpsampling;
            }
            for (int tapIndex = 0; tapIndex < m_table.Taps(); tapIndex++)
            {
                double value = (values[tableIndexTarget + 1] * tableIndexTargetOvershoot) + values[tableIndexTarget];
                valueSum += value * source[sourceLocationInt + 1 + tapIndex];
                tableIndexTarget += m_tableUpsampling;
            }
            target[targetIndex] = (float)valueSum;
            return;
        }

        if (channelCount == 2)
        {
            double valueSum0 = 0;
            double valueSum1 = 0;
            for (int tapIndex = 0; tapIndex < m_table.Taps(); tapIndex++)
            {
                double value = (values[tableIndex + 1] * tableIndexOvershoot) + values[tableIndex];
                valueSum0 += value * source[(sourceLocationInt - tapIndex) * 2];
                valueSum1 += value * source[(sourceLocationInt - tapIndex) * 2 + 1];
                tableIndex += m_tableUpsampling;
            }
            for (int tapIndex = 0; tapIndex < m_table.Taps(); tapIndex++)
            {
                double value = (values[tableIndexTarget + 1] * tableIndexTargetOvershoot) + values[tableIndexTarget];
                valueSum0 += value * source[(sourceLocationInt + 1 + tapIndex) * 2];
                valueSum1 += value * source[(sourceLocationInt + 1 + tapIndex) * 2 + 1];
                tableIndexTarget += m_tableUpsampling;
            }
            target[targetIndex] = (float)valueSum0;
            target[targetIndex + 1] = (float)valueSum1;
            return;
        }

        // The general path adds into target, so this frame's samples are zeroed first.
        for (int i = 0; i < channelCount; i++)
        {
            target[targetIndex + i] = 0;
        }

        for (int tapIndex = 0; tapIndex < m_table.Taps(); tapIndex++)
        {
            double value = (values[tableIndex + 1] * tableIndexOvershoot) + values[tableIndex];
            for (int i = 0; i < channelCount; ++i)
            {
                target[targetIndex + i] += (float)(value * source[(sourceLocationInt - tapIndex) * channelCount + i]);
            }
            tableIndex += m_tableUpsampling;
        }

        for (int tapIndex = 0; tapIndex < m_table.Taps(); tapIndex++)
        {
            double value = (values[tableIndexTarget + 1] * tableIndexTargetOvershoot) + values[tableIndexTarget];
            for (int i = 0; i < channelCount; ++i)
            {
                target[targetIndex + i] += (float)(value * source[(sourceLocationInt + 1 + tapIndex) * channelCount + i]);
            }
            tableIndexTarget += m_tableUpsampling;
        }
    }

    /// <summary>
    /// Stretches the kernel by orig/target: the phase advances by only target/orig of a tap per
    /// source frame, and about Taps × orig/target frames are read on each side.
    /// </summary>
    private void ResampleDown(float[] target, int targetIndex, float[] source, double sourceLocation, int channelCount)
    {
        int decimatedSamplesInt = (int)(m_table.Taps() * m_sampleCountRatiosOriginalToTarget);

        double phaseScale = (double)PhaseFractionMask * m_table.Phases();
        // Example: 128 phases at 48000 to 44100 gives phaseScale = 131071 × 128 = 16777088 and a
        // step of about 15413949, roughly 117.6 rows per source frame instead of 128.
        uint decimationStep = (uint)(phaseScale * m_sampleCountTarget / m_sampleCountOriginal);

        double[] values = m_table.Coefficients();

        int sourceLocationInt = (int)sourceLocation;

        // Both starting phases are scaled by target/orig; fraction 0.5 at ratio 0.91875 gives
        // 0.459375 behind and 0.459375 ahead, summing to the ratio just as 0.5 and 0.5 sum to one
        // frame.
        double overshootPrevious = (sourceLocation - sourceLocationInt) * m_sampleCountRatiosTargetToOriginal;
        // For the High table the position reaches roughly (Taps + 1) × phaseScale ≈ 2.25e9 by the
        // last tap, inside the uint range.
        uint tablePositionPrevious = (uint)(overshootPrevious * phaseScale);

        double overshootNext = m_sampleCountRatiosTargetToOriginal - overshootPrevious;
        uint tablePositionNext = (uint)(overshootNext * phaseScale);

        uint tableIndexA;
        uint tableIndexB;

        if (channelCount == 1)
        {
            double valueSum = 0;

            for (int tapIndex = 0; tapIndex < decimatedSamplesInt; tapIndex++)
            {
                double overshoot = (tablePositionPrevious & PhaseFractionMask) * PhaseFractionScale;
                // Shifting right by 17 gives the row, and doubling gives the index of that row's
                // value, whose delta sits in the next slot.
                tableIndexA = (tablePositionPrevious >> PhaseFractionBits) * 2;
                double value = (values[tableIndexA + 1] * overshoot) + values[tableIndexA];
                valueSum += value * source[sourceLocationInt - tapIndex];
                tablePositionPrevious += decimationStep;
            }

            for (int tapIndex = 0; tapIndex < decimatedSamplesInt; tapIndex++)
            {
                double overshoot = (tablePositionNext & PhaseFractionMask) * PhaseFractionScale;
                tableIndexB = (tablePositionNext >> PhaseFractionBits) * 2;
                double value = (values[tableIndexB + 1] * overshoot) + values[tableIndexB];
                valueSum += value * source[sourceLocationInt + 1 + tapIndex];
                tablePositionNext += decimationStep;
            }

            // The stretched kernel sums about orig/target times as many frames, and scaling by
            // target/orig compensates for that.
            target[targetIndex] = (float)(valueSum * m_sampleCountRatiosTargetToOriginal);
            return;
        }

        if (channelCount == 2)
        {
            double valueSum0 = 0;
            double valueSum1 = 0;

            for (int tapIndex = 0; tapIndex < decimatedSamplesInt; tapIndex++)
            {
                double overshoot = (tablePositionPrevious & PhaseFractionMask) * PhaseFractionScale;
                tableIndexA = (tablePositionPrevious >> PhaseFractionBits) * 2;
                double value = (values[tableIndexA + 1] * overshoot) + values[tableIndexA];
                valueSum0 += value * source[(sourceLocationInt - tapIndex) * 2];
                valueSum1 += value * source[(sourceLocationInt - tapIndex) * 2 + 1];
                tablePositionPrevious += decimationStep;
            }

            for (int tapIndex = 0; tapIndex < decimatedSamplesInt; tapIndex++)
            {
                double overshoot = (tablePositionNext & PhaseFractionMask) * PhaseFractionScale;
                tableIndexB = (tablePositionNext >> PhaseFractionBits) * 2;
                double value = (values[tableIndexB + 1] * overshoot) + values[tableIndexB];
                valueSum0 += value * source[(sourceLocationInt + 1 + tapIndex) * 2];
                valueSum1 += value * source[(sourceLocationInt + 1 + tapIndex) * 2 + 1];
                tablePositionNext += decimationStep;
            }

            target[targetIndex] = (float)(valueSum0 * m_sampleCountRatiosTargetToOriginal);
            target[targetIndex + 1] = (float)(valueSum1 * m_sampleCountRatiosTargetToOriginal);
            return;
        }

        for (int i = 0; i < channelCount; i++)
            target[targetIndex + i] = 0;

        for (int tapIndex = 0; tapIndex < decimatedSamplesInt; tapIndex++)
        {
            double overshoot = (tablePositionPrevious & PhaseFractionMask) * PhaseFractionScale;
            tableIndexA = (tablePositionPrevious >> PhaseFractionBits) * 2;
            double value = (values[tableIndexA + 1] * overshoot) + values[tableIndexA];
            for (int i = 0; i < channelCount; ++i)
            {
                target[targetIndex + i] += (float)(value * source[(sourceLocationInt - tapIndex) * channelCount + i]);
            }
            tablePositionPrevious += decimationStep;
        }

        for (int tapIndex = 0; tapIndex < decimatedSamplesInt; tapIndex++)
        {
            double overshoot = (tablePositionNext & PhaseFractionMask) * PhaseFractionScale;
            tableIndexB = (tablePositionNext >> PhaseFractionBits) * 2;
            double value = (values[tableIndexB + 1] * overshoot) + values[tableIndexB];
            for (int i = 0; i < channelCount; ++i)
            {
                target[targetIndex + i] += (float)(value * source[(sourceLocationInt + 1 + tapIndex) * channelCount + i]);
            }
            tablePositionNext += decimationStep;
        }

        for (int i = 0; i < channelCount; i++)
        {
            target[targetIndex + i] *= (float)m_sampleCountRatiosTargetToOriginal;
        }
    }

    /// <summary>
    /// Builds and caches one polyphase table per quality: Taps × Phases samples of a one-sided,
    /// Kaiser-windowed sinc, stored as (value, delta) pairs with two zero rows appended.
    /// </summary>
    public sealed class ResampleKernel
    {
        private static ResampleKernel[] s_instances;

        private int m_taps;
        private int m_upsampling;
        private int m_matrixLength;
        private double m_bandwidthRatio;
        private double m_beta;
        private double[] m_matrix;

        private ResampleKernel(ResampleQuality quality)
        {
            switch (quality)
            {
                case ResampleQuality.Low:
                    Construct(19, 128, 0.8314723729548406, 9.7);
                    break;

                case ResampleQuality.Medium:
                    Construct(41, 128, 0.9203814253424327, 9.7);
                    break;

                case ResampleQuality.High:
                    Construct(133, 128, 0.9738229597126281, 9.7);
                    break;
            }
        }

        /// <summary>
        /// Creates the cache and the requested kernel on first use; the array has three slots
        /// indexed by the enum's integer value.
        /// </summary>
        public static ResampleKernel GetKernel(ResampleQuality quality)
        {
            if (s_instances == null)
                s_instances = new ResampleKernel[3];
            if (s_instances[(int)quality] == null)
                s_instances[(int)quality] = new ResampleKernel(quality);
            return s_instances[(int)quality];
        }

        public int Taps()
        {
            return m_taps;
        }

        public int Phases()
        {
            return m_upsampling;
        }

        public double[] Coefficients()
        {
            return m_matrix;
        }

        private void Construct(int taps, int upSampling, double normCutoff, double desiredRatioInDb)
        {
            m_bandwidthRatio = normCutoff;
            m_beta = desiredRatioInDb;
            int length = taps * upSampling;
            double[] buffer = new double[length];
            DoSinc(taps, length, normCutoff, buffer);
            DoKaiserBesselWindowVst(desiredRatioInDb, length, buffer);
            Construct(taps, upSampling, buffer);
        }

        /// <summary>
        /// Slot 2i holds sample i and slot 2i+1 the difference to sample i+1, so a reader
        /// interpolates with one multiply-add. The two zero rows make the last sample's delta run
        /// down to 0 and let reads one or two rows past the last sample return 0.
        /// </summary>
        private void Construct(int taps, int upSampling, double[] lut)
        {
            m_taps = taps;
            m_upsampling = upSampling;
            m_matrixLength = m_taps * m_upsampling;
            m_matrix = new double[(m_matrixLength + 2) * 2];

            m_matrix[m_matrixLength * 2] = 0;
            m_matrix[m_matrixLength * 2 + 1] = 0;
            m_matrix[(m_matrixLength + 1) * 2] = 0;
            m_matrix[(m_matrixLength + 1) * 2 + 1] = 0;

            for (int i = 0; i < m_matrixLength; ++i)
            {
                m_matrix[i * 2] = lut[i];
            }
            for (int i = 0; i < m_matrixLength + 1; ++i)
            {
                m_matrix[i * 2 + 1] = m_matrix[(i + 1) * 2] - m_matrix[i * 2];
            }
        }

        /// <summary>
        /// The first argument receives the tap count, so arg = π × i / Phases, which is π per tap.
        /// buffer[0] holds normCutOff, the limit of sin(arg × normCutOff) / arg as arg approaches
        /// 0, so there is no division by zero.
        /// </summary>
        private void DoSinc(double upSampling, int bufferLength, double normCutOff, double[] buffer)
        {
            buffer[0] = normCutOff;
            for (int i = 1; i < bufferLength; ++i)
            {
                double arg = System.Math.PI * i / bufferLength * upSampling;
                buffer[i] = System.Math.Sin(arg * normCutOff) / arg;
            }
        }

        private double GetBesselOfZero2(double value)
        {
            return value * value;
        }

        /// <summary>
        /// Sums the power series of the zeroth-order modified Bessel function. Each pass multiplies
        /// the term by ((value / 2) / k)², giving ((value / 2)^k / k!)², and the loop stops once a
        /// term falls below 1e-21 of the running sum.
        /// </summary>
        private double GetBesselOfZero1(double value)
        {
            double accumulator = 1;
            double partNumerator;
            double partDenominator;
            double factor;
            double finalValue = value / 2;
            partDenominator = 1;
            partNumerator = 1;

            do
            {
                factor = finalValue / partDenominator;
                partDenominator += 1;
                factor *= factor;
                partNumerator *= factor;
                accumulator += partNumerator;
            }
            while (partNumerator >= 1E-21 * accumulator);

            return accumulator;
        }

        /// <summary>
        /// Applies a one-sided Kaiser window with beta desiredRatioInDb: sample i is scaled by
        /// I0(β√(1 − (i / (L − 1))²)) / I0(β), which is 1 at i = 0 and 1 / I0(β) at the last
        /// sample.
        /// </summary>
        private void DoKaiserBesselWindowVst(double desiredRatioInDb, int bufferLength, double[] buffer)
        {
            double besselNormalization = GetBesselOfZero1(desiredRatioInDb);
            for (int i = 0; i < bufferLength; ++i)
            {
                buffer[i] *= GetBesselOfZero1(desiredRatioInDb * System.Math.Sqrt(1.0 - GetBesselOfZero2((double)i / (bufferLength - 1)))) / besselNormalization;
            }
        }
    }
}
