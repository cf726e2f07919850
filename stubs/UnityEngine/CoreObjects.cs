// Stand-in for the engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
namespace UnityEngine
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine.SceneManagement;

    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode
    {
        None,
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include,
    }

    public class Object
    {
        static int nextInstanceId;

        internal int m_InstanceID;
        internal bool m_Destroyed;
        string m_Name = string.Empty;

        public Object()
        {
            // Negative ids like runtime-created objects; unique per process.
            m_InstanceID = -System.Threading.Interlocked.Increment(ref nextInstanceId);
        }

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value ?? string.Empty;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;

        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool IsNull(Object o) => o is null || o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            var an = IsNull(a);
            var bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj))
            {
                Engine.ScheduleDestroy(obj, t);
            }
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so an asset is destroyed like any other
        /// object, while Unity refuses to destroy an asset unless this flag is true and logs an
        /// error instead.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsNull(obj))
            {
                Engine.DestroyNow(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                // Any object inside a hierarchy moves its whole root into the don't-destroy scene
                // in this stub, while Unity applies this only to root GameObjects or components on
                // them and logs a warning for the rest.
                go.transform.root.gameObject.m_Scene = SceneManager.DontDestroyScene;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, null, null, false);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var o in Engine.FindObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include))
            {
                list.Add((T)o);
            }

            return list.ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => (T)Engine.FindFirst(typeof(T), inactive == FindObjectsInactive.Include);

        internal virtual void OnDestroyedInternal()
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new();
        internal bool m_ActiveSelf = true;
        internal Scene m_Scene;
        internal bool m_IsAsset;
        Transform m_Transform;

        public GameObject(string name)
        {
            this.name = name;
            m_IsAsset = Engine.BuildingAssets;
            m_Scene = m_IsAsset ? default : SceneManager.CurrentTargetScene;
            Engine.Register(this);
            m_Transform = Engine.CreateComponent(this, typeof(Transform)) as Transform;
        }

        public Transform transform => m_Transform;

        /// <summary>
        /// Any value is kept in this stub, while Unity rejects a layer outside 0 to 31 with an
        /// error.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted in this stub, while Unity throws when the tag is not defined in
        /// the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool isStatic { get; set; }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed)
                {
                    return false;
                }

                for (var t = m_Transform; t is not null; t = t.parentInternal)
                {
                    if (!t.gameObject.m_ActiveSelf)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public Scene scene => m_Transform.root.gameObject.m_Scene;

        public void SetActive(bool value)
        {
            // Calling this on a destroyed GameObject does nothing in this stub, while Unity throws
            // when a destroyed object is used.
            if (m_ActiveSelf == value || m_Destroyed)
            {
                return;
            }

            m_ActiveSelf = value;
            Engine.RefreshActivation(this);
        }

        public T AddComponent<T>() where T : Component => (T)Engine.AddComponent(this, typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
            {
                if (type.IsInstanceOfType(c) && !c.m_Destroyed)
                {
                    return c;
                }
            }

            return null;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components)
            {
                if (c is T t && !c.m_Destroyed)
                {
                    return t;
                }
            }

            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return default;
            }

            var own = GetComponent<T>();
            if (own != null)
            {
                return own;
            }

            foreach (var child in m_Transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);

            static void Collect(GameObject go, bool inactive, List<T> into)
            {
                if (!inactive && !go.activeInHierarchy)
                {
                    return;
                }

                foreach (var c in go.m_Components)
                {
                    if (c is T t && !c.m_Destroyed)
                    {
                        into.Add(t);
                    }
                }

                foreach (var child in go.m_Transform.children)
                {
                    Collect(child.gameObject, inactive, into);
                }
            }
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_Transform; t is not null; t = t.parentInternal)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var c = t.gameObject.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }

            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken;
        internal bool m_Started;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.transform;

        public override string name
        {
            get => m_GameObject != null ? m_GameObject.name : base.name;
            set
            {
                if (m_GameObject != null)
                {
                    m_GameObject.name = value;
                }
            }
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;

        // True between the OnEnable and OnDisable callbacks.
        internal bool m_EnabledCalled;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }

                m_Enabled = value;
                if (m_GameObject != null && !m_Destroyed)
                {
                    Engine.RefreshBehaviour(this);
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy && m_Awoken;
    }

    public class MonoBehaviour : Behaviour
    {

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }

            if (!isActiveAndEnabled && !(m_GameObject != null && m_GameObject.activeInHierarchy))
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }

            return Coroutines.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.AwakeScriptable(so);
            return so;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    // Marks where a Behaviour's messages come in the frame; lower runs first.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;

        public int order { get; }
    }
}
