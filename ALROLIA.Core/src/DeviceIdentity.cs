using System;
using System.IO;
using System.Security.Cryptography;

namespace ALROLIA.Core
{
    /// <summary>
    /// Per-user P-256 signing key kept DPAPI-protected on disk, created on first use, with ids
    /// derived from its public key.
    /// </summary>
    public static class DeviceIdentity
    {
        private static readonly object _lock = new object();
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALROLIA");
        private static readonly string KeyFile = Path.Combine(Dir, "device.key");

        private static ECDsa _key;
        private static string _deviceId;
        private static string _numericId;
        private static string _publicKeyB64;

        /// <summary>
        /// Sixteen hex characters taken from the first 8 bytes of SHA-256 over the public key.
        /// </summary>
        public static string DeviceId { get { EnsureLoaded(); return _deviceId; } }

        /// <summary>
        /// A short, human-typable id derived from the same public key as DeviceId —
        /// what an operator reads out to a customer over the phone. Cosmetic only:
        /// authentication always uses the full DeviceId / public key, never this.
        /// </summary>
        public static string NumericId { get { EnsureLoaded(); return _numericId; } }

        /// <summary>NumericId formatted "xxx xxx xxx" for display. Falls back to NumericId
        /// itself if it isn't a well-formed 9-digit id.</summary>
        public static string NumericIdPretty
        {
            get
            {
                string n = NumericId;
                if (n == null || n.Length != 9) return n;
                return $"{n.Substring(0, 3)} {n.Substring(3, 3)} {n.Substring(6, 3)}";
            }
        }

        /// <summary>Number of 9-digit ids (100000000..999999999), so the id never has
        /// a leading zero.</summary>
        private const ulong NumericIdSpace = 900_000_000UL;

        internal static string DeriveNumericId(byte[] spki)
        {
            byte[] hash = SHA256.HashData(spki);
            // First 8 bytes of the hash as an unsigned value, top bit cleared.
            ulong v = BitConverter.ToUInt64(hash, 0) & 0x7FFFFFFFFFFFFFFFUL;
            // Maps into 100000000..999999999, e.g. a remainder of 0 gives 100000000.
            return (v % NumericIdSpace + 100_000_000UL).ToString();
        }
        public static string PublicKeyBase64 { get { EnsureLoaded(); return _publicKeyB64; } }

        public static byte[] Sign(byte[] challenge)
        {
            EnsureLoaded();
            lock (_lock)
            {
                // Signing is serialized under the same lock that guards loading.
                return _key.SignData(challenge, HashAlgorithmName.SHA256);
            }
        }

        public static bool Verify(string publicKeyBase64, byte[] challenge, byte[] signature)
        {
            if (string.IsNullOrEmpty(publicKeyBase64) || challenge == null || signature == null) return false;
            try
            {
                using (var ecdsa = ECDsa.Create())
                {
                    // Expects a base64 SubjectPublicKeyInfo; bad base64 or key data returns false
                    // instead of throwing.
                    ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
                    return ecdsa.VerifyData(challenge, signature, HashAlgorithmName.SHA256);
                }
            }
            catch { return false; }
        }

        public static string IdFromPublicKey(string publicKeyBase64)
        {
            if (string.IsNullOrEmpty(publicKeyBase64)) return null;
            try { return DeriveId(Convert.FromBase64String(publicKeyBase64)); }
            catch { return null; }
        }

        public static byte[] NewChallenge() => RandomNumberGenerator.GetBytes(32);

        private static string DeriveId(byte[] spki)
        {
            byte[] hash = SHA256.HashData(spki);
            return Convert.ToHexString(hash, 0, 8); // 16 hex chars
        }

        private static void EnsureLoaded()
        {
            lock (_lock)
            {
                // Loaded once per process; every later call returns at once.
                if (_key != null) return;
                ECDsa loaded = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                bool ok = false;
                try
                {
                    if (File.Exists(KeyFile))
                    {
                        byte[] octets = ProtectedData.Unprotect(File.ReadAllBytes(KeyFile), null, DataProtectionScope.CurrentUser);
                        loaded.ImportECPrivateKey(octets, out _);
                        ok = true;
                    }
                }
                catch { ok = false; }

                // A missing, unreadable or unprotectable key file is replaced by a new key, which
                // changes every id derived from it.
                if (!ok)
                {
                    loaded.Dispose();
                    loaded = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    try
                    {
                        Directory.CreateDirectory(Dir);
                        byte[] octets = loaded.ExportECPrivateKey();
                        File.WriteAllBytes(KeyFile, ProtectedData.Protect(octets, null, DataProtectionScope.CurrentUser));
                        // Private key bytes are wiped once written.
                        CryptographicOperations.ZeroMemory(octets);
                    }
                    catch { } // can't persist — identity still works for this session only
                }

                byte[] spki = loaded.ExportSubjectPublicKeyInfo();
                _publicKeyB64 = Convert.ToBase64String(spki);
                _deviceId = DeriveId(spki);
                _numericId = DeriveNumericId(spki);
                // Assigned last so the early-return check passes only when all derived fields are
                // already set.
                _key = loaded;
            }
        }
    }
}
