/*
 * Tests UpdateCore.Verify on manifests signed by one shared UpdateService key. An untouched
 * manifest must pass. An edited payload or the wrong key must fail the signature check. Each rule
 * break, signed validly, must get its own message.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace JalneVia.Tests
{
    public class VerifyTests
    {
        /// <summary>
        /// Static, so one key pair and listener serve every test in the class.
        /// </summary>
        static readonly UpdateService service = new UpdateService();

        /// <summary>
        /// The hashes are placeholder lowercase hex and sizes are small, so only the changes in
        /// each case break a rule.
        /// </summary>
        static Release Manifest() => new Release
        {
            Product = "ALVIZO Update",
            Version = "2.0",
            Files = new[] { "ALVIZO.exe", "ALVIZO.dll", "lib/x.txt" }.Select(p => new ReleaseFile { Path = p, Sha256 = new string('a', 64), Size = 10 }).ToArray(),
            Package = new Package { version = "2.0" }
        };

        /// <summary>
        /// The release is re-signed after changing, so the signature is valid and any refusal comes
        /// from a manifest rule.
        /// </summary>
        string Refusal(Release release) => Assert.Throws<Exception>(() => UpdateCore.Verify(service.Sign(release), service.PublicBlob)).Message;

        [Fact]
        public void VerifyAcceptsOnlyAnUnchangedManifestUnderItsSignersKey()
        {
            var signed = service.Sign(Manifest());
            Assert.Equal(3, UpdateCore.Verify(signed, service.PublicBlob).Files.Length);

            var changed = new Envelope { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(signed.Payload)).Replace("lib/x.txt", "lib/y.txt"))), Signature = signed.Signature };
            Assert.Equal("Update signature is invalid.", Assert.Throws<Exception>(() => UpdateCore.Verify(changed, service.PublicBlob)).Message);
            Assert.Equal("Update signature is invalid.", Assert.Throws<Exception>(() => UpdateCore.Verify(signed)).Message);
        }

        [Fact]
        public void VerifyRefusesManifestsThatBreakItsRules()
        {
            // Each case changes a fresh manifest once. Uppercase hex and "alvizo.EXE" show that
            // hashes and paths are checked by case.
            var cases = new (Action<Release> change, string message)[]
            {
                (r => r.Product = "Other", "Invalid update manifest."),
                (r => r.Package.version = "1.9", "Invalid update manifest."),
                (r => r.Files = r.Files.Take(2).ToArray(), "Invalid update manifest."),
                (r => r.Files[2].Path = "alvizo.EXE", "Unsafe update file list."),
                (r => r.Files[2].Path = "../x.txt", "Unsafe update file list."),
                (r => r.Files[2].Sha256 = new string('A', 64), "Unsafe update file list."),
                (r => r.Files[1].Path = "Other.dll", "Invalid application update contents."),
                (r => { foreach (var f in r.Files) f.Size = 300000000; }, "Invalid application update contents."),
            };
            foreach (var (change, message) in cases)
            {
                var release = Manifest();
                change(release);
                Assert.Equal(message, Refusal(release));
            }
        }
    }
}
