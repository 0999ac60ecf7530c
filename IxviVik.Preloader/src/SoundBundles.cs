using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;
using System;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

// Makes copies of the mods' asset bundles in which long sounds stay compressed in memory and,
// optionally, short sounds are neither preloaded nor loaded up front, and has the game load those
// copies instead of the bundles. The copies are made in the background once the main menu is up
// and are listed in an index, so later starts only check bundles that are new or have changed.
namespace IxviVik.Preloader
{
    internal static class SoundBundles
    {
        private const string Section = "Sounds";
        private const string KeepCompressedKey = "Keep long mod sounds compressed";
        private const string ShortOnPlayKey = "Load short mod sounds when they first play";
        private const string ShortestKey = "Shortest long sound (seconds)";
        private const string LeaveAloneKey = "Bundles to leave alone";
        // A version 4 index keeps its .lethalbundle entries; the other bundles are checked again
        private const string IndexVersion = "IxviVik sound bundles 5";
        private const string PrevIndexVersion = "IxviVik sound bundles 4";
        private const long ShortOnlyMinimum = 1 << 20; // a bundle with only short sounds gets a copy once they save a megabyte
        private const long MenuWriteBytesPerSecond = 80L << 20; // while in the main menu
        private const long GameWriteBytesPerSecond = 25L << 20; // anywhere else
        private static ManualLogSource _log;
        private static string _dir, _indexPath;
        private static int _shortest;
        private static bool _keepLong, _shortOnPlay;
        private static HashSet<string> _leaveAlone;

        // Shared with the rest of the program through the AppDomain
        private const string StatsKey = "IxviVik.SoundBundles";
        private const string SoundsKey = "IxviVik.ChangedSounds";
        private const string ShortBundlesKey = "IxviVik.ShortSoundBundles";
        private const string UnloadedBundlesKey = "IxviVik.UnloadedBundleNames";

        // Slots of Stats
        private const int LoadedCopies = 0;
        private const int LoadedSounds = 1;
        private const int LoadedSaving = 2;
        private const int JobsTotal = 3;
        private const int JobsDone = 4;
        private const int State = 5;
        private const int SecondsLeft = 6;
        private const int MadeCopies = 7;
        private const int MadeSaving = 8;
        private const int Permille = 9;
        private const int LoadedShort = 10;
        private const int LoadedShortSaving = 11;

        private static readonly int MenuWorkers = Math.Max(2, Math.Min(Environment.ProcessorCount - 2, 8));

        // Files that are never bundles, by extension.
        private static readonly HashSet<string> NotBundles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".dll", ".pdb", ".mdb", ".xml", ".json", ".md", ".txt", ".png", ".jpg", ".jpeg",
            ".cfg", ".ogg", ".wav", ".mp3", ".yml", ".yaml", ".zip", ".ttf", ".otf", ".ico",
            ".csv", ".lua", ".cs", ".tmp"
        };

        private static readonly object Lock = new object();

        // Every mod bundle, by path relative to the BepInEx folder, with the size and time it was
        // checked at and - where one has been made from it - its copy, the numbers it had, and why
        // it failed, if it did.
        private sealed class Entry { public long Size, Time; public string Copy; public int Sounds; public long Saving; public int Short; public long ShortSaving; public string Error; public string Name = "", Changed = ""; } // Name: the bundle's own name
        private sealed class Job { public string Key; public string Path; public long Size, Time; public int Tries; }

        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Job> Jobs = new List<Job>();
        private static readonly HashSet<string> LoadedThisSession = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Bundles whose short sounds can no longer load because the bundle was unloaded while
        // what was loaded from it was kept; they load as they are from then on.
        private static readonly HashSet<string> UnloadedEarly = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> UnloadedBundleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, List<string>> LateSoundBundles = new Dictionary<string, List<string>>();
        private static readonly long[] Stats = new long[12];
        private static readonly Dictionary<string, List<long[]>> LoadedSoundSizes = new Dictionary<string, List<long[]>>();
        private static readonly Dictionary<string, List<string>> ShortSoundBundles = new Dictionary<string, List<string>>();
        private static readonly object ThrottleGate = new object();
        private static double _throttleDue;
        private static readonly Stopwatch ThrottleClock = Stopwatch.StartNew();
        private static readonly object SaveGate = new object();
        private static string _unloadedEarlyPath;

        // Limits how many bytes of unpacked bundle data the workers hold at once.
        private static class MemoryBudget
        {
            private const long Limit = 1L << 30;
            static readonly object Gate = new object();
            static long _held;

            // A request bigger than the whole limit is granted once nothing else is held.
            public static void Take(long bytes)
            {
                lock (Gate)
                {
                    while (_held > 0 && _held + bytes > Limit) Monitor.Wait(Gate);
                    _held += bytes;
                }
            }

