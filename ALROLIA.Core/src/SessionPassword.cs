/*
 * Holds one random six-character password per process, created from a cryptographic random source
 * the first time Current is read and replaced by Regenerate. Verify compares an offered string
 * with the stored one.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ALROLIA.Core
{
    /// <summary>
    /// Manages the 6-character session password for this machine.
    /// </summary>
    public static class SessionPassword
    {
        /// <summary>
        /// The alphabet has 31 symbols, with I, L, O, 0 and 1 left out, so there are 31^6 =
        /// 887,503,681 possible passwords.
        /// </summary>
        private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        private const int Length = 6;
        private static readonly object _lock = new object();
        private static string _current;

        public static string Current
        {
            get
            {
                lock (_lock)
                {
                    // The value is created on first read. Reads and Regenerate hold the lock, so
                    // two threads never see different first values.
                    if (_current == null)
                        _current = Generate();
                    return _current;
                }
            }
        }

        public static string Regenerate()
        {
            lock (_lock)
            {
                _current = Generate();
                return _current;
            }
        }

        private static string Generate()
        {
            var sb = new StringBuilder(Length);
            for (int i = 0; i < Length; i++)
                sb.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
            return sb.ToString();
        }

        public static bool Verify(string offered)
        {
            if (string.IsNullOrEmpty(offered)) return false;
            string expected;
            // Verify reads the field directly and never generates a value, so until Current or
            // Regenerate has run, every offer is rejected.
            lock (_lock) { expected = _current; }
            if (expected == null) return false;

            // Only the offered side is trimmed and upper-cased, so " abc234 " matches a stored
            // "ABC234".
            var a = Encoding.UTF8.GetBytes(offered.Trim().ToUpperInvariant());
            var b = Encoding.UTF8.GetBytes(expected);
            return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
        }
    }
}
