using System;
using System.Collections.Generic;
using System.IO;
using Cantabile.Utils;
using Xunit;

namespace Tests;

// A3 (ReflectiveAccessor over FunctionLibrary), A4 (SysEx patterns), A5 (note/RPN text), A7 (chunks), A11 (list helpers).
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
	public void BitPatternMatchesExtractsAndRebuildsSysex()
	{
		var matcher = new BitPatternMatcher();
		matcher.AddVariable("ch", 0);
		matcher.AddVariable("val", 1);
		matcher.SetPattern("F0 B$(ch[3..0]) [0?1]$(val[4..0]) ?? F7");
		Assert.Null(matcher.GetError());

		Assert.True(matcher.Matches(new byte[] { 0xF0, 0xB5, 0x3A, 0x42, 0xF7 }));
		Assert.Equal(5u, matcher.outputBits[0]);
		Assert.Equal(0x1Au, matcher.outputBits[1]);

		matcher.outputBits[0] = 9;
		matcher.outputBits[1] = 3;
		Assert.Equal(new byte[] { 0xF0, 0xB9, 0x23, 0x00, 0xF7 }, matcher.ExtractValues());
	}

	[Fact]
	public void BitPatternRejectsMismatchesAndBadPatterns()
	{
		var matcher = new BitPatternMatcher();
		matcher.AddVariable("v", 0);
		matcher.SetPattern("F0 $(v) F7");
		Assert.False(matcher.Matches(new byte[] { 0xF0, 0x01, 0xF6 }));
		Assert.False(matcher.Matches(new byte[] { 0xF0, 0x01, 0xF7, 0x00 }));

		matcher.SetPattern("F0 [1]F F7");
		Assert.NotNull(matcher.GetError());
		Assert.False(matcher.IsCompiled());
		matcher.SetPattern("F0 $(unknown) F7");
		Assert.NotNull(matcher.GetError());
	}

	[Fact]
	public void BytecodeEncoderBuildsBytesCallingScriptFunctions()
	{
		var encoder = new BytecodeEncoder("0xF0, hi7(8192) lo7(8193); var x = 4; x * 2, \"AB\", [1, 2], 0xF7");
		byte[] bytes = encoder.Encode(new ReflectiveAccessor(typeof(FunctionLibrary)));
		Assert.Equal(new byte[] { 0xF0, 64, 1, 8, (byte)'A', (byte)'B', 1, 2, 0xF7 }, bytes);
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
}