            public static void Give(long bytes)
            {
                lock (Gate) { _held -= bytes; Monitor.PulseAll(Gate); }
            }
        }

        // Bytes the workers have handled against what they are expected to come to: a bundle is
        // reckoned at three times its size until its data's length is known, then at that length
        // twice, or three times when it has to be unpacked first.
        private sealed class Progress
        {
            private long _total, _done;
            [ThreadStatic] private static long _jobPlanned;
            [ThreadStatic] private static long _jobDone;
            private readonly Stopwatch _watch = Stopwatch.StartNew();

            public Progress(long fileBytes) { _total = fileBytes * 3; }

            public double Seconds { get { return _watch.Elapsed.TotalSeconds; } }

            public void Begin(long fileSize, long dataLength, bool lzma)
            {
                _jobPlanned = dataLength * (lzma ? 3 : 2);
                _jobDone = 0;
                Interlocked.Add(ref _total, _jobPlanned - fileSize * 3);
            }

            public void Add(long n)
            {
                _jobDone += n;
                Interlocked.Add(ref _done, n);
            }

            public void Finished()
            {
                long rest = _jobPlanned - _jobDone;
                if (rest > 0) Interlocked.Add(ref _done, rest);
                _jobPlanned = _jobDone = 0;
            }

            public long Permille()
            {
                return Math.Min(1000, Interlocked.Read(ref _done) * 1000 / Math.Max(1, Interlocked.Read(ref _total)));
            }

            public long SecondsLeft()
            {
                long done = Interlocked.Read(ref _done);
                long total = Math.Max(1, Interlocked.Read(ref _total));
                double share = Math.Min(1, (double)done / total);
                double elapsed = Seconds;
                if (!(elapsed > 5) || !(share > 0.02)) return 0;
                return (long)Math.Ceiling(elapsed / share - elapsed);
            }
        }

