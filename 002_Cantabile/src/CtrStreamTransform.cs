internal sealed partial class CtrStreamTransform : System.Security.Cryptography.ICryptoTransform, System.IDisposable
{
    /// <summary>
    /// Despite its name, holds keyLengthBits unchanged (16 or 32). It is used as a byte count for
    /// the key, counter and keystream buffers and for both block-size properties.
    /// </summary>
    private int m_KeyLengthBytes;

    private readonly System.Security.Cryptography.ICryptoTransform m_encryptor;

    /// <summary>
    /// Counter block, all zeros at start and incremented before each keystream block is made, so
    /// the first keystream block comes from a counter whose byte 0 is 1.
    /// </summary>
    private readonly byte[] m_Iv;

    private byte[] m_Key;

    /// <summary>
    /// Index of the next keystream byte in m_Key. It starts at 16 so the first byte transformed
    /// forces a fresh keystream block.
    /// </summary>
    private int m_Position;

    private byte[] m_XorSalt;

    private CtrStreamTransform.HmacSha1Digest m_hmacFinalEncrypted;

    private byte[] m_hmacFinalBuf;

    /// <summary>
    /// When true, the digest receives the transformed output; when false, it receives the input
    /// before the XOR.
    /// </summary>
    private bool m_SignFirst;

    public CtrStreamTransform(string password, byte[] salt, int keyLengthBits, bool signFirst)
    {
        switch (keyLengthBits)
        {
        case 16:
        case 32:
            if (salt.Length != keyLengthBits / 2)
            {
                throw new System.Exception(string.Concat(new object[]
                {
                    "Invalid salt length, expected ",
                    keyLengthBits / 2,
                    " bytes given ",
                    salt.Length
                }));
            }
            this.m_KeyLengthBytes = keyLengthBits;
            this.m_Key = new byte[this.m_KeyLengthBytes];
            this.m_Position = 16;
            System.Security.Cryptography.Rfc2898DeriveBytes rfc2898DeriveBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt, 1000);
            System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create();
            // ECB is applied to the counter block alone, so AES only produces keystream; the XOR
            // in TransformBlock does the transform, and the same path serves both directions.
            aes.Mode = System.Security.Cryptography.CipherMode.ECB;
            this.m_Iv = new byte[this.m_KeyLengthBytes];
            // These GetBytes calls draw consecutive bytes from one PBKDF2 stream, so their order
            // fixes which bytes become the AES key, the HMAC key material and the value GetIv
            // returns.
            byte[] bytes = rfc2898DeriveBytes.GetBytes(this.m_KeyLengthBytes);
            byte[] bytes2 = rfc2898DeriveBytes.GetBytes(this.m_KeyLengthBytes);
            this.m_encryptor = aes.CreateEncryptor(bytes, null);
            this.m_XorSalt = rfc2898DeriveBytes.GetBytes(2);
            this.m_hmacFinalEncrypted = CtrStreamTransform.HmacSha1Digest.Derive(CtrStreamTransform.HmacKeyHolder.Key, bytes2);
            this.m_SignFirst = signFirst;
            return;
        }
        throw new System.Exception(string.Concat(new object[]
        {
            "Invalid block length ",
            keyLengthBits,
            " expected 16 or 32"
        }));
    }

    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        if (!this.m_SignFirst)
        {
            this.m_hmacFinalEncrypted.Append(inputBuffer, inputOffset, inputCount);
        }
        for (int i = 0; i < inputCount; i++)
        {
            if (this.m_Position == 16)
            {
                int num = 0;
                // Little-endian increment with carry: byte 0 goes up, and the loop moves to the
                // next byte only when one wraps to zero, e.g. {255,0,...} becomes {0,1,...}.
                for (;;)
                {
                    int num2 = num;
                    byte[] iv = this.m_Iv;
                    int num3 = num2;
                    iv[num3] += 1;
                    if (this.m_Iv[num2] != 0)
                    {
                        break;
                    }
                    num++;
                }
                this.m_encryptor.TransformBlock(this.m_Iv, 0, this.m_KeyLengthBytes, this.m_Key, 0);
                this.m_Position = 0;
            }
            // Each input byte is XORed with one keystream byte, so the output length equals
            // inputCount and splitting the data across calls gives the same bytes.
            outputBuffer[i + outputOffset] = (byte)(inputBuffer[i + inputOffset] ^ this.m_Key[this.m_Position++]);
        }
        if (this.m_SignFirst)
        {
            this.m_hmacFinalEncrypted.Append(outputBuffer, outputOffset, inputCount);
        }
        return inputCount;
    }

    public byte[] GetIv()
    {
        return this.m_XorSalt;
    }

    /// <summary>
    /// Completes the digest on the first call and caches it; bytes transformed after that first
    /// call are not reflected in the returned tag.
    /// </summary>
    public byte[] GetAuthTag()
    {
        if (this.m_hmacFinalBuf == null)
        {
            this.m_hmacFinalBuf = this.m_hmacFinalEncrypted.Complete();
        }
        return this.m_hmacFinalBuf;
    }

    /// <summary>
    /// Only TransformBlock is usable, so callers must push every byte, including the last, through
    /// it.
    /// </summary>
    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        throw new System.NotSupportedException();
    }

    public int InputBlockSize
    {
        get
        {
            return this.m_KeyLengthBytes;
        }
    }

    public int OutputBlockSize
    {
        get
        {
            return this.m_KeyLengthBytes;
        }
    }

    public bool CanTransformMultipleBlocks
    {
        get
        {
            return true;
        }
    }

    public bool CanReuseTransform
    {
        get
        {
            return true;
        }
    }

    public void Dispose()
    {
        this.m_encryptor.Dispose();
    }

    private static class HmacKeyHolder
    {
        public static string Key;
    }

    private sealed partial class HmacSha1Digest : System.Security.Cryptography.HMACSHA1
    {
        public HmacSha1Digest(byte[] key) : base(key)
        {
        }

        private bool done;
    }
}
