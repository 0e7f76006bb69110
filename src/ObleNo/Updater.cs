/*
 * Brings a local game folder into line with a SHA256|SIZE|PATH manifest fetched over HTTP,
 * reporting through three optional callbacks. Run fetches and parses the manifest, then Verify
 * checks each listed file, reusing a cached hash while the size and last-write time still match.
 * Files that are missing, unreadable or mismatched are sorted largest first and handed to a Batch
 * of worker threads. Each worker downloads to a .dl file, checks its SHA-256 and swaps it into
 * place, falling back to renaming a busy file aside. Run polls the batch to paint progress, then
 * saves the refreshed hash cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ObleNo {
    /// <summary>
    /// Reads the publisher's manifest:  SHA256|SIZE|RELATIVE/PATH  (one per line).
    /// </summary>
    internal sealed class ManifestEntry {
        /// <summary>
        /// Lower-cased when parsed, and compared case-insensitively with local hashes.
        /// </summary>
        public string Sha256;
        /// <summary>
        /// Zero when the size field does not parse; wherever sizes are summed, negative values are
        /// clamped to zero.
        /// </summary>
        public long Size;
        /// <summary>
        /// Relative path with '/' separators and no leading slash; also the key of the hash cache.
        /// </summary>
        public string Path;
    }

    /// <summary>
    /// Keeps a game folder in step with a publisher manifest, moving only the files that actually changed.
    /// The manifest is tiny and is the source of truth, so a normal play is fast (sizes + a cached hash).
    /// </summary>
    internal sealed class Updater {
        /// <summary>
        /// Run clamps Threads to the range 1..MaxThreads, so 0 becomes 1 and 40 becomes 16.
        /// </summary>
        public const int DefaultThreads = 6;
        public const int MaxThreads = 16;

        /// <summary>
        /// Suffix given to files parked by ReplaceByRename; SweepOldFiles deletes every file ending
        /// in it.
        /// </summary>
        internal const string OldSuffix = ".old";
        /// <summary>
        /// Lives in the game root; LoadCache falls back to LegacyCacheName when it is absent, and
        /// SaveCache deletes the legacy file after a successful write.
        /// </summary>
        internal const string CacheName = "velrono-launcher.cache";
        private const string LegacyCacheName = "launcher.cache";

        /// <summary>
        /// Raised only from the thread running Run, never from the download workers.
        /// </summary>
        public Action<string> Status;                 // headline text
        public Action<int, string> Progress;          // overall percent (0-100) + detail line
        public Action<bool, string> Finished;         // success, message

        /// <summary>
        /// The constructor guarantees the trailing '/', so manifest.txt and relative paths can be
        /// appended directly.
        /// </summary>
        private readonly string _baseUrl;             // ends with '/'
        private readonly string _localRoot;

        /// <summary>
        /// Polled by Run, Verify and each worker; DownloadFile checks it after every chunk it
        /// reads.
        /// </summary>
        public volatile bool Cancel;
        public int Threads = DefaultThreads;
        /// <summary>
        /// Set when ReplaceByRename has swapped out the file of the running executable.
        /// </summary>
        public volatile bool SelfUpdated;

        public Updater(string baseUrl, string localRoot) {
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            _baseUrl = baseUrl;
            _localRoot = localRoot;
        }

        /// <summary>
        /// Each reporter copies the delegate to a local before the null check, so a concurrent
        /// unsubscribe cannot null it between check and call.
        /// </summary>
        private void ReportStatus(string m) { Action<string> h = Status; if (h != null) h(m); }
        private void ReportProgress(int pct, string d) { Action<int, string> h = Progress; if (h != null) h(pct, d); }
        private void Done(bool ok, string m) { Action<bool, string> h = Finished; if (h != null) h(ok, m); }

        /// <summary>
        /// All outcomes, including exceptions, end in one Finished call; a missing or empty
        /// manifest still counts as success so play is not blocked.
        /// </summary>
        public void Run() {
            try {
                ReportStatus("Checking for updates...");
                ReportProgress(0, "Contacting the update server...");
                string why;
                List<ManifestEntry> manifest = FetchManifest(out why);
                if (manifest == null) { Done(true, why + " - you can still play."); return; }
                if (manifest.Count == 0) { Done(true, "No client files published yet - you can still play."); return; }

                ReportStatus("Verifying game files...");
                List<ManifestEntry> todo;
                long todoBytes;
                Dictionary<string, CacheEntry> cache = Verify(manifest, out todo, out todoBytes);
                if (Cancel) { Done(true, "Update cancelled."); return; }
                if (todo.Count == 0) {
                    SaveCache(cache);
                    ReportProgress(100, "All files up to date.");
                    Done(true, "Game is up to date.");
                    return;
                }

                // Example: Threads = 0 gives 1 connection, Threads = 20 gives 16.
                int threads = Math.Max(1, Math.Min(MaxThreads, Threads));
                // Raises the per-host connection cap so every worker can have a request open at
                // once; the cap is process-wide and is only ever raised here.
                if (ServicePointManager.DefaultConnectionLimit < threads)
                    ServicePointManager.DefaultConnectionLimit = threads;
                // These ServicePointManager settings apply to every later request in the process,
                // not only to this updater's.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.UseNagleAlgorithm = false;

                // Largest first so big files start early instead of finishing last on a single
                // connection; ties are ordered by path, so the order is deterministic.
                todo.Sort(delegate(ManifestEntry a, ManifestEntry b) {
                    int c = b.Size.CompareTo(a.Size);
                    return c != 0 ? c : string.CompareOrdinal(a.Path, b.Path);
                });

                ReportStatus("Downloading " + todo.Count + " file" + (todo.Count == 1 ? "" : "s") +
                             " (" + Human(todoBytes) + ")" +
                             (threads > 1 ? " on " + threads + " connections" : "") + "...");

                // The workers add and remove cache entries under the batch's lock; Run touches the
                // cache again only after every worker has exited.
                Batch batch = new Batch(this, todo, cache, threads);
                batch.Start();

                Stopwatch sw = Stopwatch.StartNew();
                long lastPaint = 0, lastSeen = 0;
                double rate = 0;
                // Polls every 250 ms until all workers exit; the speed figure is recomputed at
                // most every 500 ms and once more at the end.
                while (true) {
                    bool finished = batch.Finished;
                    long overall = batch.Overall;
                    // Completed files count their manifest size while files in flight count bytes
                    // actually received, so the sum can overshoot; the clamp keeps the shown total
                    // and percentage in range.
                    if (todoBytes > 0 && overall > todoBytes) overall = todoBytes;
                    long now = sw.ElapsedMilliseconds;
                    if (now - lastPaint >= 500 || finished) {
                        // Example: 3 MB more after 500 ms gives 3,000,000 × 1000 / 500 = 6 MB/s.
                        if (now > lastPaint) rate = (overall - lastSeen) * 1000.0 / (now - lastPaint);
                        lastPaint = now;
                        lastSeen = overall;
                    }
                    int doneCount = batch.DoneCount;
                    // When every queued file has size zero, the percentage counts files instead,
                    // e.g. 3 of 4 done gives 75.
                    int pct = todoBytes > 0 ? (int)(overall * 100 / todoBytes)
                                            : (int)(doneCount * 100.0 / todo.Count);
                    ReportProgress(Math.Min(100, pct),
                                   "(" + doneCount + "/" + todo.Count + ")  " + batch.Current +
                                   "   " + Human(overall) + " / " + Human(todoBytes) +
                                   "   " + Human((long)rate) + "/s");
                    if (finished) break;
                    System.Threading.Thread.Sleep(250);
                }
                // Finished has already seen every worker exit, so Join returns at once and the
                // cache and Failed list are no longer shared.
                batch.Join();
                int got = batch.Got;

                // Saved even after a cancel or a failure, so files verified or fetched in this run
                // need no rehashing next time.
                SaveCache(cache);

                // A cancel takes precedence over failures and is reported as success.
                if (Cancel) { Done(true, "Update cancelled - " + got + " file(s) downloaded."); return; }
                if (batch.Failed.Count > 0) {
                    ReportProgress(100, "Finished with errors.");
                    Done(false, got + " file(s) updated, " + batch.Failed.Count + " failed. " + batch.FirstError);
                    return;
                }
                ReportProgress(100, "Update complete.");
                Done(true, "Update complete - " + got + " file(s) downloaded.");
            } catch (Exception ex) {
                Done(false, "Update failed: " + ex.Message);
            }
        }

        // --- presence + hash verification ---

        private string Local(string rel) {
            // Manifest paths use '/'; they are converted to the OS separator before being joined
            // under the root.
            return Path.Combine(_localRoot, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        private Dictionary<string, CacheEntry> Verify(List<ManifestEntry> manifest,
                                                      out List<ManifestEntry> todo, out long todoBytes) {
            Dictionary<string, CacheEntry> prev = LoadCache();
            Dictionary<string, CacheEntry> current = new Dictionary<string, CacheEntry>(
                StringComparer.OrdinalIgnoreCase);
            todo = new List<ManifestEntry>();
            todoBytes = 0;
            Stopwatch sw = Stopwatch.StartNew();
            // Starting at -1000 makes the first file paint at once; after that it paints at most
            // every 100 ms, plus once for the last file.
            long lastPaint = -1000;
            for (int i = 0; i < manifest.Count; i++) {
                if (Cancel) break;
                ManifestEntry e = manifest[i];
                long now = sw.ElapsedMilliseconds;
                if (now - lastPaint >= 100 || i == manifest.Count - 1) {
                    // The percentage counts files before this one, e.g. i = 50 of 200 gives 25.
                    ReportProgress(i * 100 / Math.Max(1, manifest.Count), "Verifying game files...  " + (i + 1) + " / " + manifest.Count);
                    lastPaint = now;
                }

                FileInfo fi = new FileInfo(Local(e.Path));
                // A missing file is queued with no cache record.
                if (!fi.Exists) { todo.Add(e); todoBytes += Math.Max(0, e.Size); continue; }

                long size = fi.Length;
                long mtime = fi.LastWriteTimeUtc.Ticks;
                string sha;
                CacheEntry hit;
                // Reuse needs an exact match of both size and last-write ticks; any rewrite of the
                // file forces a rehash.
                if (prev.TryGetValue(e.Path, out hit) && hit.Size == size && hit.Mtime == mtime) {
                    sha = hit.Sha;
                } else {
                    // A file that cannot be opened for reading is queued, and it gets no cache
                    // record.
                    try { sha = Sha256Hex(fi.FullName); }
                    catch (IOException) { // locked (game still running) - treat as stale and retry later
                        todo.Add(e); todoBytes += Math.Max(0, e.Size); continue;
                    } catch (UnauthorizedAccessException) {
                        todo.Add(e); todoBytes += Math.Max(0, e.Size); continue;
                    }
                }
                // The local hash is recorded even when it differs from the manifest; a successful
                // download overwrites this record and a failed one removes it.
                current[e.Path] = new CacheEntry { Size = size, Mtime = mtime, Sha = sha };
                if (!string.Equals(sha, e.Sha256, StringComparison.OrdinalIgnoreCase)) {
                    todo.Add(e); todoBytes += Math.Max(0, e.Size);
                }
            }
            return current;
        }

        // --- manifest ---

        private List<ManifestEntry> FetchManifest(out string why) {
            why = null;
            try {
                // The ticks query makes each URL unique and the cache policy bypasses local
                // caching, so the manifest is always fetched fresh.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_baseUrl + "manifest.txt?t=" + DateTime.UtcNow.Ticks);
                req.UserAgent = "ObleNo";
                req.Timeout = 20000;
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                string text;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) text = r.ReadToEnd();
                var list = new List<ManifestEntry>();
                // Trimming each line also strips the '\r' of CRLF files; blank lines, '#' lines
                // and lines with fewer than three fields are skipped, and any extra fields are
                // ignored.
                foreach (string raw in text.Split('\n')) {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] f = line.Split('|');
                    if (f.Length < 3) continue;
                    // A failed parse leaves sz at 0.
                    long sz; long.TryParse(f[1].Trim(), out sz);
                    // Example: "\data\a.pak" becomes "data/a.pak".
                    string path = f[2].Trim().Replace('\\', '/').TrimStart('/');
                    // Entries that are empty, contain "..", or are still rooted are dropped rather
                    // than downloaded.
                    if (path.Length == 0 || path.Contains("..") || Path.IsPathRooted(path)) continue;
                    list.Add(new ManifestEntry { Sha256 = f[0].Trim().ToLowerInvariant(), Size = sz, Path = path });
                }
                return list;
            } catch (WebException wex) {
                // No response at all means the server was unreachable; a 404 means nothing is
                // published yet; any other status is reported by its number.
                HttpWebResponse resp = wex.Response as HttpWebResponse;
                if (resp == null) why = "Could not reach the update server";
                else if (resp.StatusCode == HttpStatusCode.NotFound) why = "No client files published on the server yet";
                else why = "Update server returned " + (int)resp.StatusCode;
                return null;
            } catch (Exception ex) {
                why = "Could not read the update manifest (" + ex.GetType().Name + ")";
                return null;
            }
        }

        // --- hash cache ---

        private string CachePath() { return Path.Combine(_localRoot, CacheName); }

        private sealed class CacheEntry {
            public string Sha;
            public long Size;
            public long Mtime;
        }

        /// <summary>
        /// Each cache line reads SHA|SIZE|MTIME|PATH. Any exception keeps the lines parsed so far,
        /// so a damaged cache only costs extra hashing.
        /// </summary>
        private Dictionary<string, CacheEntry> LoadCache() {
            var map = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            try {
                string f = CachePath();
                if (!File.Exists(f)) f = Path.Combine(_localRoot, LegacyCacheName);
                if (!File.Exists(f)) return map;
                foreach (string raw in File.ReadAllLines(f)) {
                    string line = raw.Trim();
                    if (line.Length == 0) continue;
                    // Splitting into at most four parts lets the path itself contain '|'.
                    string[] p = line.Split(new char[] { '|' }, 4);
                    if (p.Length < 4) continue;
                    long sz, mt;
                    if (!long.TryParse(p[1], out sz) || !long.TryParse(p[2], out mt)) continue;
                    // A later duplicate path overwrites an earlier one.
                    map[p[3]] = new CacheEntry { Sha = p[0].ToLowerInvariant(), Size = sz, Mtime = mt };
                }
            } catch { }
            return map;
        }

        private void SaveCache(Dictionary<string, CacheEntry> cache) {
            try {
                var sb = new StringBuilder(cache.Count * 80);
                foreach (KeyValuePair<string, CacheEntry> kv in cache)
                    sb.Append(kv.Value.Sha).Append('|').Append(kv.Value.Size).Append('|').Append(kv.Value.Mtime).Append('|').Append(kv.Key).Append('\n');
                // Written as UTF-8 without a byte-order mark; the legacy file is deleted only
                // after this write succeeds.
                File.WriteAllText(CachePath(), sb.ToString(), new UTF8Encoding(false));
                File.Delete(Path.Combine(_localRoot, LegacyCacheName));
            } catch { }
        }

        // --- transfer ---

        private void DownloadFile(ManifestEntry e, Action<long> onProgress) {
            // Throws on any network, hash or replace failure and leaves handling to the worker;
            // onProgress receives the bytes received so far for this file.
            string local = Local(e.Path);
            EnsureDirectory(Path.GetDirectoryName(local), e.Path);
            string tmp = local + ".dl";

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_baseUrl + UrlEncodePath(e.Path));
            req.UserAgent = "ObleNo";
            req.Timeout = 30000;
            req.ReadWriteTimeout = 120000;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream src = resp.GetResponseStream())
            using (FileStream dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536)) {
                byte[] buf = new byte[65536];
                long got = 0, lastSent = 0;
                int n;
                Stopwatch sw = Stopwatch.StartNew();
                long lastTick = 0;
                while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                    // The exception unwinds through the usings and the worker treats it as a
                    // cancel, not a failure.
                    if (Cancel) throw new OperationCanceledException();
                    dst.Write(buf, 0, n);
                    got += n;
                    long now = sw.ElapsedMilliseconds;
                    // Reports after 200 ms or 1 MiB (1 << 20 = 1,048,576 bytes) since the last
                    // report, whichever comes first; the call after the loop reports the exact
                    // total.
                    if (now - lastTick >= 200 || got - lastSent >= 1 << 20) {
                        lastTick = now; lastSent = got;
                        onProgress(got);
                    }
                }
                onProgress(got);
            }

            // The hash is taken after the streams close, so it covers every byte written.
            string sha = Sha256Hex(tmp);
            if (!string.Equals(sha, e.Sha256, StringComparison.OrdinalIgnoreCase)) {
                try { File.Delete(tmp); } catch { }
                throw new Exception("hash mismatch after downloading " + e.Path);
            }

            Commit(tmp, local, e.Path);
        }

        /// <summary>Make sure the parent folder exists, raising a readable error instead of a cryptic one.</summary>
        private static void EnsureDirectory(string dir, string relForError) {
            // There is nothing to do without a parent path or when the folder already exists.
            if (string.IsNullOrEmpty(dir) || Directory.Exists(dir)) return;
            // A file with the folder's name would make CreateDirectory fail, so this case is
            // detected first to name the conflict.
            if (File.Exists(dir))
                throw new Exception("cannot create the folder for " + relForError + ": a file named '" +
                                    Path.GetFileName(dir) + "' is in the way");
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex) {
                // Re-check: a sibling worker thread may have created it in the meantime.
                if (Directory.Exists(dir)) return;
                throw new Exception("cannot create folder for " + relForError + ": " + ex.Message, ex);
            }
        }

        /// <summary>Put the verified download in place and refuse to leave the destination missing on failure.</summary>
        private void Commit(string tmp, string local, string relForError) {
            // Makes up to four attempts, waiting 150, 300 and 450 ms between them; each failure
            // tries the rename route first, and the last one deletes the temp file and throws.
            for (int attempt = 0; attempt < 4; attempt++) {
                try {
                    if (File.Exists(local)) {
                        FileAttributes a = File.GetAttributes(local);
                        // The read-only flag is cleared first because File.Delete fails on
                        // read-only files.
                        if ((a & FileAttributes.ReadOnly) != 0)
                            File.SetAttributes(local, a & ~FileAttributes.ReadOnly);
                        File.Delete(local);
                    }
                    File.Move(tmp, local);
                    return;
                } catch (Exception ex) {
                    if (ReplaceByRename(tmp, local, relForError)) return;
                    if (attempt == 3) {
                        try { File.Delete(tmp); } catch { }
                        throw new Exception("could not replace " + relForError + " - " + ex.Message +
                            ". Close the game and any program using that file, then try again.", ex);
                    }
                    System.Threading.Thread.Sleep(150 * (attempt + 1));
                }
            }
        }

        /// <summary>
        /// Last resort when an entry will not delete but allows a rename: a still-running process keeps its
        /// old file alive regardless, so parking it under a new name lets the fresh file take its place.
        /// Returns false (leaving both files in position) if even the rename is refused.
        /// </summary>
        private bool ReplaceByRename(string tmp, string local, string relForError) {
            string park = local + OldSuffix;
            try {
                if (File.Exists(park)) {
                    try { File.SetAttributes(park, FileAttributes.Normal); File.Delete(park); }
                    catch { park = local + "." + DateTime.UtcNow.Ticks + OldSuffix; }
                }
                File.Move(local, park);       // allowed while the file is in use
                try { File.Move(tmp, local); }
                catch { File.Move(park, local); return false; }   // put it back and report the real fault
                // Hiding the parked copy is cosmetic, and its failure is ignored.
                try { File.SetAttributes(park, FileAttributes.Hidden); } catch { }
                if (IsSelf(local)) SelfUpdated = true;
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>True when <paramref name="path"/> is this executable (an in-place update of ourselves).</summary>
        private static bool IsSelf(string path) {
            try {
                string self = SelfPath();
                // Compares full paths without regard to case; any path error counts as not self.
                return self != null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(self),
                                                     StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }

        /// <summary>
        /// Prefers the main module's file name, falls back to the entry assembly's location, and
        /// returns null if both throw.
        /// </summary>
        private static string SelfPath() {
            try {
                using (Process p = Process.GetCurrentProcess())
                    return p.MainModule.FileName;
            } catch {
                try { return System.Reflection.Assembly.GetEntryAssembly().Location; }
                catch { return null; }
            }
        }

        /// <summary>Delete leftover <c>.old</c> files from a previous update.</summary>
        public static void SweepOldFiles(string root) {
            try {
                foreach (string p in Directory.GetFiles(root, "*" + OldSuffix, SearchOption.AllDirectories)) {
                    try { File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); } catch { }
                }
            } catch { }
        }

        private static string Sha256Hex(string file) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 65536)) {
                byte[] hash = sha.ComputeHash(fs);
                var sb = new StringBuilder(hash.Length * 2);
                // Lower-case hex, 64 characters for SHA-256, matching the lower-cased manifest
                // hashes.
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Each segment is escaped on its own so the '/' separators stay literal, e.g. "my maps/a
        /// b.pak" becomes "my%20maps/a%20b.pak".
        /// </summary>
        private static string UrlEncodePath(string path) {
            string[] parts = path.Split('/');
            for (int i = 0; i < parts.Length; i++)
                parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }

        /// <summary>
        /// Examples: 500 gives "500 B", 1536 gives "1.5 KB", and 2 TiB stays at "2048.0 GB" because
        /// GB is the largest unit; negative input gives "?".
        /// </summary>
        public static string Human(long bytes) {
            if (bytes < 0) return "?";
            string[] u = { "B", "KB", "MB", "GB" };
            double v = bytes; int i = 0;
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return (i == 0 ? v.ToString("0") : v.ToString("0.0")) + " " + u[i];
        }

        /// <summary>
        /// Several worker threads pulling from one shared queue rather than up-front chunking,
        /// so one slow connection cannot hold up a thread that has already finished its share.
        /// </summary>
        private sealed class Batch {
            private readonly Updater _u;
            private readonly List<ManifestEntry> _todo;
            private readonly Dictionary<string, CacheEntry> _cache;
            private readonly Thread[] _workers;
            private readonly object _lock = new object();
            private readonly long[] _inflight;
            /// <summary>
            /// Starts at -1, so the first Interlocked.Increment hands out index 0 and each index
            /// goes to exactly one worker.
            /// </summary>
            private int _next = -1;
            /// <summary>
            /// The sum of manifest sizes of processed entries, whether they succeeded, failed or
            /// were cancelled.
            /// </summary>
            private long _completed;
            private int _got;
            private int _done;
            private string _current = "";

            public readonly List<string> Failed = new List<string>();
            public string FirstError;

            public Batch(Updater u, List<ManifestEntry> todo, Dictionary<string, CacheEntry> cache, int threads) {
                _u = u;
                _todo = todo;
                _cache = cache;
                // Never more workers than files, e.g. 6 threads for 2 files starts 2 workers.
                int n = Math.Max(1, Math.Min(threads, todo.Count));
                _workers = new Thread[n];
                // One counter per worker slot, holding bytes received for the file that worker is
                // fetching.
                _inflight = new long[n];
            }

            public void Start() {
                for (int i = 0; i < _workers.Length; i++) {
                    _workers[i] = new Thread(Worker) { IsBackground = true, Name = "download-" + (i + 1) };
                    _workers[i].Start(i);
                }
            }

            public bool Finished {
                get { for (int i = 0; i < _workers.Length; i++) if (_workers[i].IsAlive) return false; return true; }
            }

            public void Join() {
                for (int i = 0; i < _workers.Length; i++) _workers[i].Join();
            }

            public long Overall {
                get {
                    // Each counter is read on its own, so the sum is not an atomic snapshot; Run
                    // clamps it.
                    long sum = Interlocked.Read(ref _completed);
                    for (int i = 0; i < _inflight.Length; i++) sum += Interlocked.Read(ref _inflight[i]);
                    return sum;
                }
            }

            public int Got { get { return Thread.VolatileRead(ref _got); } }
            public int DoneCount { get { return Thread.VolatileRead(ref _done); } }

            public string Current {
                get { lock (_lock) return _current; }
            }

            private void Worker(object state) {
                int slot = (int)state;
                // Each pass claims the next queue index; the worker ends when the queue runs out,
                // when Cancel is set, or when a download is cancelled.
                while (!_u.Cancel) {
                    int i = Interlocked.Increment(ref _next);
                    if (i >= _todo.Count) return;
                    ManifestEntry e = _todo[i];
                    lock (_lock) _current = e.Path;

                    try {
                        // The callback only writes this worker's own slot, so no lock is needed.
                        _u.DownloadFile(e, delegate(long recv) { Interlocked.Exchange(ref _inflight[slot], recv); });
                        // The cache record takes the manifest hash DownloadFile just checked, plus
                        // the size and write time of the file now in place.
                        FileInfo fi = new FileInfo(_u.Local(e.Path));
                        lock (_lock) {
                            // cache what we just wrote, so a later play needs no hashing at all
                            if (fi.Exists) _cache[e.Path] = new CacheEntry { Size = fi.Length, Mtime = fi.LastWriteTimeUtc.Ticks, Sha = e.Sha256 };
                        }
                        Interlocked.Increment(ref _got);
                    } catch (OperationCanceledException) {
                        break;
                    } catch (Exception ex) {
                        lock (_lock) {
                            Failed.Add(e.Path);
                            if (FirstError == null) FirstError = ex.Message;
                            // drop any stale record so the next run re-checks this one
                            _cache.Remove(e.Path);
                        }
                    } finally {
                        // Runs on success, failure and cancel alike: the slot resets and the
                        // manifest size is added instead, so Overall moves from the partial count
                        // to the full amount.
                        Interlocked.Exchange(ref _inflight[slot], 0);
                        Interlocked.Add(ref _completed, Math.Max(0, e.Size));
                        Interlocked.Increment(ref _done);
                    }
                }
            }
        }
    }
}
