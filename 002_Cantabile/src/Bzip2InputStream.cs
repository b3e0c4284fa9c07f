/*
 * Decompresses a bzip2 stream read from a wrapped stream and exposes the result as a forward-only,
 * read-only Stream. The constructor checks the stream header and decodes the first block. Each
 * block is Huffman-decoded and move-to-front-decoded into ll8, turned into the inverse
 * Burrows-Wheeler link table tt, then replayed byte by byte by the Setup*Part state machine, which
 * also expands run-length coding and optional randomisation. ReadByte returns the byte already
 * prepared and then advances, so decoding stays one byte ahead. Bad data throws Bzip2Exception or
 * EndOfStreamException.
 */
using System;
using System.IO;

sealed class Bzip2InputStream : Stream
{
    /// <summary>
    /// Index of the last byte stored in ll8 for the current block; -1 while the block is empty, so
    /// last + 1 is the block length.
    /// </summary>
    int last;
    /// <summary>
    /// Row of the sorted block that holds the original data's first byte; SetupBlock starts the
    /// inverse transform from tt[origPtr].
    /// </summary>
    int origPtr;
    /// <summary>
    /// Level 1 to 9 from the stream header; a block holds at most 100000 times this many bytes.
    /// </summary>
    int blockSize100k;
    bool blockRandomised;
    /// <summary>
    /// Bit reservoir: FillBuffer adds eight bits at the low end of bsBuff, and bsLive counts how
    /// many of its lowest bits are still unread.
    /// </summary>
    int bsBuff;
    int bsLive;
    /// <summary>
    /// Receives every produced byte through WriteByte; TakeChecksum yields the value EndBlock
    /// compares with the block's stored CRC.
    /// </summary>
    IByteWriter blockCrc;
    /// <summary>
    /// Marks which of the 256 byte values occur in the block; MakeMaps turns it into seqToUnseq and
    /// unseqToSeq.
    /// </summary>
    bool[] inUse;
    int nInUse;
    /// <summary>
    /// selector holds one Huffman table number per 50-symbol group, decoded from selectorMtf.
    /// </summary>
    byte[] seqToUnseq, unseqToSeq, selector, selectorMtf, ll8;
    /// <summary>
    /// Links each position of the sorted block to the next one during the inverse transform.
    /// </summary>
    int[] tt;
    int[] unzftab;
    readonly Stream baseStream;
    bool streamEnd;
    /// <summary>
    /// currentChar is the byte the next ReadByte returns; currentState tells ReadByte which Setup*
    /// step moves on to the byte after it.
    /// </summary>
    int currentChar, currentState;
    int storedBlockCrc, storedCombinedCrc, computedBlockCrc;
    uint computedCombinedCrc;
    /// <summary>
    /// Replay state: count is the current run of equal bytes, chPrev and ch2 the previous and
    /// current bytes, tPos the next tt position, i2 the ll8 entries consumed, j2 and z the progress
    /// and size of a run extension, rNToGo and rTPos the randomisation countdown and table
    /// position.
    /// </summary>
    int count, chPrev, ch2, tPos;
    int rNToGo, rTPos, i2, j2;
    byte z;
    /// <summary>
    /// Per table, up to six: limit[t][L] is the largest code of length L, baseArray[t][L] the
    /// offset that turns such a code into a perm index, perm[t] the symbols ordered by code length;
    /// minLens[t] is the length decoding starts with.
    /// </summary>
    int[][] limit, baseArray, perm;
    int[] minLens;
    /// <summary>
    /// When true, Dispose also disposes the wrapped stream; it stays true unless SetOwnsStream
    /// changes it.
    /// </summary>
    bool ownsStream;

