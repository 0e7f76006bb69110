/*
 * The rules an update pass rests on: which manifest lines count, what the player is told when the
 * server can't help, the hash cache, failed files, and the connection count.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ObleNo.Tests
{
    /// <summary>
    /// Drives the updater end to end against a local Server and a scratch Folder. The checks look
    /// at the last message a pass reports and at the files left on disk. Each test runs passes
    /// through the Pass helper, which builds an Updater and collects every Status and Finished
    /// message in order. Several tests run more than one pass over the same folder. Later
    /// assertions there depend on what earlier passes left behind, including the launcher cache
    /// files.
    /// </summary>
    public sealed class UpdaterTests
    {
        /// <summary>
        /// Finished messages are written as "[True] message" or "[False] message", so one string
        /// carries both the outcome and the text. The thread count is passed through unchanged, so
        /// the clamp test can send values outside the range.
        /// </summary>
        private static List<string> Pass(string url, string dir, int threads = 6)
        {
            var said = new List<string>();
            var u = new Updater(url, dir) { Threads = threads };
            u.Status = m => said.Add(m);
            u.Finished = (ok, m) => said.Add("[" + ok + "] " + m);
            u.Run();
            return said;
        }

        /// <summary>
        /// The assertions treat the last collected message as the Finished report. An empty list
        /// would throw here.
        /// </summary>
        private static string Last(List<string> said) { return said[said.Count - 1]; }

        [Fact]
        public void ManifestSkipsCommentsShortLinesAndParentPaths()
        {
            using (var server = new Server())
            using (var dir = new Folder())
            {
                server.Files["a.txt"] = "A";
                server.Files["sub/b.txt"] = "B";
                // Of these five lines, only a.txt and sub/b.txt count, hence "2 file(s)" below.
                // The comment line, the two-field "abc|1" and the ../evil.txt path are all
                // skipped.
                server.Manifest = string.Join("\n", "# published today", Server.Line("a.txt", "A"), "abc|1",
                    Server.Line("../evil.txt", "E"), Server.Line("sub/b.txt", "B"));
                Assert.Equal("[True] Update complete - 2 file(s) downloaded.", Last(Pass(server.Url, dir["game"])));
                Assert.Equal("B", File.ReadAllText(dir["game/sub/b.txt"]));
                // The pass ran in the game subfolder, so following the parent path would have put
                // evil.txt in the folder root.
                Assert.False(File.Exists(dir["evil.txt"]));
            }
        }

        [Fact]
        public void ServerThatCannotHelpLeavesPlayOpen()
        {
            using (var dir = new Folder())
            {
                // Three cases all end with ok True, each with its own message: a port with nothing
                // listening, a not-found response, and a manifest holding only a comment.
                Assert.Equal("[True] Could not reach the update server - you can still play.",
                             Last(Pass("http://127.0.0.1:" + Server.FreePort(), dir.Root)));
                using (var server = new Server { NotFound = true })
                    Assert.Equal("[True] No client files published on the server yet - you can still play.", Last(Pass(server.Url, dir.Root)));
                using (var server = new Server { Manifest = "# nothing yet" })
                    Assert.Equal("[True] No client files published yet - you can still play.", Last(Pass(server.Url, dir.Root)));
            }
        }

        [Fact]
        public void CacheSparesHashingAndAChangedFileComesAgain()
        {
            using (var server = new Server())
            using (var dir = new Folder())
            {
                server.Files["a.txt"] = "AAAA";
                Pass(server.Url, dir.Root);
                // Same size, new content: a cache entry for the file's new time is trusted unhashed.
                File.WriteAllText(dir["a.txt"], "XXXX");
                // The entry joins the first field of the AAAA manifest line, size 4 and the file's
                // new write time. It therefore matches the changed file on disk, and the pass
                // reports it up to date.
                string entry = Server.Line("a.txt", "AAAA").Split('|')[0] + "|4|" + new FileInfo(dir["a.txt"]).LastWriteTimeUtc.Ticks + "|a.txt";
                File.WriteAllText(dir["velrono-launcher.cache"], entry);
                Assert.Equal("[True] Game is up to date.", Last(Pass(server.Url, dir.Root)));
                // The legacy cache is read when the current one is missing, then removed.
                File.Delete(dir["velrono-launcher.cache"]);
                File.WriteAllText(dir["launcher.cache"], entry);
                Assert.Equal("[True] Game is up to date.", Last(Pass(server.Url, dir.Root)));
                Assert.False(File.Exists(dir["launcher.cache"]));
                Assert.True(File.Exists(dir["velrono-launcher.cache"]));
                // A changed size misses the cache, and the file is downloaded again.
                File.WriteAllText(dir["a.txt"], "XXXXX");
                Assert.Equal("[True] Update complete - 1 file(s) downloaded.", Last(Pass(server.Url, dir.Root)));
                Assert.Equal("AAAA", File.ReadAllText(dir["a.txt"]));
            }
        }

        [Fact]
        public void FailedFilesEndThePassWithOkFalse()
        {
            using (var server = new Server())
            using (var dir = new Folder())
            {
                server.Files["a.txt"] = "XXXX";
                server.Manifest = Server.Line("a.txt", "AAAA");
                // The served content does not match the manifest line, so the file counts as
                // failed, and nothing is kept under its name.
                Assert.Equal("[False] 0 file(s) updated, 1 failed. hash mismatch after downloading a.txt", Last(Pass(server.Url, dir.Root)));
                Assert.False(File.Exists(dir["a.txt"]));

                server.Files["data/b.txt"] = "B";
                server.Manifest = Server.Line("data/b.txt", "B");
                // A plain file named data blocks creating the data folder. The pass reports that
                // instead of downloading data/b.txt.
                dir.Write("data", "a file where the folder goes");
                Assert.Equal("[False] 0 file(s) updated, 1 failed. cannot create the folder for data/b.txt: a file named 'data' is in the way",
                             Last(Pass(server.Url, dir.Root)));
            }
        }

        /// <summary>
        /// A count of 40 is reported as 16 connections, while 0 yields a status with no connection
        /// count. Two one-byte files make the "2 B" total.
        /// </summary>
        [Theory]
        [InlineData(40, "Downloading 2 files (2 B) on 16 connections...")]
        [InlineData(0, "Downloading 2 files (2 B)...")]
        public void ThreadsAreClampedToOneToSixteen(int threads, string status)
        {
            using (var server = new Server())
            using (var dir = new Folder())
            {
                server.Files["a.txt"] = "A";
                server.Files["b.txt"] = "B";
                Assert.Contains(status, Pass(server.Url, dir.Root, threads));
            }
        }
    }
}
