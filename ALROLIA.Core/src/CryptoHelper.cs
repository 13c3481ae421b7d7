using System;
using System.Security.Cryptography;

namespace ALROLIA.Core
{
    /// <summary>
    /// AES-256-GCM AEAD for the ALROLIA wire format.
    ///
    /// Wire layout: [ Nonce(12) | Tag(16) | Ciphertext ]
    ///
    /// Nonce uses a random 12-byte IV per message.
    ///
    /// Every Decrypt verifies the GCM tag before releasing any plaintext.
    /// </summary>
    public static class CryptoHelper
    {
        private const int NONCE_SIZE = 12;
        private const int TAG_SIZE = 16;

        /// <summary>
        /// Throws on a bad key or null plaintext, unlike Decrypt, which returns null.
        /// </summary>
        public static byte[] Encrypt(byte[] plaintext, byte[] key)
        {
            if (key == null || key.Length != 32)
                throw new ArgumentException("Key must be 32 bytes (AES-256)");
            if (plaintext == null)
                throw new ArgumentNullException(nameof(plaintext));

            // A fresh random nonce per message is what keeps one key usable for many messages
            // under GCM.
            byte[] nonce = RandomNumberGenerator.GetBytes(NONCE_SIZE);
            byte[] ciphertext = new byte[plaintext.Length];
            byte[] tag = new byte[TAG_SIZE];

            using (var gcm = new AesGcm(key, TAG_SIZE))
            {
                gcm.Encrypt(nonce, plaintext, ciphertext, tag);
            }

            // Output is 28 bytes larger than the plaintext, e.g. 100 bytes in becomes 128 bytes
            // out.
            byte[] output = new byte[NONCE_SIZE + TAG_SIZE + ciphertext.Length];
            Buffer.BlockCopy(nonce, 0, output, 0, NONCE_SIZE);
            Buffer.BlockCopy(tag, 0, output, NONCE_SIZE, TAG_SIZE);
            Buffer.BlockCopy(ciphertext, 0, output, NONCE_SIZE + TAG_SIZE, ciphertext.Length);
            return output;
        }

        /// <summary>
        /// Decrypt and verify. Returns null on any failure (bad length, tampered tag, wrong key).
        /// Never returns partial plaintext with a failed tag.
        /// </summary>
        public static byte[] Decrypt(byte[] payload, byte[] key)
        {
            if (key == null || key.Length != 32) return null;
            // 28 bytes is the minimum valid payload, which decrypts to empty plaintext.
            if (payload == null || payload.Length < NONCE_SIZE + TAG_SIZE) return null;

            try
            {
                byte[] nonce = new byte[NONCE_SIZE];
                byte[] tag = new byte[TAG_SIZE];
                byte[] ciphertext = new byte[payload.Length - NONCE_SIZE - TAG_SIZE];
                Buffer.BlockCopy(payload, 0, nonce, 0, NONCE_SIZE);
                Buffer.BlockCopy(payload, NONCE_SIZE, tag, 0, TAG_SIZE);
                Buffer.BlockCopy(payload, NONCE_SIZE + TAG_SIZE, ciphertext, 0, ciphertext.Length);

                byte[] plaintext = new byte[ciphertext.Length];
                using (var gcm = new AesGcm(key, TAG_SIZE))
                {
                    // Throws on a tag mismatch, which the catch turns into null.
                    gcm.Decrypt(nonce, ciphertext, tag, plaintext);
                }
                return plaintext;
            }
            catch
            {
                return null; // Tag mismatch — tampered or wrong key. Drop silently.
            }
        }

        /// <summary>
        /// Both aliases use the same random-nonce format as Encrypt and Decrypt.
        /// </summary>
        public static byte[] EncryptWithDynamicIV(byte[] plainBytes, byte[] key) => Encrypt(plainBytes, key);
        public static byte[] DecryptWithDynamicIV(byte[] cipherBytesWithIV, byte[] key) => Decrypt(cipherBytesWithIV, key);
    }
}
