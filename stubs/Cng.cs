// Stand-in for Windows CNG, which Mono does not implement: CngKey imports an ECS1 (P-256 public) blob
// and ECDsaCng checks IEEE P1363 (r then s) signatures, the verification handed on to BouncyCastle.
// Compiled into src/Updater.csproj only off Windows, so the Windows build keeps the real CNG.
using System;
using System.Linq;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography
{
    internal sealed class CngKey : IDisposable
    {
        internal ECPublicKeyParameters Key { get; private set; }

        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            // ECS1 is the magic "ECS1", the key length 32 (little-endian), then X and Y of 32 bytes each.
            if (format != CngKeyBlobFormat.EccPublicBlob || keyBlob.Length != 72 || !keyBlob.Take(8).SequenceEqual(new byte[] { 0x45, 0x43, 0x53, 0x31, 32, 0, 0, 0 })) { throw new CryptographicException("Only an ECS1 P-256 public blob is supported."); }
            var curve = NistNamedCurves.GetByName("P-256");
            var point = curve.Curve.CreatePoint(new BigInteger(1, keyBlob, 8, 32), new BigInteger(1, keyBlob, 40, 32));
            return new CngKey { Key = new ECPublicKeyParameters(point, new ECDomainParameters(curve)) };
        }

        public void Dispose() { }
    }

    internal sealed class ECDsaCng : IDisposable
    {
        readonly CngKey key;

        public ECDsaCng(CngKey key) { this.key = key; }

        public CngAlgorithm HashAlgorithm { get; set; } = CngAlgorithm.Sha256;

        public bool VerifyData(byte[] data, byte[] signature)
        {
            if (HashAlgorithm != CngAlgorithm.Sha256) { throw new CryptographicException("Only SHA-256 is supported."); }
            var signer = new DsaDigestSigner(new ECDsaSigner(), new Sha256Digest(), PlainDsaEncoding.Instance);
            signer.Init(false, key.Key);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        public void Dispose() { }
    }
}
