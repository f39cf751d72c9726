/*
 * Checks for, downloads, verifies and installs signed application updates. Check posts the
 * installed licence and a hashed machine identity to the update service, and Verify checks the
 * ECDSA signature and limits of any manifest before it is used. Download fetches the package
 * parts, hashes each one, authenticates the whole file with an HMAC, and then AES-decrypts it into
 * a zip, using keys derived from the envelope's 32-byte key. Apply verifies the manifest again,
 * extracts into a temp staging folder, backs up the files it will overwrite, copies the new files
 * in, and rolls back in reverse order on failure. SafePath and Destination guard every path that
 * the manifest or archive names.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace JalneVia
{
    public static class UpdateCore
    {
        /// <summary>
        /// Base address for both the update API and the package parts; it is a mutable static, so
        /// changing it redirects every later call.
        /// </summary>
        public static string Site = "https://updates.example";

        /// <summary>
        /// Default verification key in CNG ECC public blob format, used by Verify when no key is
        /// passed in.
        /// </summary>
        public const string PublicBlob = "RUNTMSAAAACgZ0OfEboSLc8Hz8Z2BXuHM2XBx2rx8BsGTWoe/b80J4NuNFZnEN+4jvKbv3E8AN/le7JEzb61Gk3QfOPRM8F5";

        /// <summary>
        /// Returns lowercase hex, the form the manifest hashes are compared against with ordinal
        /// string equality.
        /// </summary>
        public static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(bytes));
            }
        }
        /// <summary>
        /// BitConverter yields "AB-CD"; removing the dashes and lowercasing turns {0xAB, 0xCD} into
        /// "abcd".
        /// </summary>
        public static string Hex(byte[] v)
        {
            return BitConverter.ToString(v).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Streams the file, so large archives are hashed without being loaded into memory.
        /// </summary>
        public static string HashFile(string path)
        {
            using (SHA256 sha = SHA256.Create())
            {
                using (var s = File.OpenRead(path))
                {
                    return Hex(sha.ComputeHash(s));
                }
            }
        }
        /// <summary>
        /// Computes SHA-256(key || UTF-8 label); Download uses the labels "mac" and "enc", so one
        /// 32-byte key yields separate 32-byte HMAC and AES keys.
        /// </summary>
        public static byte[] Derive(byte[] key, string label)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(key.Concat(Encoding.UTF8.GetBytes(label)).ToArray());
            }
        }
        /// <summary>
        /// Shared serializer for the envelope, manifest, request and result JSON.
        /// </summary>
        public static readonly WireJson Json = new WireJson();

        /// <summary>
        /// Prefixes the Windows MachineGuid, hashes it and uppercases the result, giving 64 hex
        /// characters; the raw GUID itself is not sent. Throws if the value is missing.
        /// </summary>
        public static string Machine()
        {
            string guid = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            if (string.IsNullOrWhiteSpace(guid)) { throw new Exception("Cannot read PC identity."); }
            return Hash(Encoding.UTF8.GetBytes("ALVIZO|" + guid)).ToUpperInvariant();
        }
        /// <summary>
        /// Checks the signature over the decoded payload bytes before any JSON parsing, then
        /// enforces the manifest rules. publicBlob replaces the built-in key.
        /// </summary>
        public static Release Verify(Envelope envelope, byte[] publicBlob = null)
        {
            byte[] data = Convert.FromBase64String(envelope.Payload);
            // The 1,000,000-byte cap applies before the signature check.
            if (data.Length > 1000000) { throw new Exception("Update manifest too large."); }
            using (CngKey key = CngKey.Import(publicBlob ?? Convert.FromBase64String(PublicBlob), CngKeyBlobFormat.EccPublicBlob))
            using (ECDsaCng ecdsa = new ECDsaCng(key)) { ecdsa.HashAlgorithm = CngAlgorithm.Sha256; if (!ecdsa.VerifyData(data, Convert.FromBase64String(envelope.Signature))) { throw new Exception("Update signature is invalid."); } }
            Release r = Json.Deserialize<Release>(Encoding.UTF8.GetString(data));
            Version v;
            // Requires the expected product name, a parseable version, 3 to 2000 files, and a
            // package version equal to the release version.
            if (r == null || r.Product != "ALVIZO Update" || !Version.TryParse(r.Version, out v) || r.Files == null || r.Files.Length < 3 || r.Files.Length > 2000 || r.Package == null || r.Package.version != r.Version) { throw new Exception("Invalid update manifest."); }
            // Case-insensitive, matching Windows paths, so "a.dll" and "A.DLL" count as
            // duplicates.
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long size = 0;
            foreach (ReleaseFile f in r.Files)
            {
                // Each entry must pass SafePath, be unique, be 0 to 300,000,000 bytes, and carry a
                // lowercase 64-character hex hash.
                if (!SafePath(f.Path) || !paths.Add(f.Path) || f.Size < 0 || f.Size > 300000000 || !Regex.IsMatch(f.Sha256 ?? "", "^[a-f0-9]{64}$")) { throw new Exception("Unsafe update file list."); }
                size += f.Size;
            }
            // At most 2000 files of 300,000,000 bytes each keeps the long sum far from overflow;
            // the total is capped at 800,000,000, and the application exe and dll must both be
            // listed.
            if (size > 800000000 || !paths.Contains("ALVIZO.exe") || !paths.Contains("ALVIZO.dll")) { throw new Exception("Invalid application update contents."); }
            return r;
        }
        /// <summary>
        /// Accepts only relative forward-slash paths of up to 220 characters. Empty segments (a
        /// leading slash or "//"), "." and "..", and segments that Windows would trim (a trailing
        /// dot or space) are rejected, as are control and wildcard characters. A denylist of data
        /// names, extensions and folders then protects licences, databases, backups and drawings:
        /// "bin/app.dll" passes, while "data/x.db" and "Backups/a.txt" fail.
        /// </summary>
        public static bool SafePath(string path)
        {
            // Backslashes and colons are rejected, which rules out drive letters and alternate
            // data streams.
            if (string.IsNullOrWhiteSpace(path) || path.Length > 220 || path.Contains("\\") || path.Contains(":")) { return false; }
            string[] parts = path.Split('/');
            if (parts.Any(s => s.Length == 0 || s == "." || s == ".." || s.EndsWith(".") || s.EndsWith(" ") || s.Any(c => c < 32 || "<>\"|?*".Contains(c)))) { return false; }
            string n = parts.Last().ToLowerInvariant();
            // The folder names are checked against every segment, the last one included.
            if (new[] { "mccms.db", "licence-token.json", "alvizo.mcclic", "activation-key.dpapi", "computer-identity.json", "admin-credential.json", "fingerprint-reader.json", "backup-settings.json", "software-update-result.json", "software-update-reports.json", "software-update-result.json.recorded" }.Contains(n) || n.EndsWith(".db") || n.EndsWith(".dpapi") || n.EndsWith(".mccbackup") || parts.Any(s => new[] { "backups", "updates", "drawings", "electricaldrawings" }.Contains(s.ToLowerInvariant()))) { return false; }
            return true;
        }
        /// <summary>
        /// Resolves relative under root and checks that the result has root plus a separator as its
        /// prefix. It then walks up from the target's parent to root and throws on any existing
        /// reparse-point folder, such as a junction or symlink, that could redirect writes.
        /// </summary>
        public static string Destination(string root, string relative)
        {
            if (!SafePath(relative)) { throw new Exception("Unsafe update path."); }
            // Trimming the separator makes root + separator a correct prefix whether the caller
            // passed "C:\App" or "C:\App\".
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { throw new Exception("Update path escaped installation."); }
            string p = Path.GetDirectoryName(target);
            // The loop checks root itself, then stops.
            while (p != null && p.Length >= root.Length)
            {
                if (Directory.Exists(p) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) { throw new Exception("Update destination contains a redirected folder."); }
                if (p.Equals(root, StringComparison.OrdinalIgnoreCase)) { break; }
                p = Path.GetDirectoryName(p);
            }
            return target;
        }
        /// <summary>
        /// Reports true if a process with that name runs from target's exe. If the module path
        /// can't be read, the process counts as running, so any doubt blocks the update.
        /// </summary>
        public static bool Running(string target)
        {
            foreach (Process p in Process.GetProcessesByName("ALVIZO"))
            {
                try
                {
                    if (string.Equals(Path.GetFullPath(p.MainModule.FileName), Path.Combine(Path.GetFullPath(target), "ALVIZO.exe"), StringComparison.OrdinalIgnoreCase)) { return true; }
                }
                catch { return true; }
                finally { p.Dispose(); }
            }
            return false;
        }
        public static Version InstalledVersion(string target)
        {
            // Reads the assembly version without loading the assembly; any failure yields 0.0, so
            // any release counts as newer.
            try { return AssemblyName.GetAssemblyName(Path.Combine(target, "ALVIZO.dll")).Version; } catch { return new Version(0, 0); }
        }
        /// <summary>
        /// Prefers licence-token.json over alvizo.mcclic and sends the envelope text unchanged,
        /// together with the machine identifier and the InstallationId from its payload.
        /// </summary>
        public static async Task<Envelope> Check(string target)
        {
            string file = Path.Combine(target, "licence-token.json");
            if (!File.Exists(file)) { file = Path.Combine(target, "alvizo.mcclic"); }
            if (!File.Exists(file)) { throw new Exception("No installed licence found. Activate ALVIZO first using your existing key."); }
            string envelope = File.ReadAllText(file);
            Envelope e = Json.Deserialize<Envelope>(envelope);
            // The dictionary indexer throws KeyNotFoundException if the payload has no
            // InstallationId.
            Dictionary<string, object> payload = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(e.Payload)));
            using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) })
            using (StringContent content = new StringContent(Json.Serialize(new { licence = envelope, machine = Machine(), installation = Convert.ToString(payload["InstallationId"]) }), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await http.PostAsync(Site + "/api/updates", content))
            {
                string text = await response.Content.ReadAsStringAsync();
                // Error bodies under 600 characters are shown as the message; longer ones are
                // replaced by generic text.
                if (!response.IsSuccessStatusCode) { throw new Exception(text.Length < 600 ? text : "Update service unavailable."); }
                Envelope result = Json.Deserialize<Envelope>(text);
                // Only signed responses reach the caller; the signature covers Payload, while Key
                // travels alongside it.
                Verify(result); return result;
            }
        }
        /// <summary>
        /// Verifies again, appends the parts in order to package.enc, checks the total size and the
        /// HMAC over the whole encrypted file before decrypting, and returns the zip path.
        /// </summary>
        public static async Task<string> Download(Envelope envelope, string folder, IProgress<string> progress, byte[] publicBlob = null)
        {
            Release release = Verify(envelope, publicBlob);
            Package p = release.Package;
            // Allows 1 to 64 parts and a total of 1 to 400,000,000 bytes.
            if (p.parts == null || p.parts.Length == 0 || p.parts.Length > 64 || p.size < 1 || p.size > 400000000) { throw new Exception("Invalid package size."); }
            Directory.CreateDirectory(folder);
            string archive = Path.Combine(folder, "package.enc");
            using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
            using (FileStream output = File.Create(archive))
            {
                for (int i = 0; i < p.parts.Length; i++)
                {
                    Part part = p.parts[i];
                    // For release 2.1.0, only paths like "/installer-assets/2.1.0/part-001.bin"
                    // pass. Each part may be up to 9,000,000 bytes, so 64 parts could reach
                    // 576,000,000 bytes, which is why the exact total is checked after the loop.
                    if (!Regex.IsMatch(part.path ?? "", @"^/installer-assets/[0-9.]+/part-[0-9]{3}\.bin$") || !part.path.StartsWith("/installer-assets/" + release.Version + "/", StringComparison.Ordinal) || part.size < 1 || part.size > 9000000) { throw new Exception("Invalid package location."); }
                    progress.Report("Downloading update " + (i + 1) + " / " + p.parts.Length);
                    byte[] bytes = await http.GetByteArrayAsync(Site + part.path);
                    if (bytes.Length != part.size || Hash(bytes) != part.sha256) { throw new Exception("Downloaded update failed verification."); }
                    await output.WriteAsync(bytes, 0, bytes.Length);
                }
            }
            // The written bytes must equal the declared package size.
            if (new FileInfo(archive).Length != p.size) { throw new Exception("Incomplete update download."); }
            byte[] envKey = Convert.FromBase64String(envelope.Key);
            // Whatever the outcome, the finally zeroes the key bytes and nulls envelope.Key, so a
            // second Download with the same envelope fails on the null Key.
            try
            {
                if (envKey.Length != 32) { throw new Exception("Invalid update authorization."); }
                // The MAC covers the IV as well as the ciphertext and is checked before decryption
                // starts.
                using (HMACSHA256 mac = new HMACSHA256(Derive(envKey, "mac"))) using (FileStream input = File.OpenRead(archive)) { if (Hex(mac.ComputeHash(input)) != p.hmac) { throw new Exception("Update package authentication failed."); } }
                string zip = Path.Combine(folder, "application.zip");
                // The first 16 bytes of the file are the IV, and the rest is ciphertext decrypted
                // with the default Aes mode and padding.
                using (Aes aes = Aes.Create()) { aes.Key = Derive(envKey, "enc"); using (FileStream file = File.OpenRead(archive)) { byte[] iv = new byte[16]; if (file.Read(iv, 0, 16) != 16) { throw new Exception("Invalid update IV."); } aes.IV = iv; using (CryptoStream crypto = new CryptoStream(file, aes.CreateDecryptor(), CryptoStreamMode.Read)) using (FileStream outputFile = File.Create(zip)) { await crypto.CopyToAsync(outputFile); } } }
                // Apply checks this hash again, in case the zip changes after download.
                if (HashFile(zip) != p.sha256) { throw new Exception("Update archive hash failed."); }
                // package.enc is deleted only on success; after a failure it stays in the folder.
                File.Delete(archive);
                return zip;
            }
            finally { Array.Clear(envKey, 0, envKey.Length); envelope.Key = null; }
        }
        /// <summary>
        /// Verifies the Ready manifest again and refuses if the exe is missing, the application is
        /// running, the release is not newer, or the archive hash has changed. Returns the backup
        /// folder.
        /// </summary>
        public static string Apply(Ready ready, byte[] publicBlob = null)
        {
            Release release = Verify(new Envelope { Payload = ready.Payload, Signature = ready.Signature }, publicBlob);
            string target = Path.GetFullPath(ready.Target);
            if (!File.Exists(Path.Combine(target, "ALVIZO.exe"))) { throw new Exception("Selected ALVIZO installation does not exist."); }
            if (Running(target)) { throw new Exception("Close BOTH ALVIZO dashboards and retry. The existing application has not been replaced."); }
            // Installed versions always have four parts, so a release "2.2" beats installed
            // 2.1.0.0.
            if (new Version(release.Version) <= InstalledVersion(target)) { throw new Exception("ALVIZO is already on this version or newer."); }
            if (HashFile(ready.Archive) != release.Package.sha256) { throw new Exception("Update archive changed after download."); }
            // Each run gets a staging folder with a random name, so extraction never meets stale
            // files.
            string staging = Path.Combine(Path.GetTempPath(), "ALVIZO-Update-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
            // The UTC timestamp plus six hex characters keeps runs in the same second apart;
            // SafePath rejects "updates" and "backups" segments, so manifest files can't be
            // written into it.
            string backup = Path.Combine(target, "Updates", "Backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            HashSet<string> replaced = new HashSet<string>();
            // Each path is added before its copy, so a partly written file is also rolled back.
            List<string> done = new List<string>();
            try
            {
                Dictionary<string, ReleaseFile> files = release.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
                using (ZipArchive zip = ZipFile.OpenRead(ready.Archive))
                {
                    // The count match plus the per-entry checks mean each manifest file appears
                    // exactly once.
                    if (zip.Entries.Count != files.Count) { throw new Exception("Unexpected archive contents."); }
                    HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        ReleaseFile expected;
                        // For archives made on Unix, the upper 16 bits of ExternalAttributes hold
                        // the mode; 0xA000 in the file-type bits marks a symlink entry.
                        if (!SafePath(e.FullName) || !seen.Add(e.FullName) || !files.TryGetValue(e.FullName, out expected) || e.Length != expected.Size || (e.ExternalAttributes >> 16 & 0xF000) == 0xA000) { throw new Exception("Unsafe or unexpected archive entry."); }
                        string d = Destination(staging, e.FullName); Directory.CreateDirectory(Path.GetDirectoryName(d)); e.ExtractToFile(d, false);
                        if (HashFile(d) != expected.Sha256) { throw new Exception("Extracted update failed verification."); }
                    }
                }
                // Every backup is taken before any installed file is overwritten.
                foreach (ReleaseFile f in release.Files)
                {
                    string dest = Destination(target, f.Path);
                    if (File.Exists(dest)) { string b = Destination(backup, f.Path); Directory.CreateDirectory(Path.GetDirectoryName(b)); File.Copy(dest, b); replaced.Add(f.Path); }
                }
                // Checking again narrows the window since the first check.
                if (Running(target)) { throw new Exception("ALVIZO started while preparing the update. Close both dashboards and retry."); }
                foreach (ReleaseFile f in release.Files)
                {
                    string dest = Destination(target, f.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    done.Add(f.Path);
                    File.Copy(Destination(staging, f.Path), dest, true);
                }
                // A failed write of the result file is ignored, so it can't roll back an update
                // that completed.
                try { File.WriteAllText(Path.Combine(target, "software-update-result.json"), Json.Serialize(new { VersionUpdated = release.Version, UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O"), BackupFolder = backup })); } catch { }
                return backup;
            }
            catch (Exception e)
            {
                // Works in reverse order: replaced files are restored from backup unless they
                // already match, and new files are deleted. Paths that fail are collected.
                List<string> remaining = new List<string>();
                foreach (string path in done.AsEnumerable().Reverse())
                {
                    try
                    {
                        string destination = Destination(target, path);
                        if (replaced.Contains(path)) { string b = Destination(backup, path); if (!File.Exists(destination) || HashFile(destination) != HashFile(b)) { File.Copy(b, destination, true); } }
                        else if (File.Exists(destination)) { File.Delete(destination); }
                    }
                    catch { remaining.Add(path); }
                }
                try { File.WriteAllText(Path.Combine(target, "software-update-result.json"), Json.Serialize(new { VersionUpdated = release.Version, Status = "Failed", AtUtc = DateTimeOffset.UtcNow.ToString("O"), BackupFolder = backup, RecoveryIncomplete = remaining.Count > 0 })); } catch { }
                // Names the backup folder when recovery is incomplete; otherwise the original
                // exception is rethrown with its stack intact.
                if (remaining.Count > 0) { throw new Exception("Update stopped. Some application files need recovery from " + backup + ". Original error: " + e.Message, e); }
                throw;
            }
            finally
            {
                // A single trailing separator makes the prefix match only folders inside temp.
                string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Deletes staging only if it is a ALVIZO-Update- folder under the temp path.
                if (Path.GetFullPath(staging).StartsWith(temp, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(staging).StartsWith("ALVIZO-Update-")) { try { Directory.Delete(staging, true); } catch { } }
            }
        }
    }
    /// <summary>
    /// Holds a format version, an iteration count, and salt and hash strings as plain settable
    /// properties, with no checks on their values.
    /// </summary>
    public sealed class Credential
    {
        public int Version { get; set; }
        public int Iterations { get; set; }
        public string Salt { get; set; }
        public string Hash { get; set; }
    }
}
