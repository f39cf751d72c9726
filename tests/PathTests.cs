/*
 * Checks that UpdateCore.SafePath rejects escaping, malformed and reserved relative paths, and
 * that Destination maps a safe one under the install root and throws on an unsafe one.
 */
using System;
using System.IO;
using Xunit;

namespace JalneVia.Tests
{
    public class PathTests
    {
        [Fact]
        public void SafePathAndDestinationKeepWritesInsideTheInstall()
        {
            // Each bad path is passed as the assertion message, so a failure names the input.
            foreach (var bad in new[] { "", "../ALVIZO.exe", "a/./b.txt", "a//b.txt", "a\\b.txt", "C:/ALVIZO.exe", "name.", "name ", "licence-token.json", "data/people.db", "Updates/x.txt", "lib/Backups/x.txt" })
                Assert.False(UpdateCore.SafePath(bad), bad);
            Assert.True(UpdateCore.SafePath("lib/de/ALVIZO.resources.dll"));

            var root = Path.Combine(Path.GetTempPath(), "install");
            Assert.Equal(Path.Combine(root, "lib", "x.txt"), UpdateCore.Destination(root, "lib/x.txt"));
            Assert.Equal("Unsafe update path.", Assert.Throws<Exception>(() => UpdateCore.Destination(root, "../x.txt")).Message);
        }
    }
}
