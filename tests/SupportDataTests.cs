using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Cantabile.Utils;
using Xunit;

namespace Tests;

// A3 (ReflectiveAccessor over FunctionLibrary), A4 (001's SysEx text builder; the patterns are in AppMidiTests), A5 (note/RPN text), A7 (chunks), A11 (list helpers, 001's weak list).
public class SupportDataTests
{
	[Fact]
	public void ChunkBufferStoresTypedChunksThatSurviveReload()
	{
		var chunks = new ChunkBuffer();
		chunks.AddChunk(1, new byte[] { 0xAA, 0xBB });
		chunks.BeginWrite();
		chunks.WriteInt32(-5);
		chunks.WriteInt64(0x1122334455667788L);
		chunks.WriteUInt16(0x1234);
		chunks.EndWrite(5);
		var record = new RecordPacket(9);
		record.Write(new byte[] { 7, 8, 9 }, 0, 3);
		chunks.AddRecord(record);

		var reloaded = new ChunkBuffer(chunks.LoadRecord());
		Assert.True(reloaded.FindChunk(5));
		Assert.Equal(14, reloaded.GetChunkLength());
		Assert.Equal(-5, reloaded.ReadInt32());
		Assert.Equal(0x1122334455667788L, reloaded.ReadInt64());
		Assert.Equal(0x1234, reloaded.ReadUInt16());
		Assert.Equal(-1, reloaded.ReadByte());
		var stream = new MemoryStream();
		reloaded.OpenStream(9).CopyTo(stream);
		Assert.Equal(new byte[] { 7, 8, 9 }, stream.ToArray());
		Assert.Null(reloaded.OpenStream(3));
	}

	[Fact]
	public void ChunkBufferGuardsChunkBounds()
	{
		var chunks = new ChunkBuffer();
		chunks.AddChunk(2, new byte[] { 1, 2, 3 });
		chunks.AddChunk(4, new byte[] { 4 });
		// Replacing a chunk keeps a single copy, moved to the end.
		chunks.AddChunk(2, new byte[] { 9 });
		Assert.Equal(new byte[] { 4, 0, 1, 0, 4, 2, 0, 1, 0, 9 }, chunks.LoadRecord());
		Assert.True(chunks.FindChunk(4));
		Assert.Throws<ChunkFormatException>(() => chunks.ReadInt32());
		// A last chunk whose length runs past the end counts as absent.
		Assert.False(new ChunkBuffer(new byte[] { 3, 0, 9, 0, 1, 2 }).FindChunk(3));
	}

	[Fact]
	public void BytecodeEncoderBuildsBytesCallingScriptFunctions()
	{
		var encoder = new BytecodeEncoder("0xF0, hi7(8192) lo7(8193); var x = 4; x * 2, \"AB\", [1, 2], 0xF7");
		byte[] bytes = encoder.Encode(new ReflectiveAccessor(typeof(FunctionLibrary)));
		Assert.Equal(new byte[] { 0xF0, 64, 1, 8, (byte)'A', (byte)'B', 1, 2, 0xF7 }, bytes);
	}

	[Fact]
	public void SysexTextBuildsBytesAsTheBindingEditorDoes()
	{
		// 001's copy (ByteSequenceBuilder), called as the SysEx dialog and ParameterBinding call it:
		// the binding's value in a LayeredSettings scope; a declaration feeds the later expressions.
		var values = new LayeredSettings();
		values.SetValue("v", 300);
		var builder = new ByteSequenceBuilder("0xF0, var x = 4; x * 2, v >> 7, v & 0x7F, \"AB\", 0xF7");
		Assert.Equal(new byte[] { 0xF0, 8, 2, 44, (byte)'A', (byte)'B', 0xF7 }, builder.Build(values));
		// A number past one byte is an error, not a wrapped byte.
		Assert.Throws<OverflowException>(() => new ByteSequenceBuilder("0xF0 v").Build(values));
	}

	[Fact]
	public void ReflectiveAccessorFindsMembersByName()
	{
		var fl = new ReflectiveAccessor(typeof(FunctionLibrary));
		object result;
		Assert.True(fl.TryGetMember("RolandCheckSum", new object[] { new byte[] { 0x40, 0x00, 0x7F, 0x00 } }, out result));
		Assert.Equal((byte)0x41, result);
		Assert.False(fl.TryGetMember("nothing", new object[0], out result));
		// Same-named overloads of which none fits are an error, not "not found".
		Assert.Throws<InvalidOperationException>(() => fl.TryGetMember("substr", new object[] { 1, 2, 3, 4 }, out result));

		var list = new ReflectiveAccessor(new List<int> { 1, 2, 3 });
		Assert.True(list.TryGetMember("count", out result));
		Assert.Equal(3, result);
	}

	[Fact]
	public void NotesAndRpnsParseFromText()
	{
		Assert.Equal(60, NoteConverter.ParseNote("C4"));
		Assert.Equal(61, NoteConverter.ParseNote(" c#4"));
		Assert.Equal(0, NoteConverter.ParseNote("C-1"));
		Assert.Equal(100, NoteConverter.ParseNote("100"));
		Assert.Equal(4, NoteConverter.GetOctave(60));
		int note;
		Assert.False(NoteConverter.TryParseNote(new GuiKit.StringPointer("G#9"), out note));
		Assert.False(NoteConverter.TryParseNote(new GuiKit.StringPointer("H2"), out note));
		Assert.Throws<InvalidOperationException>(() => NoteConverter.ParseNote("D"));

		Assert.Equal(389, RpnCodec.ParseRpn("3.5"));
		Assert.Equal(16383, RpnCodec.ParseRpn("16383"));
		Assert.Throws<FormatException>(() => RpnCodec.ParseRpn("128.0"));
		Assert.Throws<FormatException>(() => RpnCodec.ParseRpn("16384"));
		Assert.Equal(16383, RpnCodec.ClampRpnValue(16380, 10));
	}

	[Fact]
	public void ListExtensionsMoveAndInsert()
	{
		var list = new List<string> { "a", "b", "c" };
		list.MoveItem(0, 2);
		Assert.Equal(new[] { "b", "c", "a" }, list);
		ListExtensions.InsertRange(list, 1, new[] { "x", "y" });
		Assert.Equal(new[] { "b", "x", "y", "c", "a" }, list);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	static void AddGarbage(WeakReferenceList<object> list) => list.Add(new object());

	[Fact]
	public void WeakReferenceListDropsCollectedAndRemovedItems()
	{
		object kept = new object(), removed = new object();
		var list = new WeakReferenceList<object>();
		list.Add(kept);
		AddGarbage(list);
		list.Add(removed);
		list.RemoveMatching(removed);
		// One collection, no wait for finalizers: weak references are cleared by the collection itself.
		GC.Collect();
		Assert.Equal(new[] { kept }, list.GetItems());
		Assert.True(list.Contains(kept));
		Assert.False(list.Contains(removed));
		GC.KeepAlive(removed);
	}
}
