using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace IxviVik;

/// <summary>
/// Lowers the RAM that sounds take while the game plays: streams SoundAPI
/// sound packs' long sounds, keeps long mod sounds compressed, and frees
/// game sounds until they play. Each part can be switched off in the
/// settings.
/// </summary>
[BepInPlugin(Guid, "IxviVik", Version)]
[BepInDependency("me.loaforc.soundapi", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    internal const string Guid = "ixvivik";
    internal const string Version = "1.1.0";
    internal static ManualLogSource Log;

    private void Awake()
    {
        // Set first, because the parts below log through Plugin.Log.
        Log = Logger;
        // Bound before the parts that read the settings.
        Settings.Bind(Config);
        Harmony harmony = new(Guid);

        // Each part has its own try, so one failing still lets the others apply and the load
        // message log.
        try
        {
            SoundStreaming.Apply(harmony);
        }
        catch (System.Exception e)
        {
            Log.LogWarning("SoundStreaming failed: " + e.Message);
        }

        try
        {
            GameSounds.Apply(harmony);
        }
        catch (System.Exception e)
        {
            Log.LogWarning("Freeing the game's sounds failed: " + e.Message);
        }

        try
        {
            MenuCard.Create();
        }
        catch (System.Exception e)
        {
            Log.LogWarning("Menu card failed: " + e.Message);
        }

        Log.LogInfo($"IxviVik {Version} loaded");
    }
}
