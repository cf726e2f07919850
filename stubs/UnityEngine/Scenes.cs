// Stand-in for the engine's SceneManagement: scenes the host registered by path, built by its callbacks.
namespace UnityEngine.SceneManagement
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using UnityEngine.Events;

    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public enum UnloadSceneOptions
    {
        None,
    }

    internal sealed class SceneData
    {
        public int handle;
        public string path;
        public bool loaded;
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        internal Scene(int handle) => m_Handle = handle;

        internal SceneData Data => SceneManager.DataOf(m_Handle);

        public string path => Data?.path;
        public bool isLoaded => Data?.loaded ?? false;

        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> roots)
        {
            roots.Clear();
            // An invalid scene yields an empty list in this stub, whereas Unity throws an
            // ArgumentException.
            if (!IsValid())
            {
                return;
            }

            foreach (var go in Engine.AllGameObjects())
            {
                if (!go.m_Destroyed && !go.m_IsAsset && go.transform.parentInternal == null && go.m_Scene.m_Handle == m_Handle)
                {
                    roots.Add(go);
                }
            }
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public override string ToString() => path ?? "(invalid scene)";
    }

    public static class SceneManager
    {
        sealed class Pending
        {
            public AsyncOperation op;
            public string path;
            public LoadSceneMode mode;
            public Scene unload;
            public bool isUnload;
            public int frame;
        }

        static readonly List<(string path, Action<Scene> builder)> registered = new();
        static readonly Dictionary<int, SceneData> scenes = new();
        static readonly List<Pending> pending = new();
        static int nextHandle = 1;
        static Scene active;
        static Scene building;
        static Scene dontDestroy;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static void Reset()
        {
            registered.Clear();
            scenes.Clear();
            pending.Clear();
            active = building = dontDestroy = default;
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }

        internal static SceneData DataOf(int handle) => scenes.TryGetValue(handle, out var d) ? d : null;

        internal static Scene DontDestroyScene
        {
            get
            {
                if (dontDestroy.m_Handle == 0)
                {
                    dontDestroy = NewScene("DontDestroyOnLoad");
                }

                return dontDestroy;
            }
        }

        // Where new GameObjects go: the scene being built, else the active one.
        internal static Scene CurrentTargetScene
        {
            get
            {
                if (building.m_Handle != 0)
                {
                    return building;
                }

                if (!active.IsValid() || !active.isLoaded)
                {
                    var loaded = LoadedScenes();
                    active = loaded.Count > 0 ? loaded[0] : NewScene(string.Empty);
                }

                return active;
            }
        }

        static Scene NewScene(string path)
        {
            var d = new SceneData { handle = nextHandle++, path = path, loaded = true };
            scenes[d.handle] = d;
            return new Scene(d.handle);
        }

        static List<Scene> LoadedScenes()
        {
            var list = new List<Scene>();
            foreach (var d in scenes.Values)
            {
                if (d.loaded && d.handle != dontDestroy.m_Handle)
                {
                    list.Add(new Scene(d.handle));
                }
            }

            return list;
        }

        internal static void Register(string path, Action<Scene> builder)
        {
            registered.RemoveAll(r => r.path == path);
            registered.Add((path, builder));
        }

        internal static string RegisteredPath(int index) => index >= 0 && index < registered.Count ? registered[index].path : throw new ArgumentException("No scene registered at build index " + index);

        static string NameOf(string path) => Path.GetFileNameWithoutExtension(path);

        // Matches a full path, a path without ".unity", or a scene name.
        internal static string FindRegistered(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            foreach (var (path, _) in registered)
            {
                if (path == key || path == key + ".unity" || NameOf(path) == key || path == "Assets/" + key + ".unity")
                {
                    return path;
                }
            }

            return null;
        }

        public static Scene GetActiveScene() => active.IsValid() && active.isLoaded ? active : building.m_Handle != 0 ? building : CurrentTargetScene;

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded || scene == dontDestroy)
            {
                return false;
            }

            var previous = active;
            active = scene;
            if (previous != scene)
            {
                Raise(() => activeSceneChanged?.Invoke(previous, scene));
            }

            return true;
        }

        public static Scene GetSceneByPath(string scenePath)
        {
            foreach (var d in scenes.Values)
            {
                if (d.loaded && (d.path == scenePath || d.path == scenePath + ".unity"))
                {
                    return new Scene(d.handle);
                }
            }

            return default;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Queue(Resolve(sceneName), mode);

        public static AsyncOperation UnloadSceneAsync(Scene scene) => UnloadSceneAsync(scene, UnloadSceneOptions.None);

        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options)
        {
            if (!scene.IsValid() || !scene.isLoaded)
            {
                throw new ArgumentException("Scene to unload is invalid");
            }

            var p = new Pending { op = new AsyncOperation(), unload = scene, isUnload = true, frame = Time.frameCount };
            pending.Add(p);
            return p.op;
        }

        /// <summary>
        /// An unknown scene throws here, whereas Unity logs this message as an error and
        /// LoadSceneAsync returns null.
        /// </summary>
        static string Resolve(string key) =>
            FindRegistered(key) ?? throw new ArgumentException($"Scene '{key}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");

        static AsyncOperation Queue(string path, LoadSceneMode mode)
        {
            var p = new Pending { op = new AsyncOperation(), path = path, mode = mode, frame = Time.frameCount };
            pending.Add(p);
            return p.op;
        }

        // Runs once a frame: finishes loads and unloads requested in earlier frames.
        internal static void ProcessOperations()
        {
            foreach (var p in pending.ToArray())
            {
                if (p.frame >= Time.frameCount)
                {
                    continue;
                }

                if (!p.isUnload && !p.op.allowSceneActivation)
                {
                    continue;
                }

                pending.Remove(p);
                if (p.isUnload)
                {
                    Unload(p.unload);
                }
                else
                {
                    LoadNow(p.path, p.mode);
                }

                p.op.Complete();
            }
        }

        internal static Scene LoadNow(string key, LoadSceneMode mode)
        {
            var path = Resolve(key);
            var index = registered.FindIndex(r => r.path == path);
            var builder = registered[index].builder;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var s in LoadedScenes())
                {
                    Unload(s);
                }
            }

            var scene = NewScene(path);
            scenes[scene.m_Handle].loaded = false;
            var previousBuilding = building;
            building = scene;
            Engine.BeginDefer();
            try
            {
                builder(scene);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                building = previousBuilding;
                scenes[scene.m_Handle].loaded = true;
                if (mode == LoadSceneMode.Single || !active.IsValid() || !active.isLoaded)
                {
                    SetActiveScene(scene);
                }

                Engine.EndDefer();
            }

            EngineHost.levelLoadTime = Time.time;
            Raise(() => sceneLoaded?.Invoke(scene, mode));
            return scene;
        }

        static void Unload(Scene scene)
        {
            var d = scene.Data;
            if (d == null || !d.loaded)
            {
                return;
            }

            Engine.DestroyScene(scene, false);
            d.loaded = false;
            scenes.Remove(d.handle);
            if (active == scene)
            {
                var rest = LoadedScenes();
                active = rest.Count > 0 ? rest[0] : default;
            }

            Raise(() => sceneUnloaded?.Invoke(scene));
        }

        static void Raise(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