        /// <summary>
        /// Runs once at start-up, before any hook is in place. With both sound settings off it only
        /// deletes the cache and hooks nothing, so the game loads every bundle as it is.
        /// </summary>
        internal static void Start(ManualLogSource log, ConfigFile config)
        {
            _log = log;
            _dir = Path.Combine(Paths.CachePath, "IxviVik", "SoundBundles");
            _keepLong = config.Bind(Section, KeepCompressedKey, true).Value;
            _shortOnPlay = config.Bind(Section, ShortOnPlayKey, true).Value;
            // Both off leaves nothing to copy, so the copies are deleted rather than kept.
            if (!_keepLong && !_shortOnPlay)
            {
                DeleteCopies();
                return;
            }
            // The same objects are handed over, not snapshots, so whatever reads these keys later
            // sees the counts and lists as they grow.
            AppDomain.CurrentDomain.SetData(StatsKey, Stats);
            AppDomain.CurrentDomain.SetData(SoundsKey, LoadedSoundSizes);
            AppDomain.CurrentDomain.SetData(ShortBundlesKey, ShortSoundBundles);
            AppDomain.CurrentDomain.SetData(UnloadedBundlesKey, UnloadedBundleNames);
            // Held to 3 to 600 seconds whatever the config says; a sound at least this long counts
            // as long.
            _shortest = Math.Max(3, Math.Min(600, config.Bind(Section, ShortestKey, 10).Value));
            // Split on commas and semicolons and matched against the file name alone, ignoring
            // case.
            _leaveAlone = new HashSet<string>(config.Bind(Section, LeaveAloneKey, "")
                                                                            .Value.Split(new[] {',', ';'}, StringSplitOptions.RemoveEmptyEntries)
                                                                            .Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
            Directory.CreateDirectory(_dir);
            string temp = Path.Combine(_dir, "temp");
            // Leftovers of a run that stopped part way; a .tmp file is never a finished copy.
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            foreach (var t in Directory.GetFiles(_dir, "*.tmp", SearchOption.AllDirectories)) TryDelete(t);
            _indexPath = Path.Combine(_dir, "bundles.txt");
            _unloadedEarlyPath = Path.Combine(_dir, "unloaded early.txt");
            LoadIndex();
            LoadUnloadedEarly();
            FindJobs();

            var harmony = new Harmony("ixvivik.preloader");
            foreach (var name in new[] {"LoadFromFile", "LoadFromFileAsync"})
            {
                Hook(harmony, name, new[] {typeof(string)}, "UseCopy1");
                Hook(harmony, name, new[] {typeof(string), typeof(uint)}, "UseCopy2");
                Hook(harmony, name, new[] {typeof(string), typeof(uint), typeof(ulong)}, "UseCopy3");
            }

            if (_shortOnPlay) WatchUnloads(harmony); // short sounds only load from bundles that are still loaded

            SceneManager.sceneLoaded += OnSceneLoaded;
            // More than one scene loaded is taken to mean a moon is up, which pauses the workers.
            SceneManager.sceneUnloaded += scene => { _moonLoaded = SceneManager.sceneCount > 1; if (scene.name == "MainMenu") _inMenu = false; };
            // State 1 means waiting for the menu, 2 working, 3 paused while a moon is loaded, 4
            // finished.
            Stats[JobsTotal] = Jobs.Count;
            Stats[State] = Jobs.Count > 0 ? 1 : 0;
            if (Jobs.Count > 0)
                _log.LogInfo("Sound bundles: " + Jobs.Count + " new or changed bundles (" + (Jobs.Sum(j => j.Size) >> 20) + " MB) get checked in the background once the main menu is up");
        }

        private static volatile bool _moonLoaded, _inMenu;

        // Keeps the index entries whose bundles are unchanged and whose copies still exist, and
        // queues every other file in the plugins folder that is a bundle. Entries and copies of
        // bundles that are gone are deleted.
        private static void FindJobs()
        {
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in Directory.EnumerateFiles(Paths.PluginPath, "*", SearchOption.AllDirectories))
                try
                {
                    var fi = new FileInfo(path);
                    // Files under 1 KB are skipped without being opened.
                    if (fi.Length < 1024 || NotBundles.Contains(fi.Extension)) continue; // nothing that could hold a bundle
                    if (_leaveAlone.Contains(fi.Name)) continue;
                    string key = Key(fi.FullName);
                    long time = fi.LastWriteTimeUtc.Ticks;
                    Entry old;
                    // An entry is reused only while the bundle's size and write time match and its
                    // copy file still exists. A bundle with short sounds that a mod unloaded early
                    // is queued again; CanLoadLate then turns its short sounds down, so the new
                    // copy loads them up front.
                    if (Entries.TryGetValue(key, out old) && old.Size == fi.Length && old.Time == time &&
                        (old.Copy == null || File.Exists(Path.Combine(_dir, old.Copy))) &&
                        !(old.Short > 0 && UnloadedEarly.Contains(key)))
                    {
                        present.Add(key);
                        continue;
                    }
                    // The signature is read only for new or changed files, so unchanged ones cost
                    // no file opens.
                    if (!IsBundle(fi.FullName)) continue;
                    present.Add(key);
                    Jobs.Add(new Job {Key = key, Path = fi.FullName, Size = fi.Length, Time = time});
                }
                catch (Exception e) { _log.LogWarning("Sound bundles: couldn't check " + path + ": " + e.Message); }

            // ToList first, because entries are removed while the keys are walked.
            foreach (var key in Entries.Keys.Where(k => !present.Contains(k)).ToList())
            {
                if (Entries[key].Copy != null) TryDelete(Path.Combine(_dir, Entries[key].Copy));
                Entries.Remove(key);
            }
            // Runs after the stale entries are gone, so it also catches copies the index no longer
            // names.
            DeleteUnusedFiles();
            SaveIndex();
        }

