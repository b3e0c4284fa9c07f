/*
 * Covers three areas: clipboard round trips of a multi-format data bundle, parsing of drop-file
 * buffers into file lists, and an audio mixer that mixes, resamples and fades voices. The
 * clipboard test runs on the shared UI thread through Ui.Run, and the others call the library
 * directly. Wave builds in-memory 16-bit PCM RIFF streams with a 44-byte header. The mixer tests
 * wrap these in WaveReader, then AudioVoice, then AudioMixer, and read them back block by block,
 * checking frame counts and sample levels.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GuiKit.Audio;
using GuiKit.DataTransfer;
using Xunit;

namespace Tests;

// B13 clipboard data, B14 sound mixing.
public class GuiKitDataTests
{
	[Fact]
	public void DataBundleRoundTripsThroughTheClipboard() => Ui.Run(() =>
	{
		// 250 is above 127, so the custom format has to carry a byte outside the signed range
		// unchanged.
		var bytes = new byte[] { 1, 2, 3, 250 };
		var bundle = new DataBundle();
		bundle.Add(DataBundle.Format.Text, "clip text");
		bundle.Add("Tests.Custom", bytes);
		bundle.SetClipboard();

		var read = DataBundle.FromClipboard();
		Assert.NotSame(bundle, read);
		Assert.True(read.QueryFormat(DataBundle.Format.Text));
		Assert.Equal("clip text", read.GetData<string>(DataBundle.Format.Text));
		// Only the first four bytes are compared, so a read-back buffer longer than the stored one
		// still passes.
		Assert.Equal(bytes, read.GetData<byte[]>("Tests.Custom").Take(bytes.Length));
		// Asking for a format that was never added gives false rather than throwing.
		Assert.False(read.QueryFormat("Tests.Absent"));
	});

	[Fact]
	public void FileListParsesDropFilesBuffers()
	{
		var parser = DataFormats.FindParser(typeof(FileList));
		// Builds a buffer in the Win32 DROPFILES layout: byte 0 holds 20, the offset of the name
		// list, and byte 16 is the wide flag; the names follow, each ended by a NUL, with an extra
		// NUL closing the list.
		byte[] Drop(bool wide, string names)
		{
			var header = new byte[20];
			header[0] = 20;
			header[16] = (byte)(wide ? 1 : 0);
			return header.Concat((wide ? Encoding.Unicode : Encoding.ASCII).GetBytes(names)).ToArray();
		}
		// With the wide flag set, the names are decoded as UTF-16.
		Assert.Equal(new[] { @"C:\a.txt", @"D:\b.wav" }, (FileList)parser.Parse(Drop(true, "C:\\a.txt\0D:\\b.wav\0\0"), DataBundle.Format.FileList));
		Assert.Equal(new[] { @"C:\c" }, (FileList)parser.Parse(Drop(false, "C:\\c\0\0"), DataBundle.Format.FileList));
		// A 10-byte buffer, shorter than the 20-byte header, parses to an empty list instead of
		// throwing.
		Assert.Empty((FileList)parser.Parse(new byte[10], DataBundle.Format.FileList));
		// File lists have a parser but no formatter, so they can be read through DataFormats but
		// not written.
		Assert.Throws<NotImplementedException>(() => DataFormats.FindFormatter(typeof(FileList)));
	}

	/// <summary>
	/// A 16-bit PCM .wav of frames frames, every sample at value.
	/// </summary>
	static MemoryStream Wave(int rate, int channels, int frames, short value, short bits = 16, short format = 1)
	{
		var ms = new MemoryStream();
		var w = new BinaryWriter(ms);
		// Data size in bytes is frames × channels × 2; for 1000 mono frames that is 2000, and the
		// RIFF size field becomes 36 + 2000 = 2036, the file length minus the 8-byte RIFF header.
		int data = frames * channels * 2;
		w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data); w.Write(Encoding.ASCII.GetBytes("WAVE"));
		w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write(format); w.Write((short)channels); w.Write(rate);
		// Byte rate and block align always assume 2 bytes per sample, so the 24-bit case below
		// differs only in its declared bits field.
		w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write(bits);
		w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data);
		for (int i = 0; i < frames * channels; i++)
			w.Write(value);
		// Rewinds so the reader starts at the RIFF tag.
		ms.Position = 0;
		return ms;
	}

	[Fact]
	public void MixerMixesVoicesIntoEveryChannelUntilTheyEnd()
	{
		// Output rate 8000 Hz matches the sources, so no resampling happens here.
		var mixer = new AudioMixer(2, 8000, ResampleQuality.Medium);
		// 16384 / 32768 gives a level of 0.5 for every sample.
		mixer.AddInput(new AudioVoice(new WaveReader(Wave(8000, 1, 1000, 16384))));
		// At volume 0.5 this voice adds 0.25, so while both voices play each output sample is
		// 0.75.
		mixer.AddInput(new AudioVoice(new WaveReader(Wave(8000, 1, 600, 16384))), 0.5f);
		var buf = new float[2 * 512];
		Assert.Equal(512, mixer.Read(buf, 0, 512, out float gain));
		Assert.Equal(1f, gain);
		// Output is interleaved stereo, and the mono voices reach both channels: buf[0] is left
		// and buf[1] is right.
		Assert.Equal(0.75f, buf[0], 3);
		Assert.Equal(0.75f, buf[1], 3);
		// The shorter voice ends within this block; the longer one goes on alone.
		Assert.Equal(488, mixer.Read(buf, 0, 512, out gain));
		// Frame 80 comes before the short voice ends at 88, so both voices still sound.
		Assert.Equal(0.75f, buf[2 * 80], 3);
		Assert.Equal(0.5f, buf[2 * 100 + 1], 3);
		// Once both voices have ended, a read returns no frames and leaves the whole buffer
		// zeroed, including samples from the previous block.
		Assert.Equal(0, mixer.Read(buf, 0, 512, out gain));
		Assert.All(buf, s => Assert.Equal(0f, s));
	}

	[Fact]
	public void MixerResamplesOtherRatesAndVoicesFade()
	{
		// Doubling the rate from 8000 to 16000 turns 1000 source frames into about 2000; the
		// 1990–2010 range allows for frames at the resampler's edges.
		var mixer = new AudioMixer(1, 16000, ResampleQuality.Medium);
		var voice = new AudioVoice(new WaveReader(Wave(8000, 1, 1000, 16384)));
		mixer.AddInput(voice);
		var buf = new float[256];
		int total = 0, read;
		float mid = 0;
		while ((read = mixer.Read(buf, 0, 256, out _)) > 0)
		{
			// Picks output frame 1000 out of whichever block contains it, at index 1000 − total
			// within that block.
			if (total <= 1000 && total + read > 1000)
				mid = buf[1000 - total];
			total += read;
		}
		Assert.InRange(total, 1990, 2010);
		Assert.Equal(0.5f, mid, 2);

		// 8000 frames at 8000 Hz last one second; a 0.05 s fade spans 400 frames, which is two
		// 200-frame reads, so the third read reports gain 0 and the next returns nothing.
		var fading = new AudioVoice(new WaveReader(Wave(8000, 1, 8000, 16384)));
		fading.FadeStop(0.05);
		var block = new float[200];
		fading.Read(block, 0, 200, out float g1);
		fading.Read(block, 0, 200, out float g2);
		fading.Read(block, 0, 200, out float g3);
		Assert.True(g1 < 1f && g2 < g1);
		Assert.Equal(0f, g3);
		Assert.Equal(0, fading.Read(block, 0, 200, out _));

		// The reader rejects data without a RIFF/WAVE header, a bit depth other than 16 and a
		// format tag other than 1.
		Assert.Throws<InvalidDataException>(() => new WaveReader(new MemoryStream(Encoding.ASCII.GetBytes("not a wave file at all"))));
		Assert.Throws<InvalidDataException>(() => new WaveReader(Wave(8000, 1, 10, 0, bits: 24)));
		Assert.Throws<InvalidDataException>(() => new WaveReader(Wave(8000, 1, 10, 0, format: 3)));
	}

	[Fact]
	public void VoiceFadedBackUpBeforeItsFadeOutEndsKeepsPlaying()
	{
		var voice = new AudioVoice(new WaveReader(Wave(8000, 1, 8000, 16384)));
		// The fade-out covers 400 frames; after 200 of them, Fade(1, 0.05) turns it back up over
		// another 400 frames, which the three following reads (600 frames) cover.
		voice.FadeStop(0.05);
		var block = new float[200];
		voice.Read(block, 0, 200, out _);
		voice.Fade(1f, 0.05);
		for (int i = 0; i < 3; i++)
			voice.Read(block, 0, 200, out _);
		Assert.Equal(200, voice.Read(block, 0, 200, out float gain));
		Assert.Equal(1f, gain);
	}

	// A file whose data chunk declares more frames than it holds ends at the frames present.
	[Fact]
	public void MixerStopsAVoiceAtTheEndOfAShortWaveFile()
	{
		var wave = Wave(8000, 1, 1000, 16384);
		// Truncates to the 44-byte header plus 600 frames of 2 bytes (1244 bytes), while the data
		// chunk still declares 2000 bytes.
		wave.SetLength(44 + 600 * 2);
		var mixer = new AudioMixer(1, 8000, ResampleQuality.Medium);
		mixer.AddInput(new AudioVoice(new WaveReader(wave)));
		var buf = new float[512];
		int total = 0, read;
		while ((read = mixer.Read(buf, 0, 512, out _)) > 0)
			total += read;
		Assert.Equal(600, total);
	}

	// Doubling the rate puts each new frame midway between two source frames.
	[Fact]
	public void MixerUpsamplesFramesBetweenSourceFrames()
	{
		var wave = Wave(8000, 1, 1000, 0);
		// GetBuffer exposes the stream's backing array, so the sine written here becomes the data
		// the reader sees, starting after the 44-byte header.
		var data = wave.GetBuffer();
		for (int i = 0; i < 1000; i++)
			BitConverter.TryWriteBytes(data.AsSpan(44 + 2 * i), (short)(16384 * Math.Sin(2 * Math.PI * 200 * i / 8000)));
		var mixer = new AudioMixer(1, 16000, ResampleQuality.Medium);
		mixer.AddInput(new AudioVoice(new WaveReader(wave)));
		var buf = new float[512];
		mixer.Read(buf, 0, 512, out _);
		// The second read holds output frames 512–1023, so buf[k] is output frame 512 + k; odd k
		// falls midway between two source frames.
		mixer.Read(buf, 0, 512, out _);
		// Frame 512 + k of the output lies at source frame (512 + k) / 2.
		for (int k = 1; k < 100; k += 2)
			Assert.Equal(0.5 * Math.Sin(2 * Math.PI * 200 * (512 + k) / 2 / 8000), buf[k], 2);
	}
}
