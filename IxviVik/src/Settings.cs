/*
 * Declares the plugin's BepInEx config entries and binds each one to a section, key, default and
 * description in the plugin's config file. Plugin.Awake calls Bind before it applies any part, so
 * every entry stays null until then. MenuCard.Create and MenuCard.Lines then read ShowMenuCard,
 * KeepModSoundsCompressed and LoadShortSoundsWhenPlayed.
 */
using BepInEx.Configuration;

namespace IxviVik;

/// <summary>The plugin's settings.</summary>
internal static class Settings
{
    /// <summary>
    /// Section shared by every sound entry. The shader and menu entries use their own literal
    /// sections, "Shaders" and "Menu".
    /// </summary>
    internal const string Section = "Sounds";

    /// <summary>
    /// Five on/off switches for the sound parts. Bind gives each of them a default of true.
    /// </summary>
    internal static ConfigEntry<bool> StreamSoundApi, KeepModSoundsCompressed,
        LoadShortSoundsWhenPlayed, FreeVanillaSounds, ReclaimInOrbit;

    internal static ConfigEntry<bool> UnpackShadersAsNeeded;

    internal static ConfigEntry<bool> ShowMenuCard;

    /// <summary>
    /// Bound with a default of 10 and an allowed range of 3 to 600 seconds.
    /// </summary>
    internal static ConfigEntry<int> ShortestSeconds;
    internal static ConfigEntry<string> LeaveAlone;

    /// <summary>
    /// Call this once, before anything reads an entry. BepInEx keys each entry by its section and
    /// key text, so rewording a key makes a new entry at its default and leaves a player's saved
    /// value unread.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        StreamSoundApi = config.Bind(Section, "Stream long SoundAPI sounds", true,
            "Sounds of sound packs for SoundAPI, such as LethalResonance, stream from their files while they " +
            "play instead of being unpacked into RAM when the game starts. Saves about 400 MB with " +
            "LethalResonance and halves its loading time. Takes effect the next time the game starts.");
        KeepModSoundsCompressed = config.Bind(Section, "Keep long mod sounds compressed", true,
            "Long sounds inside mods' asset bundles, such as Wesley's moons and interiors, stay compressed in " +
            "RAM and are unpacked bit by bit while they play, instead of being unpacked whole the first time " +
            "they play and kept. Mod files are never changed: a bundle with sounds to change gets a copy in " +
            @"BepInEx\cache\IxviVik, made in the background once the main menu is up (at full speed in " +
            "the menu, slowly while you play, never during a round), and the copy loads instead: right away " +
            "for moons, and after a game restart for the rest. The main menu card shows the progress. Bundles " +
            "a mod loads with a CRC check are left alone. Changing it makes the copies again at the next " +
            "start; with the next setting off too, it deletes them.");
        // MenuCard.Lines checks this together with KeepModSoundsCompressed. If either is on and
        // the preloader left no stats in the AppDomain, the card warns that the preloader isn't
        // running.
        LoadShortSoundsWhenPlayed = config.Bind(Section, "Load short mod sounds when they first play", true,
            "Short sounds in mods' long-lived asset bundles (such as Wesley's moons, interiors, weathers and " +
            "upgrades) load the first time they play instead of when the game starts, so sounds of moons and " +
            "interiors you haven't visited stay out of RAM. Each one starts 10 to 30 ms late the first time " +
            "it plays. Bundles that a mod unloads early are detected automatically and left untouched. Uses " +
            "the same copies as the setting above. Changing it makes the copies again at the next start.");
        // Shares the Sounds section with the other sound switches. Like them, it is read only
        // after Bind has run in Plugin.Awake.
        FreeVanillaSounds = config.Bind(Section, "Free vanilla sounds until they play", true,
            "The game's own sounds load with the scenes that use them and are unpacked into RAM, and the " +
            "game's files must stay as they are, so they can't get copies. With this on, each time a scene " +
            "loads, IxviVik frees the unpacked data of the game's sounds that a SoundAPI pack, such as " +
            "LethalResonance, always replaces, and of its short sounds. Unity loads a freed sound back the " +
            "first time it plays, which holds the game for about 1 to 4 ms for a short sound. Long sounds " +
            "that no pack replaces stay as they are. Takes effect the next time the game starts.");
        ReclaimInOrbit = config.Bind(Section, "Reclaim played sounds between rounds", true,
            "When the ship leaves a moon and returns to orbit, frees the unpacked data of vanilla and " +
            "lazy-loaded short mod sounds that played during the round (and are no longer playing), so sound " +
            "RAM returns to baseline between moons with zero in-round stutter.");
        // The AcceptableValueRange lets BepInEx bring an out-of-range value back into 3 to 600.
        // The description string becomes the setting's comment in the config file.
        ShortestSeconds = config.Bind(Section, "Shortest long sound (seconds)", 10,
            new ConfigDescription("Sounds at least this long are streamed or kept compressed. Shorter ones are unpacked, so they cost no CPU while they play. Changing it makes the copies again at the next start.",
                new AcceptableValueRange<int>(3, 600)));
        LeaveAlone = config.Bind(Section, "Bundles to leave alone", "",
            "File names of asset bundles whose sounds stay as they are, separated by commas. For a mod that " +
            "reads its long sounds' samples, which compressed sounds don't allow. Takes effect the next time " +
            "the game starts.");
        // Bound under the Shaders section instead of Section, so it sits apart from the sound
        // entries in the file.
        UnpackShadersAsNeeded = config.Bind("Shaders", "Unpack shaders as needed", true,
            "Unity unpacks every variant of a shader when it loads, even the ones the game never draws, and " +
            "mods' shaders hold thousands. With this on, a mod's shader keeps at most two chunks of its " +
            "variants unpacked at once, and unpacks another when the game needs a variant in it. That saved " +
            "about 600 MB at the main menu in The Company Adventures. Unpacking a chunk takes a moment, so a " +
            "variant the game hasn't drawn yet can take a moment longer. The game's own shaders load " +
            "before IxviVik and stay as they are. Takes effect the next time the game starts.");
        // When this is off, MenuCard.Create returns before it builds anything. No card object or
        // sceneLoaded handler then exists for that start.
        ShowMenuCard = config.Bind("Menu", "Show the main menu card", true,
            "Shows in the main menu how far along the copies are while they're made, and otherwise for a few " +
            "seconds what IxviVik does and how much RAM it saves on sounds right now.");
    }
}
