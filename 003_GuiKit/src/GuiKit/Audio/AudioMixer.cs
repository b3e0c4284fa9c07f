/*
 * Mixes any number of input streams into one interleaved output at a fixed channel count and
 * sample rate. Each AddInput call becomes one or more channel routes, and routes from the same
 * source share a MixerInput, which wraps the source in an AudioResampler when its rate differs.
 * Read pulls one block from every unfinished input and writes each route into its target channel.
 * It then silences untouched channels and disposes and drops inputs that ran short.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GuiKit.Audio {
	/// <summary>
	/// Mixes several audio streams into one.
	/// </summary>
	public class AudioMixer : IAudioStream {
		/// <summary>
		/// Taken by AddInput, both Remove overloads, RemoveAll and Read, so those calls do not
		/// change the inputs list in the middle of a mix.
		/// </summary>
		object mutex = new object();
		int channelCount, sampleRate;
		ResampleQuality quality;
		List<MixerInput> inputs = new List<MixerInput>();
		long curPos;

		/// <summary>
		/// One per distinct source stream. resampler is what Read pulls from, and is the source
		/// itself when its rate already matches. buffer holds the last block interleaved at the
		/// input's channel count, and gain is the pendingGain from that read.
		/// </summary>
		class MixerInput {
			public IAudioStream resampler, source;
			public List<AudioMixerEntry> entries;
			public float[] buffer;
			public float gain;
			public bool finished;
		}

		public AudioMixer(int channelCount, int sampleRate, ResampleQuality resampleQuality) {
			this.channelCount = channelCount;
			this.sampleRate = sampleRate;
			this.quality = resampleQuality;
			curPos = 0;
		}

		public void AddInput(IAudioStream sourceStream, float gain = 1f) {
			// Mono input into a multichannel mixer? Send to the first two channels.
			if (sourceStream.ChannelCount == 1 && ChannelCount > 1) {
				// A mono source becomes two routes from its channel 0 to targets 0 and 1.
				// Otherwise channel n goes to channel n up to the smaller channel count, so a
				// stereo source in a six-channel mixer fills only targets 0 and 1.
				AddInput(Enumerable.Range(0, 2).Select(channel => new AudioMixerEntry {
					SourceStream = sourceStream,
					SourceChannel = 0,
					TargetChannel = channel,
					Gain = gain
				}));
			} else {
				// Match output channels to source channels, where possible.
				AddInput(Enumerable.Range(0, Math.Min(
					ChannelCount, sourceStream.ChannelCount
				)).Select(channel => new AudioMixerEntry {
					SourceStream = sourceStream,
					SourceChannel = channel,
					TargetChannel = channel,
					Gain = gain
				}));
			}
		}

		public void AddInput(IAudioStream sourceStream, int sourceChannel,
				int targetChannel, float gain = 1f) {
			AddInput(Enumerable.Repeat(new AudioMixerEntry {
				SourceStream = sourceStream,
				SourceChannel = sourceChannel,
				TargetChannel = targetChannel,
				Gain = gain
			}, 1));
		}

		/// <summary>
		/// Each entry is range-checked just before it is added, so a bad entry throws
		/// InvalidOperationException but leaves the entries before it in place.
		/// </summary>
		public void AddInput(IEnumerable<AudioMixerEntry> entries) {
			lock (mutex) {
				foreach (var entry in entries) {
					if (entry.SourceChannel < 0 ||
							entry.SourceChannel >=
							entry.SourceStream.ChannelCount) {
						throw new InvalidOperationException("AudioMixer::AddInput(): SourceChannel out of range");
					}
					if (entry.TargetChannel < 0 ||
							entry.TargetChannel >= channelCount) {
						throw new InvalidOperationException("AudioMixer::AddInput(): TargetChannel out of range");
					}

					// Get track info for this source, create if needed.
					var info = inputs.FirstOrDefault(o =>
						o.source == entry.SourceStream);
					// Inputs are matched by the original source stream, so a known source gains a
					// route instead of a second reader.
					if (info == null) {
						// Resample, if needed.
						var stream = entry.SourceStream;
						if (stream.SampleRate != sampleRate) {
							stream = new AudioResampler(entry.SourceStream,
								sampleRate, quality);
						}

						info = new MixerInput {
							resampler = stream,
							source = entry.SourceStream,
							entries = new List<AudioMixerEntry>()
						};
						inputs.Add(info);
					}

					info.entries.Add(entry);
				}
			}
		}

		/// <summary>
		/// Drops every route for each listed source and ignores unknown streams; nothing is
		/// disposed here, unlike inputs that finish during Read.
		/// </summary>
		public void Remove(IEnumerable<IAudioStream> streams) {
			lock (mutex) {
				foreach (var sc in streams) {
					var tri = inputs.FirstOrDefault(o => o.source == sc);
					if (tri != null) {
						inputs.Remove(tri);
					}
				}
			}
		}

		public void Remove(IAudioStream stream) {
			Remove(Enumerable.Repeat(stream, 1));
		}

		public void RemoveAll() {
			lock (mutex) {
				// Revoke all input streams.
				inputs.Clear();
			}
		}

		public long CurrentPosition {
			get {
				return curPos;
			}
			set {
				// Seeking works only with exactly one input and moves that input's resampler to
				// the same frame; with zero or several inputs it throws.
				if (inputs.Count == 1) {
					inputs[0].resampler.CurrentPosition = value;
					curPos = value;
				} else {
					throw new NotImplementedException();
				}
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

		public void Dispose() {
			// Close all streams.
			foreach (var o in inputs) {
				o.resampler.Dispose();
			}
		}

		public int Read(float[] buf, int bufIndex, int sampleFrames,
				out float pendingGain) {
			lock (mutex) {
				int maxRead = 0;

				bool anyFinished = false;

				// Read sampleFrames from each stream into per-stream buffers.
				foreach (var inp in inputs) {
					if (inp.finished) {
						continue;
					}
					if (inp.buffer == null || inp.buffer.Length <
							sampleFrames * inp.resampler.ChannelCount) {
						inp.buffer = new float[sampleFrames *
							inp.resampler.ChannelCount];
					}
					int read = inp.resampler.Read(inp.buffer, 0, sampleFrames,
						out inp.gain);
					// A short read zero-fills the rest of the block so the input is still mixed
					// this time, then marks it finished so it is removed after mixing.
					if (read < sampleFrames) {
						Array.Clear(inp.buffer, read * inp.resampler.ChannelCount,
							(sampleFrames - read) * inp.resampler.ChannelCount);
						inp.finished = true;
						anyFinished = true;
					}
					if (read > maxRead) {
						maxRead = read;
					}
				}

				// Reset channels.
				bool[] channelDone = new bool[channelCount];

				// Copy samples.
				foreach (var inp in inputs) {
					// Don't mix in streams with pendingGain of zero. This
					// avoids turning NaN into garbage through multiplication.
					// The NaN would come from e.g. an audio decoder trying to
					// decode the next packet, which it hasn't fully loaded
					// yet, and decoding resulting in NaN.
					if (inp.gain != 0f && inp.entries.Count != 0) {
						foreach (var map in inp.entries) {
							float endGain = map.Gain * inp.gain;
							// On a route's first block PreviousGain is null, so it is seeded with
							// the current gain. Later blocks pass the previous block's gain
							// together with the new one.
							if (map.PreviousGain == null) {
								map.PreviousGain = endGain;
							}
							// The first route to reach a target channel in this block uses
							// CopySamples and later ones use MixSamples; channelDone marks written
							// targets so the loop below silences the rest.
							if (channelDone[map.TargetChannel]) {
								SampleConversion.MixSamples(buf, bufIndex +
									map.TargetChannel, channelCount,
									inp.buffer, map.SourceChannel,
									inp.resampler.ChannelCount,
									map.PreviousGain.GetValueOrDefault(),
									endGain, sampleFrames);
							} else {
								SampleConversion.CopySamples(buf,
									bufIndex + map.TargetChannel,
									channelCount, inp.buffer, map.SourceChannel,
									inp.resampler.ChannelCount,
									map.PreviousGain.GetValueOrDefault(),
									endGain, sampleFrames);
							}
							channelDone[map.TargetChannel] = true;

							map.PreviousGain = endGain;
						}
					}
				}

				if (anyFinished) {
					// Close finished streams.
					foreach (var o in inputs.Where(o => o.finished)) {
						o.resampler.Dispose();
					}
					inputs.RemoveAll(o => o.finished);
				}

				// Clear channels we missed.
				for (int target = 0; target < channelCount; target++) {
					if (!channelDone[target]) {
						SampleConversion.ToFloatSilence(buf, bufIndex+target,
							channelCount, sampleFrames);
					}
				}

				// Position and return value follow the longest read, so inputs returning 512 and
				// 300 frames advance it by 512. Gains are already in the samples, so pendingGain
				// is 1. With no inputs the block is silence and 0 is returned.
				curPos += maxRead;
				pendingGain = 1f;
				return maxRead;
			}
		}
	}
}