    /// <summary>
    /// Reads the stream header and, if it is valid, the whole first block before returning, so
    /// construction already consumes input and can throw on corrupt data.
    /// </summary>
    public Bzip2InputStream(Stream stream)
    {
        currentChar = -1;
        currentState = 1;
        blockCrc = new ModelBitDecoder();
        inUse = new bool[256];
        seqToUnseq = new byte[256];
        unseqToSeq = new byte[256];
        selector = new byte[18002];
        selectorMtf = new byte[18002];
        unzftab = new int[256];
        limit = new int[6][];
        baseArray = new int[6][];
        perm = new int[6][];
        minLens = new int[6];
        ownsStream = true;
        if (stream == null)
        {
            throw new ArgumentNullException(ResourceStrings.byg(-1339223460));
        }
        // 258 entries per table cover the largest alphabet: 256 byte values plus two run symbols.
        for (int i = 0; i < 6; i++)
        {
            this.limit[i] = new int[258];
            this.baseArray[i] = new int[258];
            this.perm[i] = new int[258];
        }
        this.baseStream = stream;
        this.bsLive = 0;
        this.bsBuff = 0;
        this.Initialize();
        // A bad header sets streamEnd, so the first read reports end of data.
        if (!this.streamEnd)
        {
            this.InitBlock();
            this.SetupBlock();
        }
    }

    public bool GetOwnsStream()
    {
        return this.ownsStream;
    }

    public void SetOwnsStream(bool dispose)
    {
        this.ownsStream = dispose;
    }

    public override bool CanRead
    {
        get
        {
            return this.baseStream.CanRead;
        }
    }

    public override bool CanSeek
    {
        get
        {
            return false;
        }
    }

    public override bool CanWrite
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Length and Position describe the compressed wrapped stream, not the decompressed output.
    /// </summary>
    public override long Length
    {
        get
        {
            return this.baseStream.Length;
        }
    }

    public override long Position
    {
        get
        {
            return this.baseStream.Position;
        }
        set
        {
            throw new NotSupportedException(ResourceStrings.byg(-1339223479));
        }
    }

    public override void Flush()
    {
        this.baseStream.Flush();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException(ResourceStrings.byg(-1339223145));
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException(ResourceStrings.byg(-1339223135));
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException(ResourceStrings.byg(-1339223090));
    }

    public override void WriteByte(byte value)
    {
        throw new NotSupportedException(ResourceStrings.byg(-1339223269));
    }

