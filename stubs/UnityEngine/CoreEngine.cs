// Stand-in for the engine's object registry and message lifecycle (Awake, OnEnable, Start, OnDisable, OnDestroy).
namespace UnityEngine
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using UnityEngine.SceneManagement;

    // Messages of one component, bound once at creation.
    internal sealed class Messages
    {
        public Action Awake, OnEnable, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
        public Action<bool> OnApplicationFocus, OnApplicationPause;
        public MethodInfo Start;
        public int Order;
        public bool HasLoopMessage => Update != null || LateUpdate != null || FixedUpdate != null || OnGUI != null || Start != null;
    }

    internal static class Engine
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static readonly List<GameObject> gameObjects = new();
        static readonly List<ScriptableObject> scriptables = new();
        static readonly Dictionary<Type, (MethodInfo[] methods, int order)> messageCache = new();
        static readonly string[] messageNames =
        {
            "Awake", "OnEnable", "Start", "Update", "LateUpdate", "FixedUpdate", "OnGUI", "OnDisable", "OnDestroy",
            "OnApplicationQuit", "OnApplicationFocus", "OnApplicationPause",
        };

        static readonly Dictionary<Component, Messages> messages = new();
        internal static readonly List<Behaviour> loopBehaviours = new();
        static readonly List<Component> pendingStart = new();
        static readonly List<Component> deferred = new();
        static readonly List<(Object obj, float due)> pendingDestroy = new();
        static bool loopDirty;
        static long serial;
        static int deferDepth;
        static int assetDepth;
        static readonly Dictionary<Object, long> serials = new();

        // Objects made while building prefabs/assets are never awoken and live in no scene.
        internal static bool BuildingAssets => assetDepth > 0;

        internal static void BeginAssets() => assetDepth++;

        internal static void EndAssets() => assetDepth--;

        internal static void Register(GameObject go)
        {
            gameObjects.Add(go);
            serials[go] = serial++;
        }

        internal static List<GameObject> AllGameObjects() => gameObjects;

        internal static void Reset()
        {
            foreach (var go in gameObjects)
            {
                go.m_Destroyed = true;
                foreach (var c in go.m_Components)
                {
                    c.m_Destroyed = true;
                    c.OnDestroyedInternal();
                }
            }

            foreach (var so in scriptables)
            {
                so.m_Destroyed = true;
            }

            gameObjects.Clear();
            scriptables.Clear();
            messages.Clear();
            loopBehaviours.Clear();
            pendingStart.Clear();
            deferred.Clear();
            pendingDestroy.Clear();
            serials.Clear();
            deferDepth = 0;
            assetDepth = 0;
            loopDirty = false;
        }

        internal static (MethodInfo[] methods, int order) MessageInfo(Type type)
        {
            if (messageCache.TryGetValue(type, out var info))
            {
                return info;
            }

            var found = new MethodInfo[messageNames.Length];
            for (var i = 0; i < messageNames.Length; i++)
            {
                found[i] = FindMethod(type, messageNames[i]);
            }

            var attr = type.GetCustomAttribute<DefaultExecutionOrder>(true);
            info = (found, attr?.order ?? 0);
            messageCache[type] = info;
            return info;
        }

        // Most derived method of that name, private or public, stopping at the engine's base classes.
        internal static MethodInfo FindMethod(Type type, string name)
        {
            // A parameterless overload wins over a one-parameter one (Animator has Update(float)).
            for (var count = 0; count <= 1; count++)
            {
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                {
                    foreach (var m in t.GetMethods(Declared))
                    {
                        if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == count)
                        {
                            return m;
                        }
                    }
                }
            }

            return null;
        }

        static Messages Bind(Component c)
        {
            var (found, order) = MessageInfo(c.GetType());
            var m = new Messages { Order = order };
            Action A(int i) => found[i] != null && found[i].GetParameters().Length == 0 && found[i].ReturnType == typeof(void) ? (Action)found[i].CreateDelegate(typeof(Action), c) : null;
            Action<bool> B(int i) => found[i] != null && found[i].GetParameters().Length == 1 && found[i].GetParameters()[0].ParameterType == typeof(bool) ? (Action<bool>)found[i].CreateDelegate(typeof(Action<bool>), c) : null;
            m.Awake = A(0);
            m.OnEnable = A(1);
            m.Start = found[2];
            m.Update = A(3);
            m.LateUpdate = A(4);
            m.FixedUpdate = A(5);
            m.OnGUI = A(6);
            m.OnDisable = A(7);
            m.OnDestroy = A(8);
            m.OnApplicationQuit = A(9);
            m.OnApplicationFocus = B(10);
            m.OnApplicationPause = B(11);
            return m;
        }

        internal static Messages MessagesOf(Component c) => messages.TryGetValue(c, out var m) ? m : null;

        internal static long SerialOf(Object o) => serials.TryGetValue(o, out var s) ? s : long.MaxValue;

        internal static void Call(Action a, Object context)
        {
            if (a == null)
            {
                return;
            }

            try
            {
                a();
            }
            catch (Exception e)
            {
                Debug.LogException(e, context);
            }
        }

        internal static Component CreateComponent(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            serials[c] = serial++;
            if (c is not Transform)
            {
                var m = Bind(c);
                messages[c] = m;
                if (c is Behaviour b && m.HasLoopMessage)
                {
                    loopBehaviours.Add(b);
                    loopDirty = true;
                }
            }

            return c;
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go.m_Destroyed)
            {
                // A destroyed GameObject gives InvalidOperationException here. Unity throws
                // MissingReferenceException when a destroyed GameObject is used this way.
                throw new InvalidOperationException("The GameObject has been destroyed.");
            }

            if (type == typeof(Transform))
            {
                return go.transform;
            }

            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
            {
                // Only the first two required types are read here. Unity's RequireComponent also
                // accepts a third type and adds it as well.
                foreach (var r in new[] { req.m_Type0, req.m_Type1 })
                {
                    if (r != null && go.GetComponent(r) == null && !r.IsAbstract)
                    {
                        AddComponent(go, r);
                    }
                }
            }

            if (type.GetCustomAttribute<DisallowMultipleComponent>(true) != null && go.GetComponent(type) != null)
            {
                Debug.LogError($"Can't add component '{type.Name}' to {go.name} because it doesn't allow multiple instances of the same type.");
                return null;
            }

            var c = CreateComponent(go, type);
            if (go.m_IsAsset)
            {
                return c;
            }

            if (deferDepth > 0)
            {
                deferred.Add(c);
            }
            else if (go.activeInHierarchy)
            {
                AwakeAndEnable(c);
            }

            return c;
        }

        // Scene building and cloning defer Awake/OnEnable until every object and field is in place.
        internal static void BeginDefer() => deferDepth++;

        internal static void EndDefer()
        {
            if (--deferDepth > 0)
            {
                return;
            }

            var batch = deferred.ToArray();
            deferred.Clear();
            var ordered = new List<Component>(batch);
            ordered.Sort((a, b) =>
            {
                var c = (MessagesOf(a)?.Order ?? 0).CompareTo(MessagesOf(b)?.Order ?? 0);
                // Components with equal execution order run in creation order here, which makes
                // the sequence fixed. Unity leaves the order among scripts with equal execution
                // order unspecified, so code must not depend on it.
                return c != 0 ? c : SerialOf(a).CompareTo(SerialOf(b));
            });
            foreach (var c in ordered)
            {
                if (!c.m_Destroyed && !c.m_GameObject.m_IsAsset && c.m_GameObject.activeInHierarchy)
                {
                    AwakeAndEnable(c);
                }
            }
        }

        internal static void Defer(Component c) => deferred.Add(c);

        static void AwakeAndEnable(Component c)
        {
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                var m = MessagesOf(c);
                if (m != null)
                {
                    if (m.Start != null || m.Update != null || m.LateUpdate != null || m.FixedUpdate != null)
                    {
                        pendingStart.Add(c);
                    }
                    else
                    {
                        c.m_Started = true;
                    }

                    Call(m.Awake, c);
                }
                else
                {
                    c.m_Started = true;
                }
            }

            if (c is Behaviour b && !c.m_Destroyed)
            {
                RefreshBehaviour(b);
            }
        }

        internal static void RefreshBehaviour(Behaviour b)
        {
            if (!b.m_Awoken)
            {
                return;
            }

            var should = !b.m_Destroyed && b.enabled && b.m_GameObject.activeInHierarchy;
            if (should == b.m_EnabledCalled)
            {
                return;
            }

            b.m_EnabledCalled = should;
            var m = MessagesOf(b);
            Call(should ? m?.OnEnable : m?.OnDisable, b);
        }

        internal static void RefreshActivation(GameObject root)
        {
            if (root.m_IsAsset)
            {
                return;
            }

            Walk(root.transform, root.transform.parentInternal == null || root.transform.parentInternal.gameObject.activeInHierarchy);

            static void Walk(Transform t, bool parentActive)
            {
                var go = t.gameObject;
                if (go.m_Destroyed)
                {
                    return;
                }

                var active = parentActive && go.m_ActiveSelf;
                foreach (var c in go.m_Components.ToArray())
                {
                    if (c.m_Destroyed || c is Transform)
                    {
                        continue;
                    }

                    if (active && !c.m_Awoken)
                    {
                        if (deferDepth > 0)
                        {
                            if (!deferred.Contains(c))
                            {
                                deferred.Add(c);
                            }
                        }
                        else
                        {
                            AwakeAndEnable(c);
                        }
                    }
                    else if (c is Behaviour b)
                    {
                        RefreshBehaviour(b);
                    }
                }

                if (!active)
                {
                    foreach (var c in go.m_Components)
                    {
                        if (c is MonoBehaviour mb)
                        {
                            Coroutines.StopAll(mb);
                        }
                    }
                }

                foreach (var child in t.children.ToArray())
                {
                    Walk(child, active);
                }
            }
        }

        internal static void AwakeScriptable(ScriptableObject so)
        {
            scriptables.Add(so);
            var (found, _) = MessageInfo(so.GetType());
            Invoke(found[0], so);
            Invoke(found[1], so);
        }

        static void Invoke(MethodInfo m, object target)
        {
            if (m == null || m.GetParameters().Length != 0)
            {
                return;
            }

            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target as Object);
            }
        }

        // Start runs before a behaviour's first Update, once it is enabled.
        internal static void RunPendingStarts()
        {
            if (pendingStart.Count == 0)
            {
                return;
            }

            var batch = pendingStart.ToArray();
            Array.Sort(batch, (a, b) =>
            {
                var c = (MessagesOf(a)?.Order ?? 0).CompareTo(MessagesOf(b)?.Order ?? 0);
                return c != 0 ? c : SerialOf(a).CompareTo(SerialOf(b));
            });
            foreach (var c in batch)
            {
                if (c.m_Destroyed)
                {
                    pendingStart.Remove(c);
                    continue;
                }

                if (c is Behaviour b && !b.isActiveAndEnabled)
                {
                    continue;
                }

                pendingStart.Remove(c);
                c.m_Started = true;
                var start = MessagesOf(c)?.Start;
                if (start == null)
                {
                    continue;
                }

                try
                {
                    var result = start.Invoke(c, start.GetParameters().Length == 0 ? null : new object[] { null });
                    if (result is IEnumerator routine && c is MonoBehaviour mb)
                    {
                        Coroutines.Start(mb, routine);
                    }
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e, c);
                }
                catch (Exception e)
                {
                    Debug.LogException(e, c);
                }
            }
        }

        internal static List<Behaviour> SortedLoop()
        {
            if (loopDirty)
            {
                loopBehaviours.RemoveAll(b => b.m_Destroyed);
                loopBehaviours.Sort((a, b) =>
                {
                    var c = messages[a].Order.CompareTo(messages[b].Order);
                    return c != 0 ? c : SerialOf(a).CompareTo(SerialOf(b));
                });
                loopDirty = false;
            }

            return loopBehaviours;
        }

        // Calls one loop message on every started, enabled behaviour in execution order.
        internal static void RunLoop(Func<Messages, Action> pick, bool requireStarted = true)
        {
            foreach (var b in SortedLoop().ToArray())
            {
                if (b.m_Destroyed || !b.m_EnabledCalled || (requireStarted && !b.m_Started))
                {
                    continue;
                }

                var a = pick(messages[b]);
                if (a != null)
                {
                    Call(a, b);
                }
            }
        }

        internal static void Broadcast(Func<Messages, Action> pick)
        {
            foreach (var kv in new List<KeyValuePair<Component, Messages>>(messages))
            {
                if (!kv.Key.m_Destroyed && !kv.Key.m_GameObject.m_IsAsset && kv.Key.m_Awoken)
                {
                    Call(pick(kv.Value), kv.Key);
                }
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay) => pendingDestroy.Add((obj, Time.time + MathF.Max(0f, delay)));

        internal static void ProcessDestroys()
        {
            if (pendingDestroy.Count == 0)
            {
                return;
            }

            var now = Time.time;
            var due = pendingDestroy.FindAll(p => p.due <= now);
            pendingDestroy.RemoveAll(p => p.due <= now);
            foreach (var (obj, _) in due)
            {
                if (!obj.m_Destroyed)
                {
                    DestroyNow(obj);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError($"Destroying the transform component of {t.name} is not permitted; destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                {
                    var (found, _) = MessageInfo(so.GetType());
                    Invoke(found[7], so);
                    Invoke(found[8], so);
                    so.m_Destroyed = true;
                    scriptables.Remove(so);
                    break;
                }

                default:
                    obj.m_Destroyed = true;
                    obj.OnDestroyedInternal();
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            // No dependency check is made, so a component another component requires through
            // RequireComponent is still removed. Unity refuses that removal and logs an error
            // naming the dependent component.
            if (c.m_Destroyed)
            {
                return;
            }

            if (c is Behaviour b && b.m_EnabledCalled)
            {
                b.m_EnabledCalled = false;
                Call(MessagesOf(b)?.OnDisable, b);
            }

            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
            }

            if (c.m_Awoken)
            {
                Call(MessagesOf(c)?.OnDestroy, c);
            }

            c.m_Destroyed = true;
            c.OnDestroyedInternal();
            c.m_GameObject.m_Components.Remove(c);
            messages.Remove(c);
            serials.Remove(c);
            pendingStart.Remove(c);
            loopDirty = true;
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed)
            {
                return;
            }

            var all = new List<GameObject>();
            Collect(go.transform, all);
            foreach (var g in all)
            {
                foreach (var c in g.m_Components.ToArray())
                {
                    if (c is Behaviour b && b.m_EnabledCalled)
                    {
                        b.m_EnabledCalled = false;
                        Call(MessagesOf(b)?.OnDisable, b);
                    }
                }
            }

            foreach (var g in all)
            {
                foreach (var c in g.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb)
                    {
                        Coroutines.StopAll(mb);
                    }

                    if (c.m_Awoken && !(c is Transform))
                    {
                        Call(MessagesOf(c)?.OnDestroy, c);
                    }
                }
            }

            go.transform.parentInternal?.children.Remove(go.transform);
            foreach (var g in all)
            {
                foreach (var c in g.m_Components)
                {
                    c.m_Destroyed = true;
                    c.OnDestroyedInternal();
                    messages.Remove(c);
                    serials.Remove(c);
                    pendingStart.Remove(c);
                }

                g.m_Destroyed = true;
                gameObjects.Remove(g);
                serials.Remove(g);
            }

            loopDirty = true;

            static void Collect(Transform t, List<GameObject> into)
            {
                into.Add(t.gameObject);
                foreach (var c in t.children)
                {
                    Collect(c, into);
                }
            }
        }

        internal static List<Object> FindObjects(Type type, bool includeInactive)
        {
            var list = new List<Object>();
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                foreach (var so in scriptables)
                {
                    if (!so.m_Destroyed && type.IsInstanceOfType(so))
                    {
                        list.Add(so);
                    }
                }

                return list;
            }

            foreach (var go in gameObjects)
            {
                if (go.m_Destroyed || go.m_IsAsset || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }

                if (type.IsInstanceOfType(go))
                {
                    list.Add(go);
                    continue;
                }

                foreach (var c in go.m_Components)
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c))
                    {
                        list.Add(c);
                    }
                }
            }

            return list;
        }

        internal static Object FindFirst(Type type, bool includeInactive)
        {
            var all = FindObjects(type, includeInactive);
            return all.Count > 0 ? all[0] : null;
        }

        internal static void SendMessageToSubtree(GameObject go, string method)
        {
            if (go.m_IsAsset || deferDepth > 0)
            {
                return;
            }

            foreach (var c in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (c.m_Awoken && FindMethod(c.GetType(), method) is MethodInfo m && m.GetParameters().Length == 0)
                {
                    Invoke(m, c);
                }
            }
        }

        // Destroys every object in a scene (scene unload) or everything (shutdown).
        internal static void DestroyScene(Scene scene, bool all)
        {
            foreach (var go in gameObjects.ToArray())
            {
                if (!go.m_Destroyed && !go.m_IsAsset && go.transform.parentInternal == null && (all || go.m_Scene == scene))
                {
                    DestroyGameObject(go);
                }
            }
        }
    }
}
