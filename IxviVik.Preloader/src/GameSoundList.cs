/*
 * Lists the sounds held in the game's data files on a low-priority background thread and publishes
 * the result for other code in the same AppDomain. Start reads a config switch and, when it is on,
 * launches Scan. Scan walks the folder that holds the managed assemblies' folder, keeps the level,
 * sharedassets, resources and globalgamemanagers files but not their .resS or .resource
 * companions, and asks SoundScan for each one's sounds. The result maps each sound name to its
 * distinct sample counts, and it is stored under SoundsKey only after every file has been tried.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace IxviVik.Preloader;

internal static class GameSoundList
{
    private const string SoundsKey = "IxviVik.GameSounds";

    internal static void Start(ManualLogSource log, ConfigFile config)
    {
        bool enabled = config.Bind("Sounds", "Free vanilla sounds until they play", true).Value;
        if (!enabled)
        {
            return;
        }
        // A background thread does not keep the process alive, and nothing waits for it, so the
        // data shows up under SoundsKey only when Scan finishes.
        new Thread(() => Scan(log)) { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal, Name = "IxviVik game sounds" }.Start();
    }

    private static void Scan(ManualLogSource log)
    {
        try
        {
            Stopwatch watch = Stopwatch.StartNew();
            Dictionary<string, List<long>> sounds = new Dictionary<string, List<long>>();
            long bytes = 0;
            int count = 0;
            foreach (string path in Directory.GetFiles(Path.GetDirectoryName(Paths.ManagedPath)))
            {
                string name = Path.GetFileName(path);
                if (!(name.StartsWith("level", StringComparison.OrdinalIgnoreCase)
                      || name.StartsWith("sharedassets", StringComparison.OrdinalIgnoreCase)
                      || name.StartsWith("resources", StringComparison.OrdinalIgnoreCase)
                      || name.StartsWith("globalgamemanagers", StringComparison.OrdinalIgnoreCase))
                    || name.EndsWith(".resS", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".resource", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    foreach (Sound sound in SoundScan.FindSounds(path))
                    {
                        // A name can appear in several files but keeps one entry: two sounds with
                        // the same name and 44100 samples each add 44100 once, though both add to
                        // count and bytes.
                        if (!sounds.TryGetValue(sound.Name, out List<long> lengths)) sounds[sound.Name] = lengths = new List<long>();
                        if (!lengths.Contains(sound.Samples)) lengths.Add(sound.Samples);
                        bytes += sound.Unpacked;
                        count++;
                    }
                }
                catch (Exception failed) when (failed is InvalidDataException or EndOfStreamException or IOException)
                {
                    log.LogWarning("Game sounds: couldn't read " + name + ": " + failed.Message);
                }
            }
            AppDomain.CurrentDomain.SetData(SoundsKey, sounds);
            log.LogInfo($"Game sounds: the game's files hold {count} sounds that unpack into RAM, {bytes >> 20} MB unpacked (listed in {watch.ElapsedMilliseconds} ms)");
        }
        catch (Exception failed)
        {
            log.LogWarning("Game sounds: couldn't list the game's sounds, so none are freed: " + failed.Message);
        }
    }
}
