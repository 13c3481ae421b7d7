/*
 * Hashes and checks passwords with Argon2id, and tests new passwords against length and
 * character-class rules. HashPassword writes a self-describing string holding the cost settings,
 * salt and hash; VerifyPassword parses that string back, reruns Argon2id with the stored settings
 * and compares the results in constant time.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace ALROLIA.Core
{
    public static class PasswordHelper
    {
        private const int SALT_SIZE = 16;
        private const int HASH_SIZE = 32;
        private const int ITERATIONS = 3;
        /// <summary>
        /// MemorySize is given in kilobytes, so 65536 is 64 MB per hash.
        /// </summary>
        private const int MEMORY_KB = 65536;   // 64 MB
        private const int PARALLELISM = 4;
        /// <summary>
        /// Both HashPassword and ValidatePasswordStrength read this minimum.
        /// </summary>
        public const int MIN_PASSWORD_LENGTH = 8;   // single source of truth

        /// <summary>
        /// Generate a new random salt + compute Argon2id hash.
        /// Stored format: "argon2id$v=1$m=65536,t=3,p=4$&lt;b64salt&gt;$&lt;b64hash&gt;"
        /// </summary>
        public static string HashPassword(string password)
        {
            // Empty or short passwords throw rather than being hashed.
            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("Password cannot be empty");
            if (password.Length < MIN_PASSWORD_LENGTH)
                throw new ArgumentException($"Password must be at least {MIN_PASSWORD_LENGTH} characters");

            // A fresh 16-byte random salt is drawn for every call, so hashing the same password
            // twice gives different strings.
            byte[] salt = RandomNumberGenerator.GetBytes(SALT_SIZE);

            using var argon2id = new Argon2id(Encoding.UTF8.GetBytes(password))
            {
                Salt = salt,
                DegreeOfParallelism = PARALLELISM,
                Iterations = ITERATIONS,
                MemorySize = MEMORY_KB
            };
            byte[] hash = argon2id.GetBytes(HASH_SIZE);

            // The cost settings are stored in the string, so existing hashes keep verifying if
            // these constants change.
            return $"argon2id$v=1$m={MEMORY_KB},t={ITERATIONS},p={PARALLELISM}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
        }

        public static bool VerifyPassword(string password, string storedHash)
        {
            // Empty input returns false without throwing.
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(storedHash))
                return false;

            try
            {
                string[] parts = storedHash.Split('$');
                // Splitting on $ must give exactly five fields, the first being argon2id.
                if (parts.Length != 5 || parts[0] != "argon2id") return false;

                var p = parts[2].Split(',');
                // Substring(2) removes the "m=", "t=" and "p=" prefixes; for "m=65536" it gives
                // 65536.
                int mem   = int.Parse(p[0].Substring(2));
                int iter  = int.Parse(p[1].Substring(2));
                int para  = int.Parse(p[2].Substring(2));
                byte[] salt = Convert.FromBase64String(parts[3]);
                byte[] hash = Convert.FromBase64String(parts[4]);

                using var argon2id = new Argon2id(Encoding.UTF8.GetBytes(password))
                {
                    Salt = salt,
                    DegreeOfParallelism = para,
                    Iterations = iter,
                    MemorySize = mem
                };
                // The stored hash's length decides the output size, so both arrays compare at
                // equal length.
                byte[] computed = argon2id.GetBytes(hash.Length);

                // Constant-time compare — never == on secrets (timing side-channel)
                return CryptographicOperations.FixedTimeEquals(computed, hash);
            }
            catch
            {
                // Any parse or decode error counts as a failed match.
                return false;
            }
        }

        /// <summary>
        /// Returns null when the password is acceptable, or else the first rule it breaks.
        /// </summary>
        public static string? ValidatePasswordStrength(string password)
        {
            if (string.IsNullOrEmpty(password))
                return "Password cannot be empty";
            if (password.Length < MIN_PASSWORD_LENGTH)
                return $"Password must be at least {MIN_PASSWORD_LENGTH} characters";
            if (password.Length > 128)
                return "Password too long (max 128)";

            int strength = 0;
            if (password.IndexOfAny("abcdefghijklmnopqrstuvwxyz".ToCharArray()) >= 0) strength++;
            if (password.IndexOfAny("ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray()) >= 0) strength++;
            if (password.IndexOfAny("0123456789".ToCharArray()) >= 0) strength++;
            if (password.IndexOfAny("!@#$%^&*()-_=+[]{};:,.<>?/\\|`~".ToCharArray()) >= 0) strength++;

            // Needs at least three of the four classes; "abcdefgh1" has only two and is rejected.
            if (strength < 3)
                return "Password must contain at least 3 of: lowercase, uppercase, digits, symbols";

            // Deny obvious common patterns
            string[] weak = { "password", "12345678", "qwerty", "admin", "letmein", "welcome", "monkey", "1234" };
            foreach (var w in weak)
                if (password.ToLower().Contains(w))
                    return "Password contains a commonly used weak pattern";

            return null;
        }
    }
}
