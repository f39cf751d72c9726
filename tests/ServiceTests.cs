using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace JalneVia.Tests
{
    // UpdateCore.Site is shared, so everything that talks to the service stand-in stays in this class.
    public class ServiceTests : IDisposable
    {
        readonly UpdateService service = new UpdateService();
        readonly string root = Path.Combine(Path.GetTempPath(), "alvizo-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Each instance starts its own listener on a free port, so Site is pointed at it before
        /// any test runs.
        /// </summary>
        public ServiceTests() { UpdateCore.Site = service.Address; }

        public void Dispose()
        {
            service.Dispose();
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        /// <summary>
        /// Collects progress messages in the order reported, for the count and format checks.
        /// </summary>
        sealed class Log : List<string>, IProgress<string>
        {
            public void Report(string value) => Add(value);
        }

        /// <summary>
        /// With 100-byte parts the encrypted package spans several parts. A fresh GUID makes each
        /// published package different.
        /// </summary>
        Envelope Publish() => service.Publish(ApplyTests.Folder(Path.Combine(root, "release"), "ALVIZO.exe", "new exe", "ALVIZO.dll", "new dll", "lib/x.txt", Guid.NewGuid().ToString()), "2.0", 100);

        async Task<string> Refusal(Envelope envelope) => (await Assert.ThrowsAsync<Exception>(() => UpdateCore.Download(envelope, Path.Combine(root, "download"), new Log(), service.PublicBlob))).Message;

        [Fact]
        public async Task DownloadFetchesTheReleaseThatApplyInstalls()
        {
            var envelope = Publish();
            var log = new Log();
            string zip = await UpdateCore.Download(envelope, Path.Combine(root, "download"), log, service.PublicBlob);

            // The last report reads "n / n", where n equals the number of reports, so every step
            // was reported before the last one.
            Assert.True(log.Count >= 2);
            Assert.Equal("Downloading update " + log.Count + " / " + log.Count, log[log.Count - 1]);
            // The decrypted zip must match the package hash in the signed manifest.
            Assert.Equal(UpdateCore.Verify(envelope, service.PublicBlob).Package.sha256, UpdateCore.HashFile(zip));
            Assert.False(File.Exists(Path.Combine(root, "download", "package.enc")));
            // Download clears the envelope's key once the package is decrypted.
            Assert.Null(envelope.Key);

            string target = ApplyTests.Folder(Path.Combine(root, "install"), "ALVIZO.exe", "old exe", "ALVIZO.dll", "old dll");
            UpdateCore.Apply(new Ready { Target = target, Archive = zip, Payload = envelope.Payload, Signature = envelope.Signature }, service.PublicBlob);
            Assert.Equal("new exe", File.ReadAllText(Path.Combine(target, "ALVIZO.exe")));
        }

        [Fact]
        public async Task DownloadRefusesWrongKeysAndChangedParts()
        {
            var envelope = Publish();
            // A wrong key of the right length is rejected by the package HMAC.
            envelope.Key = Convert.ToBase64String(new byte[32]);
            Assert.Equal("Update package authentication failed.", await Refusal(envelope));
            // A key of the wrong length gets the authorization message instead.
            envelope.Key = Convert.ToBase64String(new byte[16]);
            Assert.Equal("Invalid update authorization.", await Refusal(envelope));

            // Parts holds the arrays that Serve sends, so flipping a bit in place changes what is
            // downloaded. The 16-byte key is still set, so the part check must report first.
            foreach (var part in service.Parts.Values) part[0] ^= 1;
            Assert.Equal("Downloaded update failed verification.", await Refusal(envelope));
        }

        [Fact]
        public async Task CheckSendsTheInstalledLicenceAndShowsTheServicesRefusal()
        {
            string target = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
            Assert.Equal("No installed licence found. Activate ALVIZO first using your existing key.", (await Assert.ThrowsAsync<Exception>(() => UpdateCore.Check(target))).Message);

            // Mono's registry stands in for the Windows one, which holds the PC identity.
            const string cryptography = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography";
            // The MachineGuid value is set only when missing, so an existing identity is kept.
            if (Registry.GetValue(cryptography, "MachineGuid", null) == null) Registry.SetValue(cryptography, "MachineGuid", Guid.NewGuid().ToString());
            // Older installations keep the licence as alvizo.mcclic.
            File.WriteAllText(Path.Combine(target, "alvizo.mcclic"), UpdateCore.Json.Serialize(new Envelope { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"InstallationId\":\"12345\"}")), Signature = "" }));

            Assert.Equal("This licence is not entitled to updates.", (await Assert.ThrowsAsync<Exception>(() => UpdateCore.Check(target))).Message);
            Assert.Contains("\"machine\":\"" + UpdateCore.Machine() + "\",\"installation\":\"12345\"", service.Received);
        }
    }
}
