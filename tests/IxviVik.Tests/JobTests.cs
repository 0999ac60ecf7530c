/*
 * Checks each job by building a Game with the bundles, game sounds or sound pack it needs and an
 * optional config text, then running the example host with commands such as scene, wait, load,
 * clip, play and screen. Each test asserts on the log that a run returns, and some also check the
 * saved config or the cache's bundles.txt index. Copies checks a bundle's copy byte for byte
 * against the original's data, changed as SoundScan's sounds say it should be. Several tests run
 * the same Game more than once, and later runs see the config and cache that earlier runs left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using IxviVik.Preloader;
using Xunit;

namespace IxviVik.Tests;

// One test a job of ../shared/JOBS.md, each through the start (the example host) on a game folder
// of its own. The slow ones have classes of their own, so that xunit runs them side by side.

public class QuickJobs
{
    [Fact]
    public void Job1_EverySettingIsBoundAndAPlayersValueReachesBothParts()
    {
        using Game game = new Game().WithSoundPack()
            .Config("[Shaders]\nUnpack shaders as needed = false\n\n[Menu]\nShow the main menu card = false\n");
        string log = game.Run("scene MainMenu", "wait 2", "screen");

        Assert.Contains("IxviVik 1.1.0 loaded", log);
        Assert.DoesNotContain("Shaders:", log);     // the preloader read it
        Assert.DoesNotContain("IXVIVIK", log);      // and so did the plugin
        string config = File.ReadAllText(game.ConfigPath);
        // Each bound setting is saved as a ## description line, then one or more # lines for its
        // type, default and any range, then its key = value line. Values that were read but never
        // bound get no ## line, so 9 counts only the bound settings that have a description.
        Assert.Equal(9, Regex.Matches(config, @"^## .+\n(# .+\n)+[^#\n][^=\n]+ = .*$", RegexOptions.Multiline).Count);
        Assert.Contains("Unpack shaders as needed = false", config);
        Assert.Contains("Show the main menu card = false", config);
        Assert.Contains("Shortest long sound (seconds) = 10", config);
    }

    [Fact]
    public void Job2_ShadersKeepTwoChunks()
    {
        using Game game = new Game().WithSoundPack();
        string log = game.Run("scene MainMenu", "wait 2", "screen");

        Assert.Contains("[Info   :IxviVik] Shaders: mods' shaders keep at most 2 chunks of variants unpacked at once", log);
        Assert.Contains("Mods' shaders keep most of their variants packed.", log);
    }

    [Fact]
    public void Job6_TheGameFilesSoundsAreListed()
    {
        using Game game = new Game().WithGameSounds();
        // A 151-character file that isn't a serialized file: it is reported as unreadable, while
        // the sounds in the other files are still counted.
        File.WriteAllText(Path.Combine(game.Data, "level0"), "not a serialized file, but long enough to look at: " + new string('x', 100));
        string log = game.Run("wait 1");

        Assert.Contains("Game sounds: couldn't read level0", log);
        Assert.Contains("Game sounds: the game's files hold 10 sounds that unpack into RAM, 4 MB unpacked", log);
    }

    [Fact]
    public void Job7_LongSoundApiSoundsStream()
    {
        using Game game = new Game().WithSoundPack();
        // 11 s of 8-bit mono WAV at 8000 Hz.
        using (BinaryWriter wav = new(File.Create(Path.Combine(game.Root, "BepInEx", "plugins", "ExamplePack", "sounds", "LongWave.wav"))))
        {
            wav.Write(Encoding.ASCII.GetBytes("RIFF"));
            // RIFF size: 4 bytes of WAVE, 24 of fmt chunk (8 of header, 16 of body) and 8 of data
            // header make 36, plus the 88000 data bytes.
            wav.Write(36 + 88000);
            wav.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt body as little-endian ints: chunk size 16; format 1 (PCM) with 1 channel;
            // 8000 samples a second; 8000 bytes a second; block align 1 with 8 bits per sample.
            foreach (int field in new[] { 16, 1 | 1 << 16, 8000, 8000, 1 | 8 << 16 }) wav.Write(field);
            wav.Write(Encoding.ASCII.GetBytes("data"));
            wav.Write(88000);
            // 88000 silent bytes at 8000 a second make 11 s, above the default of 10 s for the
            // shortest long sound.
            wav.Write(new byte[88000]);
        }
        string log = game.Run("clips", "scene MainMenu", "wait 2", "screen");

        Assert.Contains("clip ExampleMusic: Streaming", log);
        Assert.Contains("clip LongWave: Streaming", log);
        Assert.Contains("clip ExampleBeep: DecompressOnLoad", log);
        Assert.Contains("Saving about 5 MB of RAM on sounds right now.", log);

        // With streaming turned off, the same music clip goes back to decompressing on load.
        game.Config("[Sounds]\nStream long SoundAPI sounds = false\n");
        log = game.Run("clips");
        Assert.Contains("clip ExampleMusic: DecompressOnLoad", log);
    }

    [Fact]
    public void Job8_ShortGameSoundsAreFreedWhenASceneLoads()
    {
        using Game game = new Game().WithGameSounds();
        // _sniper and Unknown have the same length, 106562 samples at 44100 Hz (about 2.4 s,
        // mono), so only the name decides which one is freed.
        string log = game.Run("wait 1", "clip _sniper 106562 44100 1", "clip Unknown 106562 44100 1", "scene SampleSceneRelay", "clips");

        Assert.Contains("Game sounds: freed 1 of the game's sounds after SampleSceneRelay loaded", log);
        Assert.Contains("clip _sniper: DecompressOnLoad, Unloaded", log);
        Assert.Contains("clip Unknown: DecompressOnLoad, Loaded", log);
    }
}

public class CopyJob
{
    [Fact]
    public void Job3_BundlesGetVerifiedCopiesAndEntries()
    {
        using Game game = new Game("plants_audio_lz4_mixed.bundle", "beatboxer_decompress_lzma.bundle", "bodalicious", "lethalmystery_items.bundle=left.bundle")
            .Config("[Sounds]\nShortest long sound (seconds) = 3\nBundles to leave alone = left.bundle\n");
        // This file holds only the UnityFS signature and 2000 zero bytes, so no Unity version can
        // be read from it.
        File.WriteAllBytes(Path.Combine(game.Mods, "broken.bundle"), Encoding.ASCII.GetBytes("UnityFS\0").Concat(new byte[2000]).ToArray());
        string log = game.Run("scene MainMenu", "wait 8");

        Assert.Contains("Sound bundles: 4 new or changed bundles", log);
        Assert.Contains("broken.bundle keeps its sounds as they are: unknown Unity version", log);
        Assert.Contains("copies of 2 change their sounds", log);
        // bundles.txt is tab-separated with a header row. Column 0 holds the bundle's path, column
        // 3 the copy's file name in the cache ("-" when there is none), and column 9 the reason a
        // bundle keeps its sounds as they are.
        Dictionary<string, string[]> index = File.ReadAllLines(Path.Combine(game.Cache, "bundles.txt")).Skip(1)
            .Select(l => l.Split('\t')).ToDictionary(r => Path.GetFileName(r[0]));
        // left.bundle, installed from lethalmystery_items.bundle and named under Bundles to leave
        // alone, is not indexed.
        Assert.Equal(new[] { "beatboxer_decompress_lzma.bundle", "bodalicious", "broken.bundle", "plants_audio_lz4_mixed.bundle" }, index.Keys.OrderBy(k => k));
        Assert.Equal(("-", ""), (index["bodalicious"][3], index["bodalicious"][9]));
        Assert.Equal("unknown Unity version ", index["broken.bundle"][9]);
        // Only the two bundles that got copies are checked byte for byte, with the 3 s shortest
        // long sound and lazy short sounds.
        foreach (string name in new[] { "plants_audio_lz4_mixed.bundle", "beatboxer_decompress_lzma.bundle" })
            Copies.Check(Path.Combine(game.Mods, name), Path.Combine(game.Cache, index[name][3]), 3, true);

        // The next start reuses the index.
        Assert.DoesNotContain("new or changed", game.Run("scene MainMenu"));
    }
}

public class LoadJob
{
    [Fact]
    public void Job4_UnchangedBundlesLoadTheirCopies()
    {
        using Game game = new Game("plants_audio_lz4_mixed.bundle").Config("[Sounds]\nShortest long sound (seconds) = 3\n");
        string original = Path.Combine(game.Mods, "plants_audio_lz4_mixed.bundle");
        const string load = "load BepInEx/plugins/mod/plants_audio_lz4_mixed.bundle";
        // Of the three loads, only the plain one opens the copy, while the two given extra
        // arguments open the original.
        string log = game.Run("scene MainMenu", "wait 8", load, load + " 5", load + " 0 16");
        string copy = Path.Combine(game.Cache, File.ReadAllLines(Path.Combine(game.Cache, "bundles.txt"))[1].Split('\t')[3]);
        Assert.Equal(new[] { copy, original, original }, Regex.Matches(log, "opened (.+) as").Select(m => m.Groups[1].Value));

        // The copy's changed sounds reach the plugin, which counts the ones kept compressed.
        log = game.Run("scene InitScene", load, "clip hugewave 289649 44100 2 compressed", "clip readysetplant 231765 44100 2 compressed",
            "scene MainMenu", "wait 2", "screen");
        Assert.Contains("opened " + copy, log);
        // hugewave and readysetplant last about 6.6 s and 5.3 s (289649 and 231765 samples at
        // 44100 Hz), both above the 3 s threshold.
        Assert.Contains("Saving about 1 MB of RAM on sounds right now.", log);

        // A bundle changed since its copy was made loads as it is.
        File.SetLastWriteTimeUtc(original, DateTime.UtcNow);
        Assert.Contains("opened " + original, game.Run(load));
    }
}

public class UnloadJob
{
    [Fact]
    public void Job5_ABundleUnloadedEarlyLoadsAsItIsUntilItsCopyIsMadeAgain()
    {
        // Named as the bundle names itself, which is the name the engine gives it.
        using Game game = new Game("beatboxer_decompress_lzma.bundle=beatboxerassetbundle").Config("[Sounds]\nShortest long sound (seconds) = 3\n");
        const string load = "load BepInEx/plugins/mod/beatboxerassetbundle";
        string log = game.Run("scene MainMenu", "wait 8", load, "unload beatboxerassetbundle");

        Assert.Contains("opened " + game.Cache, log);
        Assert.Contains("a mod unloaded beatboxerassetbundle but kept what it loaded from it", log);
        Assert.Equal(new[] { Path.Combine("plugins", "mod", "beatboxerassetbundle") }, File.ReadAllLines(Path.Combine(game.Cache, "unloaded early.txt")));

        // The bundle listed as unloaded early counts as new or changed again, and until its copy
        // is made again it opens from the mods folder.
        log = game.Run(load);
        Assert.Contains("1 new or changed bundles", log);
        Assert.Contains("opened " + Path.Combine(game.Mods, "beatboxerassetbundle"), log);
    }
}

public class ReclaimJob
{
    [Fact]
    public void Job9_SoundsThatPlayedAreFreedAgainBetweenRounds()
    {
        using Game game = new Game("beatboxer_decompress_lzma.bundle=beatboxerassetbundle").WithGameSounds()
            .Config("[Sounds]\nShortest long sound (seconds) = 3\n");
        // _sniper (about 2.4 s) and PlaceholderAlarm (16000 samples at 48000 Hz, about 0.33 s) are
        // both under the 3 s threshold, and wait 3 outlasts both plays before the moon is left.
        string log = game.Run("scene MainMenu", "wait 8", "clip _sniper 106562 44100 1", "scene SampleSceneRelay",
            "load BepInEx/plugins/mod/beatboxerassetbundle", "clip PlaceholderAlarm 16000 48000 2 lazy",
            "moon Level1", "play _sniper", "play PlaceholderAlarm", "wait 3", "leave Level1", "clips");

        Assert.Contains("Game sounds: reclaimed 1 vanilla and 1 mod sounds in orbit after Level1", log);
        Assert.Contains("clip _sniper: DecompressOnLoad, Unloaded", log);
        Assert.Contains("clip PlaceholderAlarm: DecompressOnLoad, Unloaded", log);
    }
}

public class MenuJob
{
    [Fact]
    public void Job10_TheMenuCardShowsProgressUntilTheCopiesAreDoneThenFades()
    {
        using Game game = new Game("plants_audio_lz4_mixed.bundle").Config("[Sounds]\nShortest long sound (seconds) = 3\n");
        // Counting the waits, the screens come about 2, 8 and 23 seconds in: copying is still
        // under way at the first, done by the second, and the card has faded by the third.
        string log = game.Run("scene MainMenu", "wait 2", "screen", "wait 6", "screen", "wait 15", "screen");

        Assert.Contains("Preparing mod sounds: 0 of 1, working out the time left.", log);
        Assert.Contains("Mod sounds ready.", log);
        Assert.Equal(2, Regex.Matches(log, "IXVIVIK").Count);  // the third screen is empty
    }
}

internal static class Copies
{
    /// The copy holds no LZMA block, and its data equals the original's but for the load types of
    /// the long sounds and, with lazy short sounds, the preload flags of the short ones.
    public static void Check(string original, string copy, int shortest, bool lazyShort)
    {
        using BundleFile a = new(original), b = new(copy);
        Assert.False(b.HasLzma);
        // expected starts as the original's bytes and is given the change that each sound should
        // have.
        byte[] expected = Data(a), actual = Data(b);
        int changed = 0;
        foreach (Sound sound in SoundScan.FindSounds(a, out _))
        {
            // 1 is CompressedInMemory in AudioClipLoadType. For example, with shortest at 3, a 6.6
            // s sound gets it and a 2 s sound doesn't.
            if (sound.Seconds >= shortest) expected[sound.LoadTypeAt] = 1;
            else if (lazyShort && sound.Preload) (expected[sound.PreloadAt], expected[sound.BackgroundAt]) = ((byte)0, (byte)1);
            else continue;
            changed++;
        }
        // At least one byte must differ, so a bundle with nothing to change can't pass the check.
        Assert.True(changed > 0);
        Assert.Equal(expected, actual);
    }

    public static byte[] Data(BundleFile file)
    {
        // For a bundle that holds LZMA blocks, the prefix up to DataLength is unpacked first, and
        // then the whole of the data is read.
        if (file.HasLzma) file.UnpackPrefix(file.DataLength, null);
        byte[] data = new byte[file.DataLength];
        file.Read(0, data, 0, data.Length);
        return data;
    }
}