        // Tells a bundle by its "UnityFS" signature.
        private static bool IsBundle(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var magic = new byte[8];
                return fs.Read(magic, 0, 8) == 8
                       && magic[0] == 'U' && magic[1] == 'n' && magic[2] == 'i' && magic[3] == 't' && magic[4] == 'y'
                       && magic[5] == 'F' && magic[6] == 'S' && magic[7] == 0;
            }
        }

        // The first time the main menu comes up, logs what the copies saved so far and starts the workers.
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            _moonLoaded = SceneManager.sceneCount > 1;
            if (scene.name == "MainMenu") _inMenu = true;
            else if (mode == LoadSceneMode.Single) _inMenu = false;
            if (_menuReached || scene.name != "MainMenu") return;
            _menuReached = true;
            lock (Lock)
                _log.LogInfo("Sound bundles: " + Stats[LoadedCopies] + " bundles loaded from copies: " +
                             Stats[LoadedSounds] + " long sounds kept compressed, " + (Stats[LoadedSaving] >> 20) +
                             " MB less RAM once they have all loaded, and " + Stats[LoadedShort] +
                             " short sounds that load when they first play, " + (Stats[LoadedShortSaving] >> 20) + " MB less until they do");
            // One-shot timer: 5000 ms delay, -1 for no repeat.
            if (Jobs.Count > 0) _startTimer = new Timer(_ => StartWorkers(), null, 5000, -1); // let the main menu and its bundles go first
        }

        private static bool _menuReached;
        private static Timer _startTimer; // kept so it isn't collected before it fires
        private static void StartWorkers()
        {
            List<Job> jobs;
            // A bundle the game has already loaded this session can only use its copy from a later
            // load, so the others go first.
            lock (Lock) jobs = Jobs.OrderBy(j => LoadedThisSession.Contains(j.Key) ? 1 : 0) // what the game hasn't loaded yet first; then biggest first
                                   .ThenByDescending(j => j.Size).ToList();
            var queue = new ConcurrentQueue<Job>(jobs);
            var progress = new Progress(jobs.Sum(j => j.Size));
            Stats[State] = 2;
            _clock = new Timer(_ =>
            {
                Stats[SecondsLeft] = progress.SecondsLeft();
                Stats[Permille] = progress.Permille();
            }, null, 1000, 1000);
            // Counts live workers; the one that takes it to zero calls Finish, so Finish runs
            // exactly once.
            int running = MenuWorkers;
            for (int n = 0; n < MenuWorkers; n++)
            {
                var worker = n;
                new Thread(() =>
                {
                    while (!queue.IsEmpty)
                    {
                        // All workers wait while a moon is loaded; all but the first also wait outside the main menu.
                        if (_moonLoaded || worker > 0 && !_inMenu)
                        {
                            if (_moonLoaded) Stats[State] = 3;
                            Thread.Sleep(500);
                            continue;
                        }
                        Job job;
                        // Another worker can take the last job between the IsEmpty check and here.
                        if (!queue.TryDequeue(out job)) break;
                        Stats[State] = 2;
                        Entry done = Process(job, progress);
                        progress.Finished();
                        // Tries counts failures. After the third, Record gets null and adds
                        // nothing, so the bundle has no entry and is queued again on the next
                        // start.
                        if (done == null && ++job.Tries < 3) // a failed bundle gets up to three goes
                        {
                            // Back of the queue, with a pause, so a passing cause such as a locked
                            // file can clear.
                            queue.Enqueue(job);
                            Thread.Sleep(3000);
                            continue;
                        }
                        Record(job, done);
                        Interlocked.Increment(ref Stats[JobsDone]);
                    }
                    if (Interlocked.Decrement(ref running) == 0) Finish(progress);
                })
                {IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal, Name = "IxviVik sound bundles"}.Start();
            }
        }

        private static Timer _clock;

        // Runs once the last worker has stopped.
        private static void Finish(Progress progress)
        {
            _clock?.Dispose();
            Stats[SecondsLeft] = 0;
            Stats[Permille] = 1000;
            Stats[State] = 4;
            _log.LogInfo("Sound bundles: checked " + Stats[JobsTotal] + " bundles in the background in " + progress.Seconds.ToString("F0") +
                         " s; copies of " + Stats[MadeCopies] + " change their sounds (" + (Stats[MadeSaving] >> 20) +
                         " MB less than unpacked, counted over all of them, though a game only loads some at a time). Moons use them when they load, the rest from the next start");
        }

        // Puts a worker's result in the index as it comes and deletes the copy it replaces.
        private static void Record(Job job, Entry result)
        {
            if (result == null) return;
            string obsolete = null;
            lock (Lock)
            {
                Entry old;
                // Copies live at Id(key)/file name, so a new copy of the same bundle usually has
                // the same path and is already replaced by the move; only a different path is
                // deleted.
                if (Entries.TryGetValue(job.Key, out old) && old.Copy != null && old.Copy != result.Copy)
                    obsolete = old.Copy;
                Entries[job.Key] = result;
                if (result.Copy != null)
                {
                    Stats[MadeCopies]++;
                    Stats[MadeSaving] += result.Saving + result.ShortSaving;
                }
            }
            if (obsolete != null) TryDelete(Path.Combine(_dir, obsolete));
            // Saved after every result, so quitting part way keeps the finished copies.
            SaveIndex();
        }

        // Makes one bundle's copy, by way of a temp file that is checked before it takes the copy's
        // place. Returns the index entry, one without a copy when there is too little to change, or
        // null when it may work another time. A bundle that can't be read as one gets an entry with
        // its error.
        private static Entry Process(Job job, Progress progress)
        {
            // Non-null only while a temp file may exist; the finally deletes it.
            string temp = null;
            long memory = 0;
            try
            {
                var entry = new Entry {Size = job.Size, Time = job.Time};
                using (var file = new BundleFile(job.Path))
                {
                    progress.Begin(job.Size, file.DataLength, file.HasLzma);
                    if (file.HasLzma)
                    {
                        // An LZMA bundle has its serialized part unpacked first, which counts against the memory budget
                        // until the bundle is done.
                        memory = file.SerializedEnd;
                        // Taken before unpacking and given back in the finally, even when the
                        // bundle fails.
                        MemoryBudget.Take(memory);
                        file.UnpackPrefix(memory, progress.Add);
                    }
                    string name;
                    var sounds = SoundScan.FindSounds(file, out name);
                    entry.Name = name ?? "";
                    bool lazyShort = _shortOnPlay && CanLoadLate(job, entry.Name);
                    // Each kept sound adds the positions of the fields it changes and the value
                    // each gets; the sorted keys give them in position order.
                    var keep = new SortedDictionary<long, byte>();
                    var changed = new List<Sound>();
                    foreach (var sound in sounds)
                    {
                        if (sound.Seconds >= _shortest)
                        {
                            if (!_keepLong) continue;
                            keep[sound.LoadTypeAt] = 1; // compressed in memory
                            entry.Sounds++;
                            // Never negative, so a sound that compresses badly can't lower the
                            // total.
                            entry.Saving += Math.Max(0, sound.Unpacked - sound.Compressed);
                        }
                        else if (lazyShort && sound.Preload)
                        {
                            keep[sound.PreloadAt] = 0; // not preloaded
                            keep[sound.BackgroundAt] = 1; // loaded in the background
                            entry.Short++;
                            // All of its unpacked size counts, since none of it is loaded until
                            // the sound plays.
                            entry.ShortSaving += sound.Unpacked;
                        }
                        else continue;
                        changed.Add(sound);
                    }
                    // A bundle with no long sounds gets a copy only once its short sounds save at
                    // least 1 MB: 0.6 MB of short sounds gives an entry without a copy, which is
                    // not checked again until the bundle changes.
                    if (entry.Sounds == 0 && entry.ShortSaving < ShortOnlyMinimum) return new Entry {Size = job.Size, Time = job.Time}; // too little to carry
                    // The copy is about the size of the data, plus a 2 GB margin kept free: 300 MB
                    // of data needs over 2.3 GB free.
                    if (!HasRoomFor(file.DataLength)) throw new IOException("not enough free disk space");
                    entry.Copy = Path.Combine(Id(job.Key), Path.GetFileName(job.Path));
                    entry.Changed = string.Join("|", changed.Select(s => Clean(s.Name) + "~" + s.Samples + "~" + s.Unpacked + "~" + s.Compressed));
                    string dest = Path.Combine(_dir, entry.Copy);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    temp = dest + ".tmp";
                    BundleFile.CopyCheck check = file.WriteCopy(temp, keep, progress.Add, Throttle);
                    // The temp file is checked against what was written before it can take the
                    // copy's place, so a broken copy is never loaded.
                    file.Verify(temp, check, progress.Add);
                    // File.Move won't overwrite.
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(temp, dest);
                    temp = null; // the finally won't take the copy
                    return entry;
                }
            }
            catch (Exception e)
            {
                // A bundle that can't be parsed won't parse next time either, so it gets an entry
                // with its error and is left alone until it changes. Any other failure returns
                // null and is tried again.
                bool parses = e is InvalidDataException || e is EndOfStreamException;
                // Tries is 2 on the third and last go, so a passing failure is logged only once it
                // is final.
                if (parses || job.Tries >= 2)
                    _log.LogWarning("Sound bundles: " + Path.GetFileName(job.Path) + " keeps its sounds as they are" +
                                    (parses ? "" : " for now") + ": " + e.Message);
                return parses ? new Entry {Size = job.Size, Time = job.Time, Error = e.Message} : null;
            }
            finally
            {
                if (temp != null) TryDelete(temp);
                if (memory > 0) MemoryBudget.Give(memory);
            }
        }

        // Short sounds may load late only for a bundle with a usable name that hasn't been unloaded early.
        private static bool CanLoadLate(Job job, string name)
        {
            // The name keys the lists used when a bundle unloads and is stored in the index, so it
            // must be non-empty and hold none of the characters Clean replaces.
            if (name.Length == 0 || Clean(name) != name) return false;
            // A bundle already unloaded by name this session may be unloaded early again, so its
            // short sounds stay up front.
            lock (Lock) return !UnloadedEarly.Contains(job.Key) && !UnloadedBundleNames.Contains(name);
        }

        // Holds the copies' writing to a rate, faster in the main menu than elsewhere, sleeping at
        // most two seconds at a time.
        private static void Throttle(long bytes)
        {
            double wait;
            lock (ThrottleGate)
            {
                double now = ThrottleClock.Elapsed.TotalSeconds;
                long perSecond = _inMenu ? MenuWriteBytesPerSecond : GameWriteBytesPerSecond;
                // Each write pushes the due time on by its share of a second; an idle writer can
                // fall at most one second behind. At 80 MB/s, 8 MB adds 0.1 s, and after a pause
                // the next 80 MB go through without waiting.
                _throttleDue = Math.Max(_throttleDue, now - 1) + (double)bytes / perSecond;
                wait = _throttleDue - now;
            }
            // Sleeps at most 2 s; the due time keeps its full lead, so later calls wait for the
            // rest.
            if (wait > 0) Thread.Sleep((int)Math.Min(wait * 1000, 2000));
        }

        private static void Hook(Harmony harmony, string name, Type[] args, string prefix)
        {
            var original = AccessTools.Method(typeof(AssetBundle), name, args);
            if (original == null) { _log.LogWarning("Sound bundles: AssetBundle." + name + "(" + args.Length + " arguments) not found"); return; }
            // First, so the path is already the copy's when other mods' prefixes on the same loads
            // run.
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(SoundBundles), prefix) {priority = Priority.First});
        }

        // Points a bundle load at the bundle's copy when there is one and the bundle is the one it
        // was made from. Loads with a CRC or an offset are left as they are.
        private static void UseCopy1(ref string path) { UseCopy(ref path, 0, 0); }
        private static void UseCopy2(ref string path, uint crc) { UseCopy(ref path, crc, 0); }
        private static void UseCopy3(ref string path, uint crc, ulong offset) { UseCopy(ref path, crc, offset); }
        private static void UseCopy(ref string path, uint crc, ulong offset)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                string full = Path.GetFullPath(path);
                string key = Key(full);
                Entry entry;
                lock (Lock)
                {
                    LoadedThisSession.Add(key);
                    // Noted as loaded even when no copy is used, so StartWorkers can put it last.
                    if (crc != 0 || offset != 0 || !Entries.TryGetValue(key, out entry) || entry.Copy == null) return;
                    if (entry.Short > 0 && UnloadedEarly.Contains(key)) return; // its short sounds couldn't load late any more
                }
                var fi = new FileInfo(full);
                // The bundle may have changed since the index was read; its copy would no longer
                // match.
                if (!fi.Exists || entry.Size != fi.Length || entry.Time != fi.LastWriteTimeUtc.Ticks) return; // changed since the copy was made
                string copy = Path.Combine(_dir, entry.Copy);
                if (!File.Exists(copy)) return;
                // The prefix only swaps the argument; the original load then runs on the copy.
                path = copy;
                lock (Lock)
                {
                    Stats[LoadedCopies]++;
                    Stats[LoadedSounds] += entry.Sounds;
                    Stats[LoadedSaving] += entry.Saving;
                    Stats[LoadedShort] += entry.Short;
                    Stats[LoadedShortSaving] += entry.ShortSaving;
                    if (entry.Short > 0)
                    {
                        List<string> keys;
                        // Keyed by the bundle's own name, because an unload hook only has the
                        // AssetBundle's name, not its file.
                        if (!LateSoundBundles.TryGetValue(entry.Name, out keys)) LateSoundBundles[entry.Name] = keys = new List<string>();
                        if (!keys.Contains(key)) keys.Add(key);
                    }
                    // Each changed sound is listed once per sample count; the first bundle to bring it wins.
                    foreach (var c in entry.Changed.Split(new[] {'|'}, StringSplitOptions.RemoveEmptyEntries))
                    {
                        long samples;
                        var p = c.Split('~');
                        long unpacked, compressed;
                        // The pieces are name, sample count, unpacked size and compressed size, as
                        // Process writes them; one that doesn't parse is skipped.
                        if (p.Length != 4 || !long.TryParse(p[1], out samples) || !long.TryParse(p[2], out unpacked) || !long.TryParse(p[3], out compressed)) continue;
                        List<long[]> list;
                        if (!LoadedSoundSizes.TryGetValue(p[0], out list)) LoadedSoundSizes[p[0]] = list = new List<long[]>();
                        if (!list.Exists(s => s[0] == samples)) list.Add(new[] {samples, unpacked, compressed});
                        if (entry.Short > 0 && !string.IsNullOrEmpty(entry.Name))
                        {
                            List<string> names;
                            if (!ShortSoundBundles.TryGetValue(p[0], out names)) ShortSoundBundles[p[0]] = names = new List<string>();
                            if (!names.Contains(entry.Name)) names.Add(entry.Name);
                        }
                    }
                }
            }
            catch (Exception e) { _log.LogWarning("Sound bundles: " + Path.GetFileName(path) + ": " + e.Message); }
        }

        // A bundle unloaded while what was loaded from it stays can't load its short sounds late any more.
        private static void WatchUnloads(Harmony harmony)
        {
            foreach (var name in new[] {"Unload", "UnloadAsync"})
            {
                var original = AccessTools.Method(typeof(AssetBundle), name, new[] {typeof(bool)});
                if (original == null) { _log.LogWarning("Sound bundles: AssetBundle." + name + " not found"); continue; }
                harmony.Patch(original, prefix: new HarmonyMethod(typeof(SoundBundles), "Unloading"));
            }
            var all = AccessTools.Method(typeof(AssetBundle), "UnloadAllAssetBundles", new[] {typeof(bool)});
            if (all == null) { _log.LogWarning("Sound bundles: AssetBundle.UnloadAllAssetBundles not found"); return; }
            harmony.Patch(all, prefix: new HarmonyMethod(typeof(SoundBundles), "UnloadingAll"));
        }

        private static void UnloadingAll(bool unloadAllObjects)
        {
            // Unloading with true also unloads the loaded objects, so nothing remains that could
            // still want a short sound.
            if (unloadAllObjects) return;
            List<string> keys;
            lock (Lock) keys = LateSoundBundles.Values.SelectMany(k => k).ToList();
            if (keys.Count > 0) NoteUnloadedEarly(keys);
        }

        private static void Unloading(AssetBundle __instance, bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects || __instance == null) return;
            try
            {
                string name = __instance.name;
                List<string> keys;
                lock (Lock)
                {
                    if (!string.IsNullOrEmpty(name)) UnloadedBundleNames.Add(name);
                    if (!LateSoundBundles.TryGetValue(name, out keys)) return;
                }
                NoteUnloadedEarly(keys);
            }
            catch (Exception e) { _log.LogWarning("Sound bundles: checking a bundle unload failed: " + e.Message); }
        }

        private static void NoteUnloadedEarly(List<string> keys)
        {
            List<string> added, all;
            // ToList runs the Add calls inside the lock; Add is true only for keys not yet held,
            // so added lists just the new ones.
            lock (Lock) { added = keys.Where(UnloadedEarly.Add).ToList(); all = new List<string>(UnloadedEarly); }
            if (added.Count == 0) return;
            _log.LogWarning("Sound bundles: a mod unloaded " + string.Join(", ", added.Select(Path.GetFileName)) + " but kept what it loaded from it, so its short sounds that haven't played yet can't load. From the next start it loads as it is, until its copy is made again with its short sounds loaded up front");
            // The whole set is rewritten each time, so the file always holds every bundle seen so
            // far.
            try { File.WriteAllLines(_unloadedEarlyPath, all); }
            catch (Exception e) { _log.LogWarning("Sound bundles: couldn't save " + _unloadedEarlyPath + ": " + e.Message); }
        }

        private static void LoadUnloadedEarly()
        {
            try
            {
                if (!File.Exists(_unloadedEarlyPath)) return;
                foreach (var line in File.ReadAllLines(_unloadedEarlyPath))
                    if (line.Trim().Length > 0) UnloadedEarly.Add(line.Trim());
            }
            catch (Exception e) { _log.LogWarning("Sound bundles: couldn't read " + _unloadedEarlyPath + ": " + e.Message); }
        }

        // Deletes every file in the cache's folders that no index entry names as its copy, and the folders left empty.
        private static void DeleteUnusedFiles()
        {
            try
            {
                var keep = new HashSet<string>(Entries.Values.Where(e => e.Copy != null).Select(e => Path.GetFullPath(Path.Combine(_dir, e.Copy))), StringComparer.OrdinalIgnoreCase);
                // Only subfolders are checked, so the index and the unloaded-early list in the
                // cache folder itself stay.
                foreach (var dir in Directory.GetDirectories(_dir))
                {
                    foreach (var file in Directory.GetFiles(dir))
                        if (!keep.Contains(Path.GetFullPath(file))) TryDelete(file);
                    if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
                }
            }
            catch (Exception e) { _log.LogWarning("Sound bundles: tidying the copies failed: " + e.Message); }
        }

        private static string Header { get { return IndexVersion + ", shortest " + _shortest + " s, long sounds compressed " + _keepLong + ", short sounds load when they play " + _shortOnPlay; } }
        private static string PrevHeader { get { return PrevIndexVersion + ", shortest " + _shortest + " s, long sounds compressed " + _keepLong + ", short sounds load when they play " + _shortOnPlay; } }

        // `<path>\t<size>\t<ticks>\t<copy or ->\t<sounds>\t<saving>\t<short>\t<short saving>\t<name>\t<error>\t<changed>`,
        // the first line its settings - if those or the index version changed, everything is checked again.
        // A version 4 index keeps its .lethalbundle entries; with short sounds on, the rest are checked again.
        private static void LoadIndex()
        {
            if (!File.Exists(_indexPath)) return;
            try
            {
                var lines = File.ReadAllLines(_indexPath);
                // The settings are in the header, so changing any of them drops every entry and
                // every bundle is checked again.
                bool previous = lines.Length > 0 && lines[0] == PrevHeader;
                if (lines.Length == 0 || (lines[0] != Header && !previous))
                {
                    _log.LogInfo("Sound bundles: the sound settings or the copy format changed, so the copies are made again");
                    return;
                }
                if (previous) _log.LogInfo("Sound bundles: upgrading index v4 -> v5 (keeping .lethalbundle copies, re-checking non-.lethalbundle bundles for lazy short sounds)");
                foreach (var line in lines.Skip(1))
                {
                    var p = line.Split('\t');
                    // Ten fields at least; the eleventh, the changed sounds, may be missing.
                    if (p.Length < 10) continue; // not a whole row
                    long size, time;
                    if (!long.TryParse(p[1], out size) || !long.TryParse(p[2], out time)) continue;
                    // Other bundles from a version 4 index were made before short sounds could
                    // load late.
                    if (previous && _shortOnPlay && !p[0].EndsWith(".lethalbundle", StringComparison.OrdinalIgnoreCase)) continue; // checked again for lazy short sounds
                    int sounds;
                    int.TryParse(p[4], out sounds);
                    long saving;
                    long.TryParse(p[5], out saving);
                    int lazy;
                    int.TryParse(p[6], out lazy);
                    long lazySaving;
                    long.TryParse(p[7], out lazySaving);
                    Entries[p[0]] = new Entry
                    {
                        Size = size, Time = time, Copy = p[3] == "-" ? null : p[3], Sounds = sounds, Saving = saving,
                        Short = lazy, ShortSaving = lazySaving, Name = p[8],
                        Error = p[9].Length > 0 ? p[9] : null, Changed = p.Length > 10 ? p[10] : ""
                    };
                }
            }
            catch (Exception e) { _log.LogWarning("Sound bundles: couldn't read " + _indexPath + ": " + e.Message); }
        }

        // Written to a temp file first, then moved into place.
        private static void SaveIndex()
        {
            // Workers save at once; without this gate they would write the same temp file
            // together.
            lock (SaveGate)
            {
                try
                {
                    var lines = new List<string> {Header};
                    lock (Lock)
                        foreach (var kv in Entries)
                        {
                            var e = kv.Value;
                            // Tabs and line breaks in an error would split the row.
                            string error = e.Error == null ? "" : e.Error.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
                            lines.Add(kv.Key + "\t" + e.Size + "\t" + e.Time + "\t" + (e.Copy ?? "-") + "\t" + e.Sounds + "\t" + e.Saving + "\t" + e.Short + "\t" + e.ShortSaving + "\t" + Clean(e.Name) + "\t" + error + "\t" + e.Changed);
                        }
                    string tmp = _indexPath + ".tmp";
                    File.WriteAllLines(tmp, lines);
                    if (File.Exists(_indexPath)) File.Delete(_indexPath); // File.Move won't overwrite
                    File.Move(tmp, _indexPath);
                }
                catch (Exception e) { _log.LogWarning("Sound bundles: couldn't save " + _indexPath + ": " + e.Message); }
            }
        }

        private static void DeleteCopies()
        {
            if (!Directory.Exists(_dir)) return;
            try
            {
                long bytes = new DirectoryInfo(_dir).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                Directory.Delete(_dir, true);
                _log.LogInfo("Sound bundles: off, deleted the copies (" + (bytes >> 20) + " MB)");
            }
            catch (Exception e) { _log.LogWarning("Sound bundles: couldn't delete the copies in " + _dir + ": " + e.Message); }
        }

        private static string Key(string full)
        {
            // Keys are relative to the BepInEx folder; a path outside it stays whole.
            string root = Path.GetFullPath(Paths.BepInExRootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full.Substring(root.Length) : full;
        }

        // Nothing carried in a field can break a line's fields or its separators.
        private static string Clean(string name) { return Regex.Replace(name, @"[\t\r\n|~]", " "); }

        // A folder per bundle (FNV-1a of its key), so the copy keeps the bundle's own file name.
        private static string Id(string key)
        {
            // 64-bit FNV-1a offset basis and prime, giving 16 hex digits. The key is lowercased
            // first, so keys equal ignoring case get the same folder.
            ulong h = 14695981039346656037;
            string lower = key.ToLowerInvariant();
            for (int n = 0; n < lower.Length; n++)
            {
                h ^= lower[n];
                h *= 1099511628211;
            }
            return h.ToString("x16");
        }

        private static bool HasRoomFor(long bytes)
        {
            // When free space can't be read, the write goes ahead.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_dir))).AvailableFreeSpace > bytes + (2L << 30); }
            catch (Exception) { return true; } // no telling; a failed write says as much
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception) {}
        }
    }
}
