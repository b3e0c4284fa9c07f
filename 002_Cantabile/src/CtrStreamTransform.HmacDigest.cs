internal sealed partial class CtrStreamTransform
{
    private sealed partial class HmacSha1Digest
    {
        /// <summary>
        /// Creates the running HMAC over the given key. algorithm names the hash; null or "SHA1".
        /// </summary>
        public static HmacSha1Digest Derive(string algorithm, byte[] key)
        {
            if (algorithm != null && !string.Equals(algorithm, "SHA1", System.StringComparison.OrdinalIgnoreCase))
            {
                throw new System.NotSupportedException(algorithm);
            }
            return new HmacSha1Digest(key);
        }

        public void Append(byte[] buffer, int offset, int count)
        {
            if (this.done)
            {
                throw new System.InvalidOperationException("HMAC already completed");
            }
            this.TransformBlock(buffer, offset, count, null, 0);
        }

        /// <summary>
        /// Ends the message and returns the 20-byte HMAC-SHA1 of everything appended.
        /// </summary>
        public byte[] Complete()
        {
            if (!this.done)
            {
                this.TransformFinalBlock(System.Array.Empty<byte>(), 0, 0);
                this.done = true;
            }
            return this.Hash;
        }
    }
}
