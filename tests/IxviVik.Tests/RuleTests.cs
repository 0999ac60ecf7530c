/*
 * Exercises the sound-bundle and plugin logic end to end with xUnit, from byte-level parsing up to
 * whole runs of a game harness. FormatRules builds small UnityFS headers in memory or opens real
 * bundles from Game.Bundles, then checks the errors the parser raises, the LZ4 and LZMA decoders,
 * the sound scan and copy verification. PluginRules and GameSoundRules reach private members
 * through reflection to check the menu card text and which replaced or short sounds count.
 * IndexRules and GameSoundRules drive a Game instance through several runs, changing its config
 * between them and reading the log each run returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using IxviVik.Preloader;
using loaforcsSoundAPI.SoundPacks;
using loaforcsSoundAPI.SoundPacks.Conditions;
using loaforcsSoundAPI.SoundPacks.Data;
using loaforcsSoundAPI.SoundPacks.Data.Conditions;
using UnityEngine;
using Xunit;

namespace IxviVik.Tests;

// The rules the jobs rest on.

public class FormatRules
{
    /// <summary>
    /// Writes the bytes to a fresh temporary file and returns its path, so BundleFile and SoundScan
    /// can open it by name.
    /// </summary>
    private static string Temp(byte[] data)
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, data);
        return path;
    }

    /// A bundle with no blocks and no files, its blocks info uncompressed after the header.
    private static byte[] Bundle(string revision, uint flags)
    {
        // Sizes are written big-endian by U32; with signature and strings for revision
        // "2022.3.9f1" the header reaches 49 bytes, is padded to 64, and the 40 bytes that follow
        // bring the whole bundle to 104.
        MemoryStream m = new();
        void U32(uint v) => m.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
        m.Write(Encoding.ASCII.GetBytes("UnityFS\0\0\0\0\u0008" + "5.x.x\0" + revision + "\0"));
        m.Write(new byte[8]);
        // Two equal sizes of 24 bytes, matching the 24 zero bytes written below, mark the blocks
        // info as stored without compression.
        U32(24);
        U32(24);
        U32(flags);
        while (m.Length % 16 != 0) m.WriteByte(0);
        m.Write(new byte[24 + 16]);  // the info, and room for the padding before the data
        return m.ToArray();
    }

    /// <summary>
    /// Flag 0x200 reads as padding only from 2020.3.34f1, 2021.3.2f1, 2022.1.1f1 and any 2023
    /// revision on; earlier revisions of each line, and flags 0x400 or 0x100 on any revision, are
    /// rejected as encryption.
    /// </summary>
    [Theory]
    [InlineData("2020.3.33f1", 0x200, "encrypted bundle")]
    [InlineData("2020.3.34f1", 0x200, null)]
    [InlineData("2021.3.1f1", 0x200, "encrypted bundle")]
    [InlineData("2021.3.2f1", 0x200, null)]
    [InlineData("2022.1.0f1", 0x200, "encrypted bundle")]
    [InlineData("2022.1.1f1", 0x200, null)]
    [InlineData("2019.4.40f1", 0x200, "encrypted bundle")]
    [InlineData("2023.2.0f1", 0x200, null)]
    [InlineData("2022.3.9f1", 0x400, "encrypted bundle")]
    [InlineData("2022.3.9f1", 0x100, "encrypted bundle")]
    [InlineData("2022.3", 0, "unknown Unity version 2022.3")]
    public void BundleFlagsMeanPaddingOrEncryptionByRevision(string revision, uint flags, string error)
    {
        string path = Temp(Bundle(revision, flags));
        // A null error means the header must load and report padding.
        if (error != null)
        {
            Assert.Equal(error, Assert.Throws<InvalidDataException>(() => new BundleFile(path)).Message);
            return;
        }
        using BundleFile file = new(path);
        Assert.True(file.Padding);
    }

    [Fact]
    public void CutOrForeignFilesAreNoBundles()
    {
        // With the 104-byte bundle, 20 bytes end inside the revision string, 40 inside the fixed
        // header fields after byte 37, and 60 cover the header but not the blocks info, giving the
        // three different messages.
        byte[] whole = Bundle("2022.3.9f1", 0);
        Assert.Equal("not a UnityFS bundle", Assert.Throws<InvalidDataException>(() => new BundleFile(Temp(Encoding.ASCII.GetBytes("UnityWeb\0rest")))).Message);
        Assert.Equal("unterminated string", Assert.Throws<InvalidDataException>(() => new BundleFile(Temp(whole.Take(20).ToArray()))).Message);
        Assert.Equal("header cut short", Assert.Throws<InvalidDataException>(() => new BundleFile(Temp(whole.Take(40).ToArray()))).Message);
        Assert.Equal("bad header", Assert.Throws<InvalidDataException>(() => new BundleFile(Temp(whole.Take(60).ToArray()))).Message);
        // Even the complete bundle holds no files, so the sound scan must reject it.
        Assert.Throws<InvalidDataException>(() => SoundScan.FindSounds(Temp(whole)));
    }

    [Fact]
    public void Lz4RoundTripsAndRepeatsOverlappingMatches()
    {
        System.Random random = new(7);
        byte[] noise = new byte[100000];
        random.NextBytes(noise);
        // Random noise, a repeating pattern, all zeros and a three-byte input cover
        // incompressible, highly repetitive and tiny data, each round-tripped through a buffer
        // sized by MaxPackedSize.
        byte[] pattern = Enumerable.Range(0, 300000).Select(i => (byte)(i % 3 == 0 ? 'a' : i % 7)).ToArray();
        foreach (byte[] data in new[] { noise, pattern, new byte[70000], new byte[] { 1, 2, 3 } })
        {
            byte[] packed = new byte[Lz4.MaxPackedSize(data.Length)];
            int length = Lz4.Encode(data, data.Length, packed);
            byte[] back = new byte[data.Length];
            Assert.Equal(data.Length, Lz4.Decode(packed, length, back, back.Length));
            Assert.Equal(data, back);
        }
        // One literal, then a match one byte back ten long: the byte eleven times.
        byte[] output = new byte[11];
        // Token 0x16 gives one literal and match length 6 plus the minimum 4, with offset 1 stored
        // little-endian, so the match copies bytes it is itself writing.
        Assert.Equal(11, Lz4.Decode(new byte[] { 0x16, (byte)'a', 1, 0 }, 4, output, 11));
        Assert.Equal(new string('a', 11), Encoding.ASCII.GetString(output));
        // Offset 2 would point before the first output byte, and below an output capacity of 10
        // cannot hold the 11 bytes, so both must fail.
        Assert.Throws<InvalidDataException>(() => Lz4.Decode(new byte[] { 0x16, (byte)'a', 2, 0 }, 4, output, 11));
        Assert.Throws<InvalidDataException>(() => Lz4.Decode(new byte[] { 0x16, (byte)'a', 1, 0 }, 4, output, 10));
    }

    [Fact]
    public void LzmaEndMarkerBeforeTheDeclaredSizeIsAnError()
    {
        // Properties, then "abcabcabcabc" and the end marker.
        byte[] packed = { 93, 0, 16, 0, 0, 0, 48, 152, 136, 167, 235, 98, 129, 163, 255, 255, 97, 100, 0, 0 };
        // With the declared size of 12 the end marker arrives exactly on time.
        Assert.Equal("abcabcabcabc", Encoding.ASCII.GetString(Lzma.DecodeArray(packed, packed.Length, 12)));
        MemoryStream output = new();
        Lzma lzma = new(new MemoryStream(packed), packed.Length, output.Write, 20, null);
        // Declaring 20 bytes makes the end marker early, yet the 12 bytes decoded before it have
        // already reached the output callback.
        Assert.Equal("LZMA data ended early", Assert.Throws<InvalidDataException>(() => lzma.DecodeTo(20)).Message);
        Assert.Equal(12, output.Length);
    }

    [Fact]
    public void SoundScanReadsRealBundlesAndThePlayerFile()
    {
        using (BundleFile lzma = new(Path.Combine(Game.Bundles, "bodalicious")))
        {
            // This bundle is LZMA-packed, so its serialized prefix is unpacked before scanning;
            // the LZ4 bundle below is scanned without that step.
            lzma.UnpackPrefix(lzma.SerializedEnd, null);
            List<Sound> sounds = SoundScan.FindSounds(lzma, out string name);
            Assert.Equal("grabbables/bodalicious", name);
            // Unpacked is four times Samples for both of these sounds, while for groan below it is
            // twice its Samples.
            Assert.Equal(new[] { ("Bateman", 120960L, 483840L, false), ("Squidward", 69120L, 276480L, false) },
                sounds.Select(s => (s.Name, s.Samples, s.Unpacked, s.Preload)));
        }
        using (BundleFile lz4 = new(Path.Combine(Game.Bundles, "plants_audio_lz4_mixed.bundle")))
        {
            List<Sound> sounds = SoundScan.FindSounds(lz4, out string name);
            Assert.Equal("assets_examples_ab_audio_sound.bundle", name);
            Assert.Equal(32, sounds.Count);
            Sound groan = sounds.Single(s => s.Name == "groan");
            Assert.Equal((52224L, 104448L, true), (groan.Samples, groan.Unpacked, groan.Preload));
            // The positions hold the load type (0), the preload flag (1) and load in background (0).
            byte[] data = Copies.Data(lz4);
            Assert.Equal((0, 1, 0), (data[groan.LoadTypeAt], data[groan.PreloadAt], data[groan.BackgroundAt]));
        }
        using (BundleFile compressed = new(Path.Combine(Game.Bundles, "beatboxerassetbundle")))
        {
            compressed.UnpackPrefix(compressed.SerializedEnd, null);
            // A bundle with no audio still reports its name, here the same as the file name.
            Assert.Empty(SoundScan.FindSounds(compressed, out string name));
            Assert.Equal("beatboxerassetbundle", name);
        }
        // A player's assets file is scanned straight from its path rather than through BundleFile.
        List<Sound> game = SoundScan.FindSounds(Path.Combine(Game.Bundles, "player_2021.1.7f1", "sharedassets1.assets"));
        Assert.Equal(10, game.Count);
        Assert.Contains(game, s => s.Name == "_machinegun_reload" && s.Samples == 231552 && s.Preload);
    }

    [Fact]
    public void CopiesOfLz4AndLzmaBundlesVerifyAndATamperedOneDoesNot()
    {
        foreach (string name in new[] { "plants_audio_lz4_mixed.bundle", "lethalmystery_items.bundle" })
        {
            string original = Path.Combine(Game.Bundles, name), copy = Path.GetTempFileName();
            BundleFile.CopyCheck check;
            using (BundleFile file = new(original))
            {
                if (file.HasLzma) file.UnpackPrefix(file.SerializedEnd, null);
                SortedDictionary<long, byte> keep = new();
                // Each sound's load type position is mapped to byte 1 in the map WriteCopy is
                // given.
                foreach (Sound sound in SoundScan.FindSounds(file, out _)) keep[sound.LoadTypeAt] = 1;
                long unpacked = 0;
                // The callback sums the unpacked bytes reported while copying; matching DataLength
                // shows every data byte went through.
                check = file.WriteCopy(copy, keep, n => unpacked += n, null);
                Assert.Equal(file.DataLength, unpacked);
                file.Verify(copy, check, null);
            }
            Copies.Check(original, copy, 0, false);

            // The last block holds no sound of either bundle: passed through as stored in the LZ4
            // one, packed anew in the LZMA one.
            using (BundleFile written = new(copy))
            {
                BundleFile.Block last = written.Blocks[^1];
                // Passthrough for the last block is true only for the LZ4 bundle, as its name
                // tells.
                Assert.Equal(name.Contains("lz4"), check.Passthrough[^1]);
                using FileStream stream = new(copy, FileMode.Open);
                // XOR with 0x55 always changes the byte, and stepping back one undoes the advance
                // made by ReadByte so the same byte is overwritten.
                stream.Position = last.FileOffset + last.StoredSize / 2;
                int b = stream.ReadByte();
                stream.Position--;
                stream.WriteByte((byte)(b ^ 0x55));
            }
            using BundleFile again = new(original);
            if (again.HasLzma) again.UnpackPrefix(again.SerializedEnd, null);
            // Verify runs against a fresh open of the original, with the LZMA prefix unpacked
            // again, and must now fail on the altered block.
            Assert.Throws<InvalidDataException>(() => again.Verify(copy, check, null));
        }
    }
}

public class PluginRules
{
    /// <summary>
    /// Lines is private on MenuCard, so it is fetched once and called through reflection by the
    /// helper below.
    /// </summary>
    private static readonly MethodInfo LinesMethod = typeof(MenuCard).GetMethod("Lines", BindingFlags.NonPublic | BindingFlags.Instance);

    static PluginRules()
    {
        // Settings gets a throwaway config that does not save on each set, before any test reads
        // it.
        Settings.Bind(new ConfigFile(Path.GetTempFileName(), false) { SaveOnConfigSet = false });
    }

    private static string Lines(MenuCard card, long[] stats) => (string)LinesMethod.Invoke(card, new object[] { stats });

    /// <summary>
    /// Only index 3 (total), 4 (done), 5 (state) and 6 (seconds left) are filled; every other slot
    /// stays zero.
    /// </summary>
    private static long[] Stats(long state, long done = 0, long total = 0, long secondsLeft = 0)
        => new long[] { 0, 0, 0, total, done, state, secondsLeft, 0, 0, 0, 0, 0 };

    [Fact]
    public void TheMenuCardSaysWhatFitsEachState()
    {
        MenuCard card = new GameObject("card").AddComponent<MenuCard>();
        // With the shader override at 0, the shader line stays out of the ready message.
        Shader.maximumChunksOverride = 0;
        Assert.Null(Lines(card, Stats(0)));
        // Null stats, as opposed to state 0 giving no text at all, yields the warning that the
        // preloader is not running.
        Assert.Equal("The preloader isn't running, so mods' sounds and shaders stay as they are. Reinstall IxviVik.", Lines(card, null));
        const string speed = "\nFull speed in this menu, slow while you play.";
        Assert.Equal("Preparing mod sounds: 0 of 3, working out the time left." + speed, Lines(card, Stats(1, 0, 3)));
        // 125 seconds left is shown as 2 min 5 s.
        Assert.Equal("Preparing mod sounds: 1 of 3, about 2 min 5 s left." + speed, Lines(card, Stats(2, 1, 3, 125)));
        Assert.Equal("Preparing mod sounds: 2 of 3, paused while you're on a moon." + speed, Lines(card, Stats(3, 2, 3, 40)));
        Assert.Equal("Mod sounds ready.\nMoons use them now, the rest after a game restart.", Lines(card, Stats(4, 3, 3)));

        // A card that saw no copies being made shows what is saved right now.
        MenuCard fresh = new GameObject("card").AddComponent<MenuCard>();
        // 1610612736 bytes is 1.5 times 2^30, printed as about 1.5 GB; a card that never saw
        // states 1 to 3 reports savings instead of the ready text.
        typeof(MenuCard).GetField("_savedNow", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(fresh, 1610612736L);
        Shader.maximumChunksOverride = 2;
        Assert.Equal("Saving about 1.5 GB of RAM on sounds right now.\nShort sounds load the first time they play.\nMods' shaders keep most of their variants packed.",
            Lines(fresh, Stats(4, 3, 3)));
    }

    /// <summary>
    /// Evaluates true but is not a config condition.
    /// </summary>
    private sealed class Always : Condition
    {
        public override bool Evaluate(IContext context) => true;
    }

    [Fact]
    public void OnlyReplacementsThatAreAlwaysOnCountAsSwapped()
    {
        Type handler = typeof(SoundPack).Assembly.GetType("loaforcsSoundAPI.SoundPacks.SoundPackDataHandler");
        // The sound API's private static table of replacements by sound name is filled directly
        // with one group per case.
        var table = (Dictionary<string, List<SoundReplacementGroup>>)handler.GetField("SoundReplacements", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        ConfigFile config = new(Path.GetTempFileName(), false) { SaveOnConfigSet = false };
        Condition On() => new ConfigCondition(config.Bind("Pack", "On", true));
        Condition Off() => new ConfigCondition(config.Bind("Pack", "Off", false));
        SoundReplacementCollection pack = new(new SoundPack("pack")), offPack = new(new SoundPack("off")) { Condition = Off() };
        List<SoundReplacementGroup> Group(SoundReplacementCollection parent, Condition group, Condition sound)
            => new() { new SoundReplacementGroup(parent, new List<SoundInstance> { new("a.ogg") { Condition = sound } }) { Condition = group } };
        table["plain"] = Group(pack, null, null);
        table["config on"] = Group(pack, On(), On());
        table["sound off"] = Group(pack, null, Off());
        table["pack off"] = Group(offPack, null, null);
        // The always-true condition of another kind still keeps this entry out, as do the false
        // config conditions on the sound and on the pack.
        table["other condition"] = Group(pack, new Always(), null);

        // FindSoundApi has to run before AlwaysSwapped can read the table.
        typeof(GameSounds).GetMethod("FindSoundApi", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        var swapped = (HashSet<string>)typeof(GameSounds).GetMethod("AlwaysSwapped", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        // Only the unconditional entry and the one whose group and sound conditions are config
        // values bound to true remain.
        Assert.Equal(new[] { "config on", "plain" }, swapped.OrderBy(n => n));
    }
}

public class IndexRules
{
    [Fact]
    public void TheIndexIsKeptAcrossStartsUpgradedFromVersion4AndDroppedWhenASettingChanges()
    {
        using Game game = new("bodalicious", "lethalmystery_items.bundle=items.lethalbundle");
        // Builds an index row from the mod file's relative path, length and last write ticks, with
        // the remaining fields left empty or zero.
        string Row(string file)
        {
            FileInfo info = new(Path.Combine(game.Mods, file));
            return $"{Path.Combine("plugins", "mod", file)}\t{info.Length}\t{info.LastWriteTimeUtc.Ticks}\t-\t0\t0\t0\t0\t\t\t";
        }
        string index = Path.Combine(game.Cache, "bundles.txt");
        const string settings = ", shortest 10 s, long sounds compressed True, short sounds load when they play True";
        Directory.CreateDirectory(game.Cache);
        // A version 5 index whose settings header matches the current settings and whose rows
        // match the files on disk is kept, so nothing is rebuilt.
        File.WriteAllLines(index, new[] { "IxviVik sound bundles 5" + settings, Row("bodalicious"), Row("items.lethalbundle") });
        Assert.DoesNotContain("new or changed", game.Run());

        // Version 4 keeps its .lethalbundle entries only.
        File.WriteAllLines(index, new[] { "IxviVik sound bundles 4" + settings, Row("bodalicious"), Row("items.lethalbundle") });
        // A version 4 index is upgraded keeping only its .lethalbundle row, so bodalicious alone
        // counts as new.
        string log = game.Run();
        Assert.Contains("upgrading index v4 -> v5", log);
        Assert.Contains("Sound bundles: 1 new or changed bundles", log);

        // Raising the shortest long sound from 10 to 20 seconds no longer matches the header, so
        // the whole index is dropped and both bundles count again.
        game.Config("[Sounds]\nShortest long sound (seconds) = 20\n");
        log = game.Run();
        Assert.Contains("the sound settings or the copy format changed", log);
        Assert.Contains("Sound bundles: 2 new or changed bundles", log);

        // With both sound features off, the copies are deleted together with the cache directory.
        game.Config("[Sounds]\nKeep long mod sounds compressed = false\nLoad short mod sounds when they first play = false\n");
        Assert.Contains("Sound bundles: off, deleted the copies", game.Run());
        Assert.False(Directory.Exists(game.Cache));
    }
}

public class GameSoundRules
{
    /// <summary>
    /// Shortest long sound at 3 s means 3 × 44100 = 132300 samples at the 44100 Hz rate each clip
    /// declares.
    /// </summary>
    [Fact]
    public void OnlyPreloadedShortOrAlwaysReplacedSoundsOfTheListThatArentPlayingAreFreed()
    {
        using Game game = new Game().WithGameSounds().Config("[Sounds]\nShortest long sound (seconds) = 3\n");
        // A pack that always replaces one of the game's long sounds.
        string sounds = Path.Combine(game.Root, "BepInEx", "plugins", "Pack", "sounds");
        Directory.CreateDirectory(sounds);
        File.WriteAllText(Path.Combine(sounds, "..", "sound_pack.json"), "{}");
        File.Copy(Path.Combine(Game.Repo, "stubs", "game", "BepInEx", "plugins", "ExamplePack", "sounds", "ExampleBeep.wav"), Path.Combine(sounds, "_machinegun_reload.wav"));
        // Each clip line gives name, samples, rate, a last number and an optional flag; the pack's
        // sound file with a bare sound_pack.json replaces _machinegun_reload with no condition.
        string log = game.Run("wait 1",
            "clip _rifle 108867 44100 1",                  // two samples off: the same sound
            "clip _empty 5549 44100 1",                    // three off: another one
            "clip _casing 63530 44100 1", "play _casing",  // inside its one-shot
            "clip _shotgun 51735 44100 1 lazy",            // not preloaded
            "clip _sniper 106562 44100 1 compressed",      // doesn't unpack
            "clip _shotgun_reload 195950 44100 1",         // long
            "clip _machinegun_reload 231552 44100 1",      // long, but always replaced
            "scene SampleSceneRelay", "clips");

        // Of the clips, only _rifle, short and preloaded, and _machinegun_reload, long but always
        // replaced, are freed, while the playing, long, lazy and compressed ones stay.
        Assert.Contains("Game sounds: freed 2 of the game's sounds after SampleSceneRelay loaded", log);
        foreach (string freed in new[] { "_rifle", "_machinegun_reload" })
            Assert.Contains($"clip {freed}: DecompressOnLoad, Unloaded", log);
        foreach (string kept in new[] { "_empty", "_casing", "_shotgun_reload" })
            Assert.Contains($"clip {kept}: DecompressOnLoad, Loaded", log);
    }
}
