// Stand-in for the engine's player loop: Time, Debug, Application, the loop's SynchronizationContext and the host's entry points.
namespace UnityEngine
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using UnityEngine.SceneManagement;

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception,
    }

    public enum StackTraceLogType
    {
        None,
        ScriptOnly,
    }

    public enum CursorLockMode
    {
        None,
        Locked,
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }

        // The loop's clock: advanced by the host's frame times so runs are repeatable.
        public static float realtimeSinceStartup => (float)EngineHost.realtime;
        public static double realtimeSinceStartupAsDouble => EngineHost.realtime;
    }

    public static class Debug
    {

        public static void Log(object message) => Application.Emit(LogType.Log, message, null);
        public static void LogWarning(object message) => Application.Emit(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Application.Emit(LogType.Warning, message, null);
        public static void LogError(object message) => Application.Emit(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Application.Emit(LogType.Error, message, null);

        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context) =>
            Application.Emit(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace);

    }

    public static class Application
    {
        static readonly Dictionary<LogType, StackTraceLogType> stackTraceTypes = new();

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;

        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "1.0";

        public static bool IsPlaying(Object obj) => true;

        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManager.FindRegistered(levelName) != null;

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => stackTraceTypes[logType] = stackTraceType;

        public static StackTraceLogType GetStackTraceLogType(LogType logType) => stackTraceTypes.TryGetValue(logType, out var t) ? t : StackTraceLogType.ScriptOnly;

        // Ends the loop after the current frame with this exit code.
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
            {
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                {
                    if (!f())
                    {
                        return;
                    }
                }
            }

            EngineHost.RequestQuit(exitCode);
        }

        internal static void RaiseQuitting() => Safe(() => quitting?.Invoke());

        internal static void Reset()
        {
            logMessageReceived = null;
            logMessageReceivedThreaded = null;
            quitting = null;
            wantsToQuit = null;
            focusChanged = null;
            isFocused = true;
            stackTraceTypes.Clear();
        }

        static void Safe(Action a)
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

        [ThreadStatic]
        static bool emitting;

        // Prints to stdout (warnings and errors with a tag) and raises the log events.
        internal static void Emit(LogType type, object message, string stackTrace)
        {
            var text = message switch
            {
                null => "Null",
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => message.ToString(),
            };
            var trace = GetStackTraceLogType(type) == StackTraceLogType.None ? string.Empty : stackTrace ?? string.Empty;
            var prefix = type switch
            {
                LogType.Warning => "Warning: ",
                LogType.Error => "Error: ",
                LogType.Assert => "Assert: ",
                LogType.Exception => "Exception: ",
                _ => string.Empty,
            };
            lock (stackTraceTypes)
            {
                EngineHost.Output.WriteLine(prefix + text);
                if (type == LogType.Exception && trace.Length > 0)
                {
                    EngineHost.Output.WriteLine(trace);
                }

                EngineHost.Output.Flush();
            }

            if (emitting)
            {
                return;
            }

            emitting = true;
            try
            {
                logMessageReceivedThreaded?.Invoke(text, trace, type);
                if (EngineHost.IsLoopThread)
                {
                    logMessageReceived?.Invoke(text, trace, type);
                }
                else
                {
                    EngineHost.Context.Post(_ => logMessageReceived?.Invoke(text, trace, type), null);
                }
            }
            catch (Exception e)
            {
                EngineHost.Output.WriteLine("Exception: " + e.GetType().FullName + ": " + e.Message);
            }
            finally
            {
                emitting = false;
            }
        }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;

    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new();

        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetString(string key, string value) => values[key] = value;

        // Kept in memory only: a new run in the same process starts without them, as a new player would.
        internal static void Reset() => values.Clear();
    }

    public static class Resources
    {
        // Nothing is cached by this engine, so the unload is done at once.
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        public static T Load<T>(string path) where T : Object => EngineHost.FindResource(path) as T;
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        // Public and [SerializeField] fields, like the engine's serializer.
        public static string ToJson(object obj, bool prettyPrint)
        {
            var sb = new StringBuilder();
            Write(sb, obj, 0);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object v, int depth)
        {
            switch (v)
            {
                case null:
                    sb.Append("null");
                    return;
                case string s:
                    sb.Append('"').Append(s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n")).Append('"');
                    return;
                case bool b:
                    sb.Append(b ? "true" : "false");
                    return;
                case Enum e:
                    sb.Append(Convert.ToInt64(e, CultureInfo.InvariantCulture));
                    return;
                case IFormattable f when v.GetType().IsPrimitive || v is decimal:
                    sb.Append(f.ToString(null, CultureInfo.InvariantCulture));
                    return;
                case Object o:
                    sb.Append("{\"instanceID\":").Append(o.GetInstanceID()).Append('}');
                    return;
                case System.Collections.IEnumerable list:
                    sb.Append('[');
                    var first = true;
                    foreach (var item in list)
                    {
                        if (!first)
                        {
                            sb.Append(',');
                        }

                        first = false;
                        Write(sb, item, depth + 1);
                    }

                    sb.Append(']');
                    return;
            }

            if (depth > 10)
            {
                sb.Append("{}");
                return;
            }

            sb.Append('{');
            var firstField = true;
            foreach (var field in v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.IsDefined(typeof(NonSerializedAttribute), false) || (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null))
                {
                    continue;
                }

                if (!firstField)
                {
                    sb.Append(',');
                }

                firstField = false;
                sb.Append('"').Append(field.Name).Append("\":");
                Write(sb, field.GetValue(v), depth + 1);
            }

            sb.Append('}');
        }
    }

    // Async continuations posted here run on the loop during the next frame.
    internal sealed class LoopSynchronizationContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue = new();

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (EngineHost.IsLoopThread)
            {
                d(state);
                return;
            }

            using var done = new ManualResetEventSlim();
            Post(_ =>
            {
                try
                {
                    d(state);
                }
                finally
                {
                    done.Set();
                }
            }, null);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        // Runs what was queued before the call; new posts wait for the next drain.
        internal void Drain()
        {
            var count = queue.Count;
            while (count-- > 0 && queue.TryDequeue(out var item))
            {
                try
                {
                    item.callback(item.state);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    /// <summary>The host program's handle on the engine: scenes, frames, input, IMGUI and quitting.</summary>
    public static class EngineHost
    {
        internal static double realtime;
        internal static float levelLoadTime;
        static float fixedAccumulator;
        static Thread loopThread;
        static bool shutDown;
        static readonly Dictionary<string, Object> resources = new();

        internal static readonly LoopSynchronizationContext Context = new();

        /// <summary>Where Debug.Log output goes; stdout unless the host changes it.</summary>
        public static System.IO.TextWriter Output
        {
            get => output ?? Console.Out;
            set => output = value;
        }

        static System.IO.TextWriter output;

        public static bool QuitRequested { get; private set; }

        public static int ExitCode { get; private set; }

        internal static bool IsLoopThread => loopThread == null || Thread.CurrentThread == loopThread;

        /// <summary>Makes the calling thread the loop thread and installs the loop's SynchronizationContext.</summary>
        public static void Initialize()
        {
            loopThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(Context);
        }

        /// <summary>Registers a scene by path (for example "Assets/Scenes/Heist.unity"); the builder creates its objects.</summary>
        public static void RegisterScene(string path, Action builder) => SceneManager.Register(path, _ => builder());

        /// <summary>Loads the first registered scene (build index 0) at once, in single mode.</summary>
        public static Scene LoadFirstScene() => LoadScene(SceneManager.RegisteredPath(0));

        /// <summary>Loads a registered scene at once: objects built, Awake/OnEnable run, sceneLoaded raised.</summary>
        public static Scene LoadScene(string pathOrName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            EnsureInitialized();
            return SceneManager.LoadNow(pathOrName, mode);
        }

        /// <summary>Objects created inside build() are prefab/asset objects: in no scene, never awoken; Instantiate makes live copies.</summary>
        public static T BuildAsset<T>(Func<T> build)
        {
            Engine.BeginAssets();
            try
            {
                return build();
            }
            finally
            {
                Engine.EndAssets();
            }
        }

        /// <summary>Makes an object loadable by Resources.Load(path).</summary>
        public static void RegisterResource(string path, Object asset) => resources[path] = asset;

        internal static Object FindResource(string path) => resources.TryGetValue(path, out var o) ? o : null;

        internal static void RequestQuit(int code)
        {
            if (!QuitRequested)
            {
                QuitRequested = true;
                ExitCode = code;
            }
        }

        // The thread that runs frames is the loop thread (tests may move between threads).
        static void EnsureInitialized()
        {
            if (loopThread != Thread.CurrentThread || SynchronizationContext.Current != Context)
            {
                Initialize();
            }
        }

        /// <summary>
        /// Runs one frame of deltaTime seconds: input, pending Starts, FixedUpdate steps, Update, async continuations,
        /// coroutines, scene operations, LateUpdate, OnGUI (recorded), end-of-frame coroutines, destroys.
        /// Returns false once Application.Quit was called (the quit is then carried out: quitting event, everything destroyed).
        /// </summary>
        public static bool RunFrame(float deltaTime)
        {
            EnsureInitialized();
            if (shutDown)
            {
                return false;
            }

            if (!QuitRequested)
            {
                Frame(deltaTime);
            }

            if (QuitRequested)
            {
                Shutdown();
                return false;
            }

            return true;
        }

        static void Frame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            realtime += dt;
            var scaled = MathF.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            InputSystem.InputState.BeginFrame();

            Engine.RunPendingStarts();
            fixedAccumulator += scaled;
            var fixedStep = Time.fixedDeltaTime;
            while (fixedStep > 0f && fixedAccumulator >= fixedStep - 1e-6f)
            {
                fixedAccumulator -= fixedStep;
                Time.inFixedTimeStep = true;
                Time.deltaTime = fixedStep;
                Time.fixedTime += fixedStep;
                Time.time = Time.fixedTime;
                Engine.RunPendingStarts();
                Engine.RunLoop(m => m.FixedUpdate);
                Physics.Simulate(fixedStep);
                Coroutines.Run(Coroutines.Phase.Fixed);
                Time.inFixedTimeStep = false;
            }

            Time.deltaTime = scaled;
            Time.time = Time.fixedTime + fixedAccumulator;
            Engine.RunPendingStarts();
            Engine.RunLoop(m => m.Update);
            Context.Drain();
            SceneManager.ProcessOperations();
            Coroutines.Run(Coroutines.Phase.Update);
            Animator.UpdateAll(Time.deltaTime);
            Engine.RunLoop(m => m.LateUpdate);
            Rendering.RenderPipelineManager.RenderFrame();
            GuiRecorder.RunOnGui();
            Coroutines.Run(Coroutines.Phase.EndOfFrame);
            Engine.ProcessDestroys();
            InputSystem.InputState.EndFrame();
        }

        /// <summary>Carries out a quit now: quitting event, OnApplicationQuit, then every object is destroyed.</summary>
        public static void Shutdown()
        {
            if (shutDown)
            {
                return;
            }

            shutDown = true;
            QuitRequested = true;
            Application.RaiseQuitting();
            Engine.Broadcast(m => m.OnApplicationQuit);
            Engine.DestroyScene(default, true);
            Context.Drain();
        }

        /// <summary>
        /// Returns the engine to its starting state for another run in the same process: every object destroyed
        /// (without messages), scenes, time, input devices, IMGUI queues, quit state and log handlers cleared.
        /// </summary>
        public static void Reset()
        {
            Engine.Reset();
            SceneManager.Reset();
            Coroutines.Reset();
            GuiRecorder.Reset();
            PlayerPrefs.Reset();
            InputSystem.InputState.Reset();
            Application.Reset();
            Time.frameCount = 0;
            Time.time = Time.unscaledTime = Time.fixedTime = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            realtime = 0;
            levelLoadTime = 0f;
            fixedAccumulator = 0f;
            shutDown = false;
            QuitRequested = false;
            ExitCode = 0;
            resources.Clear();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Context.Drain();
        }

        /// <summary>Queues a click on the IMGUI button with this label (case-insensitive; "SKIN*" matches by prefix); it fires if that button is drawn in the next frame, and is dropped otherwise.</summary>
        public static void ClickButton(string label) => GuiRecorder.QueueClick(label);

        /// <summary>Text typed into the next-drawn text field whose current text or control name matches (null = the first field drawn).</summary>
        public static void TypeText(string fieldTextOrName, string newText) => GuiRecorder.QueueType(fieldTextOrName, newText);

        /// <summary>What IMGUI drew in the last frame, one line per label, button, box or text field.</summary>
        public static IReadOnlyList<string> ScreenLines => GuiRecorder.LastScreen;

        public static void PressKey(InputSystem.Key key) => InputSystem.InputState.SetKey(key, true);

        public static void ReleaseKey(InputSystem.Key key) => InputSystem.InputState.SetKey(key, false);

        /// <summary>Moves the mouse by delta this frame (Mouse.current.delta); creates the mouse device.</summary>
        public static void MoveMouse(Vector2 delta) => InputSystem.InputState.AddMouseDelta(delta);
    }
}
