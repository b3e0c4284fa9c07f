/*
 * Parses a RIFF/WAVE header from a seekable stream and serves its PCM data as float frames. The
 * constructor runs Info to find the fmt and data chunks and rejects anything but 8-, 16- or 32-bit
 * PCM with 1 to 16 channels. It then leaves the stream at the data start. Read converts whole
 * frames through a reusable byte buffer and pads short reads with silence. Dispose closes the
 * stream.
 */
using System;
using System.Text;
using System.IO;

namespace GuiKit.Audio {
	/// <summary>
	/// Reads a .wav file as an IAudioStream.
	/// </summary>
	public class WaveReader : IAudioStream {
		Stream stream;
		long chunkSize;
		long dataChunkAt;
		int channelCount;
		WaveDefinitions.FormatTag format;
		int sampleRate;
		int bitDepth;
		int frameSize;
		long totalSamples;
		long curSample;
		SampleFormat sampleFormat;
		byte[] tempSampleBuffer;

		public WaveReader(Stream stream) {
			this.stream = stream;

			Info();

			if (format != WaveDefinitions.FormatTag.PCM) {
				throw new InvalidDataException("Non-PCM WAVE file, unsupported configuration");
			}
			if (channelCount < 1 || channelCount > 16) {
				throw new InvalidDataException("Impossible channel count for wave data");
			}
			if (dataChunkAt == 0) {
				throw new InvalidDataException("No audio data found in provided wave file");
			}

			switch (bitDepth) {
				case 8:
					sampleFormat = SampleFormat.Byte;
					break;
				case 16:
					sampleFormat = SampleFormat.Short;
					break;
				case 32:
					sampleFormat = SampleFormat.Int;
					break;
				default:
					throw new InvalidDataException("Unsupported sample bit depth");
			}

			this.stream.Position = dataChunkAt;
			// The frame count comes from the data chunk's reported size; for example, 400000 bytes
			// of 16-bit stereo with 4-byte frames give 100000 frames.
			totalSamples = chunkSize / frameSize;
		}

		void StreamClose() {
			if (stream != null) {
				stream.Dispose();
				stream = null;
			}
		}

		void Info() {
			var reader = new BinaryReader(stream, Encoding.UTF8, true);

			uint tag = reader.ReadUInt32();
			UInt32 chunkSize = reader.ReadUInt32();
			uint fileTag = reader.ReadUInt32();

			if (tag != 0x46464952 /* "RIFF" */ ||
					fileTag != 0x45564157 /* "WAVE" */) {
				throw new InvalidDataException("Input stream isn't a RIFF/WAVE file");
			}

			// Walks the chunks after the header, each starting with a 4-byte tag and a 4-byte
			// size. Only fmt and data are read, so their order in the file does not matter.
			while (stream.Position + 4 < stream.Length) {
				tag = reader.ReadUInt32();
				uint childSize = reader.ReadUInt32();

				switch (tag) {
				case 0x61746164 /* "data" */:
					this.chunkSize = childSize;
					dataChunkAt = stream.Position;

					// Just use reported size.
					stream.Seek(childSize, SeekOrigin.Current);
					break;
				case 0x20746d66 /* "fmt " */:
					// The fmt chunk may be longer than the fields read here, so the reader jumps
					// to its recorded end rather than relying on the bytes consumed.
					long next = stream.Position + childSize;

					format = (WaveDefinitions.FormatTag) reader.ReadInt16();
					channelCount = reader.ReadUInt16();
					this.sampleRate = reader.ReadInt32();

					reader.ReadInt32();  // Bytes per second.
					reader.ReadUInt16();  // Block alignment.
					bitDepth = reader.ReadUInt16();
					frameSize = (bitDepth/8) * channelCount;

					stream.Position = next;
					break;
				default:
					// Unknown child chunk.
					stream.Seek(childSize, SeekOrigin.Current);
					break;
				}
			}
		}

		public long CurrentPosition {
			get {
				return curSample;
			}
			set {
				curSample = value;
				// Seeks by whole frames: frame 1000 with 4-byte frames lands 4000 bytes past the
				// data start.
				stream.Position = dataChunkAt + value*frameSize;
			}
		}

		public int ChannelCount {
			get {
				return channelCount;
			}
		}

		public int SampleRate {
			get {
				return sampleRate;
			}
		}

		public long TotalSamples {
			get {
				return totalSamples;
			}
		}

		public int Read(float[] buf, int bufIndex, int sampleFrames,
				out float pendingGain) {
			if (curSample > totalSamples) {
				SampleConversion.ToFloatSilence(buf, bufIndex, 1,
					sampleFrames * channelCount);
				pendingGain = 0f;
				return 0;
			}

			pendingGain = 1f;

			var origSampleFrames = sampleFrames;
			// Requests past the end are clamped, so reading stops at the data chunk's size even
			// when other chunks follow it in the file.
			if (curSample + sampleFrames > totalSamples) {
				sampleFrames = (int) (totalSamples - curSample);
			}

			if (tempSampleBuffer == null || tempSampleBuffer.Length < sampleFrames *
					frameSize) {
				tempSampleBuffer = new byte[sampleFrames * frameSize];
			}
			// Stream.Read may return fewer bytes than asked, so reading repeats until the frames
			// are filled or the stream ends; only whole frames read are converted.
			int bytesRead = 0, n;
			while (bytesRead < sampleFrames * frameSize &&
					(n = stream.Read(tempSampleBuffer, bytesRead,
						sampleFrames * frameSize - bytesRead)) > 0) {
				bytesRead += n;
			}
			sampleFrames = bytesRead / frameSize;
			SampleConversion.ToFloat(buf, bufIndex, tempSampleBuffer, 0,
				sampleFrames * channelCount, 1f, sampleFormat);

			// Frames not filled from the file are set to silence, so the whole requested range is
			// written, while the return value counts only real frames. Callers such as AudioMixer
			// treat that shortfall as the end of the stream.
			if (origSampleFrames > sampleFrames) {
				SampleConversion.ToFloatSilence(buf,
					bufIndex + sampleFrames * channelCount, 1,
					(origSampleFrames - sampleFrames) * channelCount);
			}

			curSample += sampleFrames;
			return sampleFrames;
		}

		public void Dispose() {
			StreamClose();
		}
	}
}
