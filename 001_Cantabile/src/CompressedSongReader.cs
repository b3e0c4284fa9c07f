/*
 * Loads a profiler capture from a deflate-compressed binary file, all at once, inside the
 * constructor. The reader checks a magic number and a format version, then reads two 64-bit header
 * values, a 32-bit value and a record count, and deserializes that many records into a list. The
 * getters only return what was read, so an instance is fully loaded once the constructor returns.
 * Handlers are added and removed through lock-free delegate updates.
 */
using System;
using System.Collections.Generic;

internal sealed class CompressedSongReader : IItemSource, IDisposable {
	private long startPosition;

	private long endPosition;

	private int resolution;

	private Action<SamplingProfiler.SampleRecord> itemHandler;

	private List<SamplingProfiler.SampleRecord> items = new List<SamplingProfiler.SampleRecord>();

	/// <summary>
	/// The three nested streams are disposed when the constructor exits, so the file is closed
	/// before any getter runs.
	/// </summary>
	public CompressedSongReader(string path) {
		using System.IO.FileStream fileStream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
		using System.IO.Compression.DeflateStream input = new System.IO.Compression.DeflateStream(fileStream, System.IO.Compression.CompressionMode.Decompress);
		using System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(input);
		uint magic = binaryReader.ReadUInt32();
		// A file that does not start with the expected magic number is rejected with
		// InvalidDataException before anything else is read.
		if (magic != BinarySerializer.FormatMagic) {
			throw new System.IO.InvalidDataException(StringTable2.cca(-1952101393));
		}
		int version = binaryReader.ReadInt32();
		// Only an exact version match is accepted, so files written in any other format version
		// throw here.
		if (version != BinarySerializer.FormatVersion) {
			throw new System.IO.InvalidDataException(StringTable2.cca(-1952101492));
		}
		startPosition = binaryReader.ReadInt64();
		endPosition = binaryReader.ReadInt64();
		resolution = binaryReader.ReadInt32();
		// A zero or negative count leaves the loop unrun and the history empty.
		int count = binaryReader.ReadInt32();
		for (int i = 0; i < count; i++) {
			SamplingProfiler.SampleRecord record = new SamplingProfiler.SampleRecord();
			// The header version is passed on so each record can read the matching layout.
			record.Deserialize(binaryReader, version);
			items.Add(record);
		}
	}

	/// <summary>
	/// Returns the list that the constructor filled, not a copy.
	/// </summary>
	public IReadOnlyList<SamplingProfiler.SampleRecord> GetHistory() {
		return items;
	}

	public long GetStartTimestamp() {
		return startPosition;
	}

	/// <summary>
	/// Returns the second 64-bit header value read by the constructor.
	/// </summary>
	public long GetFrequency() {
		return endPosition;
	}

	/// <summary>
	/// Returns the 32-bit header value read just before the record count.
	/// </summary>
	public int GetProcessorCount() {
		return resolution;
	}

	public void AddSampleHandler(Action<SamplingProfiler.SampleRecord> handler) {
		Action<SamplingProfiler.SampleRecord> action = itemHandler;
		Action<SamplingProfiler.SampleRecord> action2;
		// If another thread changed itemHandler between the read and the CompareExchange, the
		// exchange fails and the loop retries against the newer delegate, so no concurrent
		// addition is lost.
		do {
			action2 = action;
			Action<SamplingProfiler.SampleRecord> value = (Action<SamplingProfiler.SampleRecord>)System.Delegate.Combine((System.Delegate)action2, (System.Delegate)handler);
			action = System.Threading.Interlocked.CompareExchange(ref itemHandler, value, action2);
		}
		while (action != action2);
	}

	public void RemoveSampleHandler(Action<SamplingProfiler.SampleRecord> handler) {
		Action<SamplingProfiler.SampleRecord> action = itemHandler;
		Action<SamplingProfiler.SampleRecord> action2;
		do {
			action2 = action;
			Action<SamplingProfiler.SampleRecord> value = (Action<SamplingProfiler.SampleRecord>)System.Delegate.Remove((System.Delegate)action2, (System.Delegate)handler);
			action = System.Threading.Interlocked.CompareExchange(ref itemHandler, value, action2);
		}
		while (action != action2);
	}

	public void Dispose() {
	}
}
