// Stand-in for Unity's UnityEngine assembly, which no registry serves: a plain engine with only the
// members that the mod and the example host call. It keeps its objects in lists, raises the scene
// events, calls Start and Update on enabled behaviours each frame (Engine.RunFrame), and gives
// audio clips and asset bundles their load states. It parses no files and decodes no audio.
// Enum values equal Unity's, and the methods the mod patches keep Unity's parameter names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public class Object
    {
        private static readonly List<Object> All = new();
        private static int _assets, _created;
        private readonly int _id;

        // Objects made at run time get negative instance ids, assets the engine loads positive ones.
        public Object() : this(false) { }

        protected Object(bool asset)
        {
            lock (All)
            {
                _id = asset ? ++_assets : --_created;
                All.Add(this);
            }
        }

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        // Nothing is destroyed when a scene unloads here, so there is nothing to keep.
        public static void DontDestroyOnLoad(Object target) { }

        internal static List<T> Every<T>()
        {
            lock (All) return All.OfType<T>().ToList();
        }

        // Components on active game objects only, as in Unity.
        public static T[] FindObjectsOfType<T>() where T : Object
            => Every<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Every<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        private bool _active = true;

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            _components.Add(transform);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag, as enabled does on Behaviour, while Unity calls OnEnable or
        /// OnDisable on the affected behaviours when either changes.
        /// </summary>
        public void SetActive(bool value) => _active = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake runs as the component is added, as in Unity.
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            _components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at != null; at = at.parent)
                if (at.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }
        /// <summary>
        /// worldPositionStays is ignored and the parent keeps no list of children, unlike Unity,
        /// which can move the transform to keep its world position.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        /// <summary>
        /// Each of these is a value of its own in this stub, while in Unity offsetMin, offsetMax,
        /// sizeDelta and anchoredPosition describe one rectangle, so setting one changes the
        /// others.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        internal bool Started;

        // Calls a message method such as Awake, Start or Update, public or not, if the class has one.
        internal void Send(string message)
        {
            MethodInfo method;
            lock (Messages)
                if (!Messages.TryGetValue((GetType(), message), out method))
                    Messages[(GetType(), message)] = method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception in a message and goes on.
                Console.WriteLine(e.InnerException);
            }
        }
    }

    // The stand-in's player loop; the host calls RunFrame for each frame.
    public static class Engine
    {
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in Object.Every<MonoBehaviour>())
            {
                if (!behaviour.enabled || !behaviour.gameObject.activeInHierarchy) continue;
                if (!behaviour.Started)
                {
                    behaviour.Started = true;
                    behaviour.Send("Start");
                }
                behaviour.Send("Update");
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Counts from when this class is first initialized, not from the start of the application
        /// as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Min(float a, float b) => a < b ? a : b;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new(0f, 0f, 0f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public sealed class Shader : Object
    {
        public static int maximumChunksOverride { get; set; }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public sealed class AudioClip : Object
    {
        // A clip as a loaded scene or bundle gives it: an asset, whose data is loaded when it is
        // preloaded.
        public AudioClip(string name, int samples, int frequency, int channels, AudioClipLoadType loadType, bool preloadAudioData) : base(true)
        {
            this.name = name;
            this.samples = samples;
            this.frequency = frequency;
            this.channels = channels;
            this.loadType = loadType;
            this.preloadAudioData = preloadAudioData;
            loadState = preloadAudioData ? AudioDataLoadState.Loaded : AudioDataLoadState.Unloaded;
        }

        // A clip made at run time, such as a web request's.
        internal AudioClip(string name, AudioClipLoadType loadType)
        {
            this.name = name;
            this.loadType = loadType;
            loadState = AudioDataLoadState.Loaded;
        }

        public int samples { get; }
        public int frequency { get; }
        public int channels { get; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; }
        public bool preloadAudioData { get; }
        public AudioDataLoadState loadState { get; private set; }

        /// <summary>
        /// Loads at once in this stub, while in Unity a clip that loads in the background passes
        /// through Loading first.
        /// </summary>
        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        public bool UnloadAudioData()
        {
            loadState = AudioDataLoadState.Unloaded;
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float _until;
        public AudioClip clip { get; set; }
        public bool isPlaying => Time.realtimeSinceStartup < _until;

        public void Play()
        {
            clip?.LoadAudioData();
            _until = Time.realtimeSinceStartup + (clip?.length ?? 0f);
        }

        /// <summary>
        /// Neither overload plays anything in this stub, so isPlaying stays as it was, while Unity
        /// plays the clip alongside whatever the source is playing.
        /// </summary>
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        // Playing a clip loads its data.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale) => clip?.LoadAudioData();
    }

    public class AsyncOperation
    {
        /// <summary>
        /// Every operation here finishes inside the call that starts it, so each one reports done,
        /// while Unity's finish over later frames.
        /// </summary>
        public bool isDone => true;
    }

    public sealed class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public sealed class AssetBundle : Object
    {
        private static readonly List<AssetBundle> Loaded = new();

        // The file the engine opened (the stand-in's own member).
        public string path { get; private set; }

        /// <summary>
        /// crc and offset are ignored in this stub, while Unity checks the CRC and reads from the
        /// offset. The same file can also be opened twice here, which Unity refuses.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path) => Open(path);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path, uint crc) => Open(path);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset) => Open(path);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new() { assetBundle = Open(path) };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc) => new() { assetBundle = Open(path) };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc, ulong offset) => new() { assetBundle = Open(path) };

        // A bundle takes its name from the file's name; a file that isn't there gives null.
        private static AssetBundle Open(string path)
        {
            if (!File.Exists(path)) return null;
            // The name comes from the file's name in this stub, while Unity gives a bundle the
            // name stored inside it.
            AssetBundle bundle = new() { path = path, name = Path.GetFileName(path) };
            lock (Loaded) Loaded.Add(bundle);
            return bundle;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Unload(bool unloadAllLoadedObjects)
        {
            lock (Loaded) Loaded.Remove(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AsyncOperation UnloadAsync(bool unloadAllLoadedObjects)
        {
            lock (Loaded) Loaded.Remove(this);
            return new AsyncOperation();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UnloadAllAssetBundles(bool unloadAllObjects)
        {
            lock (Loaded) Loaded.Clear();
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles()
        {
            lock (Loaded) return Loaded.ToArray();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal Scene(string name, bool isLoaded)
        {
            this.name = name;
            this.isLoaded = isLoaded;
        }

        public string name { get; }
        public bool isLoaded { get; }
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        private static readonly List<string> Loaded = new();
        private static string _active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static int sceneCount => Loaded.Count;
        public static Scene GetActiveScene() => new(_active, _active != null);
        public static Scene GetSceneByName(string name) => Loaded.Contains(name) ? new Scene(name, true) : default;

        // Single unloads every loaded scene first, then loads the new one and makes it active.
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // The load completes within this call and sceneLoaded fires before it returns, while
            // Unity finishes a load in a later frame.
            if (mode == LoadSceneMode.Single)
                foreach (string old in Loaded.ToList()) UnloadSceneAsync(old);
            Loaded.Add(sceneName);
            if (mode == LoadSceneMode.Single || _active == null) _active = sceneName;
            sceneLoaded?.Invoke(new Scene(sceneName, true), mode);
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            // Any scene unloads at once in this stub, even the last one, which Unity won't unload.
            if (Loaded.Remove(sceneName))
            {
                if (_active == sceneName) _active = Loaded.FirstOrDefault();
                sceneUnloaded?.Invoke(new Scene(sceneName, false));
            }
            return new AsyncOperation();
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler { }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool streamAudio { get; set; }

        // A clip named after the file, streaming when streamAudio was set, else unpacked on load.
        public static AudioClip GetContent(UnityWebRequest www)
        {
            bool stream = ((DownloadHandlerAudioClip)www.downloadHandler).streamAudio;
            // Nothing is fetched or decoded, so the clip has no samples and a length of 0.
            return new AudioClip(Path.GetFileNameWithoutExtension(www.url), stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad);
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public UnityWebRequest(string url) { this.url = url; }
        public string url { get; }
        public DownloadHandler downloadHandler { get; set; }
        public UnityWebRequestAsyncOperation SendWebRequest() => new() { webRequest = this };
        public void Dispose() { }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// audioType is ignored and no request is ever sent in this stub, while Unity's request
        /// downloads the file and decodes it as that type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new(uri) { downloadHandler = new DownloadHandlerAudioClip() };
    }
}
