// Stand-in for System.Security.Cryptography.AesGcm, which net48 lacks: AES-GCM through
// BouncyCastle, with only the members CryptoHelper calls. See README (stubs).
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography
{
    public sealed class AesGcm : IDisposable
    {
        private byte[] _key;
        private readonly int _tagSize;

        /// <summary>
        /// The key size, the tag size and the nonce length are not checked here. .NET's AesGcm
        /// rejects a bad key or tag size in its constructor and rejects any nonce that is not 12
        /// bytes.
        /// </summary>
        public AesGcm(byte[] key, int tagSizeInBytes)
        {
            _key = (byte[])key.Clone();
            _tagSize = tagSizeInBytes;
        }

        public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag)
        {
            var gcm = Init(true, nonce);
            var output = new byte[gcm.GetOutputSize(plaintext.Length)];
            int n = gcm.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
            gcm.DoFinal(output, n);
            // BouncyCastle appends the tag to the ciphertext; .NET hands them out separately.
            Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
            Buffer.BlockCopy(output, plaintext.Length, tag, 0, _tagSize);
        }

        public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext)
        {
            var gcm = Init(false, nonce);
            var input = new byte[ciphertext.Length + tag.Length];
            Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, input, ciphertext.Length, tag.Length);
            var output = new byte[gcm.GetOutputSize(input.Length)];
            try
            {
                int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
                gcm.DoFinal(output, n);
            }
            catch (InvalidCipherTextException ex)
            {
                throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", ex);
            }
            Buffer.BlockCopy(output, 0, plaintext, 0, plaintext.Length);
        }

        private GcmBlockCipher Init(bool forEncryption, byte[] nonce)
        {
            if (_key == null) throw new ObjectDisposedException(nameof(AesGcm));
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(forEncryption, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce));
            return gcm;
        }

        public void Dispose()
        {
            if (_key != null) Array.Clear(_key, 0, _key.Length);
            _key = null;
        }
    }
}
