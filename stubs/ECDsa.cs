// Stand-in for System.Security.Cryptography.ECDsa, which Mono 6.8 does not implement (its
// Create throws). P-256 through BouncyCastle, with only the members DeviceIdentity calls;
// declared in ALROLIA.Core so it takes precedence there over the imported System type.
// See README (stubs).
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace ALROLIA.Core
{
    public sealed class ECDsa : IDisposable
    {
        private static readonly Org.BouncyCastle.Asn1.DerObjectIdentifier Curve = SecObjectIdentifiers.SecP256r1;

        private ECPrivateKeyParameters _private;
        private ECPublicKeyParameters _public;

        public static ECDsa Create() => Create(ECCurve.NamedCurves.nistP256);

        /// <summary>Only P-256 is served; the new object holds a fresh key pair.</summary>
        public static ECDsa Create(ECCurve curve)
        {
            // The curve argument is never read. .NET's ECDsa.Create would make the key on the
            // curve it is given.
            var gen = new ECKeyPairGenerator("ECDSA");
            gen.Init(new ECKeyGenerationParameters(Curve, new SecureRandom()));
            AsymmetricCipherKeyPair pair = gen.GenerateKeyPair();
            return new ECDsa
            {
                _private = (ECPrivateKeyParameters)pair.Private,
                _public = (ECPublicKeyParameters)pair.Public
            };
        }

        /// <summary>RFC 5915 ECPrivateKey bytes, as .NET's ExportECPrivateKey gives them.</summary>
        public byte[] ExportECPrivateKey()
        {
            if (_private == null) throw new CryptographicException("No private key.");
            return PrivateKeyInfoFactory.CreatePrivateKeyInfo(_private).ParsePrivateKey().GetDerEncoded();
        }

        public void ImportECPrivateKey(ReadOnlySpan<byte> source, out int bytesRead)
        {
            byte[] der = source.ToArray();
            var structure = ECPrivateKeyStructure.GetInstance(der);
            _private = new ECPrivateKeyParameters("ECDSA", structure.GetKey(), Curve);
            var q = _private.Parameters.G.Multiply(_private.D).Normalize();
            _public = new ECPublicKeyParameters("ECDSA", q, Curve);
            // Set to the whole input's length, whereas .NET reports only the bytes the key
            // structure took.
            bytesRead = der.Length;
        }

        public byte[] ExportSubjectPublicKeyInfo() =>
            SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_public).GetDerEncoded();

        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            byte[] der = source.ToArray();
            _public = PublicKeyFactory.CreateKey(der) as ECPublicKeyParameters
                      ?? throw new CryptographicException("Not an EC public key.");
            _private = null;
            bytesRead = der.Length;
        }

        /// <summary>SHA-256 ECDSA in the IEEE P1363 (r||s) form that .NET produces.</summary>
        public byte[] SignData(byte[] data, HashAlgorithmName hash)
        {
            ISigner signer = NewSigner(hash);
            signer.Init(true, _private);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash)
        {
            ISigner signer = NewSigner(hash);
            signer.Init(false, _public);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        private static ISigner NewSigner(HashAlgorithmName hash)
        {
            // .NET also signs with SHA-384 and SHA-512; this stub refuses every hash but SHA-256.
            if (hash != HashAlgorithmName.SHA256) throw new CryptographicException("Only SHA-256 is served.");
            return SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        }

        public void Dispose()
        {
            _private = null;
            _public = null;
        }
    }
}
