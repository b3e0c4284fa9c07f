/// <summary>
/// Compiles a text pattern of hex nibbles, wildcards, bit groups and named variable fields into a
/// small bytecode program. Match runs that program against a byte array and collects the variable
/// bits into Captured, and Generate runs it the other way to rebuild bytes from Captured.
/// </summary>
internal sealed class PatternTable {
    /// <summary>
    /// Called with the name when the pattern uses a variable that is not registered. The handler
    /// may call AddVariable, because the lookup is tried again afterwards; if the name is still
    /// missing, compiling fails.
    /// </summary>
    public System.Action<string> OnUnknownVariable;
    private byte[] _bytecode;
    private string _pattern;
    private string _error;
    /// <summary>
    /// Has 256 slots indexed by variable id. Match replaces the array on every call, and Generate
    /// reads from it.
    /// </summary>
    public uint[] Captured;
    /// <summary>
    /// Maps each variable name to its id. Because AddVariable uses Dictionary.Add, registering the
    /// same name twice throws ArgumentException.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, byte> _variables = new System.Collections.Generic.Dictionary<string, byte>();
    public PatternTable() {
    }
    public void AddVariable(string name, byte id) {
        _variables.Add(name, id);
    }
    public byte[] GetBytecode() {
        return _bytecode;
    }
    public string GetPattern() {
        return _pattern;
    }
    /// <summary>
    /// A compile error is caught and its message kept for GetError, and the bytecode stays null, so
    /// IsCompiled reports false. A null pattern also leaves no bytecode, but sets no error.
    /// </summary>
    public void SetPattern(string pattern) {
        _pattern = pattern;
        SetError(null);
        try {
            Compile(_pattern);
        } catch (System.IO.InvalidDataException ex) {
            SetError(ex.Message);
        }
    }
    public bool IsCompiled() {
        return _bytecode != null;
    }
    public string GetError() {
        return _error;
    }
    private void SetError(string error) {
        _error = error;
    }
    /// <summary>
    /// Output layout: op 0 with a two-byte little-endian count of pattern bytes, then for each byte
    /// a Literal op (1, value) or Masked op (2, value, mask), followed by Variable ops (3, mask,
    /// shift, id) for the fields in that byte, and finally End (4).
    /// </summary>
    private void Compile(string pattern) {
        _pattern = pattern;
        _bytecode = null;
        if (pattern == null) {
            return;
        }
        PatternTable.PatternLexer lexer = new PatternTable.PatternLexer(pattern);
        // bitPos counts how many bits of the current byte are filled, starting from bit 7; value
        // and mask collect only the bits that are fixed.
        int bitPos = 0;
        System.IO.MemoryStream output;
        byte value = 0;
        byte mask = 0;
        output = new System.IO.MemoryStream();
        ushort byteCount;
        System.Collections.Generic.List<PatternTable.PatternEntry> entries = new System.Collections.Generic.List<PatternTable.PatternEntry>();
        byteCount = 0;
        // These are placeholders for the header op and byte count, patched once the count is
        // known.
        output.WriteByte((byte)0);
        output.WriteByte((byte)0);
        output.WriteByte((byte)0);
        while (lexer.CurrentToken() != PatternTable.Token.EOF) {
            PatternTable.Token token = lexer.CurrentToken();
            switch (token) {
            case PatternTable.Token.Nibble:
                // Nibbles must start on a nibble boundary. For example, "A5" gives value 0xA0 and
                // mask 0xF0 after A, then 0xA5 and 0xFF after 5, which is emitted as a Literal.
                if (bitPos % 4 != 0) {
                    throw new System.IO.InvalidDataException(StringTable2.cca(-1951929738));
                }
                if (bitPos == 0) {
                    value |= (byte)(lexer.Value << 4);
                    mask |= 240;
                } else if (bitPos == 4) {
                    value |= (byte)lexer.Value;
                    mask |= 15;
                }
                bitPos += 4;
                lexer.Advance();
                break;
            // A wildcard nibble moves bitPos on without setting mask bits, so those four bits
            // match anything.
            case PatternTable.Token.Question:
                if (bitPos % 4 != 0) {
                    throw new System.IO.InvalidDataException(StringTable2.cca(-1951929846));
                }
                bitPos += 4;
                lexer.Advance();
                break;
            case PatternTable.Token.Space:
                // Whitespace is only allowed between whole bytes.
                if (bitPos != 0) {
                    throw new System.IO.InvalidDataException(StringTable2.cca(-1951929643));
                }
                lexer.Advance();
                break;
            case PatternTable.Token.BitPattern:
                // The group is placed just below the bits already filled. For example, "[10?]" at
                // bitPos 0 has Width 3, Value 0b100 and Mask 0b110; shifting by 8-3=5 gives value
                // 0x80 and mask 0xC0.
                bitPos += lexer.Width;
                value |= (byte)(lexer.Value << 8 - bitPos);
                mask |= (byte)(lexer.Mask << 8 - bitPos);
                lexer.Advance();
                break;
            case PatternTable.Token.Variable:
                PatternTable.PatternEntry entry;
                byte variableId;
                // If the first lookup fails, the handler gets one chance to register the name
                // before the lookup is tried again.
                if (!_variables.TryGetValue(lexer.VariableName, out variableId)) {
                    if (OnUnknownVariable != null) {
                        OnUnknownVariable(lexer.VariableName);
                    }
                    if (!_variables.TryGetValue(lexer.VariableName, out variableId)) {
                        throw new System.IO.InvalidDataException(string.Format(StringTable2.cca(-1951929610), lexer.VariableName));
                    }
                }
                // A variable field may not cross into the next byte.
                if (bitPos + lexer.Width > 8) {
                    throw new System.IO.InvalidDataException(StringTable2.cca(-1951929707));
                }
                PatternTable.PatternEntry newEntry = new PatternTable.PatternEntry();
                newEntry.VariableId = variableId;
                // The field mask covers the field's own bits within the byte. For example,
                // $(x[5..2]) at bitPos 2 has Width 4 and low bit 2, so Mask is 0b1111<<2 = 0x3C
                // and Shift is 8-6-2 = 0. Shift is the byte position of the field's lowest bit
                // minus the variable's lowest bit.
                newEntry.Mask = (byte)((1 << lexer.Width) - 1 << 8 - (bitPos + lexer.Width));
                newEntry.Shift = (sbyte)(8 - (bitPos + lexer.Width) - lexer.Value);
                entry = newEntry;
                // Variable bits are not added to mask, so they are unconstrained when matching. A
                // byte made only of a variable becomes Masked with mask 0.
                entries.Add(entry);
                bitPos += lexer.Width;
                lexer.Advance();
                break;
            default:
                throw new System.IO.InvalidDataException(string.Format(StringTable2.cca(-1951929680), lexer.CurrentToken()));
            }
            // This catches a bit group that runs past the end of the byte.
            if (bitPos > 8) {
                throw new System.IO.InvalidDataException(StringTable2.cca(-1951929516));
            }
            if (bitPos == 8) {
                if (mask == 255) {
                    output.WriteByte((byte)1);
                    output.WriteByte(value);
                } else {
                    output.WriteByte((byte)2);
                    output.WriteByte(value);
                    output.WriteByte(mask);
                }
                byteCount++;
                // Variable ops come directly after their byte op, because Match reads them from
                // lastByte and Generate patches the byte it last wrote.
                foreach (PatternTable.PatternEntry item in entries) {
                    output.WriteByte((byte)3);
                    output.WriteByte(item.Mask);
                    output.WriteByte((byte)item.Shift);
                    output.WriteByte(item.VariableId);
                }
                entries.Clear();
                bitPos = 0;
                value = 0;
                mask = 0;
            }
        }
        // The pattern must end on a whole byte.
        if (bitPos != 0) {
            throw new System.IO.InvalidDataException(StringTable2.cca(-1951929492));
        }
        output.WriteByte((byte)4);
        _bytecode = output.ToArray();
        // The count is stored low byte first, matching how Match reads bytes 1 and 2.
        _bytecode[1] = (byte)(byteCount & 255);
        _bytecode[2] = (byte)(byteCount >> 8 & 255);
    }
    /// <summary>
    /// Steps through the bytecode, failing on the first mismatch. The data length must equal the
    /// header count exactly, and End also requires every byte to be consumed. Captured is reset at
    /// the start, so a failed match can leave it partly filled.
    /// </summary>
    public bool Match(byte[] data) {
        Captured = new uint[256];
        int pc = 0;
        int pos = 0;
        uint bits;
        byte lastByte = 0;
        while (pc < _bytecode.Length) {
            int shift;
            PatternTable.OpCode op = (PatternTable.OpCode)_bytecode[pc];
            switch (op) {
            case PatternTable.OpCode.Header:
                // Header is read from the fixed offsets 1 and 2, since Compile only ever writes it
                // at the start.
                ushort expectedLength = (ushort)(_bytecode[1] | _bytecode[2] << 8);
                if (data.Length != expectedLength) {
                    return false;
                }
                pc += 3;
                break;
            case PatternTable.OpCode.Literal:
                if (pos >= data.Length) {
                    return false;
                }
                if (data[pos] != _bytecode[pc + 1]) {
                    return false;
                }
                lastByte = data[pos];
                pos++;
                pc += 2;
                break;
            case PatternTable.OpCode.Masked:
                if (pos >= data.Length) {
                    return false;
                }
                if ((data[pos] & _bytecode[pc + 2]) != _bytecode[pc + 1]) {
                    return false;
                }
                lastByte = data[pos];
                pos++;
                pc += 3;
                break;
            case PatternTable.OpCode.Variable:
                // This pulls the field out of the most recent data byte. For example, mask 0xFF
                // with shift -8, from $(v[15..8]), moves data byte 0x12 into bits 15..8 as 0x1200.
                bits = (uint)lastByte & (uint)_bytecode[pc + 1];
                shift = (sbyte)_bytecode[pc + 2];
                if (shift < 0) {
                    bits <<= -shift;
                } else {
                    bits >>= shift;
                }
                // Bits are ORed in, so several fields with the same id combine. For example,
                // $(v[15..8]) $(v[7..0]) rebuilds a 16-bit value.
                Captured[(int)_bytecode[pc + 3]] |= bits;
                pc += 4;
                break;
            case PatternTable.OpCode.End:
                return pos == data.Length;
            default:
                throw new System.IO.InvalidDataException(StringTable2.cca(-1951929596));
            }
        }
        return true;
    }
    /// <summary>
    /// The inverse of Match: it writes each byte's fixed bits with wildcard bits as 0, then ORs in
    /// the variable fields taken from Captured, shifting in the opposite direction. Captured must
    /// already hold values, whether from Match or set by the caller.
    /// </summary>
    public byte[] Generate() {
        int pc;
        System.IO.MemoryStream output = new System.IO.MemoryStream();
        pc = 0;
        byte current = 0;
        while (pc < _bytecode.Length) {
            switch ((PatternTable.OpCode)_bytecode[pc]) {
            case PatternTable.OpCode.End:
                return output.ToArray();
            case PatternTable.OpCode.Header:
                pc += 3;
                break;
            case PatternTable.OpCode.Literal:
                output.WriteByte(current = _bytecode[pc + 1]);
                pc += 2;
                break;
            case PatternTable.OpCode.Masked:
                output.WriteByte(current = (byte)(_bytecode[pc + 1] & _bytecode[pc + 2]));
                pc += 3;
                break;
            case PatternTable.OpCode.Variable:
                // For example, with Captured[v] = 0x1234 and shift -8, bits>>8 = 0x12, which
                // masked by 0xFF gives 0x12.
                uint bits = Captured[(int)_bytecode[pc + 3]];
                int shift = (sbyte)_bytecode[pc + 2];
                if (shift < 0) {
                    bits >>= -shift;
                } else {
                    bits <<= shift;
                }
                current |= (byte)(bits & _bytecode[pc + 1]);
                // Stepping back one byte overwrites the byte just written with the field ORed in.
                output.Seek(-1, System.IO.SeekOrigin.Current);
                output.WriteByte(current);
                pc += 4;
                break;
            }
        }
        return output.ToArray();
    }
    /// <summary>
    /// Turns the pattern text into tokens one at a time. The constructor loads the first token,
    /// CurrentToken reads it, and Advance moves on. Value, Width, Mask and VariableName describe
    /// only the current token.
    /// </summary>
    private sealed class PatternLexer {
        private GuiKit.StringPointer _ptr;
        private PatternTable.Token _token;
        public int Value;
        public int Width;
        public int Mask;
        public string VariableName;
        private int _tokenStart;
        public PatternLexer(string pattern) {
            _ptr = new GuiKit.StringPointer(pattern);
            _ptr.SkipWhiteSpace();
            Advance();
        }
        /// <summary>
        /// Requires the current token to be of the given kind and then moves past it; any other
        /// kind throws.
        /// </summary>
        public void Expect(PatternTable.Token token) {
            if (_token != token) {
                throw new System.IO.InvalidDataException(string.Format(StringTable2.cca(-1951931154), token, _token));
            }
            Advance();
        }
        public void Advance() {
            int high = 0;
            _tokenStart = _ptr.Position;
            if (_ptr.EOF) {
                _token = PatternTable.Token.EOF;
                return;
            }
            // Hex digits in either case become a Nibble whose Value is 0 to 15.
            if (_ptr[0] >= 'A' && _ptr[0] <= 'F') {
                Value = _ptr[0] - 65 + 10;
                _token = PatternTable.Token.Nibble;
                _ptr++;
                return;
            }
            if (_ptr[0] >= 'a' && _ptr[0] <= 'f') {
                Value = _ptr[0] - 97 + 10;
                _token = PatternTable.Token.Nibble;
                _ptr++;
                return;
            }
            if (_ptr[0] >= '0' && _ptr[0] <= '9') {
                Value = _ptr[0] - 48;
                _token = PatternTable.Token.Nibble;
                _ptr++;
                return;
            }
            // A whole run of whitespace becomes a single Space token.
            if (char.IsWhiteSpace(_ptr[0])) {
                _ptr.SkipWhiteSpace();
                _token = PatternTable.Token.Space;
                return;
            }
            char ch = _ptr[0];
            switch (ch) {
            // Accepts $(name), $(name[n]) or $(name[high..low]). A '$' not followed by '(' falls
            // through to the unknown-character error below.
            case '$':
                if (_ptr[1] != '(') {
                    break;
                }
                _ptr++;
                _ptr++;
                VariableName = _ptr.SkipIdentifier();
                _token = PatternTable.Token.Variable;
                if (VariableName == null) {
                    throw new System.IO.InvalidDataException(StringTable2.cca(-1951931230));
                }
                if (_ptr[0] == '[') {
                    _ptr++;
                    if (!_ptr.ParseInt(ref high)) {
                        throw new System.IO.InvalidDataException(StringTable2.cca(-1951931071));
                    }
                    int low = high;
                    if (_ptr[0] == '.') {
                        if (_ptr[1] != '.') {
                            throw new System.IO.InvalidDataException(StringTable2.cca(-1951931113));
                        }
                        _ptr++;
                        _ptr++;
                        if (!_ptr.ParseInt(ref low)) {
                            throw new System.IO.InvalidDataException(StringTable2.cca(-1951931071));
                        }
                    }
                    if (_ptr[0] != ']') {
                        throw new System.IO.InvalidDataException(StringTable2.cca(-1951931096));
                    }
                    _ptr++;
                    if (high < low) {
                        throw new System.IO.InvalidDataException(StringTable2.cca(-1951930900));
                    }
                    // For example, $(x[3]) gives Width 1 and Value 3, and $(x[7..4]) gives Width 4
                    // and Value 4. Without brackets the field is bits 7..0.
                    Width = high - low + 1;
                    Value = low;
                } else {
                    Width = 8;
                    Value = 0;
                }
                if (_ptr[0] != ')') {
                    throw new System.IO.InvalidDataException(StringTable2.cca(-1951930997));
                }
                _ptr++;
                _token = PatternTable.Token.Variable;
                return;
            case '?':
                _ptr++;
                _token = PatternTable.Token.Question;
                return;
            default:
                // Reads a bracketed bit group, most significant bit first: '0' and '1' are fixed
                // bits, and '?' is a free bit with a mask of 0. For example, "[1?0]" gives Value
                // 0b100, Mask 0b101 and Width 3. A group with no closing ']' reaches the default
                // case and throws.
                if (ch == '[') {
                    _ptr++;
                    Value = 0;
                    Width = 0;
                    Mask = 0;
                    while (true) {
                        ch = _ptr[0];
                        switch (ch) {
                        case '0':
                        case '1':
                            Value = (Value << 1) | (_ptr[0] - 48);
                            Mask = (Mask << 1) | 1;
                            Width++;
                            break;
                        case '?':
                            Value <<= 1;
                            Mask <<= 1;
                            Width++;
                            break;
                        case ']':
                            _ptr++;
                            _token = PatternTable.Token.BitPattern;
                            return;
                        default:
                            throw new System.IO.InvalidDataException(string.Format(StringTable2.cca(-1951931251), _ptr[0]));
                        }
                        _ptr++;
                    }
                }
                break;
            }
            // Any other character is rejected.
            throw new System.IO.InvalidDataException(string.Format(StringTable2.cca(-1951929769), _ptr[0]));
        }
        public PatternTable.Token CurrentToken() {
            return _token;
        }
    }
    /// <summary>
    /// Holds a Variable op until its byte is complete and emitted.
    /// </summary>
    private sealed class PatternEntry {
        public byte Mask;
        public sbyte Shift;
        public byte VariableId;
    }
    /// <summary>
    /// These values are the opcode bytes themselves, from 0 to 4, as written by Compile.
    /// </summary>
    private enum OpCode {
        Header,
        Literal,
        Masked,
        Variable,
        End,
    }
    private enum Token {
        Nibble,
        Space,
        BitPattern,
        Question,
        Variable,
        EOF,
    }
}
