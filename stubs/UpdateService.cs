// Stand-in for the update service, which can't be had here: its own P-256 key signs release manifests
// as the service does, and it serves published packages on 127.0.0.1. Like any licence server here, it
// refuses every update request. Compiled into the test project only.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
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
    public sealed class UpdateService : IDisposable
    {
        readonly AsymmetricCipherKeyPair pair;
        readonly HttpListener listener = new HttpListener();

        public UpdateService()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            listener.BeginGetContext(Serve, null);

            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(NistNamedCurves.GetByName("P-256")), new SecureRandom()));
            pair = generator.GenerateKeyPair();
            var q = ((ECPublicKeyParameters)pair.Public).Q.Normalize();
            // ECS1: the magic "ECS1", the key length 32 (little-endian), then X and Y.
            PublicBlob = new byte[] { 0x45, 0x43, 0x53, 0x31, 32, 0, 0, 0 }.Concat(BigIntegers.AsUnsignedByteArray(32, q.AffineXCoord.ToBigInteger())).Concat(BigIntegers.AsUnsignedByteArray(32, q.AffineYCoord.ToBigInteger())).ToArray();
        }

        public byte[] PublicBlob { get; }

        /// <summary>
        /// The address to set as UpdateCore.Site.
        /// </summary>
        public string Address { get; }

        /// <summary>
        /// The published package parts by the path they are served under.
        /// </summary>
        public Dictionary<string, byte[]> Parts { get; } = new Dictionary<string, byte[]>();

        /// <summary>
        /// The body of the last update request.
        /// </summary>
        public string Received { get; private set; }

        public void Dispose() => listener.Close();

        void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = listener.EndGetContext(result); listener.BeginGetContext(Serve, null); }
            catch (Exception) { return; }
            byte[] body;
            string path = context.Request.Url.AbsolutePath;
            if (context.Request.HttpMethod == "POST" && path == "/api/updates")
            {
                using (var reader = new StreamReader(context.Request.InputStream)) { Received = reader.ReadToEnd(); }
                context.Response.StatusCode = 403;
                body = Encoding.UTF8.GetBytes("This licence is not entitled to updates.");
            }
            else if (context.Request.HttpMethod != "GET" || !Parts.TryGetValue(path, out body))
            {
                context.Response.StatusCode = 404;
                body = new byte[0];
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Publishes a release folder: the zip is encrypted under a fresh key as a 16-byte IV followed by
        /// AES-CBC, authenticated with HMAC-SHA256 and served in parts of partSize bytes. Returns the
        /// signed manifest with the key.
        /// </summary>
        public Envelope Publish(string folder, string version, int partSize)
        {
            string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            Release release = Pack(folder, version, zip);
            byte[] key = new byte[32], package;
            using (var random = RandomNumberGenerator.Create()) { random.GetBytes(key); }
            using (Aes aes = Aes.Create())
            using (var output = new MemoryStream())
            {
                aes.Key = UpdateCore.Derive(key, "enc");
                output.Write(aes.IV, 0, 16);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write)) { byte[] plain = File.ReadAllBytes(zip); crypto.Write(plain, 0, plain.Length); }
                package = output.ToArray();
            }
            File.Delete(zip);
            using (var mac = new HMACSHA256(UpdateCore.Derive(key, "mac"))) { release.Package.hmac = UpdateCore.Hex(mac.ComputeHash(package)); }
            release.Package.size = package.Length;
            release.Package.parts = Enumerable.Range(0, (package.Length + partSize - 1) / partSize).Select(i =>
            {
                byte[] bytes = package.Skip(i * partSize).Take(partSize).ToArray();
                string path = "/installer-assets/" + version + "/part-" + (i + 1).ToString("000") + ".bin";
                Parts[path] = bytes;
                return new Part { path = path, sha256 = UpdateCore.Hash(bytes), size = bytes.Length };
            }).ToArray();
            Envelope envelope = Sign(release);
            envelope.Key = Convert.ToBase64String(key);
            return envelope;
        }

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
