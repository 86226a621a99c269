/*
 * Tests Hasher, which turns a directory into a tree of SHA-256 hashed HashFile and HashDirectory
 * nodes and saves or reads that tree as text. Also tests HashVersionComparator, which compares an
 * old tree with a new one and yields Download, Update and Delete tasks. The file-based tests build
 * real folders under a unique temporary path. The comparison rows build trees from a compact text
 * spec through Tree instead. Tasks flattens the comparator's output into one string, so each case
 * is checked in a single assertion that includes order.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class HashTests
    {
        /// <summary>
        /// Builds Game/a.txt containing "one" and Game/sub/b.txt containing "two" under a fresh
        /// GUID folder. Paths reported by the tree therefore start at Game, and parallel tests
        /// never share files.
        /// </summary>
        static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "svv-tests", "hash-" + Guid.NewGuid().ToString("N"), "Game");
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "one");
            File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "two");
            return dir;
        }

        /// <summary>
        /// Each task becomes "Work Path", with "/" appended for directories, joined by ';' in the
        /// comparator's order. An empty list gives "".
        /// </summary>
        static string Tasks(HashFile oldTree, HashFile newTree) =>
            string.Join(";", HashVersionComparator.GetUpdateTasks(oldTree, newTree).Select(t => $"{t.Work} {t.Path}{(t.IsDirectory ? "/" : "")}"));

        /// <summary>Entries "key[tabs]name:c" (key d or f, one tab a level), c repeated as the 32 hash chars.</summary>
        static HashFile Tree(string spec) => spec == null ? null : Hasher.ExtractFromString(
            string.Concat(spec.Split(' ').Select(e => e.Split(':')).Select(p => p[0] + "\t" + new string(p[1][0], 32) + "\n")), Encoding.UTF8);

        [Fact]
        public async Task FolderHashedSavedReadBackAndComparedIntoTasks()
        {
            string dir = NewDir();
            var hasher = new Hasher();
            HashFile tree = await hasher.Hash(dir);
            Assert.Equal(1f, hasher.Progress);
            // The hash file is written beside Game rather than inside it, so it does not become
            // part of the next hash.
            string saved = Path.Combine(dir, "..", "hashes.txt");
            File.WriteAllText(saved, tree.ToFileString());
            HashFile old = Hasher.ExtractFromFile(saved);
            Assert.Equal(tree.ToFileString(), old.ToFileString());
            // Counts a.txt and sub/b.txt.
            Assert.Equal(2, ((HashDirectory)old).CountFiles());
            // Names and hex digits here are ASCII, so decoding as Latin1 gives the same tree.
            Assert.Equal(tree.ToFileString(), Hasher.ExtractFromString(tree.ToFileString(), Encoding.Latin1).ToFileString());

            // Changes one file, deletes another and adds a third, so one of each task kind is
            // expected.
            File.WriteAllText(Path.Combine(dir, "a.txt"), "uno");
            File.Delete(Path.Combine(dir, "sub", "b.txt"));
            File.WriteAllText(Path.Combine(dir, "c.txt"), "three");
            HashFile now;
            // A file that another reader holds open is hashed too.
            using (new FileStream(Path.Combine(dir, "a.txt"), FileMode.Open, FileAccess.Read, FileShare.Read))
                now = hasher.HashSynchronous(dir);
            Assert.Equal(1f, hasher.Progress);
            // Paths use backslashes and include the root name.
            Assert.Equal(@"Update Game\a.txt;Download Game\c.txt;Delete Game\sub\b.txt", Tasks(old, now));
        }

        [Fact]
        public void DirectoryHashIsTheHashOfItsChildrenHashesInNameOrder()
        {
            var tree = (HashDirectory)new Hasher().HashSynchronous(NewDir());
            // Worked: a file's hash is SHA-256 of its bytes. sub, with one child, hashes b's hash
            // again. The root hashes a's hash followed by sub's, because "a.txt" sorts before
            // "sub".
            byte[] a = SHA256.HashData(Encoding.UTF8.GetBytes("one")), b = SHA256.HashData(Encoding.UTF8.GetBytes("two"));
            byte[] sub = SHA256.HashData(b);
            Assert.Equal(SHA256.HashData(a.Concat(sub).ToArray()), tree.Hash.ToArray());
            Assert.Equal(@"Game\sub\b.txt", tree.FindHashFileWithName("sub") is HashDirectory s ? s.Children.Single().GetPath() : null);
            // The root is not counted as a directory, so sub is the only one.
            Assert.Equal((1, 2, 3), (tree.CountDirectories(), tree.CountFiles(), tree.CountFilesAndDirectories()));
        }

        [Fact]
        public async Task SecondHashWhileOneRunsThrowsLockException()
        {
            string dir = Path.Combine(Path.GetTempPath(), "svv-tests", "hash-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // SetLength fills 64 MiB (67,108,864 bytes) with zeros, so hashing runs long enough
            // for the checks made while it is locked.
            using (var f = File.Create(Path.Combine(dir, "big.bin"))) f.SetLength(64 << 20);
            var hasher = new Hasher();
            Task<HashFile> running = hasher.Hash(dir);
            // The lock is already held when Hash returns its task, and Progress starts at 0.
            Assert.True(hasher.IsLocked);
            Assert.Equal(0f, hasher.Progress);
            var e = await Assert.ThrowsAsync<LockException>(() => hasher.Hash(dir));
            Assert.StartsWith("Details: The hasher is already hashing", e.Message);
            Assert.Throws<LockException>(() => hasher.HashSynchronous(dir));
            var tree = (HashDirectory)await running;
            Assert.False(hasher.IsLocked);
            // The root hashes the SHA-256 of its single file's hash.
            Assert.Equal(SHA256.HashData(SHA256.HashData(new byte[64 << 20])), tree.Hash.ToArray());
            // A missing path throws FileNotFoundException from both the synchronous and the
            // asynchronous calls, and each releases the lock. ExtractFromFile returns null
            // instead.
            Assert.Throws<FileNotFoundException>(() => hasher.HashSynchronous(Path.Combine(dir, "missing")));
            Assert.False(hasher.IsLocked);
            await Assert.ThrowsAsync<FileNotFoundException>(() => hasher.Hash(Path.Combine(dir, "missing")));
            Assert.False(hasher.IsLocked);
            Assert.Null(Hasher.ExtractFromFile(Path.Combine(dir, "missing")));
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Rows one and two: a missing side yields a task for the whole root. Row three: equal root
        /// hashes give no tasks even though a child differs. Row five: a file that becomes a
        /// directory is deleted, then downloaded as a directory. Row six shows the order within one
        /// comparison.
        /// </summary>
        [Theory]
        [InlineData(null, "dr:0", "Download r/")]
        [InlineData("dr:0", null, "Delete r/")]
        [InlineData("dr:0 f\ta:1", "dr:0 f\ta:2", "")]
        [InlineData("dr:0 f\ta:1", "dr:9 f\ta:2", @"Update r\a")]
        [InlineData("dr:0 f\ta:1", "dr:9 d\ta:2", @"Delete r\a;Download r\a/")]
        [InlineData("dr:0 f\ta:1 d\ts:2 f\t\tb:3", "dr:9 d\ts:8 f\t\tc:4 f\tz:5", @"Download r\s\c;Delete r\s\b;Download r\z;Delete r\a")]
        public void TreesComparedIntoTasks(string oldSpec, string newSpec, string expected) =>
            Assert.Equal(expected, Tasks(Tree(oldSpec), Tree(newSpec)));

        [Theory]
        [InlineData(null, null, false)]
        [InlineData("", null, false)]
        [InlineData("xn\t0123456789abcdef0123456789abcdef", null, true)]
        [InlineData("fn\t0123456789abcdef0123456789abcdef", null, true)]
        [InlineData("dr\t0123456789abcdef0123456789abcdef\nx", "r", true)]
        [InlineData("dr\t0123456789abcdef0123456789abcdef\nf\tname", "r", true)]
        public void BadTextGivesWhatWasReadAndLogs(string text, string root, bool logs)
        {
            // Other threads append to the log too, so clearing it takes the same lock.
            lock (Support.Log) Support.Log.Clear();
            // Runs under Task.Run with a 10 second limit, so a parser that never ends fails the
            // test instead of hanging it.
            Task<HashFile> read = Task.Run(() => Hasher.ExtractFromString(text, Encoding.UTF8));
            Assert.True(read.Wait(10000), "reading did not end");
            // Null and empty text give no tree and log nothing. A bad first line gives no tree but
            // logs. A good root followed by a bad line keeps root r and logs.
            Assert.Equal(root, read.Result?.Name);
            Assert.Equal(logs, Support.Log.Any(l => l.Contains("KeyNotFoundException") || l.Contains("InvalidOperationException") || l.Contains("EndOfStreamException")));
        }
    }
}
