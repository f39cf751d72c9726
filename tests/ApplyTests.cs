using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace JalneVia.Tests
{
    public class ApplyTests : IDisposable
    {
        readonly UpdateService service = new UpdateService();
        readonly string root = Path.Combine(Path.GetTempPath(), "alvizo-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            service.Dispose();
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Takes name and text in pairs, so an odd count throws on the last name. It creates
        /// subfolders as needed, so "lib/x.txt" makes folder/lib, and it returns folder so calls
        /// can be nested.
        /// </summary>
        internal static string Folder(string folder, params string[] namesAndTexts)
        {
            for (int i = 0; i < namesAndTexts.Length; i += 2)
            {
                string file = Path.Combine(folder, namesAndTexts[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, namesAndTexts[i + 1]);
            }
            return folder;
        }

        // An install of the old application, and a downloaded release that replaces it and adds two files.
        Ready Prepare(string version)
        {
            string zip = Path.Combine(root, "application.zip");
            // Pack writes root/application.zip, so Prepare can run only once per test, because the
            // zip must not exist yet.
            var signed = service.Sign(service.Pack(Folder(Path.Combine(root, "release"), "ALVIZO.exe", "new exe", "ALVIZO.dll", "new dll", "a.txt", "added", "lib/x.txt", "added"), version, zip));
            return new Ready { Target = Folder(Path.Combine(root, "install"), "ALVIZO.exe", "old exe", "ALVIZO.dll", "old dll"), Archive = zip, Payload = signed.Payload, Signature = signed.Signature };
        }

        /// <summary>
        /// Assert.Throws matches only the exact type Exception, not a subclass, and gives back its
        /// message for comparison.
        /// </summary>
        string Refusal(Ready ready) => Assert.Throws<Exception>(() => UpdateCore.Apply(ready, service.PublicBlob)).Message;

        [Fact]
        public void ApplyInstallsTheReleaseAndBacksUpWhatItReplaces()
        {
            var ready = Prepare("2.0");
            string backup = UpdateCore.Apply(ready, service.PublicBlob);

            Assert.Equal("new exe", File.ReadAllText(Path.Combine(ready.Target, "ALVIZO.exe")));
            Assert.Equal("added", File.ReadAllText(Path.Combine(ready.Target, "lib", "x.txt")));
            // The backup holds only the files the release overwrote. a.txt was new, so it has no
            // old copy.
            Assert.StartsWith(Path.Combine(ready.Target, "Updates", "Backups"), backup);
            Assert.Equal("old exe", File.ReadAllText(Path.Combine(backup, "ALVIZO.exe")));
            Assert.False(File.Exists(Path.Combine(backup, "a.txt")));
            Assert.Contains("\"VersionUpdated\":\"2.0\"", File.ReadAllText(Path.Combine(ready.Target, "software-update-result.json")));
        }

        [Fact]
        public void ApplyRefusesBeforeReplacingAnything()
        {
            var ready = Prepare("1.0.0.0");
            string exe = Path.Combine(ready.Target, "ALVIZO.exe"), dll = Path.Combine(ready.Target, "ALVIZO.dll");

            // Each refusal is set up alone and undone before the next, so every expected message
            // is caused by exactly one fault.
            File.Delete(exe);
            Assert.Equal("Selected ALVIZO installation does not exist.", Refusal(ready));

            // Running a copy of sleep from the install's exe path keeps a process alive for 30
            // seconds. Apply must see it as a running dashboard.
            File.Copy("/bin/sleep", exe);
            using (var kiosk = Process.Start(exe, "30"))
            {
                Assert.Equal("Close BOTH ALVIZO dashboards and retry. The existing application has not been replaced.", Refusal(ready));
                // The process is killed and awaited before the exe is rewritten, so the file is no
                // longer in use.
                kiosk.Kill();
                kiosk.WaitForExit();
            }
            File.WriteAllText(exe, "old exe");

            // The installed dll's assembly version, 1.0.0.0, is the release's own.
            File.Copy(typeof(UpdateCore).Assembly.Location, dll, true);
            Assert.Equal("ALVIZO is already on this version or newer.", Refusal(ready));
            File.WriteAllText(dll, "old dll");

            // One extra byte changes the zip's hash from the sha256 that Pack put into the signed
            // manifest.
            File.AppendAllText(ready.Archive, " ");
            Assert.Equal("Update archive changed after download.", Refusal(ready));
            // After four refusals the old exe must be untouched.
            Assert.Equal("old exe", File.ReadAllText(exe));
        }

        [Fact]
        public void ApplyRollsBackAnInstallThatFailsPartWay()
        {
            var ready = Prepare("2.0");
            // A file where the release needs the folder lib stops the install after a.txt.
            Folder(ready.Target, "lib", "not a folder");

            // ThrowsAny accepts any IOException subtype, since the exact type raised for this kind
            // of clash can differ.
            Assert.ThrowsAny<IOException>(() => UpdateCore.Apply(ready, service.PublicBlob));
            Assert.Equal("old exe", File.ReadAllText(Path.Combine(ready.Target, "ALVIZO.exe")));
            // a.txt was written before the failure, so its absence shows that the rollback removes
            // added files as well as restoring replaced ones.
            Assert.False(File.Exists(Path.Combine(ready.Target, "a.txt")));
            Assert.Contains("\"Status\":\"Failed\"", File.ReadAllText(Path.Combine(ready.Target, "software-update-result.json")));
        }
    }
}
