/*
 * Declares contracts, with no implementations here, for cursors over values, byte sinks and
 * writers, archive access and building, path and name filters, paired string transforms, lookup of
 * members by name, and observable values with observers.
 */
using System;
using System.IO;

internal interface ICursorSource
{
	ICursor GetCursor();
}

/// <summary>
/// Advance returns a bool and Current takes no arguments; Reset is a separate call.
/// </summary>
internal interface ICursor
{
	bool Advance();
	object Current();
	void Reset();
}

internal interface IFlushable
{
	void Flush();
}

internal interface IByteSink
{
	void Write(byte[] buffer, int offset, int count);
}

/// <summary>
/// Levels are read per channel index, and GetCount gives the number of channels.
/// </summary>
internal interface IChannelControl
{
	void SetValue(uint value);
	void Reset();
	void Update();
	float GetLevel(int channel);
	int GetCount();
}

/// <summary>
/// Position and length setters return a long; entries can be looked up by offset or by
/// SemanticVersion.
/// </summary>
internal interface IArchiveSource
{
	long GetPosition();
	long GetLength();
	long GetDataOffset();
	long GetCrc();
	long SetPosition(long position);
	long SetLength(long length);
	SemanticVersion GetEntryVersion(long offset);
	long GetEntryOffset(SemanticVersion version);
	int ReadIndex(long offset);
	ZipEntryInfo[] GetEntries();
}

internal interface IByteWriter
{
	void WriteByte(int value);
	void WriteBytes(byte[] data);
	void WriteSegment(ArraySegment<byte> data);
}

internal interface StreamSource
{
	Stream OpenStream();
}

/// <summary>
/// CreateEntry and OpenEntry overloads take optional overwrite, comment and create flags; settings
/// are read and replaced as an IStringTransform.
/// </summary>
internal interface IArchiveBuilder
{
	ArchiveEntry2 CreateEntry(string name);
	ArchiveEntry2 CreateEntry(string name, bool overwrite);
	ArchiveEntry2 CreateEntry(string name, string comment, bool overwrite);
	ArchiveEntry2 OpenEntry(string name);
	ArchiveEntry2 OpenEntry(string name, bool create);
	IStringTransform GetSettings();
	void SetSettings(IStringTransform settings);
}

internal interface ISinkFactory
{
	/// <summary>
	/// A sink is made for a kind code over a slice of a caller's buffer.
	/// </summary>
	IByteSink CreateSink(short kind, byte[] buffer, int offset, int count);
}

internal interface IPathFilter
{
	bool Matches(string path);
}

internal interface INameFilter
{
	bool Accepts(string name);
}

/// <summary>
/// Encode and Decode work as a pair on strings.
/// </summary>
internal interface IStringTransform
{
	string Encode(string value);
	string Decode(string value);
}

internal interface MemberAccessorBase
{
	/// <summary>
	/// Member lookup by name reports success through its bool result, with or without arguments.
	/// </summary>
	bool TryGetMember(string name, object[] args, out object result);
	bool TryGetMember(string name, out object result);
}

/// <summary>
/// OnSourceChanged receives the changed value, so one observer can watch several IObservableValue
/// instances and tell them apart.
/// </summary>
internal interface IValueObserver
{
	void OnSourceChanged(IObservableValue source);
}

internal interface IObservableValue
{
	object GetValue();
	void AddObserver(IValueObserver observer);
	void RemoveObserver(IValueObserver observer);
}

internal interface ProcessorBase
{
	Stream CreateStream();
	Stream Decorate(Stream stream);
	Stream CreateStream(Stream stream);
}

internal interface IArchiveEntryReader
{
	/// <summary>
	/// Each call opens one entry and takes its own password.
	/// </summary>
	Stream OpenEntryStream(ArchiveEntry2 entry, string password);
}
