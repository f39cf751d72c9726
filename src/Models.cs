/*
 * Plain property-bag types describe a release, its files and packaged parts, a signed envelope and
 * a readiness message, and WireJson turns them to and from JSON text. The serializer matches JSON
 * member names to these property names, so renaming a property or changing its casing changes the
 * wire format.
 */
using System;

namespace JalneVia
{
    public class Part
    {
        public string path { get; set; }
        public string sha256 { get; set; }

        /// <summary>
        /// Part sizes are int while Package.size is long, so a single part above int.MaxValue bytes
        /// cannot be represented.
        /// </summary>
        public int size { get; set; }
    }

    public class Package
    {

        public string version { get; set; }
        public Part[] parts { get; set; }
        public string sha256 { get; set; }

        public string hmac { get; set; }

        public long size { get; set; }
    }

    public class ReleaseFile
    {
        public string Path { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
    }
    public class Release
    {
        public string Product { get; set; }
        public string Version { get; set; }

        public ReleaseFile[] Files { get; set; }

        public Package Package { get; set; }
    }

    public class Envelope
    {
        public string Payload { get; set; }

        public string Signature { get; set; }

        public string Key { get; set; }
    }

    public class Ready
    {
        public string Target { get; set; }
        public string Archive { get; set; }
        public string Payload { get; set; }
        public string Signature { get; set; }
        public int ParentPid { get; set; }
        public bool Restart { get; set; }
    }
    public sealed class WireJson
    {
        /// <summary>
        /// JavaScriptSerializer throws when JSON text exceeds MaxJsonLength characters, here
        /// 3,000,000, which caps every message passing through this class.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 3000000 };
        public string Serialize(object o) => serializer.Serialize(o);
        public T Deserialize<T>(string s) => serializer.Deserialize<T>(s);
    }
}
