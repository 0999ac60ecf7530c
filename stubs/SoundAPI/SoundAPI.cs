// Stand-in for the SoundAPI 2.0.x plugin, which no registry serves: a small working replacement
// with only the members that the mod reads (the replacement table and its conditions) or patches
// (the loading method), under their names. Once every plugin is up it loads the sound packs under
// BepInEx/plugins: a folder with a sound_pack.json and a sounds/ folder, each of whose files
// always replaces the game's sound of the same name.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using loaforcsSoundAPI.SoundPacks;
using loaforcsSoundAPI.SoundPacks.Data;
using loaforcsSoundAPI.SoundPacks.Data.Conditions;
using UnityEngine;
using UnityEngine.Networking;

namespace loaforcsSoundAPI
{
    /// <summary>
    /// Once the plugin starts, LoadPacks searches the plugin folder for every sound_pack.json, and
    /// in that folder's sounds subfolder takes each .ogg, .wav or .mp3 file (extension matched
    /// case-insensitively) as the sole sound of a new replacement group, filed in SoundReplacements
    /// under the file name without its extension. Each file's clip is read from the request that
    /// StartWebRequestOperation builds and sends, and the request is then disposed. No group,
    /// collection or sound is given a Condition here.
    /// </summary>
    [BepInPlugin("me.loaforc.soundapi", "SoundAPI", "2.0.0")]
    public class SoundAPI : BaseUnityPlugin
    {
        private void Start()
        {
            int sounds = SoundPackLoadPipeline.LoadPacks(Paths.PluginPath);
            Logger.LogInfo($"loaded {sounds} sounds of sound packs");
        }
    }
}

namespace loaforcsSoundAPI.SoundPacks
{
    public class SoundPack
    {
        public SoundPack(string packFolder) { PackFolder = packFolder; }

        public string PackFolder { get; }
    }

    public class LoadSoundOperation
    {
        public LoadSoundOperation(UnityWebRequestAsyncOperation webRequest, SoundInstance sound)
        {
            WebRequest = webRequest;
            Sound = sound;
        }

        public UnityWebRequestAsyncOperation WebRequest { get; }
        public SoundInstance Sound { get; }
    }

    internal static class SoundPackDataHandler
    {
        // The game's sound names, each with the groups that replace it.
        internal static Dictionary<string, List<SoundReplacementGroup>> SoundReplacements = new();
    }

    internal static class SoundPackLoadPipeline
    {
        private static readonly Dictionary<string, AudioType> Types = new()
        {
            [".ogg"] = AudioType.OGGVORBIS,
            [".wav"] = AudioType.WAV,
            [".mp3"] = AudioType.MPEG,
        };

        internal static int LoadPacks(string root)
        {
            int count = 0;
            foreach (string json in Directory.GetFiles(root, "sound_pack.json", SearchOption.AllDirectories))
            {
                SoundPack pack = new(Path.GetDirectoryName(json));
                string folder = Path.Combine(pack.PackFolder, "sounds");
                if (!Directory.Exists(folder)) continue;
                SoundReplacementCollection collection = new(pack);
                foreach (string file in Directory.GetFiles(folder))
                {
                    if (!Types.TryGetValue(Path.GetExtension(file).ToLowerInvariant(), out AudioType type)) continue;
                    SoundInstance sound = new(Path.GetFileName(file));
                    string name = Path.GetFileNameWithoutExtension(file);
                    if (!SoundPackDataHandler.SoundReplacements.TryGetValue(name, out List<SoundReplacementGroup> groups))
                        SoundPackDataHandler.SoundReplacements[name] = groups = new List<SoundReplacementGroup>();
                    groups.Add(new SoundReplacementGroup(collection, new List<SoundInstance> { sound }));
                    LoadSoundOperation operation = StartWebRequestOperation(pack, sound, type);
                    sound.Clip = DownloadHandlerAudioClip.GetContent(operation.WebRequest.webRequest);
                    operation.WebRequest.webRequest.Dispose();
                    count++;
                }
            }
            return count;
        }

        private static LoadSoundOperation StartWebRequestOperation(SoundPack pack, SoundInstance sound, AudioType type)
        {
            UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(Path.Combine(pack.PackFolder, "sounds", sound.Sound), type);
            return new LoadSoundOperation(request.SendWebRequest(), sound);
        }
    }
}

namespace loaforcsSoundAPI.SoundPacks.Data
{
    public class SoundReplacementCollection : Conditional
    {
        public SoundReplacementCollection(SoundPack pack) { Pack = pack; }

        public SoundPack Pack { get; }
    }

    public class SoundReplacementGroup : Conditional
    {
        public SoundReplacementGroup(SoundReplacementCollection parent, List<SoundInstance> sounds)
        {
            Parent = parent;
            Sounds = sounds;
        }

        public SoundReplacementCollection Parent { get; }
        public List<SoundInstance> Sounds { get; }
    }

    public class SoundInstance : Conditional
    {
        public SoundInstance(string sound) { Sound = sound; }

        // The file's name inside the pack's sounds folder.
        public string Sound { get; }
        public AudioClip Clip { get; set; }
    }
}

namespace loaforcsSoundAPI.SoundPacks.Data.Conditions
{
    public interface IContext { }

    public class DefaultConditionContext : IContext
    {
        public static readonly DefaultConditionContext DEFAULT = new();
    }

    public abstract class Condition
    {
        public abstract bool Evaluate(IContext context);
    }

    // No condition means always on.
    public abstract class Conditional
    {
        public Condition Condition { get; set; }
    }
}

namespace loaforcsSoundAPI.SoundPacks.Conditions
{
    // On while a pack's config setting is on.
    public class ConfigCondition : Condition
    {
        public ConfigCondition(ConfigEntry<bool> config) { Config = config; }

        public ConfigEntry<bool> Config { get; }
        public override bool Evaluate(IContext context) => Config.Value;
    }
}
