using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxviVik
{
    // Releases the decompressed sample data of the game's own short sound clips once a scene has loaded.
    // Optionally, it releases them again between rounds, along with matching clips from loaded bundles.
    // Clips that are playing, or that are still inside a recent PlayOneShot, are skipped.
    internal static class GameSounds
    {
        private const string SoundsKey = "IxviVik.GameSounds";
        private const string ChangedSoundsKey = "IxviVik.ChangedSounds";
        private const string ShortBundlesKey = "IxviVik.ShortSoundBundles";
        private const string UnloadedBundlesKey = "IxviVik.UnloadedBundleNames";

        // SoundAPI's replacement table, read by reflection when SoundAPI is present.
        private static IDictionary _replacements;

        private static object _context;
        private static PropertyInfo _condition, _parent, _sounds;
        private static int _swappedCount = -1;
        private static HashSet<string> _swappedCache;

        // Freed clips by instance ID.
        private static readonly Dictionary<int, AudioClip> Freed = new Dictionary<int, AudioClip>();

        // Clip instance ID to the time its last PlayOneShot ends.
        private static readonly Dictionary<int, float> OneShotUntil = new Dictionary<int, float>();

        // Evaluate delegates, compiled once per condition type.
        private static readonly Dictionary<Type, Func<object, object, bool>> ConditionEvaluators = new Dictionary<Type, Func<object, object, bool>>();

        // Bytes currently released by freed clips that are still unloaded.
        internal static long SavedNow
        {
            get
            {
                long bytes = 0;
                foreach (AudioClip clip in Freed.Values)
                {
                    if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
                    {
                        // Counts two bytes per sample per channel, so one second at 44,100 Hz in
                        // stereo is 44,100 × 2 × 2 = 176,400 bytes.
                        bytes += (long)clip.samples * clip.channels * 2L;
                    }
                }
                return bytes;
            }
        }

        internal static void Apply(Harmony harmony)
        {
            bool free = Settings.FreeVanillaSounds.Value;
            bool reclaim = Settings.ReclaimInOrbit.Value;
            // With both settings off, nothing is patched or subscribed.
            if (!free && !reclaim)
            {
                return;
            }
            // Only freeing reads SoundAPI's replacements.
            if (free)
            {
                FindSoundApi();
            }
            MethodInfo playOneShot = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new Type[] { typeof(AudioClip), typeof(float) });
            // The prefix returns void, so it only records the call and never skips the original.
            harmony.Patch(playOneShot, prefix: new HarmonyMethod(typeof(GameSounds), nameof(NoteOneShot)) { priority = 800 });
            if (free)
            {
                SceneManager.sceneLoaded += (Scene scene, LoadSceneMode _) => Free(scene.name);
            }
            if (reclaim)
            {
                // sceneUnloaded passes the scene that's leaving.
                SceneManager.sceneUnloaded += OnSceneUnloaded;
            }
        }

        // Records when each PlayOneShot of a decompress-on-load clip ends.
        private static void NoteOneShot(AudioClip clip)
        {
            if (clip == null || clip.loadType != AudioClipLoadType.DecompressOnLoad)
            {
                return;
            }
            // PlayOneShot does not assign AudioSource.clip, so PlayingClipIds cannot see these
            // plays; the end time recorded here covers them. A 1.5 s clip started at 100.0 is
            // protected until 101.5. Real time is used, so time scale has no effect.
            OneShotUntil[clip.GetInstanceID()] = Time.realtimeSinceStartup + clip.length;
        }

        private static void PruneOneShots(float now)
        {
            if (OneShotUntil.Count == 0)
            {
                return;
            }
            List<int> done = null;
            foreach (KeyValuePair<int, float> shot in OneShotUntil)
            {
                if (shot.Value <= now)
                {
                    (done ?? (done = new List<int>())).Add(shot.Key);
                }
            }
            if (done != null)
            {
                foreach (int id in done)
                {
                    OneShotUntil.Remove(id);
                }
            }
        }

        // Instance IDs of the clips that some AudioSource is playing right now.
        private static HashSet<int> PlayingClipIds()
        {
            HashSet<int> playing = new HashSet<int>();
            foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            {
                if (source != null && source.isPlaying && source.clip != null)
                {
                    playing.Add(source.clip.GetInstanceID());
                }
            }
            return playing;
        }

        private static void Free(string scene)
        {
            try
            {
                // If the shared data is missing or not exactly this dictionary type, nothing is
                // freed.
                Dictionary<string, List<long>> sounds = AppDomain.CurrentDomain.GetData(SoundsKey) as Dictionary<string, List<long>>;
                if (sounds == null)
                {
                    return;
                }
                HashSet<string> swapped = AlwaysSwapped();
                // Unity's == treats destroyed clips as null, so their stale entries are dropped
                // before the ContainsKey check below.
                foreach (int id in Freed.Where(p => p.Value == null).Select(p => p.Key).ToList())
                {
                    Freed.Remove(id);
                }
                float now = Time.realtimeSinceStartup;
                float shortest = Settings.ShortestSeconds.Value;
                PruneOneShots(now);
                HashSet<int> playing = PlayingClipIds();
                long bytes = 0;
                int count = 0;
                foreach (AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>())
                {
                    int id = clip.GetInstanceID();
                    // Only preloaded, decompress-on-load clips that are loaded now and not already
                    // in Freed are considered, so a clip is never counted twice.
                    if (id < 0 || clip.loadType != AudioClipLoadType.DecompressOnLoad || clip.loadState != AudioDataLoadState.Loaded || !clip.preloadAudioData || Freed.ContainsKey(id))
                    {
                        continue;
                    }
                    // Only short clips qualify, or clips whose name a replacement always swaps out.
                    if (clip.length >= shortest && !swapped.Contains(clip.name))
                    {
                        continue;
                    }
                    // Matched by name and sample count against the game's known sounds.
                    if (!sounds.TryGetValue(clip.name, out List<long> lengths) || !lengths.Exists(n => Math.Abs(n - clip.samples) <= 2) || playing.Contains(id) || (OneShotUntil.TryGetValue(id, out float oneShot) && oneShot > now))
                    {
                        continue;
                    }
                    if (clip.UnloadAudioData())
                    {
                        Freed[id] = clip;
                        bytes += (long)clip.samples * clip.channels * 2L;
                        count++;
                    }
                }
                if (count > 0)
                {
                    // Shifting by 20 gives whole megabytes, rounded down, so 3,000,000 bytes logs
                    // as 2.
                    Plugin.Log.LogInfo($"Game sounds: freed {count} of the game's sounds after {scene} loaded, {bytes >> 20} MB unpacked");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Game sounds: freeing failed after {scene} loaded: {e.Message}");
            }
        }

        private static void OnSceneUnloaded(Scene unloaded)
        {
            // Leaving a menu, init or relay scene never triggers a reclaim; it runs only when
            // another scene unloads while SampleSceneRelay stays loaded.
            if (unloaded.name == "MainMenu" || unloaded.name == "InitScene" || unloaded.name == "InitSceneLaunchOptions" || unloaded.name == "SampleSceneRelay")
            {
                return;
            }
            Scene relay = SceneManager.GetSceneByName("SampleSceneRelay");
            if (!relay.IsValid() || !relay.isLoaded)
            {
                return;
            }
            try
            {
                float now = Time.realtimeSinceStartup;
                PruneOneShots(now);
                HashSet<int> playing = PlayingClipIds();
                long bytes = 0;
                int count = 0;
                int mod = 0;
                List<int> gone = null;
                foreach (KeyValuePair<int, AudioClip> entry in Freed)
                {
                    AudioClip clip = entry.Value;
                    if (clip == null)
                    {
                        (gone ?? (gone = new List<int>())).Add(entry.Key);
                    }
                    else if (clip.loadState == AudioDataLoadState.Loaded && !playing.Contains(entry.Key))
                    {
                        if (OneShotUntil.TryGetValue(entry.Key, out float oneShot) && oneShot > now)
                        {
                            continue;
                        }
                        if (clip.UnloadAudioData())
                        {
                            bytes += (long)clip.samples * clip.channels * 2L;
                            count++;
                        }
                    }
                }
                if (gone != null)
                {
                    foreach (int id in gone)
                    {
                        Freed.Remove(id);
                    }
                }
                Dictionary<string, List<long[]>> changed = AppDomain.CurrentDomain.GetData(ChangedSoundsKey) as Dictionary<string, List<long[]>>;
                Dictionary<string, List<string>> shortBundles = AppDomain.CurrentDomain.GetData(ShortBundlesKey) as Dictionary<string, List<string>>;
                HashSet<string> unloadedBundles = AppDomain.CurrentDomain.GetData(UnloadedBundlesKey) as HashSet<string>;
                if (changed != null && shortBundles != null && shortBundles.Count > 0)
                {
                    // Bundle names are compared without regard to case.
                    HashSet<string> loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
                    {
                        if (bundle != null && !string.IsNullOrEmpty(bundle.name))
                        {
                            loaded.Add(bundle.name);
                        }
                    }
                    foreach (AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>())
                    {
                        // This pass takes only clips without preloadAudioData, so it never touches
                        // the clips held in Freed.
                        if (clip == null || clip.loadType != AudioClipLoadType.DecompressOnLoad || clip.preloadAudioData || clip.loadState != AudioDataLoadState.Loaded)
                        {
                            continue;
                        }
                        int id = clip.GetInstanceID();
                        if (id < 0 || playing.Contains(id) || (OneShotUntil.TryGetValue(id, out float oneShot) && oneShot > now))
                        {
                            continue;
                        }
                        if (!shortBundles.TryGetValue(clip.name, out List<string> bundleNames) || bundleNames.Count == 0)
                        {
                            continue;
                        }
                        bool everyLoaded = true;
                        foreach (string bundleName in bundleNames)
                        {
                            // A clip qualifies only if every bundle listed for its name is loaded
                            // and none is in the unloaded-bundles set.
                            if (!loaded.Contains(bundleName) || (unloadedBundles != null && unloadedBundles.Contains(bundleName)))
                            {
                                everyLoaded = false;
                                break;
                            }
                        }
                        if (!everyLoaded)
                        {
                            continue;
                        }
                        // The first element of each version holds its sample count, matched within
                        // 2 samples.
                        if (!changed.TryGetValue(clip.name, out List<long[]> versions) || !versions.Exists(s => Math.Abs(s[0] - clip.samples) <= 2))
                        {
                            continue;
                        }
                        // Bundle clips are not added to Freed, so SavedNow leaves them out and the
                        // first loop here never revisits them.
                        if (clip.UnloadAudioData())
                        {
                            bytes += (long)clip.samples * clip.channels * 2L;
                            mod++;
                        }
                    }
                }
                if (count + mod > 0)
                {
                    Plugin.Log.LogInfo($"Game sounds: reclaimed {count} vanilla and {mod} mod sounds in orbit after {unloaded.name} ({bytes >> 20} MB freed)");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Game sounds: orbit reclaim failed after {unloaded.name}: {e.Message}");
            }
        }

        // SoundAPI is read by name, since it is optional.
        private static void FindSoundApi()
        {
            Type pack = AccessTools.TypeByName("loaforcsSoundAPI.SoundPacks.SoundPackDataHandler");
            Type conditional = AccessTools.TypeByName("loaforcsSoundAPI.SoundPacks.Data.Conditions.Conditional");
            Type group = AccessTools.TypeByName("loaforcsSoundAPI.SoundPacks.Data.SoundReplacementGroup");
            _replacements = pack == null ? null : AccessTools.Field(pack, "SoundReplacements")?.GetValue(null) as IDictionary;
            _context = AccessTools.Field(AccessTools.TypeByName("loaforcsSoundAPI.SoundPacks.Data.Conditions.DefaultConditionContext"), "DEFAULT")?.GetValue(null);
            _condition = conditional == null ? null : AccessTools.Property(conditional, "Condition");
            _parent = group == null ? null : AccessTools.Property(group, "Parent");
            _sounds = group == null ? null : AccessTools.Property(group, "Sounds");
            // The warning appears only when SoundAPI is present but some member is missing.
            // AlwaysSwapped then returns an empty set, so only short clips are freed.
            if (pack != null && (_replacements == null || _context == null || _condition == null || _parent == null || _sounds == null))
            {
                Plugin.Log.LogWarning("Game sounds: this SoundAPI version's replacements weren't found, so only the game's short sounds are freed");
            }
        }

        // Names of the game's sounds that have a replacement which is always active.
        private static HashSet<string> AlwaysSwapped()
        {
            if (_replacements == null || _context == null || _condition == null || _parent == null || _sounds == null)
            {
                // The same empty set is reused while SoundAPI's members are unavailable.
                return _swappedCache ?? (_swappedCache = new HashSet<string>());
            }
            int version = _replacements.Count;
            // Rebuilt whenever the number of replacement entries changes.
            if (_swappedCache != null && version == _swappedCount && version > 0)
            {
                return _swappedCache;
            }
            HashSet<string> swapped = new HashSet<string>();
            foreach (DictionaryEntry entry in _replacements)
            {
                if (!(entry.Key is string name) || !(entry.Value is IEnumerable groups))
                {
                    continue;
                }
                foreach (object group in groups)
                {
                    // A name counts as always swapped only when the parent, the group and at least
                    // one of its sounds are all on.
                    if (On(_parent.GetValue(group)) && On(group) && ((IEnumerable)_sounds.GetValue(group)).Cast<object>().Any(On))
                    {
                        swapped.Add(name);
                        break;
                    }
                }
            }
            _swappedCache = swapped;
            _swappedCount = version;
            return swapped;
        }

        private static bool On(object conditional)
        {
            object condition = conditional == null ? null : _condition.GetValue(conditional);
            if (condition == null)
            {
                // No condition means always on.
                return true;
            }
            // Compiled once per type and then called directly.
            Type type = condition.GetType();
            // Every condition type except ConfigCondition counts as off, so names that depend on
            // such conditions are not treated as always swapped.
            if (type.Name != "ConfigCondition")
            {
                return false;
            }
            if (!ConditionEvaluators.TryGetValue(type, out Func<object, object, bool> evaluator))
            {
                MethodInfo method = AccessTools.Method(type, "Evaluate");
                if (method != null && method.ReturnType == typeof(bool) && method.GetParameters().Length == 1)
                {
                    ParameterExpression c = Expression.Parameter(typeof(object), "c");
                    ParameterExpression ctx = Expression.Parameter(typeof(object), "ctx");
                    evaluator = Expression.Lambda<Func<object, object, bool>>(
                        Expression.Call(Expression.Convert(c, type), method, Expression.Convert(ctx, method.GetParameters()[0].ParameterType)), c, ctx).Compile();
                }
                // A null evaluator is stored as well, so a type with no suitable Evaluate is
                // looked up only once and always returns false.
                ConditionEvaluators[type] = evaluator;
            }
            return evaluator != null && evaluator(condition, _context);
        }
    }
}
