/// <summary>
/// Encrypts a string into Base64 text and decrypts it back with any symmetric algorithm type T. The
/// key and IV both come from one PBKDF2 stream over the password and the UTF-16 bytes of the salt.
/// Encrypt and Decrypt repeat the same derivation steps in the same order, so text round-trips only
/// when both calls get the same T, password and salt. A different T changes the key and block sizes
/// and therefore the derived bytes.
/// </summary>
internal sealed class AesStringCipher
    {
        public AesStringCipher()
        {
        }

        public static string Encrypt<T>(string plainText, string password, string salt) where T : System.Security.Cryptography.SymmetricAlgorithm, new()
        {
            System.Security.Cryptography.SymmetricAlgorithm symmetricAlgorithm;
            // Rfc2898DeriveBytes hands out consecutive bytes of one derived stream, so the key is
            // taken first and the IV comes from the bytes right after it.
            System.Security.Cryptography.DeriveBytes deriveBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(password, System.Text.Encoding.Unicode.GetBytes(salt));
            symmetricAlgorithm = new T();
            // Sizes are in bits, so shifting right by 3 converts them to bytes: a 256-bit key asks
            // for 32 bytes and a 128-bit block for a 16-byte IV.
            byte[] bytes = deriveBytes.GetBytes(symmetricAlgorithm.KeySize >> 3);
            byte[] bytes2 = deriveBytes.GetBytes(symmetricAlgorithm.BlockSize >> 3);
            System.Security.Cryptography.ICryptoTransform trans = symmetricAlgorithm.CreateEncryptor(bytes, bytes2);
            using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
            {
                using (System.Security.Cryptography.CryptoStream stream = new System.Security.Cryptography.CryptoStream(memoryStream, trans, System.Security.Cryptography.CryptoStreamMode.Write))
                {
                    // Disposing the writer, then the CryptoStream, flushes the text and writes the
                    // final padded block into the memory stream.
                    using (System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(stream, System.Text.Encoding.Unicode))
                    {
                        streamWriter.Write(plainText);
                    }
                }
                // This runs after the inner usings have closed, so the buffer holds the complete
                // ciphertext; ToArray still works on a closed MemoryStream.
                return System.Convert.ToBase64String(memoryStream.ToArray());
            }
        }

        public static string Decrypt<T>(string cipherText, string password, string salt) where T : System.Security.Cryptography.SymmetricAlgorithm, new()
        {
            System.Security.Cryptography.SymmetricAlgorithm symmetricAlgorithm;
            System.Security.Cryptography.DeriveBytes deriveBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(password, System.Text.Encoding.Unicode.GetBytes(salt));
            symmetricAlgorithm = new T();
            byte[] bytes = deriveBytes.GetBytes(symmetricAlgorithm.KeySize >> 3);
            byte[] bytes2 = deriveBytes.GetBytes(symmetricAlgorithm.BlockSize >> 3);
            // This must mirror Encrypt's derivation exactly. A mismatch in password, salt or T
            // usually shows up as a CryptographicException while reading, not as wrong text.
            System.Security.Cryptography.ICryptoTransform trans = symmetricAlgorithm.CreateDecryptor(bytes, bytes2);
            // FromBase64String throws FormatException on text that is not valid Base64.
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(System.Convert.FromBase64String(cipherText)))
            {
                using (System.Security.Cryptography.CryptoStream stream2 = new System.Security.Cryptography.CryptoStream(stream, trans, System.Security.Cryptography.CryptoStreamMode.Read))
                {
                    using (System.IO.StreamReader streamReader = new System.IO.StreamReader(stream2, System.Text.Encoding.Unicode))
                    {
                        return streamReader.ReadToEnd();
                    }
                }
            }
        }
    }
