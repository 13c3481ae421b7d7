using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace ALROLIA.Core
{
    /// <summary>
    /// One ephemeral P-256 ECDH key pair. Each side sends PublicKeyBytes (an uncompressed point)
    /// in the clear and derives the same AES-256 session key from the other's.
    /// </summary>
    public sealed class KeyExchange : IDisposable
    {
        private ECPrivateKeyParameters _private;
        private readonly ECDomainParameters _domain;

        public byte[] PublicKeyBytes { get; }

        public KeyExchange()
        {
            var gen = new ECKeyPairGenerator("ECDH");
            gen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            var pair = gen.GenerateKeyPair();
            _private = (ECPrivateKeyParameters)pair.Private;
            _domain = _private.Parameters;
            PublicKeyBytes = ((ECPublicKeyParameters)pair.Public).Q.GetEncoded(false);
        }

        /// <summary>
        /// SHA-256 of the shared x-coordinate: 32 bytes, the AES-256 key. Throws on a point that is
        /// not on the curve.
        /// </summary>
        public byte[] DeriveSharedKey(byte[] peerPublicKey)
        {
            if (_private == null) throw new ObjectDisposedException(nameof(KeyExchange));
            var point = _domain.Curve.DecodePoint(peerPublicKey);
            var agreement = new ECDHBasicAgreement();
            agreement.Init(_private);
            byte[] secret = BigIntegers.AsUnsignedByteArray(32,
                agreement.CalculateAgreement(new ECPublicKeyParameters(point, _domain)));
            try { return SHA256.HashData(secret); }
            finally { CryptographicOperations.ZeroMemory(secret); }
        }

        public void Dispose()
        {
            // BouncyCastle's big integers are immutable; dropping the only reference is the wipe.
            _private = null;
        }
    }
}
