// The example host: does the host's part and no more. It lays out BepInEx's paths from
// <game>/Lethal Company.exe, calls the preloader's Finish as BepInEx calls a patcher's, then
// Chainloader.Initialize (which the preloader hooked), creates the plugins on one GameObject as
// BepInEx's chainloader does, and then plays the game's part from the commands read from standard
// input, one a line, running a frame after each (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

string game = Path.GetFullPath(args.Length > 0 ? args[0] : "stubs/game");
string exe = Path.Combine(game, "Lethal Company.exe");
Paths.SetExecutablePath(exe);
IxviVik.Preloader.Preloader.Finish();
Chainloader.Initialize(exe);
GameObject manager = new("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<loaforcsSoundAPI.SoundAPI>();
manager.AddComponent<IxviVik.Plugin>();
Engine.RunFrame();

AudioSource speaker = new GameObject("Speaker").AddComponent<AudioSource>();
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (word.Length == 0 || word[0].StartsWith("#")) continue;
    try
    {
        switch (word[0])
        {
            case "scene":
                SceneManager.LoadScene(word[1], LoadSceneMode.Single);
                break;
            case "moon":
                SceneManager.LoadScene(word[1], LoadSceneMode.Additive);
                break;
            case "leave":
                SceneManager.UnloadSceneAsync(word[1]);
                break;
            case "clip":
                // As a loaded scene or bundle gives it: preloaded and loaded unless lazy.
                new AudioClip(word[1], int.Parse(word[2]), int.Parse(word[3]), int.Parse(word[4]),
                    word.Contains("compressed") ? AudioClipLoadType.CompressedInMemory : AudioClipLoadType.DecompressOnLoad, !word.Contains("lazy"));
                break;
            case "play":
                speaker.PlayOneShot(Resources.FindObjectsOfTypeAll<AudioClip>().Last(c => c.name == word[1]));
                break;
            case "clips":
                foreach (AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>())
                    Console.WriteLine($"clip {clip.name}: {clip.loadType}, {clip.loadState}");
                break;
            case "load":
                string path = Path.Combine(game, word[1]);
                AssetBundle bundle = word.Length > 3 ? AssetBundle.LoadFromFile(path, uint.Parse(word[2]), ulong.Parse(word[3]))
                    : word.Length > 2 ? AssetBundle.LoadFromFile(path, uint.Parse(word[2])) : AssetBundle.LoadFromFile(path);
                Console.WriteLine(bundle == null ? "couldn't open " + path : $"opened {bundle.path} as {bundle.name}");
                break;
            case "unload":
                AssetBundle.GetAllLoadedAssetBundles().First(b => b.name == word[1]).Unload(word.Length > 2 && word[2] == "all");
                break;
            case "wait":
                // Frames at about 30 a second.
                for (float end = Time.realtimeSinceStartup + float.Parse(word[1]); Time.realtimeSinceStartup < end; Thread.Sleep(33))
                    Engine.RunFrame();
                break;
            case "screen":
                // The texts a player sees now: active, under a canvas group that isn't transparent.
                foreach (TextMeshProUGUI text in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>())
                {
                    float alpha = text.GetComponentInParent<CanvasGroup>()?.alpha ?? 1f;
                    if (alpha > 0f && text.text.Length > 0)
                        Console.WriteLine($"screen (alpha {alpha:0.00}): " + text.text.Replace("\n", "\n    "));
                }
                break;
            case "quit":
                return;
            default:
                Console.WriteLine("unknown command: " + word[0]);
                break;
        }
    }
    catch (Exception e) when (e is IndexOutOfRangeException or FormatException or InvalidOperationException)
    {
        Console.WriteLine($"can't do \"{line}\": {e.Message}");
    }
    Engine.RunFrame();
}
