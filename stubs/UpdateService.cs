// Stand-in for the update service, which can't be had here: its own P-256 key signs release manifests
// as the service does. Compiled into the test project only.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace JalneVia.Tests
{
    public sealed class UpdateService
    {
        readonly AsymmetricCipherKeyPair pair;

        public UpdateService()
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(NistNamedCurves.GetByName("P-256")), new SecureRandom()));
            pair = generator.GenerateKeyPair();
            var q = ((ECPublicKeyParameters)pair.Public).Q.Normalize();
            // ECS1: the magic "ECS1", the key length 32 (little-endian), then X and Y.
            PublicBlob = new byte[] { 0x45, 0x43, 0x53, 0x31, 32, 0, 0, 0 }.Concat(BigIntegers.AsUnsignedByteArray(32, q.AffineXCoord.ToBigInteger())).Concat(BigIntegers.AsUnsignedByteArray(32, q.AffineYCoord.ToBigInteger())).ToArray();
        }

        public byte[] PublicBlob { get; }

        /// <summary>
        /// Zips a release folder into zip and lists its files, with the package hash of that zip.
        /// </summary>
        public Release Pack(string folder, string version, string zip)
        {
            ZipFile.CreateFromDirectory(folder, zip);
            var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new ReleaseFile { Path = f.Substring(folder.Length + 1).Replace('\\', '/'), Sha256 = UpdateCore.HashFile(f), Size = new FileInfo(f).Length }).ToArray();
            return new Release { Product = "ALVIZO Update", Version = version, Files = files, Package = new Package { version = version, sha256 = UpdateCore.HashFile(zip) } };
        }

        /// <summary>
        /// The manifest JSON as the Payload, signed over its bytes in the IEEE P1363 form (r then s).
        /// </summary>
        public Envelope Sign(Release release)
        {
            byte[] data = Encoding.UTF8.GetBytes(UpdateCore.Json.Serialize(release));
            var signer = new DsaDigestSigner(new ECDsaSigner(), new Sha256Digest(), PlainDsaEncoding.Instance);
            signer.Init(true, pair.Private);
            signer.BlockUpdate(data, 0, data.Length);
            return new Envelope { Payload = Convert.ToBase64String(data), Signature = Convert.ToBase64String(signer.GenerateSignature()) };
        }
    }
}