    /// <summary>
    /// Copies bytes one at a time through ReadByte; returns fewer than count, down to 0, once the
    /// data ends.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException(ResourceStrings.byg(-1339223256));
        }
        for (int i = 0; i < count; i++)
        {
            int value = this.ReadByte();
            if (value == -1)
            {
                return i;
            }
            buffer[offset + i] = (byte)value;
        }
        return count;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (this.GetOwnsStream())
            {
                this.baseStream.Dispose();
            }
        }
    }

    /// <summary>
    /// The step that finishes a block, checks its CRC and decodes the next block runs while that
    /// block's last byte is being returned. States with no case (1, 2, 5) cause no advance.
    /// </summary>
    public override int ReadByte()
    {
        if (this.streamEnd)
        {
            return -1;
        }
        int result = this.currentChar;
        switch (this.currentState)
        {
            case 1:
                break;
            case 2:
                break;
            case 3:
                this.SetupRandPartB();
                break;
            case 4:
                this.SetupRandPartC();
                break;
            case 6:
                this.SetupNoRandPartB();
                break;
            case 7:
                this.SetupNoRandPartC();
                break;
            default:
                break;
        }
        return result;
    }

    /// <summary>
    /// Compacts the used byte values into consecutive symbol numbers. Example: if only 97 and 99
    /// are used, seqToUnseq[0] = 97, seqToUnseq[1] = 99 and nInUse = 2.
    /// </summary>
    private void MakeMaps()
    {
        this.nInUse = 0;
        for (int i = 0; i < 256; i++)
        {
            if (this.inUse[i])
            {
                this.seqToUnseq[this.nInUse] = (byte)i;
                this.unseqToSeq[i] = (byte)this.nInUse;
                this.nInUse++;
            }
        }
    }

    /// <summary>
    /// Checks the four header bytes 'B', 'Z', 'h' and a level digit '1' to '9'; a mismatch ends the
    /// stream quietly instead of throwing.
    /// </summary>
    private void Initialize()
    {
        char magic1 = this.ReadChar();
        char magic2 = this.ReadChar();
        char magic3 = this.ReadChar();
        char level = this.ReadChar();
        if (magic1 != 'B' || magic2 != 'Z' || magic3 != 'h' || level < '1' || level > '9')
        {
            this.streamEnd = true;
        }
        else
        {
            this.SetBlockSize((int)(level - '0'));
            this.computedCombinedCrc = 0U;
        }
    }

    /// <summary>
    /// Reads the six-byte marker that starts each block. The end-of-stream marker leads to the
    /// combined CRC check, an unknown marker throws, and a block marker is followed by the block's
    /// 32-bit CRC, the randomised flag and its Huffman data.
    /// </summary>
    private void InitBlock()
    {
        char magic1 = this.ReadChar();
        char magic2 = this.ReadChar();
        char magic3 = this.ReadChar();
        char magic4 = this.ReadChar();
        char magic5 = this.ReadChar();
        char magic6 = this.ReadChar();
        if (magic1 == '\u0017' && magic2 == 'r' && magic3 == 'E' && magic4 == '8' && magic5 == 'P' && magic6 == '\u0090')
        {
            this.Complete();
        }
        else if (magic1 != '1' || magic2 != 'A' || magic3 != 'Y' || magic4 != '&' || magic5 != 'S' || magic6 != 'Y')
        {
            ThrowBadBlockHeader();
            this.streamEnd = true;
        }
        else
        {
            this.storedBlockCrc = this.ReadInt32();
            this.blockRandomised = (this.GetBits(1) == 1);
            this.GetAndMoveToFrontDecode();
            // Called before any of this block's bytes are written; its result is discarded.
            this.blockCrc.TakeChecksum();
            this.currentState = 1;
        }
    }

    /// <summary>
    /// Checks the finished block against its stored CRC, then folds it into the stream CRC by
    /// rotating that left one bit and XORing in the block CRC. Example: 0x80000001 rotates to
    /// 0x00000003 before the XOR.
    /// </summary>
    private void EndBlock()
    {
        this.computedBlockCrc = (int)this.blockCrc.TakeChecksum();
        if (this.storedBlockCrc != this.computedBlockCrc)
        {
            ThrowCrcError();
        }
        this.computedCombinedCrc = ((this.computedCombinedCrc << 1 & uint.MaxValue) | (this.computedCombinedCrc >> 31));
        this.computedCombinedCrc ^= (uint)this.computedBlockCrc;
    }

    /// <summary>
    /// Runs on the end-of-stream marker: compares the stored combined CRC with the one EndBlock
    /// built up, then marks the stream ended.
    /// </summary>
    private void Complete()
    {
        this.storedCombinedCrc = this.ReadInt32();
        if (this.storedCombinedCrc != (int)this.computedCombinedCrc)
        {
            ThrowCrcError();
        }
        this.streamEnd = true;
    }

    /// <summary>
    /// Both a read exception and end of input become EndOfStreamException, so truncated data throws
    /// rather than returning -1.
    /// </summary>
    private void FillBuffer()
    {
        int value = 0;
        try
        {
            value = this.baseStream.ReadByte();
        }
        catch (Exception)
        {
            ThrowEndOfStream();
        }
        if (value == -1)
        {
            ThrowEndOfStream();
        }
        this.bsBuff = (this.bsBuff << 8 | (value & 255));
        this.bsLive += 8;
    }

    /// <summary>
    /// Takes the next bitCount bits, most significant first. Example: low bits 10110000 with bsLive
    /// = 8 and bitCount = 3 give (bsBuff &gt;&gt; 5) &amp; 7 = 5 and leave bsLive = 5. Bits shifted
    /// out of the int's top are never needed, since only the low bsLive bits are read.
    /// </summary>
    private int GetBits(int bitCount)
    {
        while (this.bsLive < bitCount)
        {
            this.FillBuffer();
        }
        int result = this.bsBuff >> this.bsLive - bitCount & (1 << bitCount) - 1;
        this.bsLive -= bitCount;
        return result;
    }

    private char ReadChar()
    {
        return (char)this.GetBits(8);
    }

    private int ReadBits(int bitCount)
    {
        return this.GetBits(bitCount);
    }

    /// <summary>
    /// Big-endian: the first byte read becomes the top eight bits.
    /// </summary>
    private int ReadInt32()
    {
        return (((this.GetBits(8) << 8 | this.GetBits(8)) << 8 | this.GetBits(8)) << 8 | this.GetBits(8));
    }

    /// <summary>
    /// Reads the block's byte map, selectors and code lengths, then builds decode tables for each
    /// table in use.
    /// </summary>
    private void ReceiveDecodingTables()
    {
        char[][] lengths = new char[6][];
        for (int i = 0; i < 6; i++)
        {
            lengths[i] = new char[258];
        }
        bool[] inUse16 = new bool[16];
        // Two-level bitmap: 16 bits say which 16-value ranges hold used bytes, then 16 more bits
        // follow for each such range.
        for (int i = 0; i < 16; i++)
        {
            inUse16[i] = (this.GetBits(1) == 1);
        }
        for (int i = 0; i < 16; i++)
        {
            if (inUse16[i])
            {
                for (int j = 0; j < 16; j++)
                {
                    this.inUse[i * 16 + j] = (this.GetBits(1) == 1);
                }
            }
            else
            {
                for (int j = 0; j < 16; j++)
                {
                    this.inUse[i * 16 + j] = false;
                }
            }
        }
        this.MakeMaps();
        // Symbols are the run symbols 0 and 1, move-to-front positions 2 to nInUse, and
        // end-of-block nInUse + 1.
        int alphaSize = this.nInUse + 2;
        int groupCount = this.GetBits(3);
        int selectorCount = this.GetBits(15);
        // Each selector arrives as a unary count of 1 bits ended by a 0, giving a move-to-front
        // index into the table order.
        for (int i = 0; i < selectorCount; i++)
        {
            int position = 0;
            while (this.GetBits(1) == 1)
            {
                position++;
            }
            this.selectorMtf[i] = (byte)position;
        }
        byte[] groupOrder = new byte[6];
        for (int v = 0; v < groupCount; v++)
        {
            groupOrder[v] = (byte)v;
        }
        // Undoes move-to-front: the indexed table is taken, moved to the front and recorded.
        // Example: order [0,1,2] with index 2 gives table 2 and order [2,0,1].
        for (int i = 0; i < selectorCount; i++)
        {
            int v = (int)this.selectorMtf[i];
            byte group = groupOrder[v];
            while (v > 0)
            {
                groupOrder[v] = groupOrder[v - 1];
                v--;
            }
            groupOrder[0] = group;
            this.selector[i] = group;
        }
        // Lengths are delta-coded: a 5-bit start, then per symbol bit pairs 10 add one and 11
        // subtract one until a 0 bit fixes the length. Example: start 5 with bits 10 10 11 0 gives
        // 6.
        for (int t = 0; t < groupCount; t++)
        {
            int current = this.GetBits(5);
            for (int i = 0; i < alphaSize; i++)
            {
                while (this.GetBits(1) == 1)
                {
                    current += ((this.GetBits(1) == 0) ? 1 : -1);
                }
                lengths[t][i] = (char)current;
            }
        }
        for (int t = 0; t < groupCount; t++)
        {
            int minLen = 32;
            int maxLen = 0;
            for (int i = 0; i < alphaSize; i++)
            {
                maxLen = Math.Max(maxLen, (int)lengths[t][i]);
                minLen = Math.Min(minLen, (int)lengths[t][i]);
            }
            CreateDecodeTables(this.limit[t], this.baseArray[t], this.perm[t], lengths[t], minLen, maxLen, alphaSize);
            this.minLens[t] = minLen;
        }
    }

    /// <summary>
    /// Decodes the block's Huffman symbols into ll8, undoing run-length and move-to-front coding,
    /// and counts each byte value in unzftab for SetupBlock.
    /// </summary>
    private void GetAndMoveToFrontDecode()
    {
        byte[] mtfList = new byte[256];
        int limitLast = 100000 * this.blockSize100k;
        this.origPtr = this.ReadBits(24);
        this.ReceiveDecodingTables();
        int endOfBlock = this.nInUse + 1;
        int groupNo = -1;
        int groupPos = 0;
        for (int i = 0; i <= 255; i++)
        {
            this.unzftab[i] = 0;
        }
        for (int i = 0; i <= 255; i++)
        {
            mtfList[i] = (byte)i;
        }
        this.last = -1;
        // Each selector covers 50 symbols; when groupPos runs out, the next selector picks the
        // table. The same steps repeat before every later symbol.
        if (groupPos == 0)
        {
            groupNo++;
            groupPos = 50;
        }
        groupPos--;
        int table = (int)this.selector[groupNo];
        int length = this.minLens[table];
        int code;
        int bit;
        // Starts at the table's shortest code length and adds one bit at a time until the code is
        // within limit for its length.
        for (code = this.GetBits(length); code > this.limit[table][length]; code = (code << 1 | bit))
        {
            if (length > 20)
            {
                throw new Bzip2Exception(ResourceStrings.byg(-1339223211));
            }
            length++;
            while (this.bsLive < 1)
            {
                this.FillBuffer();
            }
            bit = (this.bsBuff >> this.bsLive - 1 & 1);
            this.bsLive--;
        }
        if (code - this.baseArray[table][length] < 0 || code - this.baseArray[table][length] >= 258)
        {
            throw new Bzip2Exception(ResourceStrings.byg(-1339223211));
        }
        int nextSymbol = this.perm[table][code - this.baseArray[table][length]];
        while (nextSymbol != endOfBlock)
        {
            // Runs of the front byte are coded in bijective base 2: symbol 0 adds weight, symbol 1
            // adds twice the weight, and weight doubles each step. Example: symbols 0 then 1 give
            // 1 + 4 = 5 copies, since the -1 start and the later ++ cancel.
            if (nextSymbol == 0 || nextSymbol == 1)
            {
                int runLength = -1;
                int weight = 1;
                do
                {
                    if (nextSymbol == 0)
                    {
                        runLength += weight;
                    }
                    else if (nextSymbol == 1)
                    {
                        runLength += 2 * weight;
                    }
                    weight <<= 1;
                    if (groupPos == 0)
                    {
                        groupNo++;
                        groupPos = 50;
                    }
                    groupPos--;
                    table = (int)this.selector[groupNo];
                    length = this.minLens[table];
                    for (code = this.GetBits(length); code > this.limit[table][length]; code = (code << 1 | bit))
                    {
                        length++;
                        while (this.bsLive < 1)
                        {
                            this.FillBuffer();
                        }
                        bit = (this.bsBuff >> this.bsLive - 1 & 1);
                        this.bsLive--;
                    }
                    nextSymbol = this.perm[table][code - this.baseArray[table][length]];
                }
                while (nextSymbol == 0 || nextSymbol == 1);
                runLength++;
                // A run repeats the byte at the front of the move-to-front list and leaves the
                // list order unchanged.
                byte value = this.seqToUnseq[(int)mtfList[0]];
                this.unzftab[(int)value] += runLength;
                while (runLength > 0)
                {
                    this.last++;
                    this.ll8[this.last] = value;
                    runLength--;
                }
                if (this.last >= limitLast)
                {
                    ThrowBlockOverrun();
                }
            }
            else
            {
                // Symbol n stands for move-to-front position n - 1; that byte is emitted and moved
                // to the front.
                this.last++;
                if (this.last >= limitLast)
                {
                    ThrowBlockOverrun();
                }
                byte moved = mtfList[nextSymbol - 1];
                this.unzftab[(int)this.seqToUnseq[(int)moved]]++;
                this.ll8[this.last] = this.seqToUnseq[(int)moved];
                for (int j = nextSymbol - 1; j > 0; j--)
                {
                    mtfList[j] = mtfList[j - 1];
                }
                mtfList[0] = moved;
                if (groupPos == 0)
                {
                    groupNo++;
                    groupPos = 50;
                }
                groupPos--;
                table = (int)this.selector[groupNo];
                length = this.minLens[table];
                for (code = this.GetBits(length); code > this.limit[table][length]; code = (code << 1 | bit))
                {
                    length++;
                    while (this.bsLive < 1)
                    {
                        this.FillBuffer();
                    }
                    bit = (this.bsBuff >> this.bsLive - 1 & 1);
                    this.bsLive--;
                }
                nextSymbol = this.perm[table][code - this.baseArray[table][length]];
            }
        }
    }

    /// <summary>
    /// Counting sort: cumulative[v] starts as the number of bytes smaller than v, so tt[k] = i
    /// records that sorted position k came from ll8 position i.
    /// </summary>
    private void SetupBlock()
    {
        int[] cumulative = new int[257];
        cumulative[0] = 0;
        Array.Copy(this.unzftab, 0, cumulative, 1, 256);
        for (int i = 1; i <= 256; i++)
        {
            cumulative[i] += cumulative[i - 1];
        }
        for (int i = 0; i <= this.last; i++)
        {
            byte value = this.ll8[i];
            this.tt[cumulative[(int)value]] = i;
            cumulative[(int)value]++;
        }
        this.tPos = this.tt[this.origPtr];
        this.count = 0;
        this.i2 = 0;
        // 256 is no byte value, so the first byte never counts as a repeat.
        this.ch2 = 256;
        if (this.blockRandomised)
        {
            this.rNToGo = 0;
            this.rTPos = 0;
            this.SetupRandPartA();
        }
        else
        {
            this.SetupNoRandPartA();
        }
    }

    /// <summary>
    /// Produces the next byte of a randomised block and feeds it to the checksum; once the block is
    /// used up, checks it and decodes the next block, which also primes its first byte.
    /// </summary>
    private void SetupRandPartA()
    {
        if (this.i2 <= this.last)
        {
            this.chPrev = this.ch2;
            this.ch2 = (int)this.ll8[this.tPos];
            this.tPos = this.tt[this.tPos];
            // rNToGo counts down through RandomizeTable entries, wrapping after 512; the byte
            // produced when it reaches 1 is XORed with 1.
            if (this.rNToGo == 0)
            {
                this.rNToGo = Bzip2Tables.RandomizeTable[this.rTPos];
                this.rTPos++;
                if (this.rTPos == 512)
                {
                    this.rTPos = 0;
                }
            }
            this.rNToGo--;
            this.ch2 ^= ((this.rNToGo == 1) ? 1 : 0);
            this.i2++;
            this.currentChar = this.ch2;
            this.currentState = 3;
            this.blockCrc.WriteByte(this.ch2);
        }
        else
        {
            this.EndBlock();
            this.InitBlock();
            this.SetupBlock();
        }
    }

    private void SetupNoRandPartA()
    {
        if (this.i2 <= this.last)
        {
            this.chPrev = this.ch2;
            this.ch2 = (int)this.ll8[this.tPos];
            this.tPos = this.tt[this.tPos];
            this.i2++;
            this.currentChar = this.ch2;
            this.currentState = 6;
            this.blockCrc.WriteByte(this.ch2);
        }
        else
        {
            this.EndBlock();
            this.InitBlock();
            this.SetupBlock();
        }
    }

    /// <summary>
    /// After four equal bytes the next ll8 entry is not data but a count z of extra copies, itself
    /// passed through the same randomisation.
    /// </summary>
    private void SetupRandPartB()
    {
        if (this.ch2 != this.chPrev)
        {
            this.currentState = 2;
            this.count = 1;
            this.SetupRandPartA();
        }
        else
        {
            this.count++;
            if (this.count >= 4)
            {
                this.z = this.ll8[this.tPos];
                this.tPos = this.tt[this.tPos];
                if (this.rNToGo == 0)
                {
                    this.rNToGo = Bzip2Tables.RandomizeTable[this.rTPos];
                    this.rTPos++;
                    if (this.rTPos == 512)
                    {
                        this.rTPos = 0;
                    }
                }
                this.rNToGo--;
                this.z ^= (byte)((this.rNToGo == 1) ? 1 : 0);
                this.j2 = 0;
                this.currentState = 4;
                this.SetupRandPartC();
            }
            else
            {
                this.currentState = 2;
                this.SetupRandPartA();
            }
        }
    }

    private void SetupRandPartC()
    {
        if (this.j2 < (int)this.z)
        {
            this.currentChar = this.ch2;
            this.blockCrc.WriteByte(this.ch2);
            this.j2++;
        }
        else
        {
            this.currentState = 2;
            this.i2++;
            this.count = 0;
            this.SetupRandPartA();
        }
    }

    /// <summary>
    /// Example: entries A A A A 3 B produce seven A then B; count reaches 4 at the fourth A, so 3
    /// is read as z and three more A follow.
    /// </summary>
    private void SetupNoRandPartB()
    {
        if (this.ch2 != this.chPrev)
        {
            this.currentState = 5;
            this.count = 1;
            this.SetupNoRandPartA();
        }
        else
        {
            this.count++;
            if (this.count >= 4)
            {
                this.z = this.ll8[this.tPos];
                this.tPos = this.tt[this.tPos];
                this.currentState = 7;
                this.j2 = 0;
                this.SetupNoRandPartC();
            }
            else
            {
                this.currentState = 5;
                this.SetupNoRandPartA();
            }
        }
    }

    /// <summary>
    /// Emits ch2 z times, or moves straight on when z is 0. i2 is incremented here because the
    /// count byte used an ll8 entry.
    /// </summary>
    private void SetupNoRandPartC()
    {
        if (this.j2 < (int)this.z)
        {
            this.currentChar = this.ch2;
            this.blockCrc.WriteByte(this.ch2);
            this.j2++;
        }
        else
        {
            this.currentState = 5;
            this.i2++;
            this.count = 0;
            this.SetupNoRandPartA();
        }
    }

    /// <summary>
    /// Allocates ll8 and tt for the largest possible block: level 9 gives 900000 entries each.
    /// </summary>
    private void SetBlockSize(int blockSize100k)
    {
        if (0 > blockSize100k || blockSize100k > 9 || 0 > this.blockSize100k || this.blockSize100k > 9)
        {
            throw new Bzip2Exception(ResourceStrings.byg(-1339223221));
        }
        this.blockSize100k = blockSize100k;
        if (blockSize100k != 0)
        {
            int size = 100000 * blockSize100k;
            this.ll8 = new byte[size];
            this.tt = new int[size];
        }
    }

    private static void ThrowEndOfStream()
    {
        throw new EndOfStreamException(ResourceStrings.byg(-1339223198));
    }

    private static void ThrowBlockOverrun()
    {
        throw new Bzip2Exception(ResourceStrings.byg(-1339216716));
    }

    private static void ThrowBadBlockHeader()
    {
        throw new Bzip2Exception(ResourceStrings.byg(-1339216675));
    }

    private static void ThrowCrcError()
    {
        throw new Bzip2Exception(ResourceStrings.byg(-1339216665));
    }

    /// <summary>
    /// Builds canonical Huffman tables: perm lists symbols by length then number, base first counts
    /// symbols shorter than each length, limit gets the largest code per length, and base becomes
    /// the offset so code - base[L] indexes perm. Example: lengths 1, 2, 2 give limit[1] = 0,
    /// limit[2] = 3, base[2] = 1, so 0 is symbol 0, 10 is perm[1] and 11 is perm[2].
    /// </summary>
    private static void CreateDecodeTables(int[] limit, int[] @base, int[] perm, char[] length, int minLen, int maxLen, int alphaSize)
    {
        int index = 0;
        for (int i = minLen; i <= maxLen; i++)
        {
            for (int j = 0; j < alphaSize; j++)
            {
                if ((int)length[j] == i)
                {
                    perm[index] = j;
                    index++;
                }
            }
        }
        for (int i = 0; i < 23; i++)
        {
            @base[i] = 0;
        }
        for (int i = 0; i < alphaSize; i++)
        {
            @base[(int)length[i] + 1]++;
        }
        for (int i = 1; i < 23; i++)
        {
            @base[i] += @base[i - 1];
        }
        for (int i = 0; i < 23; i++)
        {
            limit[i] = 0;
        }
        int vec = 0;
        for (int i = minLen; i <= maxLen; i++)
        {
            vec += @base[i + 1] - @base[i];
            limit[i] = vec - 1;
            vec <<= 1;
        }
        for (int i = minLen + 1; i <= maxLen; i++)
        {
            @base[i] = (limit[i - 1] + 1 << 1) - @base[i];
        }
    }
}
