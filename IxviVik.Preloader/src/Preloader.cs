/*
 * Acts as a BepInEx preloader that patches no assemblies and uses a Harmony postfix on
 * Chainloader.Initialize to start its own work. From there it reads ixvivik.cfg and starts three
 * jobs in turn: a limit on unpacked shader variant chunks, SoundBundles and GameSoundList. Each
 * job has its own try/catch, so a failure is logged and the remaining jobs still start.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil;
using UnityEngine;

namespace IxviVik.Preloader;

public static class Preloader
{
    /// <summary>
    /// The value given to Unity's Shader.maximumChunksOverride.
    /// </summary>
    private const int ShaderChunks = 2;

    // No game assembly is patched.
    public static IEnumerable<string> TargetDLLs { get; } = Array.Empty<string>();

    public static void Patch(AssemblyDefinition assembly)
    {
    }

    // The work starts once the chainloader has initialized.
    public static void Finish()
    {
        // The postfix runs each time Chainloader.Initialize returns.
        new Harmony("ixvivik.preloader").Patch(
            AccessTools.Method(typeof(Chainloader), "Initialize"),
            postfix: new HarmonyMethod(typeof(Preloader), nameof(ChainloaderInitialized)));
    }

    private static void ChainloaderInitialized()
    {
        var log = BepInEx.Logging.Logger.CreateLogSource("IxviVik");
        // The file is not saved when it is opened.
        var config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "ixvivik.cfg"), saveOnInit: false)
        {
            // Entries are not written back each time one is set.
            SaveOnConfigSet = false,
        };
        try
        {
            UnpackShadersAsNeeded(log, config);
        }
        catch (Exception e)
        {
            log.LogError($"Shaders: the chunk limit failed, shaders unpack as they always do: {e}");
        }
        try
        {
            SoundBundles.Start(log, config);
        }
        catch (Exception e)
        {
            log.LogError($"Sound bundles failed to start, mod sounds stay as they are: {e}");
        }
        try
        {
            GameSoundList.Start(log, config);
        }
        catch (Exception e)
        {
            log.LogError($"Game sounds: listing failed to start, the game's sounds stay as they are: {e}");
        }
    }

    private static void UnpackShadersAsNeeded(ManualLogSource log, ConfigFile config)
    {
        // Defaults to on. When the setting is off, the override is left unset.
        if (!config.Bind("Shaders", "Unpack shaders as needed", true).Value)
            return;

        Shader.maximumChunksOverride = ShaderChunks;
        log.LogInfo($"Shaders: mods' shaders keep at most {ShaderChunks} chunks of variants unpacked at once");
    }
}
