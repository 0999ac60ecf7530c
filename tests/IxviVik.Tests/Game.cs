using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IxviVik.Tests;

/// A game folder of its own, started through the example host as a player starts the game: the
/// preloader's Finish, Chainloader.Initialize, the plugins, then the commands.
internal sealed class Game : IDisposable
{
    public static readonly string Repo = FindRepo();
    public static readonly string Bundles = Path.Combine(Repo, "..", "shared", "bundles");
    public readonly string Root = Path.Combine(Path.GetTempPath(), "ixvivik-test-" + Guid.NewGuid().ToString("N"));

    /// Each bundle named is copied from ../shared/bundles into BepInEx/plugins/mod, under its own
    /// name or the one after "=".
    public Game(params string[] bundles)
    {
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Mods);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        foreach (string bundle in bundles)
        {
            string[] names = bundle.Split('=');
            File.Copy(Path.Combine(Bundles, names[0]), Path.Combine(Mods, names.Last()));
        }
    }

    public string Data => Path.Combine(Root, "Lethal Company_Data");
    public string Mods => Path.Combine(Root, "BepInEx", "plugins", "mod");
    public string Cache => Path.Combine(Root, "BepInEx", "cache", "IxviVik", "SoundBundles");
    public string ConfigPath => Path.Combine(Root, "BepInEx", "config", "ixvivik.cfg");

    /// The game's own sound file from the shared bundles, which lists 10 sounds.
    public Game WithGameSounds()
    {
        foreach (string file in Directory.GetFiles(Path.Combine(Bundles, "player_2021.1.7f1")))
            File.Copy(file, Path.Combine(Data, Path.GetFileName(file)));
        return this;
    }

    /// The example's sound pack: ExampleMusic (30 s) and ExampleBeep (1 s).
    public Game WithSoundPack()
    {
        string from = Path.Combine(Repo, "stubs", "game", "BepInEx", "plugins", "ExamplePack");
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(Root, "BepInEx", "plugins", "ExamplePack", Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(file, to);
        }
        return this;
    }

    public Game Config(string text)
    {
        File.WriteAllText(ConfigPath, text);
        return this;
    }

    /// Starts the game, plays the commands and returns what it printed.
    public string Run(params string[] commands)
    {
        string host = Path.Combine(AppContext.BaseDirectory, "example.dll");
        using Process process = Process.Start(new ProcessStartInfo("dotnet", $"exec \"{host}\" \"{Root}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        });
        process.StandardInput.Write(string.Join("\n", commands.Append("quit")) + "\n");
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(120000)) process.Kill(true);
        return output + error.Result;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    private static string FindRepo()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "IxviVik.sln"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }
}
