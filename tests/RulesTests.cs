/*
 * Unit tests for the file helpers: the config reader's line rules, the time-stamped log that
 * starts over once too large, the site log writer that buffers up to 4096 bytes and moves a big
 * file aside, and the hash function's fixed results.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Hashing
{
    public class RulesTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, which
        /// Dispose removes.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid().ToString("N"))).FullName + "/";

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ConfigFileReaderFollowsItsLineRules()
        {
            string path = dir + "test.conf";
            // The lines cover # and // comments, trailing comments, and lines lacking a key or a
            // value; none of these appear among the keys. They also hold a one-line and a
            // multi-line brace value, and a key given twice plus a twin that differs only in case.
            File.WriteAllText(path, string.Join("\n",
                "# comment = 1", "// comment = 2", "SiteLogDir = /var/log/x   # after a value", "Port=80 // after a value",
                "novalue", "=nokey", "empty=", "Inline={ x }", "Block={", "  a", "", "  b", "}", "Root=/a", "Root=/b", "root=/c"));
            // Lookup ignores case, and the spaces before a trailing comment are trimmed away.
            Assert.Equal("/var/log/x", ConfigFileReader.ReadValue(path, "sitelogdir"));
            Assert.Equal("80", ConfigFileReader.ReadValue(path, "PORT"));
            Assert.Equal("{ x }", ConfigFileReader.ReadValue(path, "inline"));
            // The block's lines are joined by single spaces, and its blank line is dropped.
            Assert.Equal("{ a b }", ConfigFileReader.ReadValue(path, "block"));
            // ParseFile keeps "Root" and "root" as separate keys, and the two "Root" values are
            // joined with ';'.
            Assert.Equal("/a;/b", ConfigFileReader.ReadValue(path, "Root"));
            Assert.Equal("", ConfigFileReader.ReadValue(path, "unknown"));
            Assert.Equal(new[] { "SiteLogDir", "Port", "Inline", "Block", "Root", "root" }, ConfigFileReader.ParseFile(path).Keys.ToArray());
            using (FileStream fs = File.OpenRead(path))
                Assert.Equal("80", ConfigFileReader.ReadValueFromStream(fs, "port"));

            Assert.ThrowsAny<Exception>(() => ConfigFileReader.ParseFile(dir + "missing.conf"));
            Assert.ThrowsAny<Exception>(() => ConfigFileReader.ReadValue("", "port"));
        }

        [Fact]
        public void LogFileStampsLinesAndStartsAfreshWhenFull()
        {
            string path = dir + "server.log";
            LogFile.AppendLogLine(path, "first");
            // A line of only spaces adds nothing, so the file holds just the first entry.
            LogFile.AppendLogLine(path, "  ");
            Assert.Matches(@"^\d\d-\d\d \d\d:\d\d:\d\d: first\n$", File.ReadAllText(path));

            File.WriteAllText(path, new string('x', 3000000));
            LogFile.AppendLogLine(path, "after");
            Assert.EndsWith(": after\n", File.ReadAllText(path));
            // The 3,000,000-byte file was replaced. 14 stamp characters, ": ", "after" and "\n"
            // make 22 bytes.
            Assert.Equal(22, new FileInfo(path).Length);

            LogFile.WriteIntToFile(path, 42);
            Assert.Equal("42", File.ReadAllText(path));
        }

        private static void Write(RotatingLogWriter writer, char c, int count, bool flush = false)
        {
            writer.Write(Encoding.ASCII.GetBytes(new string(c, count)), 0, count, flush);
        }

        [Fact]
        public void RotatingLogWriterBuffersFlushesAndRotates()
        {
            string path = dir + "site";
            using (var writer = new RotatingLogWriter(path))
            {
                // The first call flushes at once. The 4096 b's stay buffered until the five c's
                // overflow the buffer and push them out, and the c's wait for the next flush.
                Write(writer, 'a', 10, true);
                Write(writer, 'b', 4096);
                Assert.Equal(new string('a', 10), File.ReadAllText(path));
                Write(writer, 'c', 5);
                Assert.Equal(new string('a', 10) + new string('b', 4096), File.ReadAllText(path));
                Write(writer, 'd', 1, true);
                Assert.EndsWith("bcccccd", File.ReadAllText(path));
                Write(writer, 'g', 1);
            }
            // what is still buffered is written when the writer is disposed
            Assert.EndsWith("bcccccdg", File.ReadAllText(path));

            // When a new writer writes to a file of 8,000,001 bytes, that file is moved aside
            // under the site name plus two digit groups, and a new file starts empty.
            File.WriteAllText(path, new string('x', 8000001));
            using (var writer = new RotatingLogWriter(path))
            {
                Write(writer, 'e', 1);
                Write(writer, 'f', 1, true);
            }
            Assert.Equal("ef", File.ReadAllText(path));
            string rotated = Directory.GetFiles(dir).Single(f => f != path);
            Assert.Matches(@"site\.\d{6}\.\d{4}$", rotated);
            Assert.Equal(8000001, new FileInfo(rotated).Length);
        }

        [Fact]
        public void Fnv1aHasherGivesPublishedValues()
        {
            // Null hashes to 0, while the empty string gives a nonzero value.
            Assert.Equal(0u, Fnv1aHasher.ComputeHash(null));
            Assert.Equal(2166136261u, Fnv1aHasher.ComputeHash(""));
            Assert.Equal(0xE40C292Cu, Fnv1aHasher.ComputeHash("a"));
            Assert.Equal(0xBF9CF968u, Fnv1aHasher.ComputeHash("foobar"));
        }
    }
}
