/*
 * Covers StreamCodec gzip round trips and error cases, bzip2 decoding of a fixed stream, and tar
 * output from PaddedEntryStream read back by System.Formats.Tar. It also checks CtrStreamTransform
 * against a reference built from .NET crypto primitives and PasswordKeyBuilder against a fixed
 * key. Deflate, Inflate and Entry are thin helpers around the codecs and archive headers. Sample
 * repeats a 37-line pattern, so it compresses well.
 */
using System;
using System.Formats.Tar;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Tests;

// A6: deflate/gzip, bzip2, tar-style entries, WinZip-AES and ZipCrypto keys.
public class SupportCompressionTests
{
	/// <summary>
	/// "line " + i % 37 repeats every 37 lines across 500 lines.
	/// </summary>
	static readonly byte[] Sample = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 500).Select(i => "line " + i % 37 + "\n")));

	/// <summary>
	/// Output is a gzip stream, as the magic bytes checked below show.
	/// </summary>
	static byte[] Deflate(byte[] data, int level)
	{
		var packed = new MemoryStream();
		StreamCodec.Deflate(new MemoryStream(data), packed, false, 512, level);
		return packed.ToArray();
	}

	static byte[] Inflate(byte[] data)
	{
		var output = new MemoryStream();
		StreamCodec.Inflate(new MemoryStream(data), output, false);
		return output.ToArray();
	}

	[Fact]
	public void DeflateThenInflateRestoresTheData()
	{
		byte[] packed = Deflate(Sample, 9);
		// Repetitive input has to shrink below a quarter of its size.
		Assert.True(packed.Length < Sample.Length / 4);
		// 1F 8B is the gzip magic, and 8 is the deflate method.
		Assert.Equal(new byte[] { 0x1F, 0x8B, 8 }, packed.Take(3));
		// The gzip trailer holds the CRC-32 and the length of the input.
		Assert.Equal((uint)Sample.Length, BitConverter.ToUInt32(packed, packed.Length - 4));
		Assert.Equal(Sample, Inflate(packed));
	}

	[Fact]
	public void EmptyInputStillMakesAValidGzipStream()
	{
		Assert.Empty(Inflate(Deflate(new byte[0], 6)));
	}

	[Fact]
	public void CorruptDeflateDataThrows()
	{
		byte[] packed = Deflate(Sample, 6);
		// Flips bytes 12–39, past the 10-byte fixed gzip header and into the compressed data.
		for (int i = 12; i < 40; i++)
			packed[i] ^= 0x55;
		Assert.ThrowsAny<CorruptDataException>(() => Inflate(packed));
		// Level 9 is accepted above, and 10 is out of range.
		Assert.Throws<ArgumentOutOfRangeException>(() => StreamCodec.Deflate(new MemoryStream(Sample), new MemoryStream(), false, 512, 10));
	}

	// Made by the bzip2 tool: "GuiKit bzip2 test line. " x 40 followed by the bytes 0..255.
	const string Bz2 = "QlpoOTFBWSZTWYXho0sAAK//////////////////////////////////////////////sAEYESYACYAAmAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACTAATAAEwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAEpUkxNGh6DU0ZGgZNNBkGjTINNNMhoNAaBoANGjEepk0yaaZNDEZBpkaaGRoAaAAAAADEaDTRppkyaGRiaaAGWZQsVhZWlusrlara7XK7XlK8vsDCqr7FYLCxslisbLZLK12dQiID+AINgCDMz2lotTTa7Zbbc1NdveQELiv3JsVgIXRU23Vub7td7xeXC9ON7cr45ul9v1/dWlEQKrA4LBuz2AhhcNh8RiXfFYvGY3HPGPyGRyWTymVy2XzDyygIZnNKwEM3gAEHDOPcAAg+qwEIMBBmAQZ1akBDPrayAg/KVgBB/c9AvAIQC0AhoQEF0BBRcAEFTBAwWiZAEINi0cJpIWG0sPptPqIiJitTqouM1es1uujdfHR+w2MhspHZ7TayUnOTs9P0FDRUdJS01PUVNVV1lbXV9hY2VnaWttb3FzdXd5e31/gYOFh4mLjY+Rk5WXmZudn6Gjpaepq62vsbO1t7m7vb/Bw8XHycvNz9HT1dfZ293f4ePl5+nr7e/x8/X3+fou5IpwoSELw0aWA";

	[Fact]
	public void Bzip2StreamDecodesFileMadeByBzip2()
	{
		// Expected output is 40 copies of the line followed by every byte value 0–255.
		var expected = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("GuiKit bzip2 test line. ", 40))).Concat(Enumerable.Range(0, 256).Select(i => (byte)i)).ToArray();
		var output = new MemoryStream();
		using (var bz = new Bzip2InputStream(new MemoryStream(Convert.FromBase64String(Bz2))))
			bz.CopyTo(output);
		Assert.Equal(expected, output.ToArray());
	}

	[Fact]
	public void Bzip2WithBadBlockCrcThrows()
	{
		byte[] data = Convert.FromBase64String(Bz2);
		data[10] ^= 0xFF; // first byte of the block CRC
		// A mismatched block CRC surfaces as CorruptDataException, or a type derived from it,
		// while reading.
		Assert.ThrowsAny<CorruptDataException>(() => { using var bz = new Bzip2InputStream(new MemoryStream(data)); bz.CopyTo(Stream.Null); });
		using (var notBzip2 = new Bzip2InputStream(new MemoryStream(Encoding.ASCII.GetBytes("BZx9 not bzip2 at all"))))
			Assert.Equal(-1, notBzip2.ReadByte()); // without the header it reads as empty
	}

	static ArchiveEntry Entry(string name, long size)
	{
		var e = new ArchiveEntry();
		e.GetHeader().SetName(name);
		e.GetHeader().SetSize(size);
		return e;
	}

	[Fact]
	public void PaddedEntryStreamWritesTarReadableByTarReader()
	{
		var output = new MemoryStream();
		// The name is well over 100 characters, the size of the classic tar name field, yet
		// TarReader must still read it back in full.
		string longName = "folder/" + new string('n', 120) + ".txt";
		var payload = Sample.Take(700).ToArray();
		using (var tar = new PaddedEntryStream(output))
		{
			tar.BeginEntry(Entry("a.txt", payload.Length));
			tar.Write(payload, 0, 300);
			// Two writes of 300 and 400 add up to exactly the declared 700.
			tar.Write(payload, 300, 400);
			tar.FinishEntry();
			// This entry is never finished explicitly; disposing the stream ends it, and the
			// reader still sees its 3 bytes.
			tar.BeginEntry(Entry(longName, 3));
			tar.Write(new byte[] { 1, 2, 3 }, 0, 3);
		}
		byte[] bytes = output.ToArray();
		// Records of 20 blocks of 512 bytes.
		Assert.Equal(0, bytes.Length % (20 * 512));
		var reader = new TarReader(new MemoryStream(bytes));
		var first = reader.GetNextEntry();
		Assert.Equal("a.txt", first.Name);
		var read = new MemoryStream();
		first.DataStream.CopyTo(read);
		Assert.Equal(payload, read.ToArray());
		var second = reader.GetNextEntry();
		Assert.Equal(longName, second.Name);
		Assert.Equal(3, second.Length);
		// After the second entry the reader reaches the end of the archive.
		Assert.Null(reader.GetNextEntry());
	}

	[Fact]
	public void PaddedEntryStreamRejectsWrongEntryLengths()
	{
		var tar = new PaddedEntryStream(new MemoryStream());
		tar.BeginEntry(Entry("x", 10));
		// Writing past the declared size of 10 throws, and finishing with 6 bytes still owed
		// throws too.
		Assert.Throws<ArgumentOutOfRangeException>(() => tar.Write(new byte[11], 0, 11));
		tar.Write(new byte[4], 0, 4);
		Assert.Throws<InvalidStateException>(() => tar.FinishEntry());
	}

	[Fact]
	public void CtrTransformFollowsWinZipAesKeyDerivation()
	{
		byte[] salt = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
		byte[] plain = Sample.Take(40).ToArray();
		// Key length 32 selects AES-256, and true means encrypt; the decrypting instance below
		// passes false.
		var enc = new CtrStreamTransform("pass", salt, 32, true);
		byte[] cipher = new byte[plain.Length];
		enc.TransformBlock(plain, 0, plain.Length, cipher, 0);

		// Reference: PBKDF2-SHA1 (1000 rounds) gives AES key, HMAC key and a 2-byte verifier;
		// AES-256 in CTR mode with a little-endian counter starting at 1; HMAC-SHA1 over the ciphertext.
		byte[] keys = Rfc2898DeriveBytes.Pbkdf2("pass", salt, 1000, HashAlgorithmName.SHA1, 66);
		// The 66 derived bytes are laid out as a 32-byte AES key, a 32-byte HMAC key and a 2-byte
		// verifier; GetIv returns the verifier.
		Assert.Equal(keys.Skip(64), enc.GetIv());
		using var aes = Aes.Create();
		aes.Key = keys.Take(32).ToArray();
		byte[] expected = new byte[plain.Length];
		for (int block = 0; block * 16 < plain.Length; block++)
		{
			byte[] counter = new byte[16];
			// 40 bytes need three blocks with counters 1–3, so only the low byte of the
			// little-endian counter is ever set.
			counter[0] = (byte)(block + 1);
			// ECB encryption of the counter block gives that block's keystream, which is XORed
			// with the plaintext.
			byte[] stream = aes.EncryptEcb(counter, PaddingMode.None);
			for (int i = block * 16; i < Math.Min(plain.Length, block * 16 + 16); i++)
				expected[i] = (byte)(plain[i] ^ stream[i - block * 16]);
		}
		Assert.Equal(expected, cipher);
		// HMAC key bytes 32–63 are applied to the ciphertext.
		Assert.Equal(HMACSHA1.HashData(keys.Skip(32).Take(32).ToArray(), cipher), enc.GetAuthTag());

		// Decrypting signs the input (the ciphertext) and gives the same tag.
		var dec = new CtrStreamTransform("pass", salt, 32, false);
		byte[] back = new byte[cipher.Length];
		dec.TransformBlock(cipher, 0, cipher.Length, back, 0);
		Assert.Equal(plain, back);
		// Decryption signs its input, the ciphertext, so both tags match.
		Assert.Equal(enc.GetAuthTag(), dec.GetAuthTag());

		// A 16-byte key length is rejected by this constructor.
		Assert.ThrowsAny<Exception>(() => new CtrStreamTransform("pass", salt, 16, true));
	}

	[Fact]
	public void ZipCryptoKeysMatchPkwareSchedule()
	{
		// Reference computed independently from the PKWARE APPNOTE key schedule.
		Assert.Equal(Convert.FromHexString("69a1684d859e2bd6c9202c95"), PasswordKeyBuilder.BuildKeyBytes(Encoding.ASCII.GetBytes("secret")));
		// An empty password throws.
		Assert.Throws<ArgumentException>(() => PasswordKeyBuilder.BuildKeyBytes(new byte[0]));
	}
}
