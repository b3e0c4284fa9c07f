/*
 * Compiles a bit pattern string into a small byte-code program, then runs that program to test
 * whether a byte array fits the pattern and to rebuild bytes from variable values. SetPattern
 * drives Compile, which turns tokens from PatternTokenizer into fixed-byte or masked-byte
 * instructions, each followed by the variable-field instructions for that byte. Matches walks the
 * program over the input and ORs each field's bits into outputBits by variable index.
 * ExtractValues walks it again, writing the fixed bits and merging values back from outputBits.
 * Variables must be registered by name before compiling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GuiKit;

/// <summary>
/// Compiles a textual bit pattern into a compact list of byte rules,
/// matches byte sequences against it and extracts or re-inserts the
/// values of named variable bit fields.
/// </summary>
internal sealed partial class BitPatternMatcher
{
    /// <summary>
    /// Called with the name of a variable the pattern uses but that is not registered. It may call
    /// AddVariable, since the lookup is retried once afterwards before compiling fails.
    /// </summary>
    public Action<string> MissingVariableCallback;
    /// <summary>
    /// Compiled program, or null when no pattern is set or the last compile failed. Layout: Length
    /// with a two-byte little-endian byte count, then for each input byte a Byte or MaskedByte
    /// instruction followed by its Variable instructions, then End.
    /// </summary>
    private byte[] compiled;
    private string pattern;
    private string error;
    /// <summary>
    /// Per-variable values indexed by variable index. Matches replaces it with a fresh 256-entry
    /// array and ExtractValues reads from it, so callers can edit it between the two.
    /// </summary>
    public uint[] outputBits;
    private Dictionary<string, byte> variables = new Dictionary<string, byte>();

    public void AddVariable(string name, byte index)
    {
        // Dictionary.Add throws on a duplicate name, so each name maps to exactly one index.
        variables.Add(name, index);
    }

    public byte[] GetBytes()
    {
        return compiled;
    }

    public string GetPattern()
    {
        return pattern;
    }

    public void SetPattern(string pattern)
    {
        this.pattern = pattern;
        // The error is cleared before compiling so that GetError only reports a failure from this
        // pattern. A failed compile leaves compiled null, because Compile clears it first and
        // assigns it only at the end.
        SetError(null);
        try
        {
            Compile(this.pattern);
        }
        catch (InvalidDataException ex)
        {
            SetError(ex.Message);
        }
    }

    public bool IsCompiled()
    {
        return compiled != null;
    }

    public string GetError()
    {
        return error;
    }

    private void SetError(string message)
    {
        error = message;
    }

    private void Compile(string pattern)
    {
        this.pattern = pattern;
        compiled = null;
        if (pattern == null)
            return;

        var tokenizer = new PatternTokenizer(pattern);
        // bitPos counts the bits filled in the byte being built (0 to 8). value and mask collect
        // its fixed bits and which bits must match, and slots holds the variable fields seen in
        // it.
        int bitPos = 0;
        byte value = 0;
        byte mask = 0;
        var stream = new MemoryStream();
        ushort byteCount = 0;
        var slots = new List<BitFieldSlot>();

        // Header: instruction followed by a 16-bit byte count, patched at the end.
        stream.WriteByte((byte)Instruction.Length);
        stream.WriteByte(0);
        stream.WriteByte(0);

        while (tokenizer.CurrentToken() != Token.EOF)
        {
            Token token = tokenizer.CurrentToken();
            switch (token)
            {
            case Token.Nibble:
                // Nibble and ? tokens take four bits and must start on a nibble boundary. At
                // bitPos 0 a nibble fills the high half, and at 4 the low half.
                if (bitPos % 4 != 0)
                    throw new InvalidDataException(ResourceStrings.byg(-1339221277));
                if (bitPos == 0)
                {
                    value |= (byte)(tokenizer.value << 4);
                    mask |= 0xF0;
                }
                else if (bitPos == 4)
                {
                    value |= (byte)tokenizer.value;
                    mask |= 0x0F;
                }
                bitPos += 4;
                tokenizer.NextToken();
                break;
            case Token.Question:
                if (bitPos % 4 != 0)
                    throw new InvalidDataException(ResourceStrings.byg(-1339221489));
                // A ? advances without touching mask, so those four bits match anything and come
                // out as zero in ExtractValues.
                bitPos += 4;
                tokenizer.NextToken();
                break;
            case Token.Space:
                // Spaces are only accepted between whole bytes.
                if (bitPos != 0)
                    throw new InvalidDataException(ResourceStrings.byg(-1339221410));
                tokenizer.NextToken();
                break;
            case Token.BitPattern:
                bitPos += tokenizer.width;
                // The field is placed just below the bits already used. At bitPos 0 with width 3
                // and value 5, bitPos becomes 3 and value gets 5 << 5 = 0xA0. bitValue lands in
                // mask at the same position.
                value |= (byte)(tokenizer.value << (8 - bitPos));
                mask |= (byte)(tokenizer.bitValue << (8 - bitPos));
                tokenizer.NextToken();
                break;
            case Token.Variable:
                byte variableIndex;
                if (!variables.TryGetValue(tokenizer.variableName, out variableIndex))
                {
                    if (MissingVariableCallback != null)
                        MissingVariableCallback(tokenizer.variableName);
                    // Retried after the callback so the callback can register the name on demand.
                    if (!variables.TryGetValue(tokenizer.variableName, out variableIndex))
                        throw new InvalidDataException(string.Format(ResourceStrings.byg(-1339221405), tokenizer.variableName));
                }
                if (bitPos + tokenizer.width > 8)
                    throw new InvalidDataException(ResourceStrings.byg(-1339221090));
                // lowBit is the field's lowest bit in the byte, and Shift moves the field to
                // tokenizer.value within the variable. A 3-bit field at bitPos 2 gives lowBit 3
                // and Mask 0x38. With tokenizer.value 0, Shift is 3 and takes byte 0x28 to
                // variable value 5. With tokenizer.value 8, Shift is -5 and the bits land at
                // variable bits 8 to 10.
                int lowBit = 8 - (bitPos + tokenizer.width);
                var slot = new BitFieldSlot
                {
                    VariableIndex = variableIndex,
                    Mask = (byte)(((1 << tokenizer.width) - 1) << lowBit),
                    Shift = (sbyte)(lowBit - tokenizer.value)
                };
                slots.Add(slot);
                bitPos += tokenizer.width;
                tokenizer.NextToken();
                break;
            default:
                throw new InvalidDataException(string.Format(ResourceStrings.byg(-1339221083), tokenizer.CurrentToken()));
            }

            if (bitPos > 8)
                throw new InvalidDataException(ResourceStrings.byg(-1339221055));
            // When the byte is complete, a full mask becomes a plain Byte instruction and a
            // partial one a MaskedByte. The byte's Variable instructions follow it because Matches
            // and ExtractValues apply them to the byte just handled.
            if (bitPos == 8)
            {
                if (mask == 0xFF)
                {
                    stream.WriteByte((byte)Instruction.Byte);
                    stream.WriteByte(value);
                }
                else
                {
                    stream.WriteByte((byte)Instruction.MaskedByte);
                    stream.WriteByte(value);
                    stream.WriteByte(mask);
                }
                byteCount++;
                foreach (BitFieldSlot s in slots)
                {
                    stream.WriteByte((byte)Instruction.Variable);
                    stream.WriteByte(s.Mask);
                    stream.WriteByte((byte)s.Shift);
                    stream.WriteByte(s.VariableIndex);
                }
                slots.Clear();
                bitPos = 0;
                value = 0;
                mask = 0;
            }
        }
        // The pattern must end on a byte boundary.
        if (bitPos != 0)
            throw new InvalidDataException(ResourceStrings.byg(-1339221015));

        stream.WriteByte((byte)Instruction.End);
        compiled = stream.ToArray();
        // Patches the byte count into the header, low byte first.
        compiled[1] = (byte)(byteCount & 0xFF);
        compiled[2] = (byte)((byteCount >> 8) & 0xFF);
    }

    /// <summary>
    /// Requires a compiled pattern. Returns false on a length mismatch or on a fixed bit that
    /// differs. On success, outputBits holds each variable's bits, ORed together when a variable
    /// spans several fields.
    /// </summary>
    public bool Matches(byte[] bytes)
    {
        outputBits = new uint[256];
        int pc = 0;
        int pos = 0;
        byte current = 0;
        while (pc < compiled.Length)
        {
            switch ((Instruction)compiled[pc])
            {
            case Instruction.Length:
                ushort length = (ushort)(compiled[1] | (compiled[2] << 8));
                if (bytes.Length != length)
                    return false;
                pc += 3;
                break;
            case Instruction.Byte:
                if (pos >= bytes.Length)
                    return false;
                if (bytes[pos] != compiled[pc + 1])
                    return false;
                // current keeps the byte just matched for the Variable instructions that follow
                // it.
                current = bytes[pos];
                pos++;
                pc += 2;
                break;
            case Instruction.MaskedByte:
                if (pos >= bytes.Length)
                    return false;
                if ((bytes[pos] & compiled[pc + 2]) != compiled[pc + 1])
                    return false;
                current = bytes[pos];
                pos++;
                pc += 3;
                break;
            case Instruction.Variable:
                // Reverses the compile-time placement: masks out the field, then shifts right by a
                // positive Shift or left by a negative one.
                uint bits = (uint)current & compiled[pc + 1];
                int shift = (sbyte)compiled[pc + 2];
                if (shift < 0)
                    bits <<= -shift;
                else
                    bits >>= shift;
                outputBits[compiled[pc + 3]] |= bits;
                pc += 4;
                break;
            case Instruction.End:
                return pos == bytes.Length;
            default:
                throw new InvalidDataException(ResourceStrings.byg(-1339221199));
            }
        }
        return true;
    }

    /// <summary>
    /// Builds bytes from the pattern alone: fixed bits come from Byte and MaskedByte, with bits
    /// outside the mask set to zero, and variable fields are filled from outputBits, which must
    /// already be set. Shifts run opposite to those in Matches.
    /// </summary>
    public byte[] ExtractValues()
    {
        var stream = new MemoryStream();
        int pc = 0;
        byte current = 0;
        while (pc < compiled.Length)
        {
            switch ((Instruction)compiled[pc])
            {
            case Instruction.End:
                return stream.ToArray();
            case Instruction.Length:
                pc += 3;
                break;
            case Instruction.Byte:
                current = compiled[pc + 1];
                stream.WriteByte(current);
                pc += 2;
                break;
            case Instruction.MaskedByte:
                current = (byte)(compiled[pc + 1] & compiled[pc + 2]);
                stream.WriteByte(current);
                pc += 3;
                break;
            case Instruction.Variable:
                uint bits = outputBits[compiled[pc + 3]];
                int shift = (sbyte)compiled[pc + 2];
                if (shift < 0)
                    bits >>= -shift;
                else
                    bits <<= shift;
                current |= (byte)(bits & compiled[pc + 1]);
                // Each Variable follows the byte it belongs to, so it rewrites the last written
                // byte in place with the field ORed in.
                stream.Seek(-1L, SeekOrigin.Current);
                stream.WriteByte(current);
                pc += 4;
                break;
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// One variable field inside the byte being compiled, held until that byte is complete.
    /// </summary>
    private sealed class BitFieldSlot
    {
        public byte Mask;
        public sbyte Shift;
        public byte VariableIndex;
    }

    private sealed partial class PatternTokenizer
    {
        private StringPointer input;
        private Token token;
        public int value;
        public int width;
        public int bitValue;
        public string variableName;
        private int position;

        public PatternTokenizer(string pattern)
        {
            input = new StringPointer(pattern);
            // Leading whitespace is skipped and the first token is read, so CurrentToken is valid
            // right after construction.
            input.SkipWhiteSpace();
            NextToken();
        }
    }

    /// <summary>
    /// Opcodes of the compiled program. Operand bytes: Length takes 2, Byte 1, MaskedByte 2 (value,
    /// mask), Variable 3 (mask, shift, index), End 0.
    /// </summary>
    private enum Instruction : byte
    {
        Length = 0,
        Byte = 1,
        MaskedByte = 2,
        Variable = 3,
        End = 4,
    }

    private enum Token
    {
        Nibble = 0,
        Space = 1,
        BitPattern = 2,
        Question = 3,
        Variable = 4,
        EOF = 5,
    }
}
